/*
 * Lets the user choose the active task from the task names in the configuration's INI file, or
 * create a new one. On load and after each creation the list is refilled and IsChanged is cleared.
 * Confirming writes the chosen name under LastTask/TaskName, so the caller can check IsChanged
 * once the window closes.
 */
namespace BackupProject
{
    using System.Windows;
    using System.Windows.Controls;

    using MahApps.Metro.Controls;

    public partial class SelectTask : MetroWindow
    {
        private readonly Configuration _config;

        /// <summary>
        /// Becomes true only when a different task name was saved, and is reset on every list
        /// refill.
        /// </summary>
        public bool IsChanged = false;

        public SelectTask(Configuration config)
        {
            _config = config;
            InitializeComponent();
        }

        private void SelectTaskButton_Click(object sender, RoutedEventArgs e)
        {
            // Comparing with the stored name first means picking the same task writes nothing and
            // leaves IsChanged false.
            if (this._config.OpenIniFile.Read("LastTask", "TaskName", "") != SelectTaskBox.Text)
            {
                this._config.OpenIniFile.Write("LastTask", "TaskName", SelectTaskBox.Text);
                IsChanged = true;
            }

            this.Close();
        }

        private void CreatTaskButton_Click(object sender, RoutedEventArgs e)
        {
            var inputBox = new CreateNewTask(_config.IniFilePath) { Owner = this };
            inputBox.ShowDialog();

            // An empty name means no task was created, so the configured task stays selected.
            string focusedTask = inputBox.CreatedTaskName != "" ? inputBox.CreatedTaskName : this._config.TaskName;

            SetBeginAttributes(focusedTask);
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        public void SetBeginAttributes(string focusedTask)
        {
            SelectTaskBox.Items.Clear();

            foreach (var taskName in Helpers.GetAllTaskNames(this._config.OpenIniFile))
            {
                SelectTaskBox.Items.Add(taskName);
            }

            SelectTaskBox.Text = focusedTask;
            IsChanged = false;
        }

        private void CreateWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SetBeginAttributes(this._config.TaskName);
        }
    }
}
