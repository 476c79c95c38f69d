/*
 * Subscription handle: adds an observer to a shared observer list and takes it out again when
 * disposed.
 */
using System;
using System.Collections.Generic;

namespace Services.Infrastructure
{
    public sealed class DisposableObserver<T> : IDisposable
    {
        private readonly List<IObserver<T>> _observers;
        private readonly IObserver<T> _observer;

        public DisposableObserver(List<IObserver<T>> observers, IObserver<T> observer)
        {
            _observers = observers;
            _observer = observer;
            if (!_observers.Contains(observer)) _observers.Add(observer);
        }

        public void Dispose()
        {
            _observers.Remove(_observer);
        }
    }
}
