using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// A list that can be observed: every value added is kept, a new subscriber first gets the
    /// values already added, then each value added afterwards.
    /// </summary>
    public class SimpleRxList<T> : IObservable<T>
    {
        private readonly List<T> Items = new List<T>();
        private readonly List<IObserver<T>> Observers = new List<IObserver<T>>();

        public void Add(T item)
        {
            IObserver<T>[] observers;
            lock (Items)
            {
                Items.Add(item);
                observers = Observers.ToArray();
            }
            foreach (var o in observers)
            {
                o.OnNext(item);
            }
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            T[] items;
            lock (Items)
            {
                items = Items.ToArray();
                Observers.Add(observer);
            }
            foreach (var item in items)
            {
                observer.OnNext(item);
            }
            return new Unsubscriber(() => { lock (Items) Observers.Remove(observer); });
        }

        private class Unsubscriber : IDisposable
        {
            private readonly Action Action;
            public Unsubscriber(Action action) { Action = action; }
            public void Dispose() { Action(); }
        }
    }
}
