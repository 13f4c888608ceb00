/*
 * Abstract backup target: upload, download and delete by path, and list a folder's files.
 */
namespace BackupProject.Interface
{
    public interface IStorage
    {
        void Upload(string localPath, string serverPath);

        void Download(string serverPath, string localPath);

        void Delete(string sourceFolder);

        string[] GetFiles(string sourceFolder);
    }
}
