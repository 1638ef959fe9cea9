/*
 * Exception that bundles several inner exceptions, exposing the first as InnerException and all of
 * them in ExceptionsGroup.
 */
using System;
using System.Linq;

namespace PrivoVik.Exceptions
{
    public class DataServiceExceptionGroup : Exception
    {
        public readonly Exception[] ExceptionsGroup;

        public DataServiceExceptionGroup(string message, Exception[] innerExceptions)
            : base(message, FirstOf(innerExceptions))
        {
            ExceptionsGroup = innerExceptions;
        }

        /// <summary>
        /// Returns null for a null or empty array, so the base constructor then gets no inner
        /// exception.
        /// </summary>
        private static Exception FirstOf(Exception[] xs)
        {
            return xs?.FirstOrDefault();
        }
    }
}
