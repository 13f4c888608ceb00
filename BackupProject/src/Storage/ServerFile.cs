/*
 * Implements the storage interface on an Amazon S3 bucket named in the shared configuration. Each
 * upload, download, listing or delete turns a Windows-style path into an S3 key by replacing
 * backslashes with slashes. Each call builds a fresh client. The client's region depends on the
 * bucket name unless an alternative service URL is configured.
 */
using System.Collections.Generic;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using BackupProject.Interface;

namespace BackupProject.Storage
{
    internal class ServerFile : IStorage
    {
        #region Private members

        private readonly Configuration _config;
        #endregion

        public ServerFile(Configuration config)
        {
            _config = config;
        }
        #region Public methods
        public void Upload(string localPath, string serverPath)
        {
            serverPath = serverPath.Replace("\\", "/");
            AmazonS3Client s3Client = GetS3Client();
            // The key is the whole converted server path, so the folder structure exists only as
            // slashes inside the key.
            var putObjectRequest = new PutObjectRequest { BucketName = _config.BucketName, Key = serverPath, FilePath = localPath };
            s3Client.PutObject(putObjectRequest);
        }

        public void Download(string serverPath, string localPath)
        {
            serverPath = serverPath.Replace("\\", "/");
            AmazonS3Client s3Client = GetS3Client();
            var objectRequest = new GetObjectRequest { BucketName = _config.BucketName, Key = serverPath };
            using (GetObjectResponse objectResponse = s3Client.GetObject(objectRequest)) //Get object response
            {
                objectResponse.WriteResponseStreamToFile(localPath); //write response to file
            }
        }
        
        public string[] GetFiles(string sourceFolder)
        {
            sourceFolder = sourceFolder.Replace("\\", "/");
            // The trailing slash plus the / delimiter limits the listing to keys directly inside
            // this folder. Deeper keys come back as common prefixes, which are not collected.
            sourceFolder += "/";
            List<string> fileList = new List<string>();
            var listObjectRequest = new ListObjectsRequest { BucketName = _config.BucketName, Prefix = sourceFolder, Delimiter = "/" }; //request
            AmazonS3Client s3Client = GetS3Client(); //Client
            ListObjectsResponse objectsResponse;
            // A listing comes in pages of up to 1000 keys; each next page starts after NextMarker.
            do
            {
                objectsResponse = s3Client.ListObjects(listObjectRequest);
                foreach (S3Object obj in objectsResponse.S3Objects)
                {
                    fileList.Add(obj.Key);
                }
                listObjectRequest.Marker = objectsResponse.NextMarker;
            } while (objectsResponse.IsTruncated);
            // An empty listing yields null rather than an empty array, so callers must check for
            // null.
            if (fileList.Count == 0) return null;
            return fileList.ToArray();
        }

        public void Delete(string sourceFolder)
        {
            sourceFolder = sourceFolder.Replace("\\", "/");
            AmazonS3Client s3Client = GetS3Client();
            // Deletes only the single object whose key equals the converted path; keys that merely
            // start with it are untouched.
            s3Client.DeleteObject(new DeleteObjectRequest { BucketName = _config.BucketName, Key = sourceFolder });// delete file
        }
        #endregion

        #region Private methods
        private AmazonS3Client GetS3Client()
        {
            // That one bucket name selects the Asia Pacific (Sydney) region; every other bucket
            // uses EU (Frankfurt).
            RegionEndpoint region = _config.BucketName == "cool-backup-system" ? RegionEndpoint.APSoutheast2 : RegionEndpoint.EUCentral1;
            // S3ServiceUrl in the ini points the client at another S3 server, path-style.
            if (_config.S3ServiceUrl != "")
                return new AmazonS3Client(_config.AccessKey, _config.SecretKey, new AmazonS3Config { ServiceURL = _config.S3ServiceUrl, ForcePathStyle = true });
            // The region chosen above applies only here, when no service URL is configured.
            return new AmazonS3Client(_config.AccessKey, _config.SecretKey, region);
        }
        #endregion
    }
}
