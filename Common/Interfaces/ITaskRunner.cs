/*
 * Queues described actions by enqueueing or injecting them, and receives success or failure
 * reports for tasks.
 */
using System;

namespace Common.Interfaces
{
    public interface ITaskRunner : IDisposable
    {
        void TaskEnqueue(string explanation, Action a);
        void TaskInject(string explanation, Action a);
        void TaskSuccess();
        void TaskFailed(string errorMessage, Exception exception);
    }
}
