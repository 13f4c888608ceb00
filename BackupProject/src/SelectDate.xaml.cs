/*
 * Dialog for choosing the moment to restore to, either by picking a commit from a list or by a
 * calendar day plus an HH:mm time. Commit reads the commits from the catalogue when the window
 * initialises. A selected commit takes precedence over the calendar and the time box. RecoveryDate
 * stays DateTime.MinValue, meaning no choice, until a valid moment is produced, and only then does
 * the window close.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Windows;

namespace BackupProject
{
    public partial class SelectDate
    {
        public DateTime RecoveryDate;

        private Configuration _config;
        private Commit _selectCommit;

        public SelectDate(Configuration config)
        {
            _config = config;
            InitializeComponent();

            RecoveryDate = DateTime.MinValue;
            MonthCalendar.SelectedDate = DateTime.Now;
            _selectCommit = null;
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            // While a commit is selected, its exact date is used even if the calendar or time box
            // was edited afterwards.
            RecoveryDate = _selectCommit != null ? _selectCommit.CommitDate : FindRecoveryDate();

            if (RecoveryDate != DateTime.MinValue)
            {
                Close();
            }
        }

        private void CommitListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Deselecting leaves no commit picked, so the calendar and time box are read again.
            _selectCommit = e.AddedItems.Count > 0 ? (Commit)e.AddedItems[0] : null;
            if (_selectCommit == null)
                return;

            MonthCalendar.SelectedDate = _selectCommit.CommitDate;

            // Pads each part to two digits, so 9:05 shows as 09:05, matching the HH:mm format
            // FindRecoveryDate parses. The commit's seconds are not shown.
            string hour = _selectCommit.CommitDate.Hour < 10 ? "0" + _selectCommit.CommitDate.Hour :
                _selectCommit.CommitDate.Hour.ToString();

            string minute = _selectCommit.CommitDate.Minute < 10 ? "0" + _selectCommit.CommitDate.Minute :
                _selectCommit.CommitDate.Minute.ToString();

            TimeTextBox.Text = hour + ":" + minute;
        }

        private void CreateWindow_Initialized(object sender, EventArgs e)
        {
            // The list is filled once, at initialisation, in the order FindCommits returns.
            List<Commit> commits = Commit.FindCommits(_config);

            foreach (var commit in commits)
            {
                CommitListView.Items.Add(commit);
            }
        }

        /// <summary>
        /// Combines the calendar day with the typed time and sets the seconds to 59, so 13:59 gives
        /// 13:59:59 and anything added during that minute falls on or before it. A bad time shows a
        /// message without waiting for it and returns MinValue, which keeps the window open.
        /// </summary>
        private DateTime FindRecoveryDate()
        {
            DateTime curDate = DateTime.MinValue;

            if (MonthCalendar.SelectedDate != null)
            {
                try
                {
                    var selectDate = (DateTime)MonthCalendar.SelectedDate;
                    DateTime textTime = DateTime.ParseExact(TimeTextBox.Text, "HH:mm", CultureInfo.InvariantCulture);
                    curDate = new DateTime(selectDate.Year, selectDate.Month, selectDate.Day, textTime.Hour, textTime.Minute, 59);
                }
                catch (Exception)
                {
                    MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(this, "Error", "Incorrect date format.\r\nExample 13:59");
                }
            }

            return curDate;
        }
    }

    public class Commit
    {
        public long CommitNum { get; set; }
        public DateTime CommitDate { get; set; }
        public string StrCommitDate { get; set; }

        /// <summary>
        /// Throws a FormatException unless the text is exactly yyyy-MM-dd HH:mm:ss. The original
        /// text is also kept unchanged.
        /// </summary>
        public Commit(long commitNum, string commitDate)
        {
            CommitNum = commitNum;
            CommitDate = DateTime.ParseExact(commitDate, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            StrCommitDate = commitDate;
        }

        /// <summary>
        /// The catalogue's commits, newest first, each with its latest add_date.
        /// </summary>
        public static List<Commit> FindCommits(Configuration config)
        {
            string idxDbPath = Path.Combine(config.LocalFolderPath, config.InvisibleDbFolder, config.DatabaseName);
            List<Commit> commits = new List<Commit>();

            using (SQLiteConnection sqlCon = new SQLiteConnection(string.Format("Data Source={0};", idxDbPath)))
            {
                sqlCon.Open();

                // For example, a current version of 3 makes the loop query commits 2, 1 and 0. A
                // commit number with no rows adds no entry.
                long maxCommit = Helpers.FindCommitCurrVersion(sqlCon) - 1; //because commit_num start with 0

                for (long i = maxCommit; i >= 0; i--)
                {
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM files WHERE commit_num = @commit ORDER BY add_date DESC LIMIT 1", sqlCon))
                    {
                        cmd.Parameters.AddWithValue("@commit", i);

                        using (SQLiteDataReader record = cmd.ExecuteReader())
                        {
                            if (record.HasRows)
                            {
                                record.Read();

                                commits.Add(new Commit(i, (string)record["add_date"]));
                            }
                        }
                    }
                }
            }

            return commits;
        }
    }
}
