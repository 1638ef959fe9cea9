/*
 * Abstracts where an action runs: at once, asynchronously, after a delay, or in a repeating update
 * loop.
 */
using System;

#region IAsyncStub

namespace Common.Interfaces
{
    /// <summary>
    /// Receives the time since the previous tick as a float.
    /// </summary>
    public delegate bool UpdateLoopDelegate( float timeSinceLast );

    public interface IAsyncStub
    {
        void SyncExecute( Action a );
        void AsyncExecute( Action a );
        void Continuation( int sleepMilliseconds, Action continuation );
        void UpdateLoop( UpdateLoopDelegate newCallback );
    }
}
#endregion IAsyncStub
