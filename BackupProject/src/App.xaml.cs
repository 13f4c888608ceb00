/*
 * Starts the backup program as a single instance. A named mutex turns away a second launch. The
 * logging and path helpers get the program name and version, and the license module starts. The
 * ini next to the executable then decides whether the main window shows, hides for a tray start,
 * or closes. Unhandled UI-thread exceptions are logged remotely and shown before default crash
 * handling runs.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using BackupProject.Util;
using CoreLibrary;
using CoreLibrary.Config;
using CoreLibrary.Log;
using MessageBox = System.Windows.MessageBox;


namespace BackupProject
{
    public partial class App : Application
    {
        public const string ProgramName = "Backup";
        public const int Version = 107;
        /// <summary>
        /// Kept in a field so the owned mutex stays referenced for the life of the app, and a later
        /// launch finds the name already created.
        /// </summary>
        private Mutex _myMutex;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            bool onlyInstance;
            _myMutex = new Mutex(true, "MyCoolBackupSystem", out onlyInstance);
            if (!onlyInstance)
            {
                MessageBox.Show("Backup System is already running...");
                Current.Shutdown();
                return;
            }

            Logger.AppName = ProgramName;
            Pathes.SetAppName(ProgramName);
            RemoteLog.AppVersion = Version;

            bool haveLicenseError;
            LicenseStarter.StartLicenseModule(out haveLicenseError);

            string iniFilePath = Path.Combine(Pathes.GetExeFolder(), "configurations.ini");
            // Tray mode needs the first argument to be exactly tray; any other argument is
            // ignored.
            bool justTray = e.Args.Length >= 1 && e.Args[0] == "tray";

            var mainWindow = new MainWindow(iniFilePath, justTray);
            // True means setup failed or asked to exit, so the window already built is closed
            // instead of shown.
            bool needExitApplication = StartApp.StartChecking(iniFilePath, Pathes.GetAppFolder());

            if (!needExitApplication)
            {
                // Show sets the window visible, so a tray start hides it again once it is built.
                mainWindow.Show();
                if (justTray)
                    mainWindow.Hide();
            }
            else
                mainWindow.Close();
        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Exception ex = e.Exception;
            var errMsg = ex.ToString();
            RemoteLog.LogMsg(errMsg, LogLevel.Error, true);
            MessageBox.Show(errMsg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Thread.Sleep(2000);
            // Leaving Handled false lets WPF treat the exception as unhandled, so the process ends
            // after the two-second pause.
            e.Handled = false;
        }
    }
}
