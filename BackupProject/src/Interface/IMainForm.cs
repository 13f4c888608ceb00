/*
 * Callbacks through which processing code reports back to the window: estimate results, transfer
 * progress, status text, completion with any locked files, and errors, plus resetting the controls
 * to idle.
 */
using System;
using System.Collections.Generic;

namespace BackupProject.Interface
{
    public interface IMainForm
    {
        void AfterEstimate(long operationLength, int filesNumber, List<string> namesToBackup, bool preview, bool isBackup);
        void StatusUpdate(long loadedData, int uploadedFileNum, int filesNumber, long totalSize, bool isBackup);
        void SetBeginAttributes();
        void SetContent(string labelContent, string progressLabel, bool delOperation = false);
        void CompleteOperation(List<string> lockedFiles, bool autoBackupOperation);
        void OnError(Exception ex);
    }
}
