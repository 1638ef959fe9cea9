/*
 * Holds the category strings passed to ILog.Diag and IsDiagCategoryEnabled; each value is
 * "Common." followed by a name, so a category string can be traced back to this class.
 */
using System;

namespace Common
{
    // **********************************************************************
    // Put globally available Diag statics in one place
    // **********************************************************************
    public static class LoggingDiagnosticCategories
    {
        /// <summary>
        /// Member names here mix PascalCase and UPPER_CASE, but every value keeps the same
        /// "Common.Name" form, so match on the value, not the member name.
        /// </summary>
        public const string SeekBufferingStream = "Common.SeekBufferingStream";
        public const string CRCStream = "Common.CRCStream";
        public const string EXCEPTION = "Common.Exception";
        public const string STACK_TRACE = "Common.StackTrace";
        public const string OBJECT_TRACE = "Common.ObjectTrace";
        public const string Program = "Common.Program";
        public const string SESSION = "Common.Session";
        public const string ASSERT = "Common.Assert";
    }
}
