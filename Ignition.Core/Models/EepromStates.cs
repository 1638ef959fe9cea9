using System.Collections.Generic;

namespace Ignition.Core.Models
{
    public static class EepromStates
    {
        /// <summary>
        /// Per vehicle make, the EEPROM key that holds the tuning level written for it.
        /// </summary>
        public static readonly Dictionary<string, string> TuningLevelName = new Dictionary<string, string>
        {
            { "GM", "GM_Tune_Level" },
            { "Ford", "Ford_Tune_Level" },
            { "Dodge", "Dodge_Tune_Level" },
        };
    }
}
