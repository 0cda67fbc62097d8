using System.IO;
using System.Text;

namespace MesDbBackup
{
    /// <summary>
    /// Keeps the connection settings in db-config.ini in the given folder, one "key=value" per
    /// line. db-config.ps1 reads the same file for the backup script.
    /// </summary>
    internal static class DbConfigStore
    {
        private const string FileName = "db-config.ini";

        /// <summary>
        /// Returns the defaults of DbConfig when nothing has been saved yet.
        /// </summary>
        public static DbConfig Load(string dir)
        {
            DbConfig c = new DbConfig();
            string file = Path.Combine(dir, FileName);
            if (!File.Exists(file)) return c;
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                // The value is not trimmed, so spaces that belong to the password stay.
                string value = line.Substring(eq + 1);
                switch (line.Substring(0, eq).Trim())
                {
                    case "Host": c.Host = value; break;
                    case "Port":
                        int port;
                        if (int.TryParse(value.Trim(), out port)) c.Port = port;
                        break;
                    case "Database": c.Database = value; break;
                    case "User": c.User = value; break;
                    case "Password": c.Password = value; break;
                }
            }
            return c;
        }

        public static void Save(string dir, DbConfig c)
        {
            string[] lines = new string[]
            {
                "Host=" + c.Host,
                "Port=" + c.Port,
                "Database=" + c.Database,
                "User=" + c.User,
                "Password=" + c.Password,
            };
            File.WriteAllLines(Path.Combine(dir, FileName), lines, Encoding.UTF8);
        }
    }
}
