/*
 * Uploads one file on its own background thread, which the constructor starts. The owner polls
 * IsCompleted and IsSuccessful, which the thread sets, and may call Cancel. The file is
 * gzip-compressed when its type calls for it, encrypted into a temp copy on the same drive, and
 * uploaded under AccountCode\TaskName and its relative folder. The temp files are then deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BackupProject.Interface;
using BackupProject.Util;
using CoreLibrary.Log;

namespace BackupProject.Util
{
    class LoadThread
    {
        public bool IsCompleted;
        public bool IsSuccessful;
        public long FileSize;
        public long Version;
        public bool IsCompressed;
        public FileInfo FileInformation;
        private readonly Thread _loadThread;

        public LoadThread(MainFileInfo fileToLoad, Configuration config, IStorage storage)
        {
            IsCompleted = false;
            IsCompressed = false;
            FileInformation = new FileInfo(fileToLoad.Path);
            // Size and version are captured on the caller's thread before the worker starts;
            // FileInfo.Length throws here if the file is missing.
            FileSize = FileInformation.Length;
            Version = fileToLoad.Version;
            _loadThread = new Thread(() =>
            {
                IsSuccessful = LoadData(FileInformation, Version, config, storage);
                IsCompleted = true;
            });
            _loadThread.Start();
        }

        private bool LoadData(FileInfo fileInfo, long version, Configuration config, IStorage storage)
        {
            try
            {
                // Any IOException on open, including a missing file, ends the upload as
                // unsuccessful without raising an exception.
                if (Helpers.CheckLockedForOpen(fileInfo.FullName))
                {
                    return false;
                }

                if (!fileInfo.Exists)
                    return false;
                // With LocalFolderPath 'C:\Data' and file 'C:\Data\docs\a.txt', the directory
                // becomes '\docs', then 'docs' once the leading separator is dropped. A file
                // directly in the root gives an empty segment.
                var pathForServer = fileInfo.DirectoryName.Replace(config.LocalFolderPath, "");
                if (pathForServer.Length != 0)
                {
                    pathForServer = pathForServer.Remove(0, 1);
                }
                var serverPath = Path.Combine(config.AccountCode, config.TaskName, pathForServer, fileInfo.Name);
                var localPath = Path.Combine(Path.GetPathRoot(fileInfo.FullName), config.TempFolderForLoad, config.TaskName,
                               pathForServer, fileInfo.Name);
                var fullPath = localPath + config.CompressExt + config.TempExt;
                var loadPath = fileInfo.FullName;
                // Compression applies to extensions in TypesForZip, compared ignoring case, and
                // always to split parts.
                bool isCompressed = config.TypesForZip.Any(fileType => string.Compare(fileInfo.Extension, fileType, StringComparison.OrdinalIgnoreCase) == 0);
                if(fileInfo.Extension == config.SplitExt)
                {
                    isCompressed = true;
                }
                if (isCompressed)
                {
                    serverPath += config.CompressExt;
                    localPath += config.CompressExt;
                    loadPath = fullPath;
                    Helpers.Compress(fileInfo.FullName, fullPath, config);
                }
                serverPath += config.EncryptExt;
                localPath += config.EncryptExt + config.TempExt;
                Helpers.EncryptFile(loadPath, localPath, config);
                if(isCompressed)
                    File.Delete(fullPath);
                // The server name ends with the relative path, the file name, the optional
                // CompressExt, EncryptExt, and then '@' and the version.
                storage.Upload(localPath, serverPath + '@' + version);
                File.Delete(localPath);
                IsCompressed = isCompressed;
            }
            catch (ThreadAbortException)
            {
                // After Abort, the runtime re-raises ThreadAbortException at the end of this
                // catch, so the thread lambda never sets IsSuccessful or IsCompleted.
                return false;
            }
            catch (Exception exc)
            {
                RemoteLog.LogException(exc, true);
                Thread.Sleep(1000);
                return false;
            }
            return true;
        }

        public void Cancel()
        {
            if (_loadThread != null && _loadThread.IsAlive)
            {
                _loadThread.Abort();
            }

        }
    }
}
