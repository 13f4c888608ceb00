/*
 * Shared backup routines: fetching storage keys, keeping versioned compressed copies of the local
 * SQLite catalogue in storage, formatting sizes, and the compress, encrypt and lock-probe steps
 * used on each file. Remote catalogue copies live under AccountCode\TaskName_db with an '@N'
 * suffix. FindDbCurrVersion returns one past the highest N; CheckAndSetDatabase uses it to fetch
 * the newest copy, and BackupDatabase uses it to name the next one. Before writing, Compress,
 * Decompress, EncryptFile and DecryptFile each create a hidden TempFolderForLoad at the drive root
 * of their output path, and then the output's parent folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SQLite;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BackupProject.Interface;
using BackupProject.Util;
using CoreLibrary;
using CoreLibrary.Config;
using CoreLibrary.Log;
using Newtonsoft.Json.Linq;

namespace BackupProject
{
    class Helpers
    {
        /// <summary>
        /// Keys come first. If the user supplies no password, false is returned and the database
        /// step never runs.
        /// </summary>
        public static bool CheckAndSetDatabaseWithKeys(Configuration config, IStorage storage, MainWindow mainForm)
        {
            if (!CheckAndSetKeys(config, mainForm))
                return false;
            CheckAndSetDatabase(config, storage);
            return true;
        }

        /// <summary>
        /// A missing local catalogue comes from storage, or from TemplateDatabase.db on first use;
        /// its schema is then migrated.
        /// </summary>
        public static void CheckAndSetDatabase(Configuration config, IStorage storage)
        {
            var dbFullLocalPath = Path.Combine(config.LocalFolderPath, config.InvisibleDbFolder);
            // Server paths are relative; each IStorage resolves them against its own root.
            var dbFullServerPath = Path.Combine(config.AccountCode, config.TaskName + "_db");
            var databaseFullName = Path.Combine(dbFullLocalPath, config.DatabaseName);
            // The compressed download is staged under the hidden temp folder on the catalogue's
            // drive and deleted after decompression.
            var compressedDatabaseFullPath = Path.Combine(Path.GetPathRoot(dbFullLocalPath), config.TempFolderForLoad,
                                        config.TaskName + "_db", config.DatabaseName + config.CompressExt + config.TempExt);
            // Only the folder is marked hidden. The database file keeps its own attributes, which
            // matters because Compress skips hidden source files.
            if (!Directory.Exists(dbFullLocalPath))
            {
                var folder = Directory.CreateDirectory(dbFullLocalPath);
                folder.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }
            if (!File.Exists(databaseFullName))
            {
                var currentVersion = FindDbCurrVersion(dbFullServerPath, storage);
                // Version 0 means storage holds no copy for this task, so a new catalogue starts
                // from the template beside the executable.
                if (currentVersion == 0)
                {
                    var databaseTemplatePath = Path.Combine(Pathes.GetExeFolder(), "TemplateDatabase.db");
                    if (!File.Exists(databaseTemplatePath))
                    {
                        RemoteLog.LogException(
                            new InvalidOperationException("Missing TemplateDatabase.db in a folder with the program!"),
                            true);
                        throw new InvalidOperationException(
                            "Missing TemplateDatabase.db in a folder with the program!");
                    }
                    File.Copy(databaseTemplatePath, databaseFullName, true);
                }
                else
                {
                    // The newest copy is one below the next free version. With copies @3 and @5
                    // present, FindDbCurrVersion gives 6, so @5 is downloaded.
                    var remoteFullPath = Path.Combine(dbFullServerPath,
                                config.DatabaseName + config.CompressExt + '@' + (currentVersion - 1));
                    storage.Download(remoteFullPath, compressedDatabaseFullPath);
                    Decompress(compressedDatabaseFullPath, databaseFullName, config);
                    File.Delete(compressedDatabaseFullPath);
                }
            }
            // Migration runs on every call, whether the file was just copied, downloaded or
            // already present.
            Migrator.CheckDatabase(databaseFullName);
        }

        private static bool CheckAndSetKeys(Configuration config, MainWindow mainForm)
        {
            // Keys are requested only when either one is empty; otherwise the stored keys are
            // reused and true is returned.
            if (config.AccessKey == "" || config.SecretKey == "")
            {
                var request = new PasswordRequest{Owner = mainForm};
                request.ShowDialog();
                var password = request.Password;
                // An empty password returns false and leaves the configuration unchanged.
                if (password == "")
                {
                    return false;
                }
                var json = new JObject();
                json.Add(new JProperty("request", "GetBackupAmazonKeys"));
                json.Add(new JProperty("accCode", config.AccountCode));
                json.Add(new JProperty("password", password));
                var data = new HttpParams { Url = "https://api.example/main/RequestHandler.php", Data = json.ToString(), IsJson = true };
                var result = NetworkTools.HttpRequestEx(data);

                // The answer must carry AccessKeyId and SecretKey. Both are set on the live
                // configuration and written to the ini file's General section through
                // EncryptStringXor, so later runs skip the prompt.
                var answer = CommonTools.CheckJson(result.Body);

                var accessKey = (string) answer["AccessKeyId"];
                var secretKey = (string) answer["SecretKey"];
                config.AccessKey = accessKey;
                config.SecretKey = secretKey;
                config.OpenIniFile.Write("General", "AccessKey", CommonTools.EncryptStringXor(accessKey, Configuration.KeysXorKey));
                config.OpenIniFile.Write("General", "SecretKey", CommonTools.EncryptStringXor(secretKey, Configuration.KeysXorKey));
            }
            return true;
        }

        /// <summary>
        /// Uploads nothing when the catalogue's CRC equals originalDbCrc, because an unchanged file
        /// needs no new version.
        /// </summary>
        public static void BackupDatabase(long originalDbCrc, Configuration config, IStorage storage)
        {
            var dbFullServerPath = Path.Combine(config.AccountCode, config.TaskName + "_db");
            var databaseFullPath = Path.Combine(config.LocalFolderPath, config.InvisibleDbFolder, config.DatabaseName);
            var compressedDatabaseFullPath = Path.Combine(Path.GetPathRoot(databaseFullPath), config.TempFolderForLoad, config.TaskName + "_db",
                config.DatabaseName + config.CompressExt + config.TempExt);
            var currentVersion = FindDbCurrVersion(dbFullServerPath, storage);
            if (Crc32.GetFileCrc(databaseFullPath) == originalDbCrc)
                return;
            Compress(databaseFullPath, compressedDatabaseFullPath, config);
            var remoteFullPath = Path.Combine(dbFullServerPath, config.DatabaseName + config.CompressExt + "@" + currentVersion);
            storage.Upload(compressedDatabaseFullPath, remoteFullPath);
            // Keeps DbCopiesCount copies. Uploading @7 with DbCopiesCount 5 deletes @2, leaving @3
            // through @7; nothing is deleted while the result would be negative.
            var version = currentVersion - config.DbCopiesCount;
            if (version >= 0)
            {
                var deletePath = Path.Combine(config.AccountCode, config.TaskName + "_db",
                                          config.DatabaseName + config.CompressExt + '@' + version);
                storage.Delete(deletePath);
            }
            File.Delete(compressedDatabaseFullPath);
        }

        /// <summary>
        /// Each name is scanned backwards to its last '@', and the text after it is parsed as a
        /// number. Names without '@' are skipped, and a null from GetFiles or no versioned names
        /// yields 0. If text after the last '@' is not numeric, Convert.ToInt64 throws.
        /// </summary>
        private static long FindDbCurrVersion(string serverPath, IStorage storage)
        {
            long curVersion = 0;
            var versions = new List<long>();
            var names = storage.GetFiles(serverPath);
            if (names != null)
            {
                foreach (var name in names)
                {
                    var endOfPathIndex = name.Length - 1;
                    for (var i = endOfPathIndex; i >= 0; i--)
                    {
                        if (name[i] != '@')
                            continue;
                        versions.Add(Convert.ToInt64(name.Remove(0, i + 1)));
                        break;
                    }
                }
            }
            if (versions.Count != 0)
                curVersion = versions.Max() + 1;
            return curVersion;
        }

        public static long FindCommitCurrVersion(SQLiteConnection sqlCon)
        {
            long curVersion = 0;
            // Only the row with the highest commit_num is read. The result is that value plus one,
            // or 1 for an empty table, so commit numbers start at 1 while catalogue versions start
            // at 0.
            var selectSql = "SELECT * FROM files ORDER BY commit_num DESC LIMIT 1";
            using (var cmd = new SQLiteCommand(selectSql, sqlCon))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        reader.Read();
                        curVersion = (long)reader["commit_num"] + 1;
                    }
                    else
                    {
                        curVersion = 1;
                    }
                }
            }
            return curVersion;
        }

        /// <summary>
        /// Formats both sizes as 'loaded of total', with each value choosing its own unit: 1,536
        /// and 3,145,728 give '1.5 kb of 3 Mb'.
        /// </summary>
        public static string FindLengthDimension(long loadedData, long generalSize)
        {
            var dimensionedLength = "";
            var isNotFirst = false;
            var length = new List<long> { loadedData, generalSize };
            foreach (var leng in length)
            {
                string dimension;
                double bytes;
                if (leng / (1024 * 1024 * 1024) > 0)
                {
                    bytes = Math.Round(leng / (1024.0 * 1024.0 * 1024.0), 2);
                    dimension = " Gb";
                }
                else if (leng / (1024 * 1024) > 0)
                {
                    bytes = Math.Round(leng / (1024.0 * 1024.0), 2);
                    dimension = " Mb";
                }
                else if (leng / 1024 > 0)
                {
                    bytes = Math.Round(leng / 1024.0, 2);
                    dimension = " kb";
                }
                else
                {
                    bytes = Math.Round((double)leng, 2);
                    dimension = " b";
                }
                if (isNotFirst)
                    dimensionedLength += " of ";
                // Concatenating the double uses the current culture, so the decimal separator may
                // be a comma here, unlike in FileList.SetData.
                dimensionedLength += bytes + dimension;
                isNotFirst = true;
            }
            return dimensionedLength;
        }

        public static List<string> GetAllTaskNames(IniRw2 openIniFile)
        {
            // Every ini section except the three fixed ones names a task; the comparison is
            // case-sensitive.
            var names = openIniFile.ListSections();
            var excepSectName = new List<string> { "Account", "General", "LastTask" };
            var taskNames = new List<string>();
            foreach (var name in names)
            {
                bool isTaskName = true;
                foreach (var sectName in excepSectName)
                {
                    if (sectName == name)
                    {
                        isTaskName = false;
                    }
                }
                if (isTaskName)
                {
                    taskNames.Add(name);
                }
            }
            return taskNames;
        }

        /// <summary>
        /// Collapses the parts of a split file into one entry for the original file, so that file
        /// is restored once. Other paths pass through unchanged, duplicates included. For example,
        /// with SplitExt '.spl' and SplitFilesFolder 'parts', 'C:\d\parts\a.db\1.spl' and '2.spl'
        /// beside it both become 'C:\d\a.db'.
        /// </summary>
        public static List<string> CorrectRecList(List<string> namesToRestore, Configuration config)
        {
            var recreatedList = new List<string>();
            foreach (var path in namesToRestore)
            {
                if (Path.GetExtension(path) == config.SplitExt)
                {
                    var dbName = (Path.GetDirectoryName(path)).
                        Replace(config.SplitFilesFolder + Path.DirectorySeparatorChar, "");
                    if (recreatedList.All(existName => existName != dbName))
                    {
                        recreatedList.Add(dbName);
                    }
                }
                else
                {
                    recreatedList.Add(path);
                }
            }
            return recreatedList;
        }

        /// <summary>
        /// Opens for exclusive read/write. The low 16 bits of the HRESULT carry the Win32 error
        /// code, and only 32 or 33 (sharing or lock violation) counts as locked. Any other
        /// IOException, such as a missing file, returns false; non-IO exceptions propagate.
        /// </summary>
        public static bool CheckLockedForDel(string filePath)
        {
            try
            {
                using (File.Open(filePath, FileMode.Open))
                { }
            }
            catch (IOException exception)
            {
                var errorCode = Marshal.GetHRForException(exception) & 65535;
                return errorCode == 32 || errorCode == 33;
            }
            return false;
        }

        /// <summary>
        /// Unlike CheckLockedForDel, any IOException counts as locked, so a missing file also
        /// returns true.
        /// </summary>
        public static bool CheckLockedForOpen(string filePath)
        {
            try
            {
                var myFile = new FileInfo(filePath);
                using (myFile.OpenRead())
                { }
            }
            catch (IOException)
            {
                return true;
            }
            return false;
        }

        public static void Compress(string sourceFilePath, string compressFilePath, Configuration config)
        {
            var fileInfo = new FileInfo(sourceFilePath);
            // The temp root is created before the parent folder so the root can still be marked
            // hidden. CreateDirectory on the parent does nothing if the parent exists.
            if(!Directory.Exists(Path.GetPathRoot(compressFilePath) + config.TempFolderForLoad))
            {
                var folder = Directory.CreateDirectory(Path.GetPathRoot(compressFilePath) + config.TempFolderForLoad);
                folder.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }
            if (!Directory.Exists(compressFilePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(compressFilePath));
            }
            using (var sourceFile = fileInfo.OpenRead())
            {
                // Hidden files and files already ending in TempExt or CompressExt are not
                // compressed, and no output file is created for them.
                if (((File.GetAttributes(fileInfo.FullName) & FileAttributes.Hidden) != FileAttributes.Hidden)
                    && (fileInfo.Extension != config.TempExt)
                    && (fileInfo.Extension != config.CompressExt))
                {
                    using (var desFile = File.Create(compressFilePath))
                    {
                        // The GZip stream is disposed before the destination file so its trailer
                        // is written into the file.
                        using (var gz = new GZipStream(desFile, CompressionMode.Compress))
                        {
                            sourceFile.CopyTo(gz);
                        }
                    }
                }
            }
        }

        public static void Decompress(string sourceFilePath, string decompressFilePath, Configuration config)
        {
            var fileInfo = new FileInfo(sourceFilePath);
            if (!Directory.Exists(Path.GetPathRoot(decompressFilePath) + config.TempFolderForLoad))
            {
                var folder = Directory.CreateDirectory(Path.GetPathRoot(decompressFilePath) + config.TempFolderForLoad);
                folder.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }
            if (!Directory.Exists(decompressFilePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(decompressFilePath));
            }
            using (var sourceFile = fileInfo.OpenRead())
            {
                using (var desFile = File.Create(decompressFilePath))
                {
                    // Decompress has no filters: any GZip input is expanded into the destination,
                    // overwriting it.
                    using (var gz = new GZipStream(sourceFile, CompressionMode.Decompress))
                    {
                        gz.CopyTo(desFile);
                    }
                }
            }
        }

        public static void EncryptFile(string sourceFilePath, string encryptFilePath, Configuration config)
        {     
            var myAes = new AesManaged();
            // For AES these select a 128-bit block and a 256-bit key.
            myAes.BlockSize = myAes.LegalBlockSizes[0].MaxSize;
            myAes.KeySize = myAes.LegalKeySizes[0].MaxSize;
            // Key and IV are drawn one after another from the same PBKDF2 stream over SecretKey,
            // Salt and Iterations. Both are therefore fixed by the configuration, and DecryptFile
            // must repeat the same order and sizes to reproduce them.
            var key = new Rfc2898DeriveBytes(config.SecretKey, config.Salt, config.Iterations);
            myAes.Key = key.GetBytes(myAes.KeySize / 8);
            myAes.IV = key.GetBytes(myAes.BlockSize / 8);
            myAes.Mode = CipherMode.CBC;
            var encryptor = myAes.CreateEncryptor(myAes.Key, myAes.IV);
            if (!Directory.Exists(Path.GetPathRoot(encryptFilePath) + config.TempFolderForLoad))
            {
                var folder = Directory.CreateDirectory(Path.GetPathRoot(encryptFilePath) + config.TempFolderForLoad);
                folder.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }
            if (!Directory.Exists(encryptFilePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(encryptFilePath));
            }
            using (var desFile = new FileStream(encryptFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Disposing the CryptoStream writes the final padded block, after the inner using
                // has finished copying the source.
                using (var cs = new CryptoStream(desFile, encryptor, CryptoStreamMode.Write))
                {
                    using (var sourceFile = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        sourceFile.CopyTo(cs);
                    }
                }
            }
        }

        public static void DecryptFile(string sourceFilePath, string decryptFilePath, Configuration config)
        {      
            var myAes = new AesManaged();
            myAes.BlockSize = myAes.LegalBlockSizes[0].MaxSize;
            myAes.KeySize = myAes.LegalKeySizes[0].MaxSize;
            var key = new Rfc2898DeriveBytes(config.SecretKey, config.Salt, config.Iterations);
            myAes.Key = key.GetBytes(myAes.KeySize / 8);
            myAes.IV = key.GetBytes(myAes.BlockSize / 8);
            myAes.Mode = CipherMode.CBC;
            var decryptor = myAes.CreateDecryptor(myAes.Key, myAes.IV);
            if (!Directory.Exists(Path.GetPathRoot(decryptFilePath) + config.TempFolderForLoad))
            {
                var folder = Directory.CreateDirectory(Path.GetPathRoot(decryptFilePath) + config.TempFolderForLoad);
                folder.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }
            if (!Directory.Exists(decryptFilePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(decryptFilePath));
            }
            using (var desFile = new FileStream(decryptFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Decryption also runs in write mode: ciphertext is pushed through the decryptor
                // into the output. A wrong key or truncated input typically fails at dispose with
                // a padding error.
                using (var cs = new CryptoStream(desFile, decryptor, CryptoStreamMode.Write))
                {
                    using (var sourceFile = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        sourceFile.CopyTo(cs);
                    }
                }
            }
        }
    }
}
