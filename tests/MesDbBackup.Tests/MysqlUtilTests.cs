using System;
using Xunit;

namespace MesDbBackup.Tests
{
    public class MysqlUtilTests
    {
        [Fact]
        public void TestConnectionGivesVersionOrServerMessage()
        {
            Assert.Matches(@"\d+\.\d+\.\d+", MysqlUtil.TestConnection(TestSupport.TestDb()));
            DbConfig wrong = TestSupport.TestDb();
            wrong.Password = "wrong";
            Exception ex = Assert.ThrowsAny<Exception>(delegate { MysqlUtil.TestConnection(wrong); });
            Assert.Contains("Access denied", ex.Message);
        }

        [Fact]
        public void DbSizeIsReadOrZero()
        {
            Assert.True(MysqlUtil.GetDbSizeBytes(TestSupport.TestDb()) > 0);
            DbConfig wrong = TestSupport.TestDb();
            wrong.Password = "wrong";
            Assert.Equal(0L, MysqlUtil.GetDbSizeBytes(wrong));
        }
    }
}
