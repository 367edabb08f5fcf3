using System;
using System.IO;
using Microsoft.Win32;

namespace Tests
{
    /// <summary>
    /// What the tests share: this machine's names and settings, the console run in-process as
    /// rmsql.exe runs it, and the agent's objects reached over TCP as the console reaches them.
    /// The agent must be running (scripts/agent start), with MONO_REGISTRY_PATH set.
    /// </summary>
    static class TestEnv
    {
        public static readonly string Host = System.Net.Dns.GetHostName().ToUpper();

        // The Windows parts Mono lacks (stubs/Windows), as every start of the programs has them.
        static TestEnv()
        {
            WindowsStandIn.Install();
        }

        public static RegistryKey Settings
        {
            get { return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENTETRA\VCDBA_SQL"); }
        }

        /// <summary>The SQL Server stand-in's data root: one folder an instance.</summary>
        public static string DataRoot
        {
            get { return (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\MSSQLServer\Setup").GetValue("SQLDataRoot"); }
        }

        /// <summary>A database of an instance of the SQL Server stand-in: its folder with a data and a log file.</summary>
        public static string NewDatabase(string instance, string name)
        {
            string dir = DataRoot + instance + "/" + name + "/";
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + name + ".mdf", "data of " + name);
            File.WriteAllText(dir + name + "_log.ldf", "log of " + name);
            return dir;
        }

        public static string DataPath { get { return (string)Settings.GetValue("DataFilePath"); } }
        public static string InstallPath { get { return (string)Settings.GetValue("InstallPath"); } }
        public static string LogPath { get { return (string)Settings.GetValue("LogFilePath"); } }

        static readonly object ConsoleLock = new object();

        /// <summary>Runs the console with these arguments; returns its status and what it printed.</summary>
        public static uint Run(out string output, params string[] args)
        {
            lock (ConsoleLock)
            {
                TextWriter old = Console.Out;
                StringWriter sw = new StringWriter();
                Console.SetOut(sw);
                try
                {
                    uint status = new rmsql.RmSql().Run(args);
                    output = sw.ToString();
                    return status;
                }
                finally
                {
                    Console.SetOut(old);
                }
            }
        }

        /// <summary>A fresh timestamp in the repository's 12-digit form, unique within the run.</summary>
        public static string NewTimestamp()
        {
            lock (ConsoleLock)
            {
                System.Threading.Thread.Sleep(1100);
                return DateTime.Now.ToString("yyMMddHHmmss");
            }
        }
    }
}
