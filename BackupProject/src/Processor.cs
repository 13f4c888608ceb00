/*
 * Runs backup, recovery analysis and restore on background threads, and passes their results and
 * progress to an IMainForm. Each Processor creates one BackupData, one RecoveryData and one
 * FileSplitter and reuses them for every run, so their flags and counters carry over between
 * calls. A restore is expected to follow an analysis. AnalyseDataForRecovery stores the totals
 * through PassRecoveryEstimate, and RestoreStatusUpdate later reports RunRestoreThread's progress
 * against those totals. IsWorking is set on the calling thread and cleared from the worker threads
 * or from PassRecoveryEstimate, and SetCancelStatus sets the shared cancel flags that the workers
 * and pollers check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using BackupProject.Interface;
using BackupProject.Util;

namespace BackupProject
{
    public class Processor
    {
        private readonly Configuration _config;
        /// <summary>
        /// Milliseconds that each status loop sleeps between progress reports to the form.
        /// </summary>
        private readonly int _updateFrequency;
        private readonly BackupData _backupClass;
        private readonly RecoveryData _recoverClass;
        private readonly FileSplitter _splitClass;
        /// <summary>
        /// These totals are filled only by PassRecoveryEstimate and read by RestoreStatusUpdate, so
        /// they hold whatever the last estimate stored.
        /// </summary>
        private long _totalRestoreSize;
        private int _totalFileNum;
        private Thread _restoreThread;

        public readonly IMainForm MainForm;

        /// <summary>
        /// The moment to restore to, defaulting to when this object was built. The worker lambdas
        /// read it when they run, not when they are created.
        /// </summary>
        public DateTime RecoveryDate;
        public bool IsWorking;
        public bool IsWindowWork;


        public Processor(IMainForm mainForm, Configuration config)
        {
            MainForm = mainForm;
            _config = config;

            _updateFrequency = 1000;
            _backupClass = new BackupData();
            _recoverClass = new RecoveryData();
            _splitClass = new FileSplitter(_config, MainForm);
            IsWorking = false;
            IsWindowWork = false;

            RecoveryDate = DateTime.Now;
        }


        public void AnalyzeOrBackup(Configuration config, IStorage storage, bool preview, bool isAutoBackup)
        {
            Thread th;

            IsWorking = true;

            // Only a real backup stamps the last backup time, and it does so before the worker
            // starts, so the stamp stays even if the backup later fails or is cancelled.
            if (!preview)
            {
                config.UpdateLastBackupTime();
            }

            th = new Thread(() =>
            {
                try
                {
                    _backupClass.BackupFolder(config, _splitClass, storage, this, preview, isAutoBackup);

                    // After a cancelled backup the form is returned to its starting state, and
                    // IsWorking is cleared in either case.
                    if (_backupClass.IsCancelled)
                    {
                        MainForm.SetBeginAttributes();
                    }

                    IsWorking = false;
                }
                catch (Exception ex)
                {
                    IsWorking = false;
                    MainForm.OnError(ex);
                }
            });

            th.Start();
        }

        public void PassBackupEstimate(bool preview, List<MainFileInfo> backupFileInfo, long totalBackupSize)
        {
            // Paths are made relative by removing every occurrence of LocalFolderPath, so with
            // C:\Data the path C:\Data\a.txt becomes \a.txt, keeping the leading separator.
            List<string> relBackupFiles = backupFileInfo.Select(element => element.Path.Replace(_config.LocalFolderPath, "")).ToList();

            // The trailing true is what sets this call apart from the recovery estimate, which
            // passes false.
            MainForm.AfterEstimate(totalBackupSize, relBackupFiles.Count, relBackupFiles, preview, true);
        }

        public void AnalyseDataForRecovery(Configuration config, bool preview)
        {
            Thread th;

            IsWorking = true;

            th = new Thread(() =>
            {
                try
                {
                    // Analysis always runs RecoverFolder in preview mode with no storage, so
                    // ProcessFile deletes and downloads nothing. The preview argument here only
                    // decides whether the splitter is cleaned afterwards.
                    _recoverClass.RecoverFolder(RecoveryDate, _splitClass, config, null, true, preview);
                    if (!_recoverClass.IsCancelled)
                    {
                        PassRecoveryEstimate(preview, _recoverClass);
                    }
                    else
                    {
                        IsWorking = false;
                        MainForm.SetBeginAttributes();
                    }
                }
                catch (Exception ex)
                {
                    IsWorking = false;
                    MainForm.OnError(ex);
                }
            });

            th.Start();
        }

        /// <summary>
        /// IsWorking is cleared here only for a pure preview. After an analysis that leads to a
        /// restore it stays true until the restore worker finishes.
        /// </summary>
        public void PassRecoveryEstimate(bool preview, RecoveryData recoverClass)
        {
            List<string> restoreFileList = Helpers.CorrectRecList(recoverClass.RecoverFileNames, _config);

            _totalFileNum = recoverClass.RecoverFileNames.Count;
            _totalRestoreSize = recoverClass.DataLength;

            MainForm.AfterEstimate(_totalRestoreSize, _totalFileNum, restoreFileList, preview, false);

            if (preview)
            {
                IsWorking = false;
            }
            // The list is replaced only after CorrectRecList has built the form's list from it.
            recoverClass.RecoverFileNames = new List<string>();
        }

        public void RunRestoreThread(Configuration config, IStorage storage)
        {
            Thread th;

            // Kept in a field so SetCancelStatus can abort it. An abort lands in the
            // ThreadAbortException handler, which ends the work; cancel has already reset the form.
            _restoreThread = new Thread(() =>
            {
                try
                {
                    _recoverClass.RecoverFolder(RecoveryDate, _splitClass, config, storage, false, false);

                    if (_recoverClass.IsCancelled)
                    {
                        MainForm.SetBeginAttributes();
                    }

                    IsWorking = false;
                }
                catch (ThreadAbortException)
                {
                    IsWorking = false;
                }
                catch (Exception ex)
                {
                    IsWorking = false;
                    MainForm.OnError(ex);
                }
            });

            _restoreThread.Start();

            // A second thread polls the shared RecoveryData once per _updateFrequency while the
            // restore runs. It stops when the restore completes or is cancelled.
            th = new Thread(() => RestoreStatusUpdate(MainForm, _recoverClass));

            th.Start();
        }

        /// <summary>
        /// The loop sleeps before its first check, so the first report comes one interval after the
        /// call. A cancel ends the loop ahead of any report in the same tick. On completion, the
        /// locked files and the auto-backup flag go to CompleteOperation before the loop exits.
        /// </summary>
        public void BackupStatusUpdate(IMainForm iMainForm, BackupData backupClass)
        {
            try
            {
                while (true)
                {
                    Thread.Sleep(_updateFrequency);

                    if (backupClass.IsCancelled)
                    {
                        break;
                    }

                    if (backupClass.IsWorking)
                    {
                        iMainForm.StatusUpdate(backupClass.LoadedDataLen, backupClass.UploadedFileNum, backupClass.BackupFiles.Count, backupClass.TotalDataLen, true);
                    }

                    if (backupClass.IsCompleted)
                    {
                        iMainForm.CompleteOperation(backupClass.LockedFiles, backupClass.IsAutoBackup);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                iMainForm.OnError(ex);
            }
        }

        /// <summary>
        /// Same polling pattern as for a backup, except that the file count and size come from the
        /// last PassRecoveryEstimate. Progress therefore compares the running counters with what
        /// the analysis found.
        /// </summary>
        public void RestoreStatusUpdate(IMainForm iMainForm, RecoveryData recoveryClass)
        {
            try
            {
                while (true)
                {
                    Thread.Sleep(_updateFrequency);

                    if (recoveryClass.IsCancelled)
                    {
                        break;
                    }

                    if (recoveryClass.IsWorking)
                    {
                        iMainForm.StatusUpdate(recoveryClass.LoadedDataLength, recoveryClass.DownloadedFileNum, _totalFileNum, _totalRestoreSize, false);
                    }

                    // A cancelled restore never sets IsCompleted, so in that case only the cancel
                    // check above ends the loop.
                    if (recoveryClass.IsCompleted)
                    {
                        iMainForm.CompleteOperation(recoveryClass.LockedFiles, false);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MainForm.OnError(ex);
            }
        }

        /// <summary>
        /// Sets the same flag on all three workers so a cancel reaches whichever run is active.
        /// Passing false is what clears it again, because RecoverFolder does not reset IsCancelled.
        /// Only a live restore thread is aborted; other runs are left to notice the flag.
        /// </summary>
        public void SetCancelStatus(bool cancel)
        {
            _recoverClass.IsCancelled = cancel;
            _backupClass.IsCancelled = cancel;
            _splitClass.IsCancelled = cancel;

            if (cancel)
            {
                if (_restoreThread != null && _restoreThread.IsAlive)
                {
                    _restoreThread.Abort();
                    MainForm.SetBeginAttributes();
                }
            }
        }

        /// <summary>
        /// Uses the same splitter cleanup call, with false, that RecoverFolder makes after its
        /// work.
        /// </summary>
        public void CleanSplit()
        {
            _splitClass.AfterWorkCleaning(false);
        }
    }
}
