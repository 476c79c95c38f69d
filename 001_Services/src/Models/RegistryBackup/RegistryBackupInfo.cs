/*
 * Identifies a registry backup by a string id, with its creation time and RegistryBackupType, all
 * fixed at construction; the create, restore and progress types carry it.
 */
using System;

namespace Services.Models.RegistryBackup
{
    public class RegistryBackupInfo
    {
        public string Id { get; private set; }
        public DateTime CreatedTime { get; private set; }
        public RegistryBackupType BackupType { get; private set; }

        public RegistryBackupInfo(string id, DateTime createdTime, RegistryBackupType backupType)
        {
            Id = id;
            CreatedTime = createdTime;
            BackupType = backupType;
        }
    }
}
