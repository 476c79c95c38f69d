/*
 * Checks for cancellation, then hands an existing file to FileShredUtils with a "File Shred" error
 * item and turns the outcome into the FileShredStatus out value.
 */
using System;
using System.IO;
using System.Threading;
using Services.Models.FileShred;
using Services.Reporsitories.Interfaces;

namespace Services.FileShredding {
    public static class FileShredder {
        public static void ShredFile(string file,
            CancellationToken cancellationToken,
            ShredType shredType,
            out FileShredStatus status,
            ICleanHistroyRepository cleanHistroyRepository) {

            // This check sits outside the try, so a cancellation here reaches the caller as
            // OperationCanceledException instead of becoming a status.
            if (cancellationToken.IsCancellationRequested) {
                throw new OperationCanceledException();
            }
            // An out parameter must be assigned on every path, so it gets a default before any
            // branch.
            status = FileShredStatus.Success;
            try {

                if (File.Exists(file)) {

                    FileShredUtils fileShred = new FileShredUtils();
                    if (cancellationToken.IsCancellationRequested) {
                        throw new OperationCanceledException();
                    }
                    if (fileShred.ShredFile(file, shredType, cleanHistroyRepository, new Models.FileErrorItem { Category = "File Shred", RootCategory="File Shred"})) {
                        status = FileShredStatus.Success;
                    } else {
                        status = FileShredStatus.Error;
                    }


                } else {
                    status = FileShredStatus.FileNotFound;
                }
            } catch (IOException) {
                // Any IOException, not just a lock, reports FileInUse; other exceptions report
                // Error.
                status = FileShredStatus.FileInUse;
            } catch (Exception) {
                status = FileShredStatus.Error;
            }
        }
    }
}
