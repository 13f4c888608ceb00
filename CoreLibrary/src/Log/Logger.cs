/*
 * Appends timestamped lines to a log file that is split by day. The path is the folder that
 * Pathes.GetAppFolder returns for AppName, then Logs, then a folder named
 * month.day.two-digit-year, then AppName.log. TransformException builds the message text that the
 * visual loggers also use. LogLevelExtensions maps levels to short labels and numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CoreLibrary.LicenseModules;

namespace CoreLibrary.Log
{
    public class Logger
    {
        /// <summary>
        /// Used for both the app folder lookup and the log file name, so set it before the first
        /// LogMsg call; until then files are named undefined.log.
        /// </summary>
        public static string AppName { get; set; }

        static Logger()
        {
            AppName = "undefined";
        }

        private static void list_to_file(string filename, List<string> input, FileMode fileMode)
        {
            list_to_file(filename, input, fileMode, Encoding.UTF8);
        }

        /// <summary>
        /// FileMode.Append creates the file when it is missing and adds to the end when it exists.
        /// A null list returns before any file is opened.
        /// </summary>
        private static void list_to_file(string filename, List<string> input, FileMode fileMode, Encoding encoding)
        {
            if (input == null) return;
            using (FileStream f_list = new FileStream(filename, fileMode, FileAccess.Write))
            using (StreamWriter sw = new StreamWriter(f_list, encoding))
            {
                foreach (string a in input)
                    sw.WriteLine(a);
            }
        }

        /// <summary>
        /// Uses a 24-hour clock with seconds; each log line starts with this stamp followed by ":
        /// ".
        /// </summary>
        public static string get_cur_date()
        {
            return string.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now);
        }

        /// <summary>
        /// Adds the source only when it is non-empty. For example, message "Timeout" with source
        /// "Upload" gives "Timeout; Source: Upload". Only the message is kept, not the stack trace.
        /// </summary>
        public static string TransformException(Exception ex, string source = "")
        {
            var exceptMessage = ex.Message;

            if (!string.IsNullOrEmpty(source))
            {
                exceptMessage += "; Source: " + source;
            }

            return exceptMessage;
        }

        public static void LogException(Exception ex)
        {
            LogMsg(TransformException(ex));
        }

        /// <summary>
        /// Every exception, including failures to create the folder or open the file, is caught and
        /// ignored, so logging never throws to the caller.
        /// </summary>
        public static void LogMsg(string msg)
        {
            try
            {
                string dtString = string.Format("{0:MM.dd.yy}", DateTime.Now);
                var logFolderName = Pathes.GetAppFolder(AppName);

                var dir = Path.Combine(logFolderName, "Logs", dtString);
                Directory.CreateDirectory(dir);
                var logName = Path.Combine(dir, AppName + ".log");

                List<string> list = new List<string>(1);
                msg = get_cur_date() + ": " + msg;
                list.Add(msg);
                list_to_file(logName, list, FileMode.Append);
            }
            catch
            {
                
            }
        }
    }

    public static class LogLevelExtensions
    {
        /// <summary>
        /// Info and Normal both become "info"; an undefined enum value also falls back to "info".
        /// </summary>
        public static string ToFriendlyString(this LogLevel me)
        {
            switch (me)
            {
                case LogLevel.Info:
                    return "info";
                case LogLevel.Normal:
                    return "info";
                case LogLevel.Warning:
                    return "warn";
                case LogLevel.Error:
                    return "error";
            }

            return "info";
        }

        /// <summary>
        /// Collapses four levels into three numbers: Info and Normal give 0, Warning 1 and Error 2,
        /// and any undefined value gives 0.
        /// </summary>
        public static int ToFriendlyInt(this LogLevel me)
        {
            switch (me)
            {
                case LogLevel.Info:
                    return 0;
                case LogLevel.Normal:
                    return 0;
                case LogLevel.Warning:
                    return 1;
                case LogLevel.Error:
                    return 2;
            }

            return 0;
        }
    }
}
