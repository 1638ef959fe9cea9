using System;
using Common.Interfaces;

namespace Common
{
    public static class LogExtensions
    {
        /// <summary>
        /// Reports each exception of the chain under the exception category and its stack under the
        /// stack trace category.
        /// </summary>
        public static void ExceptionReport(this ILog logger, Exception exception, string warnMessage = null)
        {
            foreach (var e in exception.RecursiveEnumerable(n => n.InnerException))
            {
                logger.Diag(LoggingDiagnosticCategories.EXCEPTION, "{0}{1}: {2}", warnMessage == null ? "" : warnMessage + ": ", e.GetType().Name, e.Message);
                if (e.StackTrace != null)
                {
                    logger.Diag(LoggingDiagnosticCategories.STACK_TRACE, "{0}", e.StackTrace);
                }
            }
        }
    }
}
