/*
 * Holds the current task's settings and the program's fixed names, extensions and counts. The
 * constructor only opens the ini file through IniRw2. SetMainProperties fills the task fields and
 * must run before they are used; it can run again to pick up edits, as the tests do after writing
 * PartFileSize. Every read goes to the file again through IniRw2. UpdateLastBackupTime writes the
 * last backup time back at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CoreLibrary;
using CoreLibrary.Config;
using CoreLibrary.Log;

namespace BackupProject
{
    /// <summary>
    /// The current task's settings from configurations.ini, and the program's fixed values.
    /// </summary>
    public class Configuration
    {
        // The key the S3 keys are XOR-encrypted with in the ini (Helpers writes them, ReadKey reads them).
        public const string KeysXorKey = "XOR_KEY_PLACEHOLDER";

        public readonly string IniFilePath;
        public readonly IniRw2 OpenIniFile;

        /// <summary>
        /// Fixed values are combined with LocalFolderPath elsewhere, as in resources\files.db for
        /// the catalogue.
        /// </summary>
        public readonly string DatabaseName = "files.db";
        public readonly string InvisibleDbFolder = "resources";
        public readonly string TempFolderForLoad = "BackupTemp";
        public readonly string SplitFilesFolder = "split_files";
        public readonly string SplitCrcFileName = "crc32.txt";
        /// <summary>
        /// Bytes appended to a split database file's last part.
        /// </summary>
        public readonly byte[] SplitFileEndPoint = Encoding.ASCII.GetBytes("#END_OF_SPLIT_FILE#");
        public readonly string TempExt = ".tmp";
        public readonly string CompressExt = ".gz";
        public readonly string EncryptExt = ".enc";
        public readonly string SplitExt = ".part";
        public readonly byte[] Salt = Encoding.ASCII.GetBytes("BackupSystemSalt");
        public readonly int Iterations = 1000;
        public readonly long DbCopiesCount = 5;

        /// <summary>
        /// Filled only by SetMainProperties; null or zero before it runs.
        /// </summary>
        public string TaskName;
        public string LocalFolderPath;
        public string AccountCode;
        public string AccessKey;
        public string SecretKey;
        public string BucketName;
        public string S3ServiceUrl;
        public string LocalFolderStorage;
        public bool CreateBakFiles;
        public List<string> IgnorList;
        public List<string> TypesForZip;
        public List<string> SplitFormats;
        public int SplitFileSizeMb;
        public int LoadThreadsNumber;
        /// <summary>
        /// Seconds between automatic backups; 0 turns them off.
        /// </summary>
        public long BackupFrequency;
        /// <summary>
        /// Seconds since 1970-01-01 in local time, as NowSeconds gives them.
        /// </summary>
        public long LastBackupTime;

        public Configuration(string iniFilePath)
        {
            IniFilePath = iniFilePath;
            OpenIniFile = new IniRw2(iniFilePath);
        }

        /// <summary>
        /// Re-reads the current task ([LastTask] TaskName), the account and the keys.
        /// </summary>
        public void SetMainProperties()
        {
            // Read first because all task-level keys live in a section named after the task.
            TaskName = OpenIniFile.Read("LastTask", "TaskName", "");
            LocalFolderPath = OpenIniFile.Read(TaskName, "LocalFolderPath", "");
            // When the ini has no account code, the value RemoteLog holds at this moment is used.
            AccountCode = OpenIniFile.Read("Account", "AccountCode", RemoteLog.AccountCode);
            // Keys are kept in the General section, XOR-encrypted and Base64-encoded.
            AccessKey = ReadKey("AccessKey");
            SecretKey = ReadKey("SecretKey");
            S3ServiceUrl = OpenIniFile.Read("General", "S3ServiceUrl", "");
            LocalFolderStorage = OpenIniFile.Read("General", "LocalFolderStorage", "");
            // Only the exact text True picks the other bucket; any other value picks the default
            // one.
            BucketName = OpenIniFile.Read(TaskName, "EuroBucket", "False") == "True" ? "cool-backup-system-euro" : "cool-backup-system";
            // Defaults to True when absent, but any text other than exactly True turns it off.
            CreateBakFiles = OpenIniFile.Read(TaskName, "CreateBakFiles", "True") == "True";
            IgnorList = ReadList("IgnorList");
            TypesForZip = ReadList("TypesForZip");
            SplitFormats = ReadList("SplitFormats");
            // These three use the current culture and throw on text that is not a number, while
            // LastBackupTime is parsed with the invariant culture.
            SplitFileSizeMb = int.Parse(OpenIniFile.Read(TaskName, "PartFileSize", "5"));
            LoadThreadsNumber = int.Parse(OpenIniFile.Read(TaskName, "ThreadsNumber", "5"));
            BackupFrequency = long.Parse(OpenIniFile.Read(TaskName, "BackupFrequency", "0"));
            LastBackupTime = long.Parse(OpenIniFile.Read(TaskName, "LastBackupTime", "0"), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Stores now as seconds since 1970-01-01 in local time, as StartApp.CreateTask does.
        /// </summary>
        public void UpdateLastBackupTime()
        {
            LastBackupTime = NowSeconds();
            // Written back at once, so a restart or a later read sees the new time.
            OpenIniFile.Write(TaskName, "LastBackupTime", LastBackupTime.ToString(CultureInfo.InvariantCulture));
        }

        public static long NowSeconds()
        {
            // Local time, not UTC, rounded to whole seconds.
            return (long)Math.Round(DateTime.Now.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
        }

        private string ReadKey(string name)
        {
            var encrypted = OpenIniFile.Read("General", name, "");
            // An empty value stays empty and is not Base64-decoded.
            return encrypted == "" ? "" : CommonTools.DecryptStringXor(encrypted, KeysXorKey);
        }

        private List<string> ReadList(string name)
        {
            // Entries are split on ';' and empties dropped: ".sys;;.tmp;" gives ".sys" and ".tmp";
            // entries are kept untrimmed.
            return OpenIniFile.Read(TaskName, name, "").Split(';').Where(item => item != "").ToList();
        }
    }
}
