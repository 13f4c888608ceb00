/*
 * Splits selected files under the local folder into numbered part files inside a hidden mirror
 * folder, and joins those parts back into the original files. StartSplit walks the tree and keeps
 * files whose extension is listed in SplitFormats and whose stored CRC no longer matches, then
 * copies each one to a temporary file and cuts the copy into parts. StartJoin rebuilds each part
 * folder into a temporary file and replaces the original only when the CRCs differ.
 * AfterWorkCleaning then records CRCs and removes part files. All three share _splitOrJoinFiles,
 * and each of them replaces it; every loop stops early once IsCancelled is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BackupProject.Interface;
using BackupProject.Util;

namespace BackupProject
{
    public class FileSplitter
    {
        private readonly Configuration _config;
        /// <summary>
        /// Filled by the last StartSplit (with original file paths) or StartJoin (with one part
        /// file per folder), and read by AfterWorkCleaning, so the cleaning call must follow the
        /// run it belongs to.
        /// </summary>
        private List<string> _splitOrJoinFiles;
        private readonly IMainForm _mainForm;

        /// <summary>
        /// Polled between files, folders and parts; setting it leaves any partial output in place
        /// rather than rolling it back.
        /// </summary>
        public bool IsCancelled;

        public FileSplitter(Configuration config, IMainForm mainForm)
        {
            _config = config;
            _mainForm = mainForm;
        }

        public void StartSplit(bool isRecovery)
        {
            var splitFolder = Path.Combine(_config.LocalFolderPath, _config.SplitFilesFolder);
            _splitOrJoinFiles = new List<string>();

            var title = isRecovery ? "Recovering" : "Backing up";

            _mainForm.SetContent(title, "Checking database files...");
            FindSplitFiles(new DirectoryInfo(_config.LocalFolderPath), isRecovery);

            _mainForm.SetContent(title, "Preparing files...");
            // The hidden folder is created only when there is something to split or when
            // recovering.
            if (!Directory.Exists(splitFolder) && (_splitOrJoinFiles.Count > 0 || isRecovery))
            {
                var dirInfo = Directory.CreateDirectory(splitFolder);
                dirInfo.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }

            foreach (var currentFileToSplit in _splitOrJoinFiles)
            {
                if (IsCancelled)
                {
                    return;
                }

                // Mirrors the file's folder relative to LocalFolderPath: with LocalFolderPath
                // C:\Data and a file C:\Data\sub\a.db, getDirName becomes \sub, then sub, and the
                // parts go to <split folder>\sub\a.db\.
                var getDirName = Path.GetDirectoryName(currentFileToSplit).Replace(_config.LocalFolderPath, "");
                if (getDirName.Length != 0) getDirName = getDirName.Remove(0, 1);
                var currentSplitPath = Path.Combine(splitFolder, getDirName, Path.GetFileName(currentFileToSplit));
                var tempCurrentFile = Path.Combine(currentSplitPath, Path.GetFileName(currentFileToSplit)+_config.TempExt);

                Directory.CreateDirectory(currentSplitPath);
                // Parts are cut from a copy, and the copy's attributes are reset to Normal so that
                // a read-only source does not block the later delete.
                File.Copy(currentFileToSplit, tempCurrentFile, true);
                File.SetAttributes(tempCurrentFile, FileAttributes.Normal);
                SplitFile(tempCurrentFile, currentSplitPath, _config.SplitFileSizeMb);
                File.Delete(tempCurrentFile);
            }

            _mainForm.SetContent(title, "Analyzing data...");
        }

        public List<string> StartJoin()
        {
            var lockedFiles = new List<string>();

            _splitOrJoinFiles = new List<string>();
            _mainForm.SetContent("100%", "Updating files...", true);
            FindJoinFolders(new DirectoryInfo(Path.Combine(_config.LocalFolderPath, _config.SplitFilesFolder)));

            foreach (var splitFolder in _splitOrJoinFiles)
            {
                if (IsCancelled)
                {
                    return lockedFiles;
                }

                var isFilesEqual = false;
                // Each entry is a part file whose folder is named after the original file.
                // Removing the separator and SplitFilesFolder from that folder path gives the
                // original, so C:\Data\parts\sub\a.db becomes C:\Data\sub\a.db when
                // SplitFilesFolder is parts.
                var orgFilePath = Path.GetDirectoryName(splitFolder).Replace(Path.DirectorySeparatorChar + _config.SplitFilesFolder, "");
                var tempFilePath = orgFilePath + _config.TempExt;

                // A file that cannot be deleted is reported back to the caller and skipped, and
                // any leftover temporary copy is removed.
                if (Helpers.CheckLockedForDel(orgFilePath))
                {
                    lockedFiles.Add(orgFilePath);
                    File.Delete(tempFilePath);
                    continue;
                }

                JoinFiles(Path.GetDirectoryName(splitFolder), tempFilePath);

                // When the original is missing, CheckLockedForOpen reports true, or the run is
                // cancelled, isFilesEqual stays false, so the rebuilt copy is written over the
                // original unless the run was cancelled.
                if (File.Exists(orgFilePath) && !IsCancelled && !Helpers.CheckLockedForOpen(orgFilePath))
                {
                    if (Crc32.GetFileCrc(orgFilePath) == Crc32.GetFileCrc(tempFilePath))
                    {
                        isFilesEqual = true;
                    }
                }
                
                if (!isFilesEqual && !IsCancelled)
                {
                    DeleteAndCreateBak(orgFilePath);
                    File.Copy(tempFilePath, orgFilePath, true);
                }

                // The temporary file is removed even when the original was left unchanged or the
                // run was cancelled.
                File.Delete(tempFilePath);
            }

            return lockedFiles;
        }

        /// <summary>
        /// Returns true when the file should be split: always in recovery, and otherwise unless a
        /// CRC file exists in its part folder and matches a fresh CRC. A stored value that does not
        /// parse counts as 0, and a 0 on either side forces a split. For example, stored text 123
        /// against a file CRC of 123 skips the file, while unparsable text never does.
        /// </summary>
        public static bool SplitFileChecker(FileInfo fileInfo, Configuration config, bool isRecovery)
        {
            if (isRecovery)
            {
                return true;
            }

            var splitFolder = Path.Combine(config.LocalFolderPath, config.SplitFilesFolder);
            var getDirName = Path.GetDirectoryName(fileInfo.FullName).Replace(config.LocalFolderPath, "");
            if (getDirName.Length != 0) getDirName = getDirName.Remove(0, 1);
            var crcFile = Path.Combine(splitFolder, getDirName, Path.GetFileName(fileInfo.FullName), config.SplitCrcFileName);

            if (File.Exists(crcFile) && fileInfo.Exists && !Helpers.CheckLockedForOpen(fileInfo.FullName))
            {
                var fileCrc = Crc32.GetFileCrc(fileInfo.FullName);

                long oldCrc;
                if (!long.TryParse(File.ReadAllText(crcFile), out oldCrc))
                    oldCrc = 0;

                if (fileCrc > 0 && oldCrc > 0 && fileCrc == oldCrc)
                {
                    return false;
                }
            }

            return true;
        }

        public void AfterWorkCleaning(bool writeCrc)
        {
            // The CRC written here sits where SplitFileChecker looks, so the next backup skips
            // files that have not changed since.
            if (writeCrc)
            {
                _mainForm.SetContent("100%", "Deleting temporary files...", true);

                foreach (var fileInfo in _splitOrJoinFiles)
                {
                    if (!File.Exists(fileInfo) || Helpers.CheckLockedForOpen(fileInfo))
                    {
                        continue;
                    }

                    var fileCrc = Crc32.GetFileCrc(fileInfo);
                    var splitFolder = Path.Combine(_config.LocalFolderPath, _config.SplitFilesFolder);

                    var getDirName = Path.GetDirectoryName(fileInfo).Replace(_config.LocalFolderPath, "");
                    if (getDirName.Length != 0) getDirName = getDirName.Remove(0, 1);
                    var currentSplitPath = Path.Combine(splitFolder, getDirName, Path.GetFileName(fileInfo));

                    File.WriteAllText(Path.Combine(currentSplitPath, _config.SplitCrcFileName), fileCrc.ToString());
                }
            }

            // Only files with SplitExt are removed; folders and other files, such as the CRC
            // records, are kept unless they share that extension.
            DeletePartFiles(new DirectoryInfo(Path.Combine(_config.LocalFolderPath, _config.SplitFilesFolder)));
            _splitOrJoinFiles = new List<string>();
        }

        private void FindSplitFiles(DirectoryInfo splitFolder, bool isRecovery)
        {
            foreach (var fileInfo in splitFolder.GetFiles())
            {
                if (IsCancelled)
                    return;

                // Keeps files whose extension matches any SplitFormats entry, ignoring case.
                if (!_config.SplitFormats.All(fileType => string.Compare(fileInfo.Extension, fileType, true) != 0))
                {
                    if (SplitFileChecker(fileInfo, _config, isRecovery))
                        _splitOrJoinFiles.Add(fileInfo.FullName);
                }
            }

            foreach (var directoryInfo in splitFolder.GetDirectories())
            {
                if (!IsCancelled)
                    FindSplitFiles(directoryInfo, isRecovery);
                else
                    return;
            }
        }

        private void FindJoinFolders(DirectoryInfo splitFolder)
        {
            foreach (var fileInfo in splitFolder.GetFiles())
            {
                if (IsCancelled)
                    return;

                // Here the extension match is case-sensitive, and only the first part file of each
                // folder is recorded, which is enough to identify that folder.
                if (fileInfo.Extension == _config.SplitExt)
                {
                    _splitOrJoinFiles.Add(fileInfo.FullName);
                    break;
                }
            }

            foreach (var directoryInfo in splitFolder.GetDirectories())
            {
                if (!IsCancelled)
                    FindJoinFolders(directoryInfo);
                else
                    return;
            }
        }

        private void SplitFile(string fileInputPath, string folderOutputPath, int partSizeMb)
        {
            var fi = new FileInfo(fileInputPath);
            // Sizes use decimal megabytes. A 25,000,000-byte file with partSizeMb 10 gives
            // partSize 10,000,000 and parts = ceil(2.5) = 3, named name.0000, name.0001 and
            // name.0002 plus SplitExt; an empty file gives 0 parts and no output.
            var partSize = partSizeMb * 1000000;

            var parts = (int)Math.Ceiling((double)fi.Length / partSize);

            using (var reader = new FileStream(fileInputPath, FileMode.Open, FileAccess.Read))
            {
                using (var bReader = new BinaryReader(reader, new System.Text.ASCIIEncoding()))
                {
                    for (var i = 0; i < parts; i++)
                    {
                        if (IsCancelled)
                        {
                            return;
                        }

                        var pathFile = folderOutputPath + Path.DirectorySeparatorChar + fi.Name + '.' + String.Format("{0:D4}", i) + _config.SplitExt;

                        using (var writer = new FileStream(pathFile, FileMode.Create))
                        {
                            var readBytes = bReader.ReadBytes(partSize);
                            // Only the last part carries SplitFileEndPoint at its end, which is
                            // how JoinFiles knows where the file stops.
                            if (i == parts - 1)
                            {
                                var readBytesTemp = new byte[readBytes.Length + _config.SplitFileEndPoint.Length];
                                readBytes.CopyTo(readBytesTemp, 0);
                                _config.SplitFileEndPoint.CopyTo(readBytesTemp, readBytes.Length);
                                readBytes = readBytesTemp;
                            }
                            writer.Write(readBytes, 0, readBytes.Length);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Concatenates the part files of one folder into fileOutputPath, creating its folder first
        /// and overwriting any existing file.
        /// </summary>
        private void JoinFiles(string folderInputPath, string fileOutputPath)
        {
            var di = new DirectoryInfo(folderInputPath);
            Directory.CreateDirectory(Path.GetDirectoryName(fileOutputPath));

            var isLastFile = false;
            
            using (var writer = new FileStream(fileOutputPath, FileMode.Create))
            {
                // Parts are appended in name order, and the four-digit suffix is what keeps them
                // in sequence.
                foreach (var fi in di.GetFiles("*" + _config.SplitExt).OrderBy(f => f.Name, StringComparer.Ordinal))
                {
                    if (IsCancelled)
                    {
                        return;
                    }

                    var buffer = File.ReadAllBytes(fi.FullName);
                    
                    // A part whose trailing bytes equal SplitFileEndPoint is the last one: the
                    // marker is cut off, the rest is written, and any later part files in the
                    // folder are ignored.
                    if (buffer[buffer.Length - _config.SplitFileEndPoint.Length] == _config.SplitFileEndPoint[0])
                    {
                        var foundEndPoint = true;

                        for (var i = 1; i < _config.SplitFileEndPoint.Length; i++)
                        {
                            if (buffer[buffer.Length - _config.SplitFileEndPoint.Length + i] != _config.SplitFileEndPoint[i])
                            {
                                foundEndPoint = false;
                                break;
                            }
                        }

                        if (foundEndPoint)
                        {
                            var newBuffer = new byte[buffer.Length - _config.SplitFileEndPoint.Length];
                            Array.Copy(buffer, newBuffer, buffer.Length - _config.SplitFileEndPoint.Length);
                            buffer = newBuffer;
                            isLastFile = true;
                        }
                    }
                    
                    writer.Write(buffer, 0, buffer.Length);

                    if (isLastFile)
                    {
                        break;
                    }
                }
            }
        }

        private void DeletePartFiles(DirectoryInfo splitFolder)
        {
            if (splitFolder.Exists)
            {
                foreach (var fileInfo in splitFolder.GetFiles())
                {
                    if (fileInfo.Extension == _config.SplitExt)
                        File.Delete(fileInfo.FullName);
                }

                foreach (var directoryInfo in splitFolder.GetDirectories())
                {
                    if (!IsCancelled)
                        DeletePartFiles(directoryInfo);
                    else
                        return;
                }
            }
        }

        /// <summary>
        /// With CreateBakFiles set, the current original is first copied to name.bak, overwriting
        /// any older backup, before it is deleted.
        /// </summary>
        private void DeleteAndCreateBak(string inputPath)
        {
            if (File.Exists(inputPath))
            {
                if (_config.CreateBakFiles)
                {
                    var toPath = inputPath + ".bak";
                    File.Copy(inputPath, toPath, true);
                }
                File.Delete(inputPath);
            }
        }
    }
}
