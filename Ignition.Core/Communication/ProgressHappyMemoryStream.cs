/*
 * Wraps a byte array in a memory stream that calls a progress callback on each read and sets
 * Signal once a read returns no bytes or throws. A waiter can use Signal to tell when a consumer
 * has finished with the stream, and a thrown exception is kept in Error before it is rethrown.
 */
using Common;
using System;
using System.Diagnostics;
using System.IO;

namespace Ignition.Core.Communication
{
    public class ProgressHappyMemoryStream : MemoryStream
    {
        /// <summary>
        /// Set on end of stream or on a failing read. Disposing the stream also disposes this
        /// event.
        /// </summary>
        public readonly AsyncManualResetEvent Signal;

        private Action<int> OnProgress;

        public Exception Error { get; private set; }

        public ProgressHappyMemoryStream(byte[] input, Action<int> onProgress)
            : base(input)
        {
            OnProgress = onProgress;
            Signal = new AsyncManualResetEvent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Signal.Dispose();
            }
            base.Dispose(disposing);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                int ret = base.Read(buffer, offset, count);
                OnProgress((int)((Position / (float)Length)));
                if (ret == 0)
                {
                    Signal.Set();
                }
                return ret;
            }
            catch (Exception ex)
            {
                // An exception from the base read or from the progress callback is recorded and
                // signalled before it is rethrown, so a waiter is not left blocked.
                Trace.WriteLine("caught exception in ProgressHappyMemoryStream.Read: " + ex.Message);
                Error = ex;
                Signal.Set();
                throw;
            }
        }
    }
}
