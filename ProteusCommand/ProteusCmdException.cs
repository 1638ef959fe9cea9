/*
 * Defines an application exception that carries a command error code, an error category, a details
 * text and an optional offending value, plus an example subclass that forwards every constructor.
 * Details is also passed to the base as the exception message. ToString prefixes the base text
 * with these fields.
 */
using System;

namespace ProteusCommand
{
    public class ProteusCmdException : ApplicationException
    {
        #region Fields

        private ProteusCmdError _error;
        private ProteusCmdErrorCategory _category;
        private string _details = String.Empty;
        private string _badValue = String.Empty;
        #endregion

        #region Properties

        public ProteusCmdError Error
        {
            get { return _error; }
            set { _error = value; }
        }

        public ProteusCmdErrorCategory Category
        {
            get { return _category; }
            set { _category = value; }
        }

        /// <summary>
        /// The setters change only the stored fields; Message keeps the details given at
        /// construction.
        /// </summary>
        public string Details
        {
            get { return _details; }
            set { _details = value; }
        }

        public string BadValue
        {
            get { return _badValue; }
            set { _badValue = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// details becomes both Details and the base message. A null badValue is kept, and ToString
        /// skips it.
        /// </summary>
        public ProteusCmdException(ProteusCmdError error,
                                     ProteusCmdErrorCategory category,
                                     string details,
                                     string badValue )
            : base(details)
        {
            _error = error;
            _category = category;
            _details = details;
            _badValue = badValue;
        }

        /// <summary>
        /// innerException goes to the base, so base.ToString() includes its text after the fields.
        /// </summary>
        public ProteusCmdException(ProteusCmdError error,
                                     ProteusCmdErrorCategory category,
                                     string details,
                                     string badValue,
                                     Exception innerException)
            : base(details, innerException)
        {
            _error = error;
            _category = category;
            _details = details;
            _badValue = badValue;
        }

        /// <summary>
        /// Overloads without badValue store an empty string, which ToString treats as absent.
        /// </summary>
        public ProteusCmdException(ProteusCmdError error,
                                     ProteusCmdErrorCategory category,
                                     string details)
            : base(details)
        {
            _error = error;
            _category = category;
            _details = details;
            _badValue = String.Empty;
        }

        public ProteusCmdException(ProteusCmdError error,
                                     ProteusCmdErrorCategory category,
                                     string details,
                                     Exception innerException)
            : base(details, innerException)
        {
            _error = error;
            _category = category;
            _details = details;
            _badValue = String.Empty;
        }

        /// <summary>
        /// For error E, category C, details d and bad value v, the result begins Error: E,
        /// Category: C, Details: d, BadValue: v. It is followed immediately by base.ToString(),
        /// with no separator. A null or empty BadValue drops that part.
        /// </summary>
        public override string ToString()
        {
            string retStr = "Error: " + _error.ToString() + ", Category: " + _category.ToString() + ", Details: " + _details;
            if ((_badValue != null) && (_badValue != String.Empty))
            {
                retStr += ", BadValue: " + _badValue;
            }

            return(retStr + base.ToString());
        }

        #endregion
    }

    /// <summary>
    /// Sample demonstrating how to inherit from ProteusCmdException
    /// </summary>
    public class ExampleInheritedException : ProteusCmdException
    {
        /// <summary>
        /// Each constructor passes its arguments unchanged to the matching ProteusCmdException
        /// overload and adds no fields.
        /// </summary>
        public ExampleInheritedException(ProteusCmdError error,
                                           ProteusCmdErrorCategory category,
                                           string details,
                                           string badValue)
            : base(error, category, details, badValue)
        {
        }

        public ExampleInheritedException(ProteusCmdError error,
                                           ProteusCmdErrorCategory category,
                                           string details,
                                           string badValue,
                                           Exception innerException)
            : base(error, category, details, badValue, innerException)
        {
        }

        public ExampleInheritedException(ProteusCmdError error,
                                           ProteusCmdErrorCategory category,
                                           string details)
            : base(error, category, details)
        {
        }

        public ExampleInheritedException(ProteusCmdError error,
                                           ProteusCmdErrorCategory category,
                                           string details,
                                           Exception innerException)
            : base(error, category, details, innerException)
        {
        }
    }


}
