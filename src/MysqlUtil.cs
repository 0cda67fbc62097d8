using System;
using MySqlConnector;

namespace MesDbBackup
{
    internal static class MysqlUtil
    {
        /// <summary>
        /// Opens a connection with the settings and returns the line for the status label. On
        /// failure the exception carries the server's own message.
        /// </summary>
        public static string TestConnection(DbConfig c)
        {
            using (MySqlConnection conn = new MySqlConnection(ConnectionString(c)))
            {
                conn.Open();
                return "连接成功，服务器版本 " + conn.ServerVersion;
            }
        }

        /// <summary>
        /// Data plus index bytes of the configured database, or 0 when they can't be read.
        /// </summary>
        public static long GetDbSizeBytes(DbConfig c)
        {
            try
            {
                using (MySqlConnection conn = new MySqlConnection(ConnectionString(c)))
                using (MySqlCommand cmd = new MySqlCommand(
                    "SELECT COALESCE(SUM(data_length + index_length), 0) FROM information_schema.tables WHERE table_schema = @db", conn))
                {
                    cmd.Parameters.AddWithValue("@db", c.Database);
                    conn.Open();
                    return Convert.ToInt64(cmd.ExecuteScalar());
                }
            }
            catch
            {
                return 0;
            }
        }

        private static string ConnectionString(DbConfig c)
        {
            MySqlConnectionStringBuilder b = new MySqlConnectionStringBuilder();
            b.Server = c.Host;
            b.Port = (uint)c.Port;
            b.Database = c.Database;
            b.UserID = c.User;
            b.Password = c.Password;
            return b.ConnectionString;
        }
    }
}
