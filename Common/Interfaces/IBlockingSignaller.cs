/*
 * Lets callers block until Signal is called, waiting without limit or up to a millisecond timeout.
 */
using System;

namespace Common.Interfaces
{
    public interface IBlockingSignaller : IDisposable
    {
        void Signal();
        void Reset();
        bool IsClosed { get; }
        void WaitForSignal();
        bool WaitForSignal( int maxWaitMilliseconds );
    }
}
