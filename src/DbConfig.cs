namespace MesDbBackup
{
    internal sealed class DbConfig
    {
        public DbConfig()
        {
            Host = "";
            Port = 3306;
            Database = "mes_cloud";
            User = "";
            Password = "";
        }

        public string Host { get; set; }
        public int Port { get; set; }
        public string Database { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }
}
