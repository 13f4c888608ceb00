/*
 * Gives the program's folders: the executable's base directory and a per-user folder under
 * application data named after the app. The name stays "undefined" until SetAppName is called.
 * GetAppFolder creates the folder on each call if it is missing.
 */
using System;
using System.IO;

namespace CoreLibrary
{
    public static class Pathes
    {
        private static string _appName = "undefined";

        public static void SetAppName(string appName)
        {
            _appName = appName;
        }

        public static string GetExeFolder()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static string GetAppFolder()
        {
            return GetAppFolder(_appName);
        }

        /// <summary>
        /// The user's application-data folder named after the app; it is created when missing.
        /// </summary>
        public static string GetAppFolder(string appName)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName);
            // CreateDirectory does nothing when the folder exists.
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
