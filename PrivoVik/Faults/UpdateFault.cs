/*
 * Serializable fault detail that carries an exception's message chain and optional stack traces
 * across the service boundary. Throw flattens a local exception and its inner exceptions into one
 * detail. Rethrow re-raises a received fault under a new reason and by default drops its stack
 * traces. Both return a FaultException<UpdateFault> for the caller to throw, matching the fault
 * contracts declared on the service operations.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text.RegularExpressions;
using Common;

namespace PrivoVik.Faults
{
    [DataContract]
    public class UpdateFault
    {
        #region Constructors

        public UpdateFault(string exception, string[] stackTraces = null)
        {
            Exception = exception;
            StackTraces = stackTraces;
        }

        #endregion

        #region Members

        String[] _StackTrace;
        String _Exception;

        /// <summary>
        /// Walks the exception and its InnerException chain, strips a trailing ". See inner
        /// exception" from each message and joins them with ", due to: ". For example, "Save
        /// failed. See inner exception" with inner "Disk full" yields "Save failed, due to: Disk
        /// full". The reason defaults to "See detail".
        /// </summary>
        public static FaultException<UpdateFault> Throw
            (Exception e, string reason = null, bool includeStack = true)
        {
            var recChain = e.RecursiveEnumerable(n => n.InnerException);
            Regex r = new Regex(@"\.\s+see\sinner\sexception\s*$", RegexOptions.IgnoreCase);
            var allMessage = String.Join(", due to: ", recChain.Select(n => r.Replace(n.Message, "")));
            String[] trace = null;
            if (includeStack)
            {
                // One trace per exception in the chain, in the same order as the joined messages;
                // an exception that was never thrown contributes a null entry.
                trace = recChain.Select(fe => fe.StackTrace).ToArray();
            }
            var fr = new FaultReason(reason == null ? "See detail" : reason);
            var fault = new UpdateFault(allMessage, trace);

            return new FaultException<UpdateFault>(fault, fr);
        }

        /// <summary>
        /// Reuses the received detail when includeStack is true. Otherwise it builds a copy holding
        /// only the exception text, so remote stack traces are not passed on.
        /// </summary>
        public static FaultException<UpdateFault> Rethrow
            (FaultException<UpdateFault> remoteException, String reason, bool includeStack = false)
        {
            var subjectFault = remoteException.Detail;
            if (!includeStack)
            {
                subjectFault = new UpdateFault(subjectFault.Exception, null);
            }

            var fr = new FaultReason(reason);
            return new FaultException<UpdateFault>(subjectFault, fr);
        }

        #endregion

        #region accessors

        [DataMember]
        public string[] StackTraces
        {
            get
            {
                return _StackTrace;
            }
            set
            {
                _StackTrace = value;
            }
        }

        [DataMember]
        public string Exception
        {
            get
            {
                return _Exception;
            }
            set
            {
                _Exception = value;
            }
        }

        #endregion
    }
}
