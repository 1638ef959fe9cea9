/*
 * Extension that writes an UpdateFault to an ILog as diagnostic entries: one for the fault's
 * exception text with an optional prefix, then one per stack trace when there are any.
 */
using Common;

namespace PrivoVik.Faults
{
    using System;
    using Common.Interfaces;

    public static class ILogUpdateFaultExt
    {
        /// <summary>
        /// A warnMessage of "Submit failed" with exception text "Timeout" logs "Submit failed:
        /// Timeout"; with no warnMessage, only "Timeout" is logged.
        /// </summary>
        public static void ExceptionReport(this ILog logger, UpdateFault updateFault, string warnMessage = null)
        {
            logger.Diag
                (
                 "Common.Exception",
                 "{0}{1}",
                 warnMessage == null ? "" : warnMessage + ": ",
                 updateFault.Exception
                );
            // Faults built by Rethrow with includeStack false carry no traces, and this check
            // skips the trace entries for them.
            if (updateFault.StackTraces != null)
            {
                updateFault.StackTraces.ForEach(st => {
                                                    logger.Diag(
                                                                "Common.StackTrace",
                                                                st
                                                               );
                                                });
            }
        }
    }
}
