/*
 * Shared setup for the backup tests, which the assembly attribute runs one at a time because the
 * server processes, BACKUP_SERVER_URL and Logger.AppName are shared. Servers starts two Python
 * server processes on free ports the first time it is touched and keeps their URLs. FakeForm
 * records what Processor reports into a blocking queue. TestTask builds a whole task in a temp
 * folder: it writes the ini through StartApp and IniRw2, loads Configuration, picks LocalStorage
 * or ServerFile, and prepares the database. Tests then call Backup, which waits on FakeForm.Next
 * for the estimate and, for a real backup, for completion.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BackupProject;
using BackupProject.Interface;
using BackupProject.Storage;
using CoreLibrary;
using CoreLibrary.Config;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackupTests
{
    /// <summary>
    /// The S3 stand-in (moto) and the company server stand-in, started once on this machine.
    /// </summary>
    static class Servers
    {
        /// <summary>
        /// Static field initialisers run in order before the static constructor body, so both
        /// servers are listening before Put creates the bucket.
        /// </summary>
        public static readonly string S3Url = Start("-m moto.server -H 127.0.0.1 -p");
        /// <summary>
        /// The script is found by walking up from the test binaries to the folder that holds stubs.
        /// </summary>
        public static readonly string CompanyUrl = Start(Path.Combine(RepoRoot(), "stubs", "company_server.py"));

        static Servers()
        {
            // An empty key creates the bucket cool-backup-system itself.
            Put("");
        }

        /// <summary>
        /// Creates the bucket, or an empty object in it.
        /// </summary>
        public static void Put(string key)
        {
            // Backslashes become slashes so Windows relative paths map to S3 keys; for example,
            // key a\b.txt gives /cool-backup-system/a/b.txt.
            var request = WebRequest.Create(S3Url + "/cool-backup-system" + (key == "" ? "" : "/" + key.Replace('\\', '/')));
            request.Method = "PUT";
            // GetResponse throws a WebException on an error status, so a failed PUT fails the
            // caller.
            request.GetResponse().Close();
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick a free port, and the listener is stopped straight away so
            // the caller can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string RepoRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Each step drops the last folder; the trailing separator is trimmed first, since
            // otherwise GetDirectoryName would return the same folder.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        private static string Start(string arguments)
        {
            var port = FreePort();
            // python3 gets the given arguments with the port appended as the last one.
            var process = Process.Start(new ProcessStartInfo("python3", arguments + " " + port)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Both streams are redirected and read with empty handlers, so the child process can't
            // block on a full pipe.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The tests run in their own application domain, which is unloaded before the
            // process exits, so both ends stop the server.
            EventHandler stop = (s, e) => process.Kill();
            AppDomain.CurrentDomain.ProcessExit += stop;
            AppDomain.CurrentDomain.DomainUnload += stop;
            // Up to 300 connection attempts 100 ms apart, about 30 seconds, before the server
            // counts as not started.
            for (var i = 0; i < 300; i++)
            {
                try
                {
                    // A successful connect means the server is listening, and the probe connection
                    // is closed at once.
                    new TcpClient("127.0.0.1", port).Close();
                    return "http://127.0.0.1:" + port;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("python3 " + arguments + " did not start");
        }
    }

    /// <summary>
    /// Records what Processor reports to the window, in order.
    /// </summary>
    class FakeForm : IMainForm
    {
        /// <summary>
        /// Processor's threads add events and the test thread takes them, waiting when the queue is
        /// empty.
        /// </summary>
        private readonly BlockingCollection<string> _events = new BlockingCollection<string>();
        /// <summary>
        /// Names, Length and LockedFiles keep the last estimate and completion for later
        /// assertions.
        /// </summary>
        public List<string> Names;
        public long Length;
        public List<string> LockedFiles;

        public void AfterEstimate(long operationLength, int filesNumber, List<string> namesToBackup, bool preview, bool isBackup)
        {
            Length = operationLength;
            // Copied, so later changes to Processor's list don't alter what the test sees.
            Names = new List<string>(namesToBackup);
            _events.Add("estimate");
        }

        public void StatusUpdate(long loadedData, int uploadedFileNum, int filesNumber, long totalSize, bool isBackup) { }
        public void SetBeginAttributes() { _events.Add("begin"); }
        public void SetContent(string labelContent, string progressLabel, bool delOperation) { }

        public void CompleteOperation(List<string> lockedFiles, bool autoBackupOperation)
        {
            LockedFiles = lockedFiles;
            _events.Add("complete");
        }

        /// <summary>
        /// The exception text goes into the event, so a failed Backup assertion shows the error.
        /// </summary>
        public void OnError(Exception ex) { _events.Add("error: " + ex); }

        /// <summary>
        /// Waits up to a minute by default; on timeout it returns nothing, so the waiting Equal
        /// assertion fails instead of hanging.
        /// </summary>
        public string Next(int timeoutMs = 60000)
        {
            string next;
            return _events.TryTake(out next, timeoutMs) ? next : "nothing";
        }
    }

    /// <summary>
    /// A task made as the program makes it (StartApp.CreateTask, keys in the ini as Helpers writes
    /// them, storage chosen as MainWindow chooses it, the catalogue set up as EstimateData does).
    /// </summary>
    class TestTask
    {
        /// <summary>
        /// A GUID folder per task keeps the data, ini and local storage of one test apart from the
        /// others.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "backup-tests", Guid.NewGuid().ToString("N"));
        public readonly string Folder;
        public readonly string IniPath;
        public readonly Configuration Config;
        public readonly IStorage Storage;
        public readonly FakeForm Form = new FakeForm();
        public readonly Processor Processor;

        public TestTask(bool localStorage = false)
        {
            Folder = Path.Combine(Root, "data");
            IniPath = Path.Combine(Root, "configurations.ini");
            Directory.CreateDirectory(Folder);
            // The third argument is 0, as for task Two in the configuration test, which read back
            // the bucket cool-backup-system that Servers creates.
            new StartApp().CreateTask(Folder, "Task1", 0, IniPath);
            var ini = new IniRw2(IniPath);
            // A new account code per task gives each task its own prefix on the server, since
            // ServerPath starts with AccountCode.
            ini.Write("Account", "AccountCode", Guid.NewGuid().ToString("N"));
            ini.Write("General", "AccessKey", CommonTools.EncryptStringXor("testing", Configuration.KeysXorKey));
            ini.Write("General", "SecretKey", CommonTools.EncryptStringXor("secret", Configuration.KeysXorKey));
            // With localStorage, storage is a folder under Root; otherwise the S3 URL is written
            // so ServerFile talks to the local server.
            if (localStorage)
                ini.Write("General", "LocalFolderStorage", Path.Combine(Root, "storage"));
            else
                ini.Write("General", "S3ServiceUrl", Servers.S3Url);
            Config = new Configuration(IniPath);
            Config.SetMainProperties();
            // An empty LocalFolderStorage selects ServerFile.
            Storage = Config.LocalFolderStorage == "" ? (IStorage)new ServerFile(Config) : new LocalStorage(Config);
            Processor = new Processor(Form, Config);
            // Runs last, once both Config and Storage exist, since it takes the two of them.
            Helpers.CheckAndSetDatabase(Config, Storage);
        }

        public string PathOf(string relativePath)
        {
            return Path.Combine(Folder, relativePath.Replace('/', Path.DirectorySeparatorChar));
        }

        public void Write(string relativePath, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relativePath)));
            File.WriteAllText(PathOf(relativePath), text);
        }

        public string Read(string relativePath)
        {
            return File.ReadAllText(PathOf(relativePath));
        }

        public string DbPath
        {
            // The database sits in a folder inside the backed-up folder, with folder and file
            // names taken from the configuration.
            get { return Path.Combine(Folder, Config.InvisibleDbFolder, Config.DatabaseName); }
        }

        /// <summary>
        /// An estimate (preview) or a backup, waited for as the window is called back.
        /// </summary>
        public void Backup(bool preview)
        {
            // Processor reports through Form: estimate comes first in both modes, and complete
            // follows only for a real backup.
            Processor.AnalyzeOrBackup(Config, Storage, preview, false);
            Assert.Equal("estimate", Form.Next());
            if (!preview)
                Assert.Equal("complete", Form.Next());
            // WaitIdle also covers a preview, which sends no complete event.
            WaitIdle();
        }

        public void WaitIdle()
        {
            // Up to 600 checks 50 ms apart, about 30 seconds, after which it returns even if
            // Processor is still working.
            for (var i = 0; i < 600 && Processor.IsWorking; i++)
                Thread.Sleep(50);
        }

        public List<string> Query(string sql)
        {
            var rows = new List<string>();
            using (var con = new SQLiteConnection(string.Format("Data Source={0};", DbPath)))
            {
                con.Open();
                using (var reader = new SQLiteCommand(sql, con).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each row becomes its values joined by bars, e.g. a|4 for a filename and
                        // a commit_num.
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        rows.Add(string.Join("|", values));
                    }
                }
            }
            return rows;
        }

        public string ServerPath(params string[] parts)
        {
            // Server paths start with the account code, e.g. ServerPath("x", "y") gives the code,
            // then x, then y, joined by the platform separator.
            return Path.Combine(Config.AccountCode, Path.Combine(parts));
        }

        public List<string> ServerFiles(params string[] folder)
        {
            // A null listing counts as no files.
            var names = Storage.GetFiles(ServerPath(folder)) ?? new string[0];
            // Keeps only the name after the last slash or backslash, so listings from either
            // storage compare as plain names.
            return new List<string>(Array.ConvertAll(names, name => name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1)));
        }
    }
}
