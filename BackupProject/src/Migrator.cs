using System.Data.SQLite;

namespace BackupProject
{
    class Migrator
    {
        public static void CheckDatabase(string dbPath)
        {
            using (var con = new SQLiteConnection(string.Format("Data Source={0};", dbPath)))
            {
                con.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA user_version", con))
                {
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.HasRows)
                        {
                            rdr.Read();
                            long userVer = (long)rdr["user_version"];

                            // Version 0 is a database without the commit_num column. The column is
                            // added with default 0, then the version is raised to 1 so the step
                            // does not run again. Any other version is left as it is.
                            if (userVer == 0)
                            {
                                using (var migration10 = new SQLiteCommand("ALTER TABLE files ADD commit_num INTEGER DEFAULT 0", con))
                                {
                                    migration10.ExecuteNonQuery();
                                }

                                using (var migration10 = new SQLiteCommand("PRAGMA user_version = 1", con))
                                {
                                    migration10.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
