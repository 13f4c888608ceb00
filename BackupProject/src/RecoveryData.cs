/*
 * Rebuilds the local folder as it stood at a chosen moment, using an SQLite catalogue of file
 * versions, or in preview only measures what that would take. RecoverFolder visits the rows marked
 * as latest and, when a row is newer than the recovery date, swaps in the newest older version.
 * ProcessFile then compares the row with the file on disk and deletes, backs up or downloads it as
 * needed. Downloads fetch a versioned, encrypted and optionally compressed copy through IStorage
 * and check its CRC32. A polling thread reads the public counters and flags while this runs.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Windows;
using BackupProject.Interface;
using BackupProject.Util;

namespace BackupProject
{
    public class RecoveryData
    {
        /// <summary>
        /// The current commit number, read only for a real restore and passed with every row
        /// written back. It is zero in preview.
        /// </summary>
        private long _commitNum;

        /// <summary>
        /// DataLength grows only in preview, while DownloadedFileNum and LoadedDataLength grow only
        /// during a real restore.
        /// </summary>
        public int DownloadedFileNum;
        public long LoadedDataLength;
        public bool IsCompleted;
        public bool IsWorking;
        public bool IsCancelled;
        public long DataLength;

        public List<string> RecoverFileNames;
        public List<string> LockedFiles;

        private Configuration _config;
        private IStorage _storage;
        private bool _preview;

        public void RecoverFolder(DateTime recoverDate, FileSplitter splitRecFiles, Configuration config, IStorage storage, bool preview, bool estimate)
        {
            String mainDbPath;
            SQLiteCommand cmd;
            int clientAddTime;
            long backupDbCrc;

            _config = config;
            _storage = storage;
            _preview = preview;

            // IsCancelled is not reset here, so an earlier cancel stays in force until
            // SetCancelStatus(false) clears it.
            ResetVariables();

            mainDbPath = Path.Combine(_config.LocalFolderPath, _config.InvisibleDbFolder, _config.DatabaseName);

            backupDbCrc = Crc32.GetFileCrc(mainDbPath);
            // A catalogue CRC of 0 marks the run as cancelled. The row loop stops at its first
            // row, the catalogue is not backed up afterwards and IsCompleted stays false.
            if (backupDbCrc == 0)
            {
                IsCancelled = true;
            }

            if (_preview)
            {
                splitRecFiles.AfterWorkCleaning(false);
                splitRecFiles.StartSplit(true);
            }

            IsWorking = true;
            // The current local time in seconds since 1970-01-01. For example, at 1000000 a row
            // added at 999990 is processed, while rows at 1000000 or later are skipped.
            clientAddTime = (Int32)(DateTime.Now.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;

            using (SQLiteConnection sqlCon = new SQLiteConnection(string.Format("Data Source={0};", mainDbPath)))
            {
                sqlCon.Open();

                if (!preview)
                {
                    _commitNum = Helpers.FindCommitCurrVersion(sqlCon);
                }

                // Only rows flagged last_marker = 1 are visited here; older versions are reached
                // through RecoverDbElement's own query.
                using (cmd = new SQLiteCommand("SELECT * FROM files WHERE last_marker = 1", sqlCon))
                using (SQLiteDataReader recDataReader = cmd.ExecuteReader())
                {
                    while (recDataReader.Read())
                    {
                        int serverAddTime;
                        DateTime fileDate;

                        if (IsCancelled)
                        {
                            break;
                        }

                        // add_date must be exactly yyyy-MM-dd HH:mm:ss, otherwise ParseExact
                        // throws and the run ends in the caller's error handler.
                        fileDate = DateTime.ParseExact((string)recDataReader["add_date"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        serverAddTime = (Int32)(fileDate.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;

                        if (clientAddTime > serverAddTime)
                        {
                            RecoverDbElement(recDataReader, recoverDate, serverAddTime, sqlCon);
                        }
                    }
                }
            }

            // After a real restore the catalogue is backed up using the CRC computed before any
            // rows were written, and only when that CRC was not 0.
            if (!_preview)
            {
                if (backupDbCrc != 0)
                { 
                    Helpers.BackupDatabase(backupDbCrc, _config, _storage);
                }
            }

            IsWorking = false;

            // Files are joined only after a real restore that downloaded something. Locked files
            // reported by the join are appended to those ProcessFile found.
            if (!_preview && RecoverFileNames.Count > 0)
            {
                LockedFiles.AddRange(splitRecFiles.StartJoin());
            }

            // A preview cleans the splitter only when estimate is set, while a real restore always
            // does.
            if (estimate || !preview)
            {
                splitRecFiles.AfterWorkCleaning(false);
            }

            if (!IsCancelled)
            {
                IsCompleted = true;
            }

            GC.Collect(1, GCCollectionMode.Optimized); //Очистка памяти
        }

        /// <summary>
        /// When the recovery moment is earlier than the newest row's add time, the query finds the
        /// same file's row with the greatest add_date not after that moment. Because add_date is
        /// fixed-width text, string comparison and sorting follow time order. A file with no
        /// version that old is left untouched. Otherwise the newest row itself is processed.
        /// </summary>
        private void RecoverDbElement(SQLiteDataReader inputRecord, DateTime recoveryDate, Int32 serverFileAddTime, SQLiteConnection sqlCon)
        {
            Int32 clientFileAddTime;
            SQLiteCommand staticCmd;
            string time;

            clientFileAddTime = (Int32)recoveryDate.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

            if (clientFileAddTime < serverFileAddTime)
            {
                using (staticCmd = new SQLiteCommand("SELECT * FROM files WHERE filename = @name AND folder = @folder AND add_date <= @date ORDER BY add_date DESC LIMIT 1", sqlCon))
                {
                    time = String.Format("{0:yyyy-MM-dd HH:mm:ss}", recoveryDate);

                    staticCmd.Parameters.AddWithValue("@name", inputRecord["filename"]);
                    staticCmd.Parameters.AddWithValue("@folder", inputRecord["folder"]);
                    staticCmd.Parameters.AddWithValue("@date", time);

                    using (SQLiteDataReader historyRecord = staticCmd.ExecuteReader())
                    {
                        if (historyRecord.HasRows)
                        {
                            historyRecord.Read();

                            // A row is written back only after ProcessFile succeeded, so a locked
                            // file gets no new catalogue entry.
                            if (ProcessFile(historyRecord, sqlCon) && !_preview)
                            {
                                AddRecordToDatabase(historyRecord, inputRecord, sqlCon);
                            }
                        }
                    }
                }
            }
            else
            {
                ProcessFile(inputRecord, sqlCon);
            }
        }

        /// <summary>
        /// Records the restored state as a new version of the file. The version number is the
        /// newest row's plus one, so 4 becomes 5, and the historical row's version is passed along.
        /// A restored live file is described from disk through FileInfo, while a deletion is
        /// recorded from the historical row.
        /// </summary>
        private void AddRecordToDatabase(SQLiteDataReader processRecord, SQLiteDataReader originalRecord, SQLiteConnection sqlCon)
        {
            if ((long)processRecord["is_deleted"] == 0)
            {
                string filePath = Path.Combine(_config.LocalFolderPath, (string)processRecord["folder"], (string)processRecord["filename"]);

                BackupData.AddToSql(new FileInfo(filePath), _config.LocalFolderPath, Convert.ToBoolean(originalRecord["is_compressed"]), (long)originalRecord["version"] + 1, (long)processRecord["version"], _commitNum, sqlCon);
            }
            else
            {
                BackupData.AddDelFileToSql((long)originalRecord["version"], (long)processRecord["version"], _commitNum, processRecord, sqlCon);
            }
        }

        /// <summary>
        /// Handles one row. A deleted row removes the local file and a missing local file is
        /// downloaded. An existing file whose modification second equals last_change_date is kept;
        /// otherwise its CRC32 decides whether it is replaced. Returns false only for a locked
        /// file, after adding it to LockedFiles. In preview nothing on disk changes, and only the
        /// names and sizes of the files to download are collected.
        /// </summary>
        private bool ProcessFile(SQLiteDataReader record, SQLiteConnection sqlCon)
        {
            string path = Path.Combine(_config.LocalFolderPath, (string)record["folder"], (string)record["filename"]);
            string serverPath = Path.Combine(_config.AccountCode, _config.TaskName, (string)record["folder"], (String)record["filename"]);
            bool deleteFile = false;
            bool downloadFile = false;

            if ((long)record["is_deleted"] == 0)
            {
                FileInfo curFile;

                if (File.Exists(path))
                {
                    Int32 localFileMdf;
                    DateTime dbFileMdf;
                    Int32 serverFileMdf;

                    curFile = new FileInfo(path);
                    localFileMdf = (Int32)File.GetLastWriteTime(path).Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

                    dbFileMdf = DateTime.ParseExact((string)record["last_change_date"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    serverFileMdf = (Int32)dbFileMdf.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

                    // Times are compared in whole seconds, and the file is read to compute its CRC
                    // only when they differ.
                    if (localFileMdf != serverFileMdf)
                    {
                        long crc;

                        if (Helpers.CheckLockedForOpen(path))
                        {
                            LockedFiles.Add(path);
                            return false;
                        }

                        crc = Crc32.GetFileCrc(path);

                        if (crc != (long)record["crc32"])
                        {
                            deleteFile = true;
                            downloadFile = true;
                        }
                    }
                }
                else
                {
                    downloadFile = true;
                }
            }
            else
            {
                deleteFile = true;
            }

            if (deleteFile && !_preview)
            {
                if (Helpers.CheckLockedForDel(path))
                {
                    LockedFiles.Add(path);
                    return false;
                }

                DeleteAndCreateBak(path);
            }

            if (downloadFile)
            {
                if (!_preview)
                {
                    long version = FindServerVersion(record, sqlCon);

                    DownloadedFileNum++;
                    LoadedDataLength += (long)record["file_size"];

                    bool needDecompress = Convert.ToBoolean(record["is_compressed"]);

                    RecoverFileNames.Add(Path.Combine((string)record["folder"], (String)record["filename"]));
                    DownloadData(serverPath, path, version, needDecompress);

                    long originalCrc = (long)record["crc32"];
                    long currCrc = Crc32.GetFileCrc(path);

                    // A stored crc32 of -1 skips this check. Any other mismatch aborts the whole
                    // restore with an exception.
                    if (currCrc != originalCrc && originalCrc != -1)
                    {
                        throw new InvalidOperationException("Fatal error. CRC32 from database did not match with CRC32 downloaded data! File name: " + serverPath);
                    }
                }
                else
                {
                    RecoverFileNames.Add(Path.Combine((string)record["folder"], (String)record["filename"]));
                    DataLength += (long)record["file_size"];
                }
            }

            return true;
        }

        /// <summary>
        /// Follows server_version links through rows of the same file until it reaches one whose
        /// server_version is -1, and returns that row's version. For example, if version 7 points
        /// to 5 and version 5 holds -1, the result is 5. A link to a missing row leaves -1 and
        /// throws.
        /// </summary>
        private long FindServerVersion(SQLiteDataReader record, SQLiteConnection sqlCon)
        {
            long version = -1;

            if ((long)record["server_version"] != -1)
            {
                using (SQLiteCommand parentRecCommand = new SQLiteCommand("SELECT * FROM files WHERE filename = @name AND folder = @folder AND version = @version", sqlCon))
                {
                    parentRecCommand.Parameters.AddWithValue("@name", record["filename"]);
                    parentRecCommand.Parameters.AddWithValue("@folder", record["folder"]);
                    parentRecCommand.Parameters.AddWithValue("@version", record["server_version"]);

                    using (SQLiteDataReader parentRecReader = parentRecCommand.ExecuteReader())
                    {
                        if (parentRecReader.HasRows)
                        {
                            parentRecReader.Read();
                            version = FindServerVersion(parentRecReader, sqlCon);
                        }
                    }
                }
            }
            else
            {
                version = (long)record["version"];
            }

            if (version == -1)
            {
                throw new InvalidOperationException("Fatal error. There is no record in the database on which refer another record!");
            }

            return version;
        }

        /// <summary>
        /// A missing file is ignored. With bak files enabled, a copy with .bak appended replaces
        /// any earlier one, while files with the split extension are deleted without a copy.
        /// </summary>
        private void DeleteAndCreateBak(string inputPath)
        {
            if (File.Exists(inputPath))
            {
                if (_config.CreateBakFiles && (Path.GetExtension(inputPath) != _config.SplitExt))
                {
                    String bakPath = inputPath + ".bak";
                    File.Copy(inputPath, bakPath, true);
                }
                File.Delete(inputPath);
            }
        }

        private void DownloadData(String serverPath, String localPath, long version, bool needDecompress)//Загружает файл с сервера
        {
            string downloadTempFile = Path.Combine(Path.GetPathRoot(localPath), _config.TempFolderForLoad, _config.TaskName, localPath.Replace(_config.LocalFolderPath + Path.DirectorySeparatorChar, ""));
            string archiveTempFile = downloadTempFile + _config.CompressExt + _config.TempExt;
            string afterProcTempFile = localPath;

            CheckDirectories(localPath, downloadTempFile);
            
            if (needDecompress)
            {
                serverPath += _config.CompressExt;
                downloadTempFile = downloadTempFile + _config.CompressExt;
                afterProcTempFile = archiveTempFile;
            }

            serverPath = serverPath + _config.EncryptExt + "@" + version;
            downloadTempFile = downloadTempFile + _config.EncryptExt + _config.TempExt;

            _storage.Download(serverPath, downloadTempFile);
            Helpers.DecryptFile(downloadTempFile, afterProcTempFile, _config);
            File.Delete(downloadTempFile);

            if (needDecompress)
            {
                Helpers.Decompress(archiveTempFile, localPath, _config);
                File.Delete(archiveTempFile);
            }
        }

        /// <summary>
        /// Creates the temp root as a hidden folder the first time it is needed, then the temp and
        /// target parent folders. CreateDirectory does nothing for folders that already exist.
        /// </summary>
        private void CheckDirectories(string localPath, String downloadTempFilePath)//Проверяет наличие временной директории
        {

            if (!Directory.Exists(Path.GetPathRoot(downloadTempFilePath) + _config.TempFolderForLoad))
            {
                DirectoryInfo dirInfo = Directory.CreateDirectory(Path.GetPathRoot(downloadTempFilePath) + _config.TempFolderForLoad);//Создать скрытую папку для загрузки файлов
                dirInfo.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(downloadTempFilePath));//Создает временную директорию для файла
            Directory.CreateDirectory(Path.GetDirectoryName(localPath));//Создает исходную директорию
        }

        /// <summary>
        /// New lists are created rather than cleared, so a list a caller still holds from a
        /// previous run keeps its contents.
        /// </summary>
        private void ResetVariables()
        {
            DataLength = 0;
            LoadedDataLength = 0;
            DownloadedFileNum = 0;
            _commitNum = 0;

            IsCompleted = false;
            IsWorking = false;

            LockedFiles = new List<string>();
            RecoverFileNames = new List<string>();
        }
    }
}
