/*
 * Runs actions for the shared async interface. Synchronous work runs inline on the caller's
 * thread, and asynchronous work is queued as a task on the default scheduler. Delayed
 * continuations and update loops throw NotSupportedException.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using Common.Interfaces;
using System.ComponentModel.Composition.Hosting;

namespace Ignition.Linux
{
    [Export(typeof(IAsyncStub))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class LinuxAsyncStub : IAsyncStub
    {
        public void SyncExecute(Action a)
        {
            a();
        }

        public void AsyncExecute(Action a)
        {
            Task.Factory.StartNew(a);
        }

        public void Continuation(int sleepMilliseconds, Action continuation)
        {
            throw new NotSupportedException();
        }

        public void UpdateLoop(UpdateLoopDelegate newCallback)
        {
            throw new NotSupportedException();
        }
    }
}
