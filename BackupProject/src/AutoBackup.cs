using System.Threading;
using BackupProject.Interface;

namespace BackupProject
{
    /// <summary>
    /// Starts a backup once BackupFrequency seconds have passed since the last one, while the
    /// program is neither busy nor showing a dialog. A frequency of 0 means never.
    /// </summary>
    class AutoBackup
    {
        public readonly Thread TrackingThread;

        public AutoBackup(Configuration config, Processor processor, IBackup mainForm)
        {
            TrackingThread = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(1000);
                    if (config.BackupFrequency > 0 && Configuration.NowSeconds() - config.LastBackupTime >= config.BackupFrequency
                        && !processor.IsWorking && !processor.IsWindowWork)
                    {
                        mainForm.EstimateData(false, true, true);
                    }
                }
            }) { IsBackground = true };
            TrackingThread.Start();
        }
    }
}
