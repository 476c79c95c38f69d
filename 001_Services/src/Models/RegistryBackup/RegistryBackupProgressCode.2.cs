/*
 * Lists the states of a registry backup operation, from idle through in progress to success or
 * failure.
 */
namespace Services.Models.RegistryBackup
{
    public enum RegistryBackupProgressCode
    {
        Idle,
        InProgress,
        CompletedSuccessfully,
        Failed,
    }
}
