using System;

namespace Common
{
    public class ConsoleArgument
    {
        public string Flag { get; set; } = null;

        /// <summary>
        /// Arguments withthe same required group id must not be used together.
        /// </summary>
        public int? RequiredGroup { get; set; } = null;

        /// <summary>
        /// Amount of subargument that need to be provided after the flag itself e.g arg value = 5, for -i 5
        /// </summary>
        public int NumberOfSubArguments { get; set; } = 0;

        public Action<string[]> Handler { get; set; } = null;

        public ConsoleArgument()
        {
        }

        public ConsoleArgument(string flag, Action<string[]> handler, int numberOfSubArguments = 0, int? requiredGroup = null)
        {
            this.Flag = flag;
            this.Handler = handler;
            this.NumberOfSubArguments = numberOfSubArguments;
            this.RequiredGroup = requiredGroup;
        }
    }
}
