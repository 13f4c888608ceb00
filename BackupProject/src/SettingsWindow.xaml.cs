/*
 * Edits the settings of the currently selected backup task in the shared configuration. Fields are
 * filled from that task's ini section, written back to the same section after validation, and
 * refilled whenever the task selection dialog changes the task. Extension lists are normalized to
 * the .ext; form. Backup frequency is shown in hours but stored in seconds.
 */
using System;
using System.Windows;
using CoreLibrary;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace BackupProject
{
    public partial class SettingsWindow
    {
        public bool IsChanged;
        private readonly Configuration _config;
        private string _taskName;

        public SettingsWindow(Configuration config)
        {
            InitializeComponent();
            _config = config;
            AccountName.Text = _config.OpenIniFile.Read("Account", "AccountCode", "");
            SetAllParameters();
        }

        private void SetAllParameters()
        {
            // The task name fixes which ini section later saves write to, so it must be refreshed
            // whenever the configuration's task changes.
            _taskName = _config.TaskName;
            AccountName.Text = _config.AccountCode;
            CreateBakFiles.IsChecked = _config.CreateBakFiles;
            IgnorList.Text = _config.OpenIniFile.Read(_taskName, "IgnorList", "");
            ArchivedFormats.Text = _config.OpenIniFile.Read(_taskName, "TypesForZip", "");
            ThreadsNumberBox.Text = _config.LoadThreadsNumber.ToString();
            int secs;
            // A missing or non-numeric stored value shows as 0 hours.
            if (!Int32.TryParse(_config.OpenIniFile.Read(_taskName, "BackupFrequency", ""), out secs))
            {
                secs = 0;
            }
            // Integer division drops partial hours: 5400 seconds shows as 1.
            BackupFrequencyBox.Text = (secs / 60 / 60).ToString();
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            bool errors = false;
            string ignorFormats = MakeCorrectFormat(IgnorList.Text);
            string archivedFormats = MakeCorrectFormat(ArchivedFormats.Text);
            int threadsNumber;
            // Both fields are checked before deciding, so each bad field gets its own message, and
            // the window stays open while any error exists.
            if (!Int32.TryParse(ThreadsNumberBox.Text, out threadsNumber))
            {
                DialogManager.ShowMessageAsync(this, "Error", "Incorrect number of threads");
                errors = true;
            }
            int backupFrequency;
            if (!Int32.TryParse(BackupFrequencyBox.Text, out backupFrequency))
            {
                DialogManager.ShowMessageAsync(this, "Error", "Incorrect backup frequency");
                errors = true;
            }

            if (!errors)
            {
                _config.OpenIniFile.Write(_taskName, "CreateBakFiles", CreateBakFiles.IsChecked.ToString());
                _config.OpenIniFile.Write(_taskName, "IgnorList", ignorFormats);
                _config.OpenIniFile.Write(_taskName, "TypesForZip", archivedFormats);
                _config.OpenIniFile.Write(_taskName, "ThreadsNumber", threadsNumber.ToString());
                // Hours go back to seconds, so 2 is stored as 7200.
                _config.OpenIniFile.Write(_taskName, "BackupFrequency", (backupFrequency * 60 * 60).ToString());
                Close();
            }
        }

        /// <summary>
        /// Keeps only the pieces after a dot in each ;-separated item, each turned into .piece;.
        /// For example, " .txt; doc;.a.b;" becomes ".txt;.a;.b;". Items without a dot are dropped,
        /// and empty input returns an empty string.
        /// </summary>
        private string MakeCorrectFormat(string inputFormats)
        {
            string correctFormats = "";
            inputFormats = inputFormats.Replace(" ", "");
            if (inputFormats.Length > 0)
            {
                if (inputFormats[0] == ';')
                    inputFormats = inputFormats.Remove(0, 1);
            }
            if (inputFormats.Length > 0)
            {
                if (inputFormats[inputFormats.Length-1] == ';')
                    inputFormats = inputFormats.Remove(inputFormats.Length - 1, 1);
            }
            var splitFormats = inputFormats.Split(';');
            foreach (var format in splitFormats)
            {
                var subSplitFormats = format.Split('.');
                var isFirst = true;
                foreach (var sFormat in subSplitFormats)
                {
                    if (isFirst)
                        isFirst = false;
                    else if (sFormat.Length > 0)
                        correctFormats += "." + sFormat + ";";
                }
            }
            return correctFormats;
        }

        private void SelectTaskButton_Click(object sender, RoutedEventArgs e)
        {
            var selectTaskWindow = new SelectTask(_config) { Owner = this };
            selectTaskWindow.ShowDialog();
            if (selectTaskWindow.IsChanged)
            {
                // The configuration reloads first so SetAllParameters picks up the newly chosen
                // task name and its section.
                _config.SetMainProperties();
                SetAllParameters();
            }
        }
    }
}
