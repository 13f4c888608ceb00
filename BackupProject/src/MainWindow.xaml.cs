/*
 * Main window that starts backup, restore and estimate runs and shows their progress. Buttons call
 * EstimateData, which checks keys and storage through Helpers and then hands work to Processor or,
 * for restores, asks for a date first. The IMainForm methods are the callbacks for the Processor
 * and AutoBackup objects that receive this window at construction. Each callback goes through
 * NiceInvoke, so controls are touched only on the window's dispatcher thread. Configuration is
 * read, storage chosen and Processor and AutoBackup created once the window has loaded, while
 * minimizing hides the window and bindable commands show, hide or exit it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using BackupProject.Interface;
using BackupProject.Storage;
using CoreLibrary;
using CoreLibrary.Log;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace BackupProject
{
    public partial class MainWindow : MetroWindow, IMainForm, IBackup
    {
        /// <summary>
        /// Shared by every dialog and by Processor and AutoBackup; SetMainProperties reloads it
        /// after the settings or task dialogs.
        /// </summary>
        readonly Configuration _config;
        /// <summary>
        /// Null until Window_Loaded succeeds, like _processor and _autoBackup.
        /// </summary>
        IStorage _storage;
        Processor _processor;
        AutoBackup _autoBackup;
        /// <summary>
        /// Stays true until Window_Loaded has built all objects, so MetroWindow_Closing never
        /// reaches _processor or _autoBackup while they are null.
        /// </summary>
        bool _noActionOnCloseForm;
        /// <summary>
        /// Always the same object as this; set as Owner of each dialog so they open over this
        /// window.
        /// </summary>
        readonly MainWindow _mainForm;

        public MainWindow(string iniPath, bool startHidden)
        {
            InitializeComponent();
            // Appends the formatted application version to the title text already set in XAML.
            ProgramNameBlock.Text += CommonTools.StrVersion(App.Version);
            _mainForm = this;
            _config = new Configuration(iniPath);
            _noActionOnCloseForm = true; //без этого при загрузке окна сработает событие MetroWindow_Closing

            // Hidden windows can be brought back through ShowWindowCommand.
            if (startHidden)
                Visibility = Visibility.Hidden;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Order matters: properties must be loaded before LocalFolderStorage is read, and
                // Processor must exist before AutoBackup, which receives it.
                _config.SetMainProperties();
                // An empty LocalFolderStorage selects ServerFile; any other value selects
                // LocalStorage.
                _storage = _config.LocalFolderStorage == "" ? (IStorage)new ServerFile(_config) : new LocalStorage(_config);
                _processor = new Processor(this, _config); 
                _autoBackup = new AutoBackup(_config, _processor, this); 
                SetBeginAttributes();
                // Reached only when every step above succeeded; after an exception the flag stays
                // true and closing skips the cancel and abort steps.
                _noActionOnCloseForm = false;
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
        }

        /// <summary>
        /// Метод вызывается перед выполнением операции и после, сбрасывает состояние объектов к базовым
        /// </summary>
        public void SetBeginAttributes()
        {
            // Shows the configured backup folder and task name, zeroes all progress output and
            // unlocks the buttons.
            NiceInvoke(() =>
            {
                Cursor = Cursors.Arrow;
                BackupFolderTextBox.Text = _config.LocalFolderPath;
                TaskNameTextBox.Text = _config.TaskName;
                ProgressLabel.Content = "";
                LoadLabel.Content = "";
                ProgressBar.IsIndeterminate = false;
                ProgressBarText.Text = "0%";
                ProgressBar.Value = 0;
                SetButtonsEnabled(true);
            });
        }

        /// <summary>
        /// Метод записи информации в элементы управления формы
        /// </summary>
        /// <param name="labelContent"></param>
        /// <param name="progressLabel"></param>
        /// <param name="delOperation"></param>
        public void SetContent(string labelContent, string progressLabel, bool delOperation)
        {
            // When delOperation is false the cursor and progress bar keep whatever state they
            // already had; only the text fields change.
            NiceInvoke(() =>
            {
                if (delOperation)
                {
                    Cursor = Cursors.Wait;
                    ProgressBar.IsIndeterminate = true;
                }
                ProgressBarText.Text = labelContent;
                ProgressLabel.Content = progressLabel;
                LoadLabel.Content = "";
            });
        }

        /// <summary>
        /// Сообщение о завершении резервного копирования или восстановления
        /// </summary>
        public void CompleteOperation(List<string> lockedFiles, bool autoBackupOperation)
        {
            // The lambda is async, so Invoke returns at the first await and the completion message
            // finishes on the UI thread afterwards.
            NiceInvoke(async () =>
            {
                SetButtonsEnabled(true);
                Cursor = Cursors.Arrow;
                ProgressBar.Value = 0;
                ProgressBarText.Text = "0%";
                ProgressBar.IsIndeterminate = false;
                ProgressLabel.Content = "Successful operation";
                LoadLabel.Content = "";
                // Clears the cancel flag so the next run does not start already cancelled.
                _processor.SetCancelStatus(false);

                // Files that could not be processed are listed in a dialog before the completion
                // message.
                if (lockedFiles.Count > 0)
                {
                    var fl = new FileList(false, false, true) { Owner = _mainForm };
                    fl.SetData(0, lockedFiles);
                    fl.ShowDialog();
                }

                // Automatic backups finish without the message box; only the locked-file list can
                // appear for them.
                if (!autoBackupOperation)
                    await DialogManager.ShowMessageAsync(this, "Information", "Operation successfully completed");
            });
        }

        /// <summary>
        /// Single entry for all four buttons: preview selects estimate-only, backupOperation
        /// selects backup over restore, autoBackupOperation suppresses the completion message
        /// later.
        /// </summary>
        public void EstimateData(bool preview, bool backupOperation, bool autoBackupOperation)
        {
            NiceInvoke(() =>
            {
                try
                {
                    // Busy state is set first: wait cursor, running bar, buttons locked and Cancel
                    // enabled.
                    Cursor = Cursors.Wait;
                    ProgressBar.IsIndeterminate = true;
                    SetButtonsEnabled(false);
                    ProgressLabel.Content = "Checking server status";
                    // Held true around the key and storage check, as it is around the task and
                    // settings dialogs.
                    _processor.IsWindowWork = true;

                    // When the check fails, the UI returns to idle and no analysis starts.
                    if (!Helpers.CheckAndSetDatabaseWithKeys(_config, _storage, _mainForm))
                    {
                        SetBeginAttributes();
                        return;
                    }

                    _processor.IsWindowWork = false;
                    // Clears any cancel request left from an earlier run before new work starts.
                    _processor.SetCancelStatus(false);
                    ProgressLabel.Content = "Analyzing data...";

                    if (backupOperation)
                    {
                        ProgressBarText.Text = "Backing up";
                        // For a real backup the analysis also starts the transfer, so
                        // AfterEstimate has nothing to start for backups.
                        _processor.AnalyzeOrBackup(_config, _storage, preview, autoBackupOperation); //анализ данных для резервного копирования
                    }
                    else
                    {
                        ProgressBarText.Text = "Recovering";
                        // Restores first need a date, so the flow continues in StartRestore.
                        StartRestore(preview);
                    }
                }
                catch (Exception ex)
                {
                    SetBeginAttributes();
                    OnError(ex);
                }
            });
        }

        /// <summary>
        /// Receives the analysis result: operationLength is the total size and namesToBackup the
        /// file list shown in the FileList dialog.
        /// </summary>
        public void AfterEstimate(long operationLength, int filesNumber, List<string> namesToBackup, bool preview, bool isBackup)
        {
            NiceInvoke(() =>
            {
                try
                {
                    Cursor = Cursors.Arrow;
                    ProgressBar.IsIndeterminate = false;
                    ProgressBarText.Text = "0%";
                    // Example: a backup estimate with 12 files shows "Files to backup: 12".
                    ProgressLabel.Content = isBackup ? "Files to backup: " : "Files to restore: ";
                    ProgressLabel.Content += filesNumber.ToString();

                    if (!preview)
                    {
                        if (!isBackup)
                        {
                            var fl = new FileList(false, false, false) { Owner = _mainForm };
                            fl.SetData(operationLength, namesToBackup);
                            fl.ShowDialog();

                            // A confirmed date starts the restore thread; otherwise the date
                            // dialog opens again through StartRestore.
                            if (fl.RestoreDate)
                                _processor.RunRestoreThread(_config, _storage);
                            else
                                StartRestore(preview); //заново запускаем восстановление
                        }
                        //для резервного копирования запуск потока уже совершен в методе анализа данных
                    }
                    else
                    {
                        // Preview only lists files, so the buttons are unlocked before the list is
                        // shown.
                        SetButtonsEnabled(true);
                        ProgressBarText.Text = "0%";
                        var fileList = new FileList(isBackup, true, false) { Owner = _mainForm };
                        fileList.SetData(operationLength, namesToBackup);
                        fileList.ShowDialog();
                    }

                    namesToBackup = new List<string>();
                }
                catch (Exception ex)
                {
                    OnError(ex);
                }
            });
        }

        /// <summary>
        /// Progress callback: loadedData of totalSize bytes done, uploadedFileNum of filesNumber
        /// files done.
        /// </summary>
        public void StatusUpdate(long loadedData, int uploadedFileNum, int filesNumber, long totalSize, bool isBackup)
        {
            NiceInvoke(() =>
            {
                try
                {
                    Cursor = Cursors.Arrow;
                    ProgressBar.IsIndeterminate = false;
                    // Example: loadedData 512, totalSize 2048 gives 512 / 2048 * 100 = 25, so the
                    // bar shows 25.
                    ProgressBar.Value = (int)((double)loadedData / totalSize * 100);
                    ProgressBarText.Text = isBackup ? "Backing up: " : "Recovering: ";
                    ProgressBarText.Text += ProgressBar.Value.ToString(CultureInfo.InvariantCulture) + "%";
                    ProgressLabel.Content = isBackup ? "Uploaded " : "Download ";
                    ProgressLabel.Content += uploadedFileNum + " of " + filesNumber;
                    // The size text comes from Helpers.FindLengthDimension.
                    LoadLabel.Content = Helpers.FindLengthDimension(loadedData, totalSize);
                }
                catch (Exception ex)
                {
                    // Unlike OnError, a failure here is logged and shown but does not cancel the
                    // run or reset the controls.
                    RemoteLog.LogException(ex, true);
                    DialogManager.ShowMessageAsync(this, "Error", ex.Message);
                }
            });
        }

        /// <summary>
        /// Формирует запрос на восстановление, создает списки файлов в соответствии с выбранной датой, также проводит расчет необходимого дискового пространства
        /// </summary>
        /// <param name="preview"></param>
        private void StartRestore(bool preview)
        {
            // Runs on the UI thread; callers are already inside NiceInvoke or on the dispatcher.
            Cursor = Cursors.Wait;
            ProgressBar.IsIndeterminate = true;
            var selectDate = new SelectDate(_config) { Owner = _mainForm };
            selectDate.ShowDialog();

            // DateTime.MinValue means the dialog closed without a chosen date.
            if (selectDate.RecoveryDate != DateTime.MinValue)
            {
                _processor.RecoveryDate = selectDate.RecoveryDate;
                // The date must be set on Processor before the analysis that uses it.
                _processor.AnalyseDataForRecovery(_config, preview);
            }
            else
            {
                // With no date the prepared restore is dropped and the UI returns to idle.
                _processor.CleanSplit();
                SetBeginAttributes();
            }
        }

        private void SetButtonsEnabled(bool isEnabled)
        {
            SelectTaskButton.IsEnabled = isEnabled;
            SettingsButton.IsEnabled = isEnabled;
            EstimateBackupButton.IsEnabled = isEnabled;
            EstimateRestoreButton.IsEnabled = isEnabled;
            BackupButton.IsEnabled = isEnabled;
            RestoreButton.IsEnabled = isEnabled;
            // Cancel is always the opposite of the other buttons: usable only while a run is in
            // progress.
            CancelButton.IsEnabled = !isEnabled;
        }

        /// <summary>
        /// Обработчик ошибок всей программы
        /// </summary>
        /// <param name="ex"></param>
        public void OnError(Exception ex)
        {
            // Used from Window_Loaded and from other threads, so it runs through NiceInvoke like
            // the callbacks.
            NiceInvoke(async () =>
            {
                try
                {
                    // _processor is null when the error comes from Window_Loaded before Processor
                    // was built.
                    if (_processor != null) 
                        _processor.SetCancelStatus(true);
                    RemoteLog.LogException(ex, true);
                    await DialogManager.ShowMessageAsync(this, "Error", ex.Message);
                    // Controls are reset only after the user dismisses the error dialog.
                    SetBeginAttributes();
                }
                catch (Exception e)
                {
                    // If reporting itself fails, the error is logged, a plain message box is shown
                    // and the application shuts down.
                    RemoteLog.LogException(e, true);
                    MessageBox.Show("Fatal Error");
                    Application.Current.Shutdown();
                }
            });
        }

        private void BackupButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Real backup, started by the user.
            EstimateData(false, true, false);
        }

        private void RestoreButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Real restore, started by the user.
            EstimateData(false, false, false);
        }

        private void EstimateBackupButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Backup estimate only.
            EstimateData(true, true, false);
        }

        private void EstimateRestoreButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Restore estimate only.
            EstimateData(true, false, false);
        }

        private void SelectTaskButton1_Click(object sender, RoutedEventArgs e)
        {
            _processor.IsWindowWork = true;
            var selectTask = new SelectTask(_config) { Owner = _mainForm };
            selectTask.ShowDialog();
            _processor.IsWindowWork = false;

            // Settings are reloaded only when the task selection changed.
            if (selectTask.IsChanged)
            {
                _config.SetMainProperties();
                SetBeginAttributes();
            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            _processor.IsWindowWork = true;
            var settingsWindow = new SettingsWindow(_config) { Owner = _mainForm };
            settingsWindow.ShowDialog();
            _processor.IsWindowWork = false;
            // Unlike task selection, settings are always reloaded after the dialog closes.
            _config.SetMainProperties();
            SetBeginAttributes();
        }

        /// <summary>
        /// Прерывание операции
        /// </summary>
        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Busy feedback only while Processor reports work in progress; the cancel flag is set
            // in every case.
            if (_processor.IsWorking)
            {
                Cursor = Cursors.Wait;
                ProgressLabel.Content = "";
                ProgressBarText.Text = "Cancelling";
                ProgressBar.IsIndeterminate = true;
            }
            _processor.SetCancelStatus(true);
        }

        /// <summary>
        /// Invoke runs the action on the window's dispatcher thread and blocks the caller until it
        /// returns; before the window is initialized the action is dropped without running.
        /// </summary>
        private void NiceInvoke(Action action)
        {
            if (IsInitialized)
                Dispatcher.Invoke(DispatcherPriority.Render, action);
        }

        private void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Skipped while the flag is set, since _processor and _autoBackup are still null then.
            if (!_noActionOnCloseForm)
            {
                _processor.SetCancelStatus(true); 
                // Stops the AutoBackup tracking thread when the window closes.
                _autoBackup.TrackingThread.Abort();
            }
        }

        protected override void OnStateChanged(EventArgs e)
        {
            // Minimizing restores the normal state and hides the window, so it leaves the taskbar
            // instead of staying minimized; base handling runs only for other states.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
                Hide();
            }
            else
                base.OnStateChanged(e);
        }

        public ICommand ShowWindowCommand
        {
            get
            {
                // Each get returns a new command object; it shows the window and brings it to the
                // front.
                return new DelegateCommand
                {
                    CommandAction = () =>
                    {
                        Show();
                        Activate();
                    }
                };
            }
        }
        public ICommand HideWindowCommand
        {
            get
            {
                // Hides the window without ending the application.
                return new DelegateCommand { CommandAction = () => Hide() };
            }
        }
        public ICommand ExitApplicationCommand
        {
            get
            {
                // Runs the closing steps before Close; the handler ignores its arguments, so
                // passing null is fine.
                return new DelegateCommand
                {
                    CanExecuteFunc = () => true,
                    CommandAction = () =>
                    {
                        MetroWindow_Closing(null, null);
                        Close();
                    }
                };
            }
        }
    }
}
