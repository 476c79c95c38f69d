/*
 * Carries a progress value, a count of scanned objects and a list of errors for scan progress
 * events. It exposes only getters, but it keeps the caller's list itself rather than a copy, so
 * changes made to that list later show through Errors.
 */
using System.Collections.Generic;

namespace Services.SimpleFileScanner {
   using System;

   using Interfaces;

   public class SimpleFileScanProgressEventArgs : EventArgs {
      private float _progress;

      private int _scannedObjects;

      private List<IFix> _errors;

      public SimpleFileScanProgressEventArgs(float progress, int scannedObjects, List<IFix> errors) {
         _progress = progress;
         _errors = errors;
         _scannedObjects = scannedObjects;
      }

      public float Progress => _progress;

      public int ScannedObjects => _scannedObjects;

      public List<IFix> Errors => _errors;
   }
}
