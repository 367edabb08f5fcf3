/*
 * Tests the rmsql console and the agent. TestEnv.Run drives the console with arguments and returns
 * its exit code and printed text, while CommandLine, OptionProperties and Logger are called
 * in-process. Other tests reach the agent through SQLObject and LocalObject to check its data
 * path, platform, process runs and report file. The backup test removes its registry key
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using rmsql;
using rmsql.Commands;
using vcdbaPSlib;
using Xunit;

namespace Tests
{
    /// <summary>The console's start, command line, dispatch and log; the agent's start; the report tool.</summary>
    public class ConsoleTests
    {
        [Fact]
        public void NoCommandPrintsUsage()
        {
            string output;
            // With no command, the console still exits 0 after printing the usage.
            Assert.Equal(0u, TestEnv.Run(out output));
            Assert.Contains("Command is one of the following", output);
        }

        [Fact]
        public void UnknownCommandSaysNotFoundAndPrintsUsage()
        {
            string output;
            // An unknown command also exits 0.
            Assert.Equal(0u, TestEnv.Run(out output, "nosuch"));
            Assert.Contains("Command [nosuch] not found", output);
            Assert.Contains("Command is one of the following", output);
        }

        [Fact]
        public void QuestionMarkPrintsTheCommandsUsage()
        {
            string output;
            // "?" makes display exit nonzero while it prints its usage.
            Assert.NotEqual(0u, TestEnv.Run(out output, "display", "?"));
            Assert.Contains("RMSql display -s server1", output);
        }

        [Fact]
        public void ParserTakesCommandSubCommandAndFlagsAndKeepsTheLastOfARepeatedFlag()
        {
            CommandLine cmd = new CommandLine();
            // Trace: "Update" and "CLEAN" become the lowercased command and subcommand. Both "-"
            // and "/" start a flag, whose values run up to the next flag, so t gets 1 and 2. The
            // second -s replaces A with B, and -non has no values.
            cmd.Parse(new[] { "Update", "CLEAN", "-s", "A", "/t", "1", "2", "-s", "B", "-non" });
            Assert.Equal("update", cmd.Cmd);
            Assert.Equal("clean", cmd.SubCmd);
            Assert.Equal(new[] { "B" }, cmd.Flags["s"]);
            Assert.Equal(new[] { "1", "2" }, cmd.Flags["t"]);
            Assert.Empty(cmd.Flags["non"]);
        }

        [Fact]
        public void ValidateFlagsRefusesUnknownMissingValueMissingRequiredAndQuestionMark()
        {
            // s takes one value and is required; n takes none and is optional.
            var supported = new Dictionary<string, OptionProperties>
            {
                { "s", new OptionProperties { ArgCount = 1, Required = true } },
                { "n", new OptionProperties { ArgCount = 0, Required = false } }
            };
            Func<string[][], uint> validate = pairs =>
            {
                var flags = new Dictionary<string, List<string>>();
                foreach (string[] p in pairs)
                    flags[p[0]] = new List<string>(p).GetRange(1, p.Length - 1);
                return OptionProperties.ValidateFlags(flags, supported);
            };
            Assert.Equal(0u, validate(new[] { new[] { "s", "X" }, new[] { "n" } }));
            // The failing cases in order: the unknown flag z, s without its value, the required s
            // missing, a lone ?, and an empty set, which also lacks s.
            Assert.Equal(1u, validate(new[] { new[] { "s", "X" }, new[] { "z", "1" } }));
            Assert.Equal(1u, validate(new[] { new[] { "s" } }));
            Assert.Equal(1u, validate(new[] { new[] { "n" } }));
            Assert.Equal(1u, validate(new[] { new[] { "?" } }));
            Assert.Equal(1u, validate(new string[0][]));
        }

        [Fact]
        public void BackupStartIsShownByBackupStatusAndLoggedFromStartToEnd()
        {
            // The key is per host, with the instance and database upper-cased and joined by @@.
            string ts = TestEnv.NewTimestamp(), output, key = @"SOFTWARE\ZENTETRA\VCDBA_SQL\BACKUP\" + TestEnv.Host + @"\(LOCAL)@@DB1";
            try
            {
                Assert.Equal(0u, TestEnv.Run(out output, "bpstart", "-s", TestEnv.Host, "-d", "db1", "-t", ts));
                TestEnv.Run(out output, "bkupstatus");
                // bkupstatus shows the lower-cased host, instance, database and timestamp joined
                // by ->.
                Assert.Contains(TestEnv.Host.ToLower() + "->(local)->db1->" + ts, output);
                string log = File.ReadAllText(TestEnv.LogPath + "rmsql_1.log");
                Assert.Contains("User original input string: bpstart -s " + TestEnv.Host + " -d db1 -t " + ts, log);
                // [^$]* matches any run of characters other than $, newlines included, so the
                // pattern spans from the START line to the END line.
                Assert.Matches("START of operation[^$]*bpstart -s " + TestEnv.Host + " -d db1 -t " + ts + "[^$]*END of operation. Result: 0", log);
            }
            finally
            {
                // The key would refuse a later backup of DB1. Written out first, or Mono saves it again after the delete.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key + @"\" + ts + @"\Status"))
                    if (k != null)
                        k.Flush();
                // DeleteSubKeyTree removes the timestamp subkeys too.
                if (Registry.LocalMachine.OpenSubKey(key) != null)
                    Registry.LocalMachine.DeleteSubKeyTree(key);
            }
        }

        [Fact]
        public void LoggerWritesToTheFirstFileAndRotatesItPastTheSizeLimit()
        {
            // A Guid-named temp folder keeps this test's files apart.
            string dir = Path.Combine(Path.GetTempPath(), "rmsqllog" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string log = Path.Combine(dir, "t.log");
            Logger.Write(log, "first entry");
            // Logger.Write on t.log writes to t_1.log, so the first file carries the _1 suffix.
            Assert.Contains("first entry", File.ReadAllText(Path.Combine(dir, "t_1.log")));
            // 21 MiB of filler pushes t_1.log past the limit. The next write then moves it to
            // t_2.log and starts a new t_1.log.
            File.AppendAllText(Path.Combine(dir, "t_1.log"), new string('x', 21 * 1024 * 1024));
            Logger.Write(log, "after rotation");
            Assert.Contains("first entry", File.ReadAllText(Path.Combine(dir, "t_2.log")));
            Assert.DoesNotContain("first entry", File.ReadAllText(Path.Combine(dir, "t_1.log")));
            Assert.Contains("after rotation", File.ReadAllText(Path.Combine(dir, "t_1.log")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void AgentServesItsObjectsOverTcp()
        {
            SQLObject sql = null;
            rmsql.Helper.RmsShared.CreateSQLObject(TestEnv.Host, ref sql);
            // The agent runs on this machine, so its data path and platform match the test's own
            // settings and environment.
            Assert.Equal(TestEnv.DataPath, sql.getDataPath());
            string platform = "";
            sql.GetPlatform(ref platform);
            Assert.Equal(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"), platform);
        }

        [Fact]
        public void AgentExecuteReportsItsOwnRunAndEndsThoughStandardErrorIsFull()
        {
            LocalObject local = null;
            SQLObject sql = null;
            rmsql.Helper.RmsShared.ReadRegistryValues();
            rmsql.Helper.RmsShared.CreateLocalObject(ref local);
            rmsql.Helper.RmsShared.CreateSQLObject(TestEnv.Host, ref sql);
            // The output ends a second before the exit.
            Assert.Equal("out\n", local.Execute("sh", "-c \"echo out; exec >&-; sleep 1; exit 3\""));
            Assert.Equal(3, local.getExitcode());
            // A tool that does not start: neither the earlier run's output nor a success.
            sql.Execute("sh", "-c \"echo earlier\"");
            // The tool that does not start returns empty output and a nonzero exit, not the
            // earlier run's values.
            Assert.Equal("", sql.Execute("nosuchtool", ""));
            Assert.NotEqual(0, sql.getexit());
            // The shell writes 200000 bytes to standard error before it echoes done. The 30 s wait
            // fails the test if the call stalls on that output.
            System.Threading.Tasks.Task run = System.Threading.Tasks.Task.Run(() => sql.CreateCLIProcess_wmic("-c \"head -c 200000 /dev/zero >&2; echo done\"", "sh"));
            Assert.True(run.Wait(30000));
            // The method leaves standard output in a fixed file at the root of C:, which is read
            // here and then deleted.
            Assert.Equal("done\n", File.ReadAllText(@"C:\Robin.txt"));
            File.Delete(@"C:\Robin.txt");
        }

        [Fact]
        public void ReportToolLeavesOneReportFileThatTheAgentHandsOver()
        {
            SQLObject sql = null;
            rmsql.Helper.RmsShared.CreateSQLObject(TestEnv.Host, ref sql);
            string path = "", name = "";
            // The report's path and file name come back through ref.
            Assert.True(sql.GenerateRMReport(ref path, ref name));
            Assert.Equal(Path.GetFileName(path), name);
            string report = System.Text.Encoding.UTF8.GetString(sql.getBinaryFileContent(path));
            // The file handle that the read opened is closed before the checks.
            sql.closeBinaryFileHandle();
            Assert.Contains("InstallPath", report);
            Assert.Contains("Log file: ", report);
            Assert.Contains("rmsql_1.log", report);
        }
    }
}
