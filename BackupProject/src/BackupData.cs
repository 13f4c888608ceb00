/*
 * Finds the files in the task's local folder whose current catalogue row is missing, deleted or
 * out of date, and, unless previewing, uploads them. The catalogue is the SQLite file in the
 * hidden folder. The splitter runs first, so the scan sees database files only as their parts. The
 * list and byte total go to the processor as an estimate. Uploads then run in a bounded pool of
 * LoadThread workers, and each success becomes a new current row. Rows whose file has gone get
 * deleted rows afterwards. The public fields are reset on each call and read by the status thread
 * while IsCancelled is set from outside.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BackupProject.Interface;
using BackupProject.Util;

namespace BackupProject
{
    /// <summary>
    /// Finds what changed in the local folder since the catalogue's current rows and, unless it is
    /// a preview, uploads it as new versions. Its public counters are read by a polling thread.
    /// </summary>
    public class BackupData
    {
        /// <summary>
        /// Write times are stored as this text, to the second, so two writes within the same second
        /// compare equal in FindNewVersion and the second one is seen as unchanged.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Set from outside to stop a run; the scan, the upload loop and the deletion step each
        /// check it, and BackupFolder never clears it.
        /// </summary>
        public bool IsCancelled;
        /// <summary>
        /// True only from the start of uploading until the catalogue copy is made; a preview never
        /// sets it.
        /// </summary>
        public bool IsWorking;
        /// <summary>
        /// Set only when an upload run ends without a cancel.
        /// </summary>
        public bool IsCompleted;
        public bool IsAutoBackup;
        /// <summary>
        /// Sum of FileSize over successful uploads, against TotalDataLen, which sums the lengths
        /// found by the scan.
        /// </summary>
        public long LoadedDataLen;
        public long TotalDataLen;
        public int UploadedFileNum;
        /// <summary>
        /// Each entry pairs a full path with the version it is uploaded as; filled by the scan,
        /// consumed in order by UploadFiles.
        /// </summary>
        public List<MainFileInfo> BackupFiles = new List<MainFileInfo>();
        /// <summary>
        /// Files skipped because they were locked during the scan or failed to upload.
        /// </summary>
        public List<string> LockedFiles = new List<string>();

        /// <summary>
        /// The catalogue's CRC is taken before anything in this run writes to it and is handed to
        /// Helpers.BackupDatabase at the end.
        /// </summary>
        public void BackupFolder(Configuration config, FileSplitter splitter, IStorage storage, Processor processor, bool preview, bool isAutoBackup)
        {
            IsCompleted = false;
            IsWorking = false;
            IsAutoBackup = isAutoBackup;
            LoadedDataLen = 0;
            TotalDataLen = 0;
            UploadedFileNum = 0;
            // Fresh lists rather than Clear, so a list passed out by an earlier run keeps its own
            // contents.
            BackupFiles = new List<MainFileInfo>();
            LockedFiles = new List<string>();

            // For a local folder C:\Data this is C:\Data\resources\files.db.
            var dbPath = Path.Combine(config.LocalFolderPath, config.InvisibleDbFolder, config.DatabaseName);
            var originalDbCrc = Crc32.GetFileCrc(dbPath);
            // Splitting comes before the scan because the scan counts database files only through
            // their .part files under the split folder.
            splitter.StartSplit(false);

            using (var sqlCon = new SQLiteConnection(string.Format("Data Source={0};", dbPath)))
            {
                sqlCon.Open();
                FindChangedFiles(new DirectoryInfo(config.LocalFolderPath), config, sqlCon);
                // A cancelled scan passes no estimate.
                if (!IsCancelled)
                    processor.PassBackupEstimate(preview, BackupFiles, TotalDataLen);
                // A preview or cancelled scan cleans up the parts and returns before any upload,
                // leaving the catalogue and its stored copy untouched.
                if (preview || IsCancelled)
                {
                    splitter.AfterWorkCleaning(false);
                    return;
                }

                // Set before the status thread starts, so its first poll already sees the run as
                // working.
                IsWorking = true;
                new Thread(() => processor.BackupStatusUpdate(processor.MainForm, this)).Start();
                // Every row inserted in this run shares this commit number; the tests see 1 for
                // the first run and 2 for the next.
                var commitNum = Helpers.FindCommitCurrVersion(sqlCon);
                UploadFiles(config, storage, commitNum, sqlCon);
                // After a cancel no deleted rows are written, although rows for uploads that
                // already finished stay.
                if (!IsCancelled)
                    MarkDeletedFiles(config, commitNum, sqlCon);
            }

            // Runs after the using block has closed the connection, so the catalogue file is no
            // longer held open when it is copied.
            splitter.AfterWorkCleaning(true);
            Helpers.BackupDatabase(originalDbCrc, config, storage);
            IsWorking = false;
            if (!IsCancelled)
                IsCompleted = true;
        }

        /// <summary>
        /// Adds the file's row as the current one and clears last_marker on its older rows.
        /// </summary>
        public static void AddToSql(FileInfo fileInfo, string localFolderPath, bool isCompressed, long version, long serverVersion, long commitNum, SQLiteConnection sqlCon)
        {
            // The CRC is read from the file again here, after the upload, rather than taken from
            // the scan.
            InsertRow(fileInfo.Name, RelativeFolder(fileInfo.DirectoryName, localFolderPath), version, serverVersion, 0,
                isCompressed, Crc32.GetFileCrc(fileInfo.FullName), fileInfo.Length, fileInfo.LastWriteTime.ToString(DateFormat, CultureInfo.InvariantCulture), commitNum, sqlCon);
        }

        /// <summary>
        /// Adds a deleted row after the given current version, copying the record's file data.
        /// </summary>
        public static void AddDelFileToSql(long version, long serverVersion, long commitNum, SQLiteDataReader record, SQLiteConnection sqlCon)
        {
            // The deleted row follows the current one: a current version 1 gives a deleted row of
            // version 2, with the CRC, size and change date copied from the record.
            InsertRow((string)record["filename"], (string)record["folder"], version + 1, serverVersion, 1,
                Convert.ToBoolean(record["is_compressed"]), (long)record["crc32"], (long)record["file_size"], (string)record["last_change_date"], commitNum, sqlCon);
        }

        /// <summary>
        /// Clearing last_marker before the insert keeps one current row per filename and folder; in
        /// the other order the new row would be cleared too. add_date is the time of the insert,
        /// not of the file.
        /// </summary>
        private static void InsertRow(string fileName, string folder, long version, long serverVersion, int isDeleted, bool isCompressed, long crc, long size, string changeDate, long commitNum, SQLiteConnection sqlCon)
        {
            using (var cmd = new SQLiteCommand("UPDATE files SET last_marker = 0 WHERE filename = @name AND folder = @folder", sqlCon))
            {
                cmd.Parameters.AddWithValue("@name", fileName);
                cmd.Parameters.AddWithValue("@folder", folder);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = new SQLiteCommand("INSERT INTO files (filename, folder, version, server_version, last_marker, is_deleted, is_compressed, crc32, file_size, add_date, last_change_date, commit_num) " +
                                               "VALUES (@name, @folder, @version, @serverVersion, 1, @isDeleted, @isCompressed, @crc, @size, @addDate, @changeDate, @commit)", sqlCon))
            {
                cmd.Parameters.AddWithValue("@name", fileName);
                cmd.Parameters.AddWithValue("@folder", folder);
                cmd.Parameters.AddWithValue("@version", version);
                cmd.Parameters.AddWithValue("@serverVersion", serverVersion);
                cmd.Parameters.AddWithValue("@isDeleted", isDeleted);
                cmd.Parameters.AddWithValue("@isCompressed", isCompressed ? 1 : 0);
                cmd.Parameters.AddWithValue("@crc", crc);
                cmd.Parameters.AddWithValue("@size", size);
                cmd.Parameters.AddWithValue("@addDate", DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@changeDate", changeDate);
                cmd.Parameters.AddWithValue("@commit", commitNum);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The folder relative to the local folder, without a leading separator, as LoadThread
        /// builds the server path.
        /// </summary>
        private static string RelativeFolder(string directoryName, string localFolderPath)
        {
            // With the local folder C:\Data, C:\Data\sub\deep becomes \sub\deep and then sub\deep;
            // the local folder itself gives "".
            var folder = directoryName.Replace(localFolderPath, "");
            return folder.Length != 0 ? folder.Remove(0, 1) : folder;
        }

        /// <summary>
        /// Leaves out the catalogue's folder, ignored formats and split formats; in the split
        /// folder only the parts count.
        /// </summary>
        private void FindChangedFiles(DirectoryInfo folder, Configuration config, SQLiteConnection sqlCon)
        {
            var splitFolder = Path.Combine(config.LocalFolderPath, config.SplitFilesFolder);
            // A separator is added to both sides, so a sibling such as split_files2 is not taken
            // as inside, while split_files itself and its subfolders are.
            var inSplitFolder = (folder.FullName + Path.DirectorySeparatorChar).StartsWith(splitFolder + Path.DirectorySeparatorChar);
            foreach (var fileInfo in folder.GetFiles())
            {
                if (IsCancelled)
                    return;
                // Inside the split folder only .part files count; elsewhere, extensions listed as
                // ignored or as split formats are skipped, compared without case, so .MDB matches
                // .mdb.
                if (inSplitFolder ? fileInfo.Extension != config.SplitExt
                        : config.IgnorList.Concat(config.SplitFormats).Any(format => string.Compare(fileInfo.Extension, format, StringComparison.OrdinalIgnoreCase) == 0))
                    continue;

                var version = FindNewVersion(fileInfo, config, sqlCon);
                if (version < 0)
                    continue;
                BackupFiles.Add(new MainFileInfo(fileInfo.FullName, version));
                // The length at scan time, which may differ from what is later uploaded.
                TotalDataLen += fileInfo.Length;
            }

            foreach (var directoryInfo in folder.GetDirectories())
            {
                // Only the hidden catalogue folder directly under the local folder is skipped; the
                // split folder is descended like any other.
                if (directoryInfo.FullName != Path.Combine(config.LocalFolderPath, config.InvisibleDbFolder))
                    FindChangedFiles(directoryInfo, config, sqlCon);
            }
        }

        /// <summary>
        /// The version a changed or new file is uploaded as, or -1 when it is unchanged or locked.
        /// </summary>
        private long FindNewVersion(FileInfo fileInfo, Configuration config, SQLiteConnection sqlCon)
        {
            // Only the current row, the one with last_marker 1, decides the new version.
            using (var cmd = new SQLiteCommand("SELECT * FROM files WHERE filename = @name AND folder = @folder AND last_marker = 1", sqlCon))
            {
                cmd.Parameters.AddWithValue("@name", fileInfo.Name);
                cmd.Parameters.AddWithValue("@folder", RelativeFolder(fileInfo.DirectoryName, config.LocalFolderPath));
                using (var record = cmd.ExecuteReader())
                {
                    // A file with no current row is new and goes up as version 1.
                    if (!record.Read())
                        return 1;
                    var nextVersion = (long)record["version"] + 1;
                    // A file that reappears after a deleted row takes the next version without any
                    // comparison.
                    if ((long)record["is_deleted"] != 0)
                        return nextVersion;
                    // Same write-time text means unchanged, and the file is not read.
                    if ((string)record["last_change_date"] == fileInfo.LastWriteTime.ToString(DateFormat, CultureInfo.InvariantCulture))
                        return -1;
                    // Checked before the CRC is read, so a locked file is recorded rather than
                    // read.
                    if (Helpers.CheckLockedForOpen(fileInfo.FullName))
                    {
                        LockedFiles.Add(fileInfo.FullName);
                        return -1;
                    }
                    // A changed write time with the same CRC is not uploaded; a current version 2
                    // with a new CRC goes up as 3.
                    return Crc32.GetFileCrc(fileInfo.FullName) == (long)record["crc32"] ? -1 : nextVersion;
                }
            }
        }

        /// <summary>
        /// Keeps at most LoadThreadsNumber LoadThread objects running and polls them every 10 ms
        /// until all files are started and every running one has finished. Catalogue rows are
        /// written only on this thread, which owns the connection. On cancel each running one is
        /// told to cancel, and files not yet started get no row.
        /// </summary>
        private void UploadFiles(Configuration config, IStorage storage, long commitNum, SQLiteConnection sqlCon)
        {
            var running = new List<LoadThread>();
            var next = 0;
            while (next < BackupFiles.Count || running.Count > 0)
            {
                if (IsCancelled)
                {
                    running.ForEach(loadThread => loadThread.Cancel());
                    return;
                }
                while (next < BackupFiles.Count && running.Count < config.LoadThreadsNumber)
                {
                    running.Add(new LoadThread(BackupFiles[next++], config, storage));
                }
                // ToList takes a snapshot because running is changed inside the loop.
                foreach (var loadThread in running.Where(loadThread => loadThread.IsCompleted).ToList())
                {
                    running.Remove(loadThread);
                    if (loadThread.IsSuccessful)
                    {
                        // Uploaded rows get server_version -1.
                        AddToSql(loadThread.FileInformation, config.LocalFolderPath, loadThread.IsCompressed, loadThread.Version, -1, commitNum, sqlCon);
                        UploadedFileNum++;
                        LoadedDataLen += loadThread.FileSize;
                    }
                    else
                    {
                        LockedFiles.Add(loadThread.FileInformation.FullName);
                    }
                }
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Marks current rows whose file is gone. A part is gone only with its database file, as the
        /// parts of an unchanged database file are not made again.
        /// </summary>
        private static void MarkDeletedFiles(Configuration config, long commitNum, SQLiteConnection sqlCon)
        {
            // With split_files this is \split_files, removed below to map a part folder back to
            // its database file.
            var splitPrefix = Path.DirectorySeparatorChar + config.SplitFilesFolder;
            using (var cmd = new SQLiteCommand("SELECT * FROM files WHERE last_marker = 1 AND is_deleted = 0", sqlCon))
            using (var record = cmd.ExecuteReader())
            {
                while (record.Read())
                {
                    var folder = Path.Combine(config.LocalFolderPath, (string)record["folder"]);
                    var filename = (string)record["filename"];
                    // A part is a .part file in a folder under the split folder, such as
                    // C:\Data\split_files\data.mdb\data.mdb.tmp.0000.part.
                    var isPart = Path.GetExtension(filename) == config.SplitExt && folder.StartsWith(Path.Combine(config.LocalFolderPath, config.SplitFilesFolder));
                    // For that part the folder C:\Data\split_files\data.mdb becomes
                    // C:\Data\data.mdb, and only that file's absence marks the part as gone.
                    var isGone = isPart ? !File.Exists(folder.Replace(splitPrefix, "")) : !File.Exists(Path.Combine(folder, filename));
                    if (isGone)
                        AddDelFileToSql((long)record["version"], -1, commitNum, record, sqlCon);
                }
            }
        }
    }
}
