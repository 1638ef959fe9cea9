/*
 * Exception that carries a set of completed TunableTable records alongside the message and
 * optional inner exception, so whoever catches it can read those records.
 */
using System;
using System.Collections.Generic;
using F5Utilities.Models;

namespace F5Utilities.Exceptions
{
    public class DifferencesExceededLimitException : Exception
    {
        public IEnumerable<TunableTable> CompletedRecords { get; private set; }

        public DifferencesExceededLimitException(
            IEnumerable<TunableTable> completedRecords,
            string message,
            Exception innerException = null)
            : base(message, innerException)
        {
            CompletedRecords = completedRecords;
        }
    }
}
