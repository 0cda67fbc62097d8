using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace MesDbBackup.Tests
{
    /// <summary>
    /// Runs the packed backup-db.ps1 with PowerShell 7 (PWSH, else pwsh on PATH) against the
    /// test database.
    /// </summary>
    public class BackupScriptTests
    {
        private readonly string _workDir = TestSupport.NewTempDir();
        private readonly string _backupDir = TestSupport.NewTempDir();

        public BackupScriptTests()
        {
            TestSupport.Call(null, "PrepareWorkDir", new object[] { _workDir });
            DbConfigStore.Save(_workDir, TestSupport.TestDb());
        }

        private int RunBackup(int keepDays, out string output)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = Environment.GetEnvironmentVariable("PWSH") ?? "pwsh";
            psi.Arguments = "-NoProfile -File backup-db.ps1 -BackupDir \"" + _backupDir + "\" -KeepDaysParam " + keepDays;
            psi.WorkingDirectory = _workDir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            using (Process p = Process.Start(psi))
            {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        private string OldBackup(int daysAgo)
        {
            string file = Path.Combine(_backupDir, "mes_cloud_old" + daysAgo + ".sql.gz");
            File.WriteAllBytes(file, new byte[200]);
            File.SetLastWriteTime(file, DateTime.Now.AddDays(-daysAgo));
            return file;
        }

        [Fact]
        public void BackupWritesGzippedDump()
        {
            string old = OldBackup(10);
            string output;
            Assert.Equal(0, RunBackup(0, out output));
            Assert.True(File.Exists(old), output);
            Assert.Empty(Directory.GetFiles(_backupDir, "*.tmp"));
            string[] dumps = Directory.GetFiles(_backupDir, "mes_cloud_2*.sql.gz");
            Assert.Single(dumps);
            using (GZipStream gz = new GZipStream(File.OpenRead(dumps[0]), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(gz, Encoding.UTF8))
            {
                string sql = reader.ReadToEnd();
                Assert.Contains("CREATE TABLE `parts`", sql);
                Assert.Contains("(1,'螺丝')", sql);
                Assert.Contains("(2,'垫片')", sql);
            }
        }

        [Fact]
        public void BackupFailsWithWrongPassword()
        {
            DbConfig wrong = TestSupport.TestDb();
            wrong.Password = "wrong";
            DbConfigStore.Save(_workDir, wrong);
            string output;
            Assert.NotEqual(0, RunBackup(0, out output));
            Assert.Empty(Directory.GetFiles(_backupDir));
            Assert.Contains("备份失败", output);
        }

        [Fact]
        public void KeepDaysRemovesOnlyOlderBackups()
        {
            string old = OldBackup(10);
            string recent = OldBackup(0);
            string output;
            Assert.Equal(0, RunBackup(7, out output));
            Assert.False(File.Exists(old), output);
            Assert.True(File.Exists(recent));
        }
    }
}
