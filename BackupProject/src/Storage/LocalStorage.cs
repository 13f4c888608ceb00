/*
 * Implements IStorage over a local folder. Every storage path is resolved relative to
 * LocalFolderStorage, and uploads overwrite existing copies.
 */
using System.IO;
using BackupProject.Interface;
namespace BackupProject.Storage
{
    class LocalStorage : IStorage
    {
        private readonly Configuration _config;
        public LocalStorage(Configuration config)
        {
            _config = config;
        }

        public void Upload(string localPath, string serverPath)
        {
            var fullPath = Path.Combine(_config.LocalFolderStorage, serverPath);
            if (!Directory.Exists(Path.GetDirectoryName(fullPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            }
            File.Copy(localPath, fullPath, true);
        }

        public void Download(string serverPath, string localPath)
        {
            var fullPath = Path.Combine(_config.LocalFolderStorage, serverPath);
            // A missing source is skipped silently, so the local file is not created.
            if (File.Exists(fullPath))
            {
                File.Copy(fullPath, localPath, true);
            }
        }

        public string[] GetFiles(string sourceFolder)
        {
            var fullPath = Path.Combine(_config.LocalFolderStorage, sourceFolder);
            // Returns full local paths, or null when the folder is absent; FindDbCurrVersion
            // treats null as having no versions.
            return Directory.Exists(fullPath) ? 
                Directory.GetFiles(fullPath) : 
                null;
        }
        public void Delete(string sourceFolder)
        {
            var fullPath = Path.Combine(_config.LocalFolderStorage, sourceFolder);
            // File.Delete does nothing when the file does not exist.
            File.Delete(fullPath);
        }
    }
}
