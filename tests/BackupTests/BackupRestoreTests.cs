/*
 * Drives whole backup and restore runs through the TestTask helper and checks the results. It
 * checks the form's reports, the files on the server, the catalogue rows and the local files. Runs
 * that change files sleep 1100 ms first, because write times are stored to the second. Change also
 * moves the write time a minute ahead, so a change is always seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BackupProject;
using CoreLibrary.Config;
using Xunit;

namespace BackupTests
{
    public class BackupRestoreTests
    {
        // The end marker SplitFile adds to a database file's last part.
        private const int EndMarkerLength = 19;

        /// <summary>
        /// Four files: a compressed text file, a file in a subfolder, one with an ignored
        /// extension, and a database file that goes up as parts.
        /// </summary>
        private static TestTask MakeTask(bool localStorage = false)
        {
            var task = new TestTask(localStorage);
            task.Write("notes.txt", "first notes");
            task.Write("sub/inner.bin", "inner data");
            task.Write("skip.sys", "ignored");
            task.Write("data.mdb", "database contents");
            return task;
        }

        private static void Change(TestTask task, string relativePath, string text)
        {
            task.Write(relativePath, text);
            File.SetLastWriteTime(task.PathOf(relativePath), DateTime.Now.AddMinutes(1));
        }

        /// <summary>
        /// Ordinal sorting gives the same order on any culture.
        /// </summary>
        private static List<string> Sorted(IEnumerable<string> items)
        {
            return items.OrderBy(item => item, StringComparer.Ordinal).ToList();
        }

        private static List<string> PartFiles(TestTask task)
        {
            return Directory.GetFiles(task.Folder, "*.part", SearchOption.AllDirectories).ToList();
        }

        /// <summary>
        /// A preview lists one part in place of data.mdb and leaves out skip.sys. Its length is the
        /// three contents plus the marker, since the small database file fits in one part. It
        /// leaves no uploads, rows or parts behind.
        /// </summary>
        [Fact]
        public void EstimateBackupListsWhatWouldBeUploadedAndUploadsNothing()
        {
            var task = MakeTask();

            task.Backup(true);

            Assert.Equal(new[] { "/notes.txt", "/split_files/data.mdb/data.mdb.tmp.0000.part", "/sub/inner.bin" },
                Sorted(task.Form.Names.Select(name => name.Replace('\\', '/'))));
            Assert.Equal("first notes".Length + "inner data".Length + "database contents".Length + EndMarkerLength, task.Form.Length);
            Assert.Empty(task.ServerFiles("Task1"));
            Assert.Empty(task.ServerFiles("Task1_db"));
            Assert.Empty(PartFiles(task));
            Assert.Empty(task.Query("SELECT * FROM files"));
        }

        [Fact]
        public void BackupUploadsNewVersionsRecordsThemAndMarksDeletedFiles()
        {
            var task = MakeTask();
            Assert.Null(task.Storage.GetFiles(task.ServerPath("Task1")));

            task.Backup(false);

            Assert.Equal(new[] { "notes.txt.gz.enc@1" }, task.ServerFiles("Task1"));
            Assert.Equal(new[] { "inner.bin.enc@1" }, task.ServerFiles("Task1", "sub"));
            Assert.Equal(new[] { "data.mdb.tmp.0000.part.gz.enc@1" }, task.ServerFiles("Task1", "split_files", "data.mdb"));
            Assert.Equal(new[] { "files.db.gz@0" }, task.ServerFiles("Task1_db"));
            // Each row reads filename|version|server_version|is_deleted|is_compressed|commit_num.
            const string current = "SELECT filename, version, server_version, is_deleted, is_compressed, commit_num FROM files WHERE last_marker = 1 ORDER BY filename";
            Assert.Equal(new[] { "data.mdb.tmp.0000.part|1|-1|0|1|1", "inner.bin|1|-1|0|0|1", "notes.txt|1|-1|0|1|1" }, task.Query(current));
            Assert.Empty(task.Form.LockedFiles);
            Assert.Empty(PartFiles(task));

            Thread.Sleep(1100);
            Change(task, "notes.txt", "second notes");
            File.Delete(task.PathOf("sub/inner.bin"));
            task.Backup(false);

            // Only the changed file is listed; the deleted one gets a row of version 2 in commit
            // 2, and the unchanged part keeps its commit 1 row.
            Assert.Equal(new[] { "/notes.txt" }, task.Form.Names.Select(name => name.Replace('\\', '/')));
            Assert.Equal(new[] { "notes.txt.gz.enc@1", "notes.txt.gz.enc@2" }, Sorted(task.ServerFiles("Task1")));
            Assert.Equal(new[] { "data.mdb.tmp.0000.part|1|-1|0|1|1", "inner.bin|2|-1|1|0|2", "notes.txt|2|-1|0|1|2" }, task.Query(current));
            Assert.Equal(new[] { "files.db.gz@0", "files.db.gz@1" }, Sorted(task.ServerFiles("Task1_db")));
        }

        /// <summary>
        /// 1001 objects is past the 1000 keys a single S3 listing returns, so all of them are seen
        /// only if the listing follows further pages.
        /// </summary>
        [Fact]
        public void StorageListsAFolderOfMoreThanAThousandObjects()
        {
            var task = new TestTask();

            for (var i = 0; i < 1001; i++)
                Servers.Put(task.ServerPath("Task1_db", "files.db.gz@" + i));

            Assert.Equal(1001, task.ServerFiles("Task1_db").Count);
        }

        /// <summary>
        /// After the local catalogue is deleted, CheckAndSetDatabase brings back the same rows from
        /// the stored copy.
        /// </summary>
        [Fact]
        public void MissingLocalCatalogueComesFromStorage()
        {
            var task = MakeTask();
            task.Backup(false);
            var rows = task.Query("SELECT * FROM files");

            File.Delete(task.DbPath);
            Helpers.CheckAndSetDatabase(task.Config, task.Storage);

            Assert.Equal(rows, task.Query("SELECT * FROM files"));
        }

        [Fact]
        public void EstimateRestoreAndRestoreBringBackTheFirstBackup()
        {
            var task = MakeTask();
            // 1 MB parts, so the 2.5 MB database file goes up and comes back in three parts.
            new IniRw2(task.IniPath).Write("Task1", "PartFileSize", "1");
            task.Config.SetMainProperties();
            // With 1 MB parts the 2,500,000 bytes go up as parts 0000, 0001 and 0002; bytes 10 and
            // 2,400,000 lie in parts 0000 and 0002, so only those two change.
            var database = new byte[2500000];
            new Random(1).NextBytes(database);
            File.WriteAllBytes(task.PathOf("data.mdb"), database);
            task.Backup(false);
            Thread.Sleep(1100);
            Change(task, "notes.txt", "second notes");
            var changedDatabase = (byte[])database.Clone();
            changedDatabase[10]++;
            changedDatabase[2400000]++;
            File.WriteAllBytes(task.PathOf("data.mdb"), changedDatabase);
            File.SetLastWriteTime(task.PathOf("data.mdb"), DateTime.Now.AddMinutes(1));
            File.Delete(task.PathOf("sub/inner.bin"));
            task.Write("new.bin", "added later");
            task.Backup(false);
            Thread.Sleep(1100);

            var commits = Commit.FindCommits(task.Config);
            // Commits come newest first, and each commit's date is its latest add_date.
            Assert.Equal(new long[] { 2, 1 }, commits.Select(commit => commit.CommitNum));
            Assert.Equal(task.Query("SELECT MAX(add_date) FROM files WHERE commit_num = 1").Single(), commits[1].StrCommitDate);
            task.Processor.RecoveryDate = commits[1].CommitDate;

            // The estimate call lists what a restore would bring back and changes no local file.
            // new.bin is not listed because the first backup did not have it.
            task.Processor.AnalyseDataForRecovery(task.Config, true);
            Assert.Equal("estimate", task.Form.Next());
            task.WaitIdle();
            Assert.Equal(new[] { "data.mdb", "notes.txt", "sub/inner.bin" }, Sorted(task.Form.Names.Select(name => name.Replace('\\', '/'))));
            // Only the two changed parts of the database file are fetched.
            Assert.Equal("first notes".Length + "inner data".Length + database.Length - 1000000 + EndMarkerLength, task.Form.Length);
            Assert.Equal("second notes", task.Read("notes.txt"));
            Assert.False(File.Exists(task.PathOf("sub/inner.bin")));
            Assert.Empty(PartFiles(task));

            task.Processor.AnalyseDataForRecovery(task.Config, false);
            Assert.Equal("estimate", task.Form.Next());
            task.Processor.RunRestoreThread(task.Config, task.Storage);
            Assert.Equal("complete", task.Form.Next());
            task.WaitIdle();

            Assert.Equal("first notes", task.Read("notes.txt"));
            // The replaced local copies are kept as .bak files, while new.bin, absent from the
            // first backup, is left alone.
            Assert.Equal("second notes", task.Read("notes.txt.bak"));
            Assert.Equal("inner data", task.Read("sub/inner.bin"));
            Assert.Equal(database, File.ReadAllBytes(task.PathOf("data.mdb")));
            Assert.Equal(changedDatabase, File.ReadAllBytes(task.PathOf("data.mdb.bak")));
            Assert.Equal("added later", task.Read("new.bin"));
            Assert.Empty(PartFiles(task));
            // The restore writes commit 3 rows, with version 3 and server_version 1, for the
            // restored files and the two restored parts.
            Assert.Equal(new[] { "data.mdb.tmp.0000.part|3|1", "data.mdb.tmp.0002.part|3|1", "inner.bin|3|1", "notes.txt|3|1" },
                task.Query("SELECT filename, version, server_version FROM files WHERE commit_num = 3 ORDER BY filename"));
            Assert.Equal(new[] { "files.db.gz@0", "files.db.gz@1", "files.db.gz@2" }, Sorted(task.ServerFiles("Task1_db")));
        }

        [Fact]
        public void BackupAndRestoreRunOnLocalStorage()
        {
            // With local storage the files are stored under storage\account code\task name, named
            // as on the server.
            var task = MakeTask(true);
            task.Backup(false);
            Assert.True(File.Exists(Path.Combine(task.Root, "storage", task.Config.AccountCode, "Task1", "notes.txt.gz.enc@1")));
            var firstBackup = Commit.FindCommits(task.Config).Single().CommitDate;
            Thread.Sleep(1100);
            Change(task, "notes.txt", "second notes");
            task.Backup(false);
            Thread.Sleep(1100);

            task.Processor.RecoveryDate = firstBackup;
            task.Processor.AnalyseDataForRecovery(task.Config, false);
            Assert.Equal("estimate", task.Form.Next());
            task.Processor.RunRestoreThread(task.Config, task.Storage);
            Assert.Equal("complete", task.Form.Next());

            Assert.Equal("first notes", task.Read("notes.txt"));
        }

        [Fact]
        public void CancelStopsARunningBackupWithoutCompletingIt()
        {
            var task = new TestTask();
            for (var i = 0; i < 300; i++)
                task.Write("many/file" + i + ".bin", "content " + i);
            // One load thread over 300 files keeps the upload running long enough to cancel it
            // part way.
            task.Config.LoadThreadsNumber = 1;

            task.Processor.AnalyzeOrBackup(task.Config, task.Storage, false, false);
            Assert.Equal("estimate", task.Form.Next());
            task.Processor.SetCancelStatus(true);

            // The cancel is set after the estimate. The run still begins, but no completion
            // arrives within 2500 ms, and fewer than all 300 rows exist.
            Assert.Equal("begin", task.Form.Next());
            Assert.Equal("nothing", task.Form.Next(2500));
            Assert.InRange(task.Query("SELECT * FROM files").Count, 0, 299);
        }

        [Fact]
        public void AnErrorDuringABackupIsReportedToTheWindow()
        {
            var task = MakeTask();
            // Without the catalogue the run fails, and the window receives "error: " followed by
            // the exception's text.
            File.Delete(task.DbPath);

            task.Processor.AnalyzeOrBackup(task.Config, task.Storage, false, false);

            Assert.StartsWith("error: System.IO.FileNotFoundException", task.Form.Next());
        }
    }
}
