using System;
using System.IO;
using System.Reflection;
using Xunit;

// The start tests share the exe folder and one window at a time is enough under Xvfb.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MesDbBackup.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// The database and account that tests/run.sh creates on this machine.
        /// </summary>
        public static DbConfig TestDb()
        {
            DbConfig c = new DbConfig();
            c.Host = "127.0.0.1";
            c.Port = 3306;
            c.Database = "mes_test";
            c.User = "mes_test";
            c.Password = "mes test pw";
            return c;
        }

        public static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mes-backup-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static T Field<T>(object target, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static void SetField(object target, string name, object value)
        {
            typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        /// <summary>
        /// Calls a private MainForm method; an exception it throws comes out unwrapped.
        /// </summary>
        public static object Call(object target, string name, object[] args)
        {
            MethodInfo m = typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            try
            {
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }
    }
}
