/*
 * Defines the payload raised while a simple file scan runs. It carries the progress, the number of
 * objects scanned and the errors found so far. It also defines the rule shape that the scan reads
 * from response data: a path, plus whether that path names a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Interfaces;
using Services.Utils;

namespace Services.SimpleFileScanner
{
    /// <summary>Event args for simple file scan progress</summary>
    public class SimpleFileScanProgressEventArgs : EventArgs
    {
        /// <summary>
        /// All three values are set once in the constructor and exposed only through getters.
        /// </summary>
        private float _progress;
        private int _scannedObjects;
        /// <summary>
        /// The list is kept by reference, so the caller's later changes to it show through Errors.
        /// </summary>
        private List<IFix> _errors;

        /// <summary>Initializes the progress event arguments.</summary>
        /// <param name="progress">scan progress</param>
        /// <param name="scannedObjects">number of scanned objects</param>
        /// <param name="errors">list of errors</param>
        public SimpleFileScanProgressEventArgs(float progress, int scannedObjects, List<IFix> errors)
        {
            _progress = progress;
            _errors = errors;
            _scannedObjects = scannedObjects;
        }

        /// <summary> scan progress </summary>
        public float Progress => _progress;

        /// <summary> amount of scanned objects </summary>
        public int ScannedObjects => _scannedObjects;

        /// <summary> list of errors while scanning </summary>
        public List<IFix> Errors => _errors;
    }

    /// <summary>Simple scan rule taken directly from the response data</summary>
    public class SimpleFileScanRule
    {
        /// <summary>Path in the scan rule</summary>
        public string Path { get; set; }

        /// <summary>bool value to know if path is a file</summary>
        public bool IsFile { get; set; }
    }
}
