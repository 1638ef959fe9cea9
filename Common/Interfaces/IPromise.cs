using Common;
using System;

namespace Common.Interfaces
{
    public enum PromiseState
    {
        // The operation the promise is supposed to fulfil has not yet completed (neither resolved nor rejected yet)
        Unfulfilled,
        // The operation the promise is supposed to fulfil has resolved (completed successfully) and given a T as the result
        Resolved,
        // The operation the promise is supposed to fulfil has been rejected (failed with an exception) and given an Exception as the result
        Rejected
    }

    public interface IPromise<T>
    {
        PromiseState State { get; }
        IPromise<T> Resolve( T data );
        IPromise<T> Reject( Exception reason );
        IPromise<T> Then( Action<IPromise<T>, T> onResolve, Action<IPromise<T>, Exception> onReject );
        IPromise<T> Then( Func<IPromise<T>, T, T> onResolve, Func<IPromise<T>, Exception, Exception> onReject );
        IPromise<T> Next( Action<IPromise<T>, T> onResolve, Action<IPromise<T>, Exception> onReject );
    }
}
