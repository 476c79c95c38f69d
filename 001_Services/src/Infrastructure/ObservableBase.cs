/*
 * Base of the services that report their state to observers: Subscribe adds an observer until the
 * returned handle is disposed, Notify pushes a value to every observer subscribed at that moment.
 * An observer that throws does not keep the value from the others.
 */
using System;
using System.Collections.Generic;

namespace Services.Infrastructure
{
    public abstract class ObservableBase<T> : IObservable<T>
    {
        private readonly List<IObserver<T>> _observers = new List<IObserver<T>>();

        public virtual IDisposable Subscribe(IObserver<T> observer)
        {
            lock (_observers)
            {
                if (!_observers.Contains(observer)) _observers.Add(observer);
            }
            return new Unsubscriber(_observers, observer);
        }

        protected void Notify(T value)
        {
            IObserver<T>[] observers;
            lock (_observers)
            {
                observers = _observers.ToArray();
            }
            foreach (var observer in observers)
            {
                try { observer.OnNext(value); } catch (Exception) { }
            }
        }

        private sealed class Unsubscriber : IDisposable
        {
            private readonly List<IObserver<T>> _observers;
            private readonly IObserver<T> _observer;

            public Unsubscriber(List<IObserver<T>> observers, IObserver<T> observer)
            {
                _observers = observers;
                _observer = observer;
            }

            public void Dispose()
            {
                lock (_observers)
                {
                    _observers.Remove(_observer);
                }
            }
        }
    }
}
