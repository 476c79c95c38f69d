/*
 * Sends scan errors to observers, either as a batch or as one error wrapped in a single-element
 * array. Subscribe passes the shared observer list and the new observer to DisposableObserver, and
 * both Notify methods call OnNext on every observer that list holds.
 */
namespace Services.Scanners {
   using System;
   using System.Collections.Generic;
   using Infrastructure;
   using Interfaces;

   internal class ErrorSource : IErrorSource, IObservable<IEnumerable<IFix>> {
      private readonly List<IObserver<IEnumerable<IFix>>> _observerErrors;

      internal ErrorSource() {
         _observerErrors = new List<IObserver<IEnumerable<IFix>>>();
      }

      #region Implementation of IObservable<out IEnumerable<IFix>>

      public IDisposable Subscribe(IObserver<IEnumerable<IFix>> observer) {
         if (observer == null) {
            throw new ArgumentNullException(nameof(observer));
         }
         return new DisposableObserver<IEnumerable<IFix>>(_observerErrors, observer);
      }

      #endregion

      internal void Notify(IEnumerable<IFix> errors) {
         // Empty batches are dropped. A lazy sequence is enumerated once here and then again by
         // each observer.
         if (!errors.GetEnumerator().MoveNext()) {
            return;
         }
         _observerErrors.ForEach(o => o.OnNext( errors));
      }

      internal void Notify(IFix error) {
         _observerErrors.ForEach(o => o.OnNext(new []{error}));
      }
   }
}
