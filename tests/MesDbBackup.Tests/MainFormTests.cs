using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace MesDbBackup.Tests
{
    public class MainFormTests
    {
        private static readonly string ExeDir = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);

        [Fact]
        public void StartUnpacksScriptsAndShowsSavedSettings()
        {
            DbConfig saved = TestSupport.TestDb();
            saved.Host = "db.example";
            saved.Port = 3307;
            DbConfigStore.Save(ExeDir, saved);
            using (MainForm form = new MainForm())
            {
                form.Show();
                Assert.Equal("db.example", TestSupport.Field<TextBox>(form, "_host").Text);
                Assert.Equal("3307", TestSupport.Field<TextBox>(form, "_port").Text);
                Assert.Equal("mes_test", TestSupport.Field<TextBox>(form, "_database").Text);
                Assert.Equal("mes_test", TestSupport.Field<TextBox>(form, "_user").Text);
                Assert.Equal("mes test pw", TestSupport.Field<TextBox>(form, "_password").Text);
                form.Close();
            }
            Assert.True(File.Exists(Path.Combine(ExeDir, "backup-db.ps1")));
            Assert.True(File.Exists(Path.Combine(ExeDir, "db-config.ps1")));
            Assert.True(File.Exists(Path.Combine(ExeDir, ".packed-by-mes-backup")));
        }

        [Fact]
        public void SavedSettingsLoadBack()
        {
            using (MainForm form = new MainForm())
            {
                TestSupport.Field<TextBox>(form, "_host").Text = " db.example ";
                TestSupport.Field<TextBox>(form, "_port").Text = "3308";
                TestSupport.Field<TextBox>(form, "_database").Text = "mes_cloud";
                TestSupport.Field<TextBox>(form, "_user").Text = "backup";
                TestSupport.Field<TextBox>(form, "_password").Text = " p = w ";
                TestSupport.Call(form, "OnSave", new object[] { null, EventArgs.Empty });
                Assert.Equal("已保存 MySQL 配置", TestSupport.Field<Label>(form, "_cfgStatus").Text);
            }
            DbConfig c = DbConfigStore.Load(ExeDir);
            Assert.Equal("db.example", c.Host);
            Assert.Equal(3308, c.Port);
            Assert.Equal("mes_cloud", c.Database);
            Assert.Equal("backup", c.User);
            Assert.Equal(" p = w ", c.Password);
        }

        [Fact]
        public void PackedScriptsAreRefreshedOnlyUnderTheMarker()
        {
            string dir = TestSupport.NewTempDir();
            string script = Path.Combine(dir, "backup-db.ps1");
            TestSupport.Call(null, "PrepareWorkDir", new object[] { dir });
            string packed = File.ReadAllText(script);
            Assert.True(File.Exists(Path.Combine(dir, "db-config.ps1")));
            Assert.True(File.Exists(Path.Combine(dir, ".packed-by-mes-backup")));

            File.WriteAllText(script, "# changed");
            TestSupport.Call(null, "PrepareWorkDir", new object[] { dir });
            Assert.Equal(packed, File.ReadAllText(script));

            File.Delete(Path.Combine(dir, ".packed-by-mes-backup"));
            File.WriteAllText(script, "# own copy");
            TestSupport.Call(null, "PrepareWorkDir", new object[] { dir });
            Assert.Equal("# own copy", File.ReadAllText(script));
        }

        [Fact]
        public void FailedRunIsReportedEvenBesideAFreshBackup()
        {
            string dir = TestSupport.NewTempDir();
            string previous = Path.Combine(dir, "mes_cloud_20260101_000000.sql.gz");
            File.WriteAllBytes(previous, new byte[200]);
            File.SetLastWriteTime(previous, DateTime.Now.AddMinutes(-1));
            Process script = Process.Start(Environment.GetEnvironmentVariable("PWSH") ?? "pwsh", "-NoProfile -Command exit 1");
            script.WaitForExit();
            using (MainForm form = new MainForm())
            {
                TestSupport.SetField(form, "_selectedPath", dir);
                TestSupport.SetField(form, "_startedAt", DateTime.Now);
                TestSupport.SetField(form, "_running", true);
                TestSupport.SetField(form, "_backupProc", script);
                TestSupport.Call(form, "OnPoll", new object[] { null, EventArgs.Empty });
                Assert.Equal("备份失败，退出码 1", TestSupport.Field<Label>(form, "_runStatus").Text);
            }
        }

        [Fact]
        public void SafePathTakesOnlyLocalDrivePaths()
        {
            Exception empty = Assert.ThrowsAny<Exception>(delegate { TestSupport.Call(null, "GetSafePath", new object[] { " " }); });
            Assert.Equal("请先选择保存位置", empty.Message);
            foreach (string path in new string[] { "backup", "/tmp/backup" })
            {
                Exception ex = Assert.ThrowsAny<Exception>(delegate { TestSupport.Call(null, "GetSafePath", new object[] { path }); });
                Assert.Equal("只允许本机磁盘路径", ex.Message);
            }
        }

        [Fact]
        public void WrittenBackupPrefersFinishedFileToTmp()
        {
            string dir = TestSupport.NewTempDir();
            string done = Path.Combine(dir, "mes_cloud_20260101_000000.sql.gz");
            string tmp = Path.Combine(dir, "mes_cloud_20260102_000000.sql.gz.tmp");
            File.WriteAllBytes(tmp, new byte[300]);
            object[] args = new object[] { dir, 0L, null };
            TestSupport.Call(null, "GetWrittenBackup", args);
            Assert.Equal("mes_cloud_20260102_000000.sql.gz.tmp", args[2]);
            Assert.Equal(300L, args[1]);

            File.WriteAllBytes(done, new byte[200]);
            File.SetLastWriteTime(done, DateTime.Now.AddMinutes(-5));
            TestSupport.Call(null, "GetWrittenBackup", args);
            Assert.Equal("mes_cloud_20260101_000000.sql.gz", args[2]);
            Assert.Equal(200L, args[1]);
        }

        [Fact]
        public void BackupFileMustBeLargeAndFresh()
        {
            string dir = TestSupport.NewTempDir();
            string file = Path.Combine(dir, "mes_cloud_20260101_000000.sql.gz");
            DateTime started = DateTime.Now;
            File.WriteAllBytes(file, new byte[100]);
            Assert.False((bool)TestSupport.Call(null, "TestBackupFileOk", new object[] { dir, started }));
            File.WriteAllBytes(file, new byte[101]);
            Assert.True((bool)TestSupport.Call(null, "TestBackupFileOk", new object[] { dir, started }));
            File.SetLastWriteTime(file, started.AddMinutes(-3));
            Assert.False((bool)TestSupport.Call(null, "TestBackupFileOk", new object[] { dir, started }));
        }
    }
}
