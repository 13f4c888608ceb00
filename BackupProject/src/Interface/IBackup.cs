/*
 * Declares starting an estimate, backup or restore run, and resetting state.
 */
namespace BackupProject.Interface
{
    interface IBackup
    {
        void EstimateData(bool preview, bool backupOperation, bool autoBackupOperation);
        void SetBeginAttributes();
    }
}
