/*
 * A dialog that collects a folder and a task name, passes them with EuroBucket's selected index
 * and the ini path to StartApp.CreateTask, and on success closes with the name left in
 * CreatedTaskName. The Exit button and the closing handler both ask StartApp.CancelClick and leave
 * its answer in ExitApplication, for the code that opened the window to read.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using MahApps.Metro.Controls.Dialogs;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace BackupProject
{
    /// <summary>
    /// Interaction logic for CreateNewTask.xaml
    /// </summary>
    public partial class CreateNewTask
    {
        /// <summary>
        /// Read by the opener after the window closes; false until a cancel path sets it from
        /// StartApp.CancelClick.
        /// </summary>
        public bool ExitApplication;
        public string CreatedTaskName;

        private readonly StartApp _startApp;
        private readonly string _iniFilePath;

        public CreateNewTask(string iniFilePath)
        {
            InitializeComponent();
            _iniFilePath = iniFilePath;

            _startApp = new StartApp();

            ExitApplication = false;

            CreatedTaskName = "";
        }

        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // When both boxes are empty, none of the branches match, so the click does nothing.
            if (BackupFolderBox.Text.Length == 0 && TaskNameBox.Text.Length != 0)
            {
                await this.ShowMessageAsync("Error", "Please select the folder");
            }
            else if (TaskNameBox.Text.Length == 0 && BackupFolderBox.Text.Length != 0)
            {
                await this.ShowMessageAsync("Error", "Please enter task name");
            }
            else if (BackupFolderBox.Text.Length != 0 && TaskNameBox.Text.Length != 0)
            {
                // A false return is shown to the user as a duplicate task name, and the window
                // stays open so the name can be changed.
                if (_startApp.CreateTask(BackupFolderBox.Text, TaskNameBox.Text, EuroBucket.SelectedIndex, _iniFilePath))
                {
                    CreatedTaskName = TaskNameBox.Text;
                    Close();
                }
                else
                {
                    string message = "Current task name already exists. Please change the task name";
                    await this.ShowMessageAsync("Error", message);
                }
            }
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            ExitApplication = _startApp.CancelClick(_iniFilePath);
            Close();
        }

        private void SelectFolderButton_Click(object sender, RoutedEventArgs e)
        {
            var chosenDir = ChooseDirectory();

            if (!string.IsNullOrWhiteSpace(chosenDir))
            {
                BackupFolderBox.Text = chosenDir;
            }
        }

        /// <summary>
        /// Returns an empty string when the dialog is cancelled, which the caller treats as no
        /// choice, so the previous folder text is kept.
        /// </summary>
        private static string ChooseDirectory()
        {
            var folderDialog = new FolderBrowserDialog
                                   {
                                       Description = "Select the output folder"
                                   };

            if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return string.Empty;

            return folderDialog.SelectedPath;
        }

        private void CreateWindow_Closing(object sender, CancelEventArgs e)
        {
            // Takes the same exit decision as the Exit button, so closing the window another way
            // reports the same choice.
            ExitApplication = _startApp.CancelClick(_iniFilePath);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TaskNameBox.Focus();
        }
    }
}
