using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using BackupProject;
using CoreLibrary;
using CoreLibrary.Config;
using Xunit;

namespace BackupTests
{
    public class ConfigurationTests
    {
        [Fact]
        public void TasksMadeByStartAppAreReadThroughConfigurationAndFollowSelectAndSettings()
        {
            // Each run gets its own GUID-named folder under the temp path, so the ini starts empty
            // and runs don't share tasks.
            var root = Path.Combine(Path.GetTempPath(), "backup-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var iniPath = Path.Combine(root, "configurations.ini");
            var startApp = new StartApp();

            // The test expects CancelClick to answer true while the ini holds no task and false
            // once tasks exist.
            Assert.True(startApp.CancelClick(iniPath));
            Assert.True(startApp.CreateTask("/data/one", "One", 1, iniPath));
            // A second task named One is expected to be refused, even with another folder, so task
            // names must be unique.
            Assert.False(startApp.CreateTask("/data/other", "One", 0, iniPath));
            Assert.True(startApp.CreateTask("/data/two", "Two", 0, iniPath));
            Assert.False(startApp.CancelClick(iniPath));
            var ini = new IniRw2(iniPath);
            ini.Write("Account", "AccountCode", "ACC1");
            // Keys are stored XOR-encrypted with Configuration.KeysXorKey, and the DoesNotContain
            // check below asserts that the plain access key never appears in the file.
            ini.Write("General", "AccessKey", CommonTools.EncryptStringXor("AKIDEXAMPLE", Configuration.KeysXorKey));
            ini.Write("General", "SecretKey", CommonTools.EncryptStringXor("secret/key+1", Configuration.KeysXorKey));
            Assert.Equal(new[] { "One", "Two" }, Helpers.GetAllTaskNames(ini));
            Assert.DoesNotContain("AKIDEXAMPLE", File.ReadAllText(iniPath));

            var config = new Configuration(iniPath);
            // No LastTask has been written yet, so the test expects SetMainProperties to pick the
            // first task, One.
            config.SetMainProperties();

            Assert.Equal("One", config.TaskName);
            Assert.Equal("/data/one", config.LocalFolderPath);
            Assert.Equal("ACC1", config.AccountCode);
            Assert.Equal("AKIDEXAMPLE", config.AccessKey);
            Assert.Equal("secret/key+1", config.SecretKey);
            // Task One was created with 1 as the third argument and task Two with 0, and the
            // expected bucket names differ between them: the euro bucket here, the plain one for
            // Two.
            Assert.Equal("cool-backup-system-euro", config.BucketName);
            Assert.True(config.CreateBakFiles);
            Assert.Equal(new[] { ".bak", ".sys" }, config.IgnorList);
            Assert.Equal(new[] { ".txt", ".doc", ".rpt", ".rtf", ".dll", ".exe", ".mdb" }, config.TypesForZip);
            Assert.Equal(new[] { ".mdb", ".btr", ".accdb" }, config.SplitFormats);
            Assert.Equal(5, config.SplitFileSizeMb);
            Assert.Equal(5, config.LoadThreadsNumber);
            Assert.Equal(0, config.BackupFrequency);
            // LastBackupTime is expected to lie between a minute before now and two seconds after
            // it.
            Assert.InRange(Configuration.NowSeconds() - config.LastBackupTime, -2, 60);

            // Select task writes LastTask; Settings writes the task's values; the window then re-reads.
            ini.Write("LastTask", "TaskName", "Two");
            ini.Write("Two", "CreateBakFiles", "False");
            ini.Write("Two", "ThreadsNumber", "3");
            // 2 * 60 * 60 is 7200 seconds, the BackupFrequency read back below.
            ini.Write("Two", "BackupFrequency", (2 * 60 * 60).ToString());
            // Calling SetMainProperties again on the same object re-reads the ini, so one
            // Configuration follows changes that other code writes to the file.
            config.SetMainProperties();

            Assert.Equal("Two", config.TaskName);
            Assert.Equal("/data/two", config.LocalFolderPath);
            Assert.Equal("cool-backup-system", config.BucketName);
            Assert.False(config.CreateBakFiles);
            Assert.Equal(3, config.LoadThreadsNumber);
            Assert.Equal(7200, config.BackupFrequency);
        }

        [Fact]
        public void MigratorTakesTheTemplateToVersionOneWithCommitNum()
        {
            // Each run migrates its own copy, so the template file itself is never changed.
            var dbPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            File.Copy(Path.Combine(Pathes.GetExeFolder(), "TemplateDatabase.db"), dbPath);

            Migrator.CheckDatabase(dbPath);
            // The second call checks that migrating a database that is already migrated leaves it
            // at version 1.
            Migrator.CheckDatabase(dbPath);

            using (var con = new SQLiteConnection(string.Format("Data Source={0};", dbPath)))
            {
                con.Open();
                Assert.Equal(1L, new SQLiteCommand("PRAGMA user_version", con).ExecuteScalar());
                new SQLiteCommand("INSERT INTO files (filename, commit_num) VALUES ('a', 4)", con).ExecuteNonQuery();
                // With a single row at commit_num 4, the next commit number is expected to be 5,
                // one past that row.
                Assert.Equal(5L, Helpers.FindCommitCurrVersion(con));
            }
        }
    }

    public class AutoBackupTests
    {
        /// <summary>
        /// Records each EstimateData call as its three flags, so a test can see whether a backup
        /// was started and how.
        /// </summary>
        class FakeBackup : BackupProject.Interface.IBackup
        {
            public string Calls = "";
            public void EstimateData(bool preview, bool backupOperation, bool autoBackupOperation)
            {
                Calls += string.Format("{0},{1},{2};", preview, backupOperation, autoBackupOperation);
            }
            public void SetBeginAttributes() { }
        }

        /// <summary>
        /// Builds an AutoBackup with a frequency in seconds, a last backup the given number of
        /// seconds ago and an idle or busy processor, and returns the fake that records what it
        /// starts. The values are set on the object directly, so the ini path need not exist.
        /// </summary>
        private static FakeBackup Track(long frequency, long secondsSinceLastBackup, bool working)
        {
            var config = new Configuration("none.ini");
            config.BackupFrequency = frequency;
            config.LastBackupTime = Configuration.NowSeconds() - secondsSinceLastBackup;
            // IsWorking marks the processor busy, which the busy case uses to block the automatic
            // start.
            var processor = new Processor(new FakeForm(), config) { IsWorking = working };
            var form = new FakeBackup();
            // The AutoBackup is not stored, and the test only looks at the fake's recorded calls
            // afterwards.
            new AutoBackup(config, processor, form);
            return form;
        }

        [Fact]
        public void ADueBackupStartsOnlyWhenEnabledDueAndIdle()
        {
            // A frequency of 60 with the last backup 120 seconds ago is overdue; 0 turns the
            // feature off; 3600 is not reached after 120 seconds; and the busy case is due while
            // the processor works.
            var due = Track(60, 120, false);
            var never = Track(0, 120, false);
            var notYet = Track(3600, 120, false);
            var busy = Track(60, 120, true);

            // The test expects AutoBackup to check at least once within 1.5 seconds.
            Thread.Sleep(1500);

            // The due backup is expected with preview false, backup true and auto-backup true.
            Assert.StartsWith("False,True,True;", due.Calls);
            Assert.Equal("", never.Calls);
            Assert.Equal("", notYet.Calls);
            Assert.Equal("", busy.Calls);
        }
    }
}
