/*
 * Event payload whose constructor copies seven values into properties that only the class itself
 * can set: drive position and count, stage progress and name, drive name, a file name or message,
 * and an ETA.
 */
using System;

namespace Services.DriveShredder {
    public class DriveShredderProgressEventArgs : EventArgs {
        /// <summary>
        /// The drive argument is stored as DriveName and fileOrMessage as FileNameOrMessage; the
        /// other arguments keep their names.
        /// </summary>
        public DriveShredderProgressEventArgs(int currentDrive, int totalDrives, double stageProgress, string stage, string drive, string fileOrMessage, long etaMS) {
            CurrentDrive = currentDrive;
            TotalDrives = totalDrives;
            StageProgress = stageProgress;
            Stage = stage;
            DriveName = drive;
            FileNameOrMessage = fileOrMessage;
            EtaMS = etaMS;
        }
        public int CurrentDrive { get; private set; }
        public int TotalDrives { get; private set; }
        public double StageProgress { get; private set; }
        public string Stage { get; private set; }
        public string DriveName { get; private set; }
        public string FileNameOrMessage { get; private set; }
        public long EtaMS { get; private set; }
    }
}
