/*
 * Handles first-run task setup against the configuration ini. At startup it opens the task
 * creation dialog when no task exists. Its instance methods report whether a last task is recorded
 * and add a new task section filled with default backup settings. A new task is recorded as the
 * last task when none was set.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using CoreLibrary.Config;
using CoreLibrary.Log;

namespace BackupProject
{
    class StartApp
    {
        /// <summary>
        /// Returns true when the application should exit, either because the creation dialog asked
        /// for it or because reading the ini threw.
        /// </summary>
        public static bool StartChecking(string iniFilePath, string appFolder)
        {
            try
            {
                var ini = new IniRw2(iniFilePath);
                string currentTask = ini.Read("LastTask", "TaskName", "");
                // The dialog appears only when there is neither a recorded last task nor any task
                // section.
                if (currentTask == "" && Helpers.GetAllTaskNames(ini).Count == 0)
                {
                    var createTask = new CreateNewTask(iniFilePath) { ShowInTaskbar = true };
                    createTask.ShowDialog();
                    return createTask.ExitApplication;
                }
                return false;
            }
            catch (Exception ex)
            {
                RemoteLog.LogException(ex, true);
                System.Windows.Forms.MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return true;
            }

        }

        /// <summary>
        /// True when no last task is recorded in the ini.
        /// </summary>
        public bool CancelClick(string iniFilePath)
        {
            var ini = new IniRw2(iniFilePath);
            return ini.Read("LastTask", "TaskName", "") == "";
        }

        public bool CreateTask(string folderName, string taskName, int euroBucketIndex, string iniFilePath)
        {
            var ini = new IniRw2(iniFilePath);
            // An existing section with the same name, compared case-sensitively, makes the call
            // return false without writing anything.
            if (ini.ListSections().Any(section => taskName == section))
            {
                return false;
            }
            bool euroBucket = euroBucketIndex == 1;
            ini.Write(taskName, "LocalFolderPath", folderName);
            ini.Write(taskName, "CreateBakFiles", "True");
            ini.Write(taskName, "IgnorList", ".bak;.sys;");
            ini.Write(taskName, "TypesForZip", ".txt;.doc;.rpt;.rtf;.dll;.exe;.mdb;");
            ini.Write(taskName, "SplitFormats", ".mdb;.btr;.accdb;");
            ini.Write(taskName, "PartFileSize", "5");
            ini.Write(taskName, "ThreadsNumber", "5");
            // Stored as whole seconds since the Unix epoch, computed from local time and written
            // with invariant culture.
            ini.Write(taskName, "LastBackupTime", Math.Round((DateTime.Now.Subtract(new DateTime(1970, 1, 1))).
                TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture));
            ini.Write(taskName, "EuroBucket", euroBucket.ToString());
            ini.Write(taskName, "BackupFrequency", "0");
            // The first task created becomes the last task; later ones leave it unchanged.
            if (ini.Read("LastTask", "TaskName", "").Length == 0)
            {
                ini.Write("LastTask", "TaskName", taskName);
            }
            return true;
        }

    }
}
