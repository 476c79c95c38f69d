/*
 * Lets observers subscribe to batches of scan errors and pushes each batch to every observer in
 * _observerErrors, in list order.
 */
using System;
using System.Collections.Generic;
using Services.Interfaces;
using Services.Infrastructure;

namespace Services.Scanners
{
    /// <summary>Subject for error observers</summary>
    internal class ErrorSource : IErrorSource
    {
        public IDisposable Subscribe(IObserver<IEnumerable<IFix>> observer)
        {
            if (observer == null)
                throw new ArgumentNullException(nameof(observer));

            // The shared observer list is handed to DisposableObserver together with the
            // subscriber.
            return new DisposableObserver<IEnumerable<IFix>>(_observerErrors, observer);
        }

        // ReSharper disable once UnusedMemberInSuper.Local
        internal void Notify(IEnumerable<IFix> errors)
        {
            // An empty batch is dropped by probing for a first element, so observers never receive
            // an empty sequence.
            if (errors.GetEnumerator().MoveNext() == false)
                return;

            _observerErrors.ForEach(o => o.OnNext(errors));
        }
        internal void Notify(IFix error)
        {
            // A single error is always wrapped in a one-element array and sent, even when it is
            // null.
            _observerErrors.ForEach(o => o.OnNext(new[] { error }));
        }

        readonly List<IObserver<IEnumerable<IFix>>> _observerErrors;

        internal ErrorSource()
        {
            _observerErrors = new List<IObserver<IEnumerable<IFix>>>();
        }
    }
}
