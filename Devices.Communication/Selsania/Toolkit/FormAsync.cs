/*
 * Turns an operation that delivers its result through a callback into a Task<T> by using the
 * Begin/End pattern of FromAsync. TaskBeginner calls the user's invoker with a fulfillment
 * delegate. When that delegate receives a value, it stores the value in a Result and signals
 * FromAsync on a thread-pool task. TaskEnder then reads the value and disposes the Result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Devices.Communication.Selsania.Toolkit
{
    public static class FormAsync
    {
        private class Result : IAsyncResult, IDisposable
        {
            public volatile object ContextObject;
            private ManualResetEventSlim ResetEvent;

            public object AsyncState => ContextObject;
            public WaitHandle AsyncWaitHandle => ResetEvent.WaitHandle;
            public bool CompletedSynchronously => false;
            public bool IsCompleted => (ContextObject != null);

            public Result()
            {
                ResetEvent = new ManualResetEventSlim(false);
            }

            public void Dispose()
            {
                this.ResetEvent.Dispose();
            }
        }

        public static Task<T> Function<T>(Action<Action<T>> callbackInvoker)
        {
            return Task<T>.Factory.FromAsync(TaskBeginner<T>(callbackInvoker), TaskEnder<T>, null);
        }

        private static Action<TContext> Fulfillment<TContext>(Result r, AsyncCallback cb)
        {
            return result =>
            {
                // The value is stored before cb is queued, so that TaskEnder, which cb calls, can
                // read it.
                r.ContextObject = result;

                // Running cb on the pool keeps task continuations off the thread that delivered
                // the callback.
                Task.Run(() =>
                {
                    cb(r);
                });
            };
        }

        private static Func<AsyncCallback, object, IAsyncResult> TaskBeginner<TContext>(Action<Action<TContext>> completer)
        {
            return (callback, state) =>
            {
                Result result = new Result();
                completer(Fulfillment<TContext>(result, callback));
                return result;
            };
        }

        private static TContext TaskEnder<TContext>(IAsyncResult asyncResult)
        {
            TContext t = (TContext)asyncResult.AsyncState;
            ((Result)asyncResult).Dispose();
            return t;
        }
    }
}
