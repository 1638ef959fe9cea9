/*
 * Implements a small promise type. A Promise<T> settles exactly once, either resolved with data or
 * rejected with an exception, and runs its queued handlers at that moment, or immediately if it
 * has already settled. Then and Next chain a new promise onto an existing one; they differ in who
 * settles the new promise. The static When combines several promises into one that resolves with
 * all their values or rejects on the first failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.Interfaces;

namespace Common
{
    public class Promise
    {
        /// <summary>
        /// The collection is enumerated several times, so it must yield the same promises on each
        /// pass. Values are added in the order the promises resolve, not in their order in the
        /// collection.
        /// </summary>
        public static IPromise<IEnumerable<T>> When<T>(IEnumerable<IPromise<T>> promiseCollection)
        {
            IPromise<IEnumerable<T>> combined = new Promise<IEnumerable<T>>();

            var dataCollection = new List<T>();

            if (promiseCollection == null || promiseCollection.Count() == 0)
            {
                // A null or empty collection resolves at once with an empty list.
                combined.Resolve(dataCollection);
            }
            else
            {
                foreach (var prom in promiseCollection)
                {
                    prom.Then(
                        (p, data) =>
                        {
                            dataCollection.Add(data);

                            if (CheckPromisesComplete<T>(promiseCollection))
                            {
                                combined.Resolve(dataCollection);
                            }
                        },
                        (p, ex) =>
                        {
                            // The first rejection settles the combined promise. Later resolutions
                            // and rejections have no effect, because Resolve and Reject act only
                            // while the promise is unfulfilled.
                            combined.Reject(ex);
                        }
                    );
                }

                // Resolve does nothing if a handler above has already settled the combined
                // promise.
                if (CheckPromisesComplete(promiseCollection))
                {
                    combined.Resolve(dataCollection);
                }
            }

            return combined;
        }

        protected static bool CheckPromisesComplete<T>(IEnumerable<IPromise<T>> promises)
        {
            // Rejected promises count as complete, just as resolved ones do.
            return !promises.Any(n => n.State == PromiseState.Unfulfilled);
        }
    }

    [IOCBinder(typeof(IPromise<>), IOCBinderPolicy.FACTORY)]
    public class Promise<T> : IPromise<T>
    {
        public PromiseState State { get; protected set; }

        /// <summary>
        /// Handlers run in the order they were queued. They are never removed, but each runs only
        /// once because the promise settles only once.
        /// </summary>
        protected Queue<Action<IPromise<T>, T>> OnResolved;
        protected Queue<Action<IPromise<T>, Exception>> OnRejected;

        protected T PromiseData;
        protected Exception Reason;

        public Promise()
        {
            State = PromiseState.Unfulfilled;
            OnResolved = new Queue<Action<IPromise<T>, T>>();
            OnRejected = new Queue<Action<IPromise<T>, Exception>>();
        }

        public IPromise<T> Then(Action<IPromise<T>, T> onResolve, Action<IPromise<T>, Exception> onReject)
        {
            var promise = new Promise<T>();

            if (State == PromiseState.Resolved)
            {
                // If the promise is already resolved, the handler runs synchronously before Then
                // returns, and the chained promise resolves with the same data.
                onResolve(this, PromiseData);
                promise.Resolve(PromiseData);
            }
            else if (State == PromiseState.Rejected)
            {
                onReject(this, Reason);
                promise.Reject(Reason);
            }
            else
            {
                OnResolved.Enqueue((p, data) => { onResolve(p, data); promise.Resolve(data); });
                OnRejected.Enqueue((p, ex) => { onReject(p, ex); promise.Reject(ex); });
            }

            return promise;
        }

        /// <summary>
        /// In this mapping form, the chained promise settles with whatever the handler returns, so
        /// a chain can transform the value or the exception.
        /// </summary>
        public IPromise<T> Then(Func<IPromise<T>, T, T> onResolve, Func<IPromise<T>, Exception, Exception> onReject)
        {
            var promise = new Promise<T>();

            if (State == PromiseState.Resolved)
            {
                promise.Resolve(onResolve(this, PromiseData));
            }
            else if (State == PromiseState.Rejected)
            {
                promise.Reject(onReject(this, Reason));
            }
            else
            {
                OnResolved.Enqueue((p, data) => promise.Resolve(onResolve(p, data)));
                OnRejected.Enqueue((p, ex) => promise.Reject(onReject(p, ex)));
            }

            return promise;
        }

        // No auto resolve
        public IPromise<T> Next(Action<IPromise<T>, T> onResolve, Action<IPromise<T>, Exception> onReject)
        {
            // Unlike Then, the handler receives the new promise instead of this one, and must
            // resolve or reject it itself; nothing else settles it.
            var promise = new Promise<T>();

            if (State == PromiseState.Resolved)
            {
                onResolve(promise, PromiseData);
            }
            else if (State == PromiseState.Rejected)
            {
                onReject(promise, Reason);
            }
            else
            {
                OnResolved.Enqueue((p, data) => onResolve(promise, data));
                OnRejected.Enqueue((p, ex) => onReject(promise, ex));
            }

            return promise;
        }

        public IPromise<T> Resolve(T data)
        {
            // Only the first Resolve or Reject takes effect. Example: Resolve(1) followed by
            // Resolve(2) keeps the data at 1 and runs no handlers the second time.
            if (State == PromiseState.Unfulfilled)
            {
                State = PromiseState.Resolved;
                PromiseData = data;

                // Handlers run synchronously on the caller's thread after State and the data are
                // set, so a handler that calls Then sees the resolved state.
                foreach (var handler in OnResolved)
                {
                    handler(this, data);
                }
            }
            return this;
        }

        public IPromise<T> Reject(Exception reason)
        {
            if(State == PromiseState.Unfulfilled)
            {
                State = PromiseState.Rejected;
                Reason = reason;

                foreach(var handler in OnRejected)
                {
                    handler(this, reason);
                }
            }
            return this;
        }
    }
}
