using System;

namespace Common.Exceptions
{
    /// <summary>
    /// Class that facilitates the bulding of more descriptive error messages.
    /// part of the effort to set up error-list that include both user-friendly as well as
    /// internal information.
    /// </summary>
    public static class ExceptionHelper
    {
        public static void ConsolidateAll(Exception e, out string exceptionSummary, out string stackTraceSummary)
        {
            if (e.InnerException != null)
            {
                Exception original = e.InnerException;
                string caughtmessage = e.Message;

                while (original.InnerException != null)
                {
                    original = original.InnerException;
                }

                exceptionSummary = "Error: " + original.Message;
                exceptionSummary += "\r\nCaught by: " + e.Message;

                stackTraceSummary = "Stack: " + original.StackTrace;
                stackTraceSummary += "\r\nCatcher stack: " + e.StackTrace;
            }
            else
            {
                exceptionSummary = "Error: " + e.Message;
                stackTraceSummary = e.StackTrace;
            }
        }  
    }
}
