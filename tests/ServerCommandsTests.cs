/*
 * Runs the console's server-level commands in-process through TestEnv.Run and checks the returned
 * status along with what each prints or leaves in the registry, the repository file or the data
 * folders. Tests that need a virtual copy first build a database folder under the default instance
 * and copy it with RmsShared.CreateVC. Each test undoes what it made in a finally block so later
 * tests see the same instance layout. Registry settings a test changes are written back through
 * the console itself, and analyze reads its confirmation from a swapped Console.In.
 */
using System;
using System.IO;
using Microsoft.Win32;
using rmsql.Helper;
using vcdbaPSlib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The commands that open the server's registry, read the account's SID or take a drive-letter
    /// path, run as the console runs them (through the Windows stand-in).
    /// </summary>
    public class ServerCommandsTests
    {
        /// <summary>A database of the default instance and its virtual copy made by RmsShared.CreateVC.</summary>
        static string CopyOfNewDatabase(string db)
        {
            // CreateVC fills ts by ref with the new copy's timestamp; the empty start value is
            // there only because a ref argument must be assigned first.
            string ts = "";
            TestEnv.NewDatabase("MSSQLSERVER", db);
            // Status 0 is success, and a nonzero status fails the test here, before the caller
            // enters its try block.
            Assert.Equal(0u, RmsShared.CreateVC(TestEnv.Host, db, "(local)", TestEnv.Host, false, false, true, ref ts));
            return ts;
        }

        [Fact]
        public void DisplayListsACopyAndShowsItByTimestamp()
        {
            // NewTimestamp waits over a second under a lock, so each database name built from it
            // is unique within the run.
            string db = "dsp" + TestEnv.NewTimestamp(), output;
            string ts = CopyOfNewDatabase(db);
            try
            {
                Assert.Equal(0u, TestEnv.Run(out output, "display", "-s", TestEnv.Host));
                // The listing gives one row per copy, with timestamp, host, instance, database and
                // state separated by whitespace; the parentheses of (local) are escaped for the
                // regex.
                Assert.Matches(ts + @"\s+" + TestEnv.Host + @"\s+\(local\)\s+" + db + @"\s+Available", output);
                Assert.Equal(0u, TestEnv.Run(out output, "display", "-s", TestEnv.Host, "-t", ts));
                // With -t the command shows that one copy, whose volume is named sqldata_ro_
                // followed by the timestamp.
                Assert.Contains("sqldata_ro_" + ts, output);
            }
            finally
            {
                // The copy is removed before the source database folder is deleted, the reverse of
                // the order in which CopyOfNewDatabase made them.
                RmsShared.RemoveClean(ts, TestEnv.Host, db, "(local)", true);
                Directory.Delete(TestEnv.DataRoot + "MSSQLSERVER/" + db, true);
            }
        }

        [Fact]
        public void AnalyzeSyncDropsARecordWhoseSnapshotTheArrayLacks()
        {
            string db = "ana" + TestEnv.NewTimestamp(), output, repository;
            string ts = CopyOfNewDatabase(db);
            TextReader oldIn = Console.In;
            try
            {
                SQLObject sql = null;
                RmsShared.CreateSQLObject(TestEnv.Host, ref sql);
                // Removing the volume straight through the agent's pipe leaves the repository
                // recording a copy whose snapshot no longer exists, which analyze -sync is
                // expected to report and drop.
                sql.PipeExecute("removevv sqldata_ro_" + ts);
                // getexit returns the exit code of the last PipeExecute, and 0 means the volume
                // was removed.
                Assert.Equal(0, sql.getexit());
                // analyze -sync asks for confirmation on standard input, so a yes answer is fed in
                // here; the old reader is put back in finally.
                Console.SetIn(new StringReader("yes\n"));
                Assert.Equal(0u, TestEnv.Run(out output, "analyze", "-s", TestEnv.Host, "-sync"));
                Assert.Contains("[sqldata_ro_" + ts + "]", output);
                // The repository is one XML file per host under the data path, and after the sync
                // it must no longer hold the copy's timestamp.
                repository = File.ReadAllText(TestEnv.DataPath + TestEnv.Host + "/" + TestEnv.Host + "_RCSQLServerRepository.xml");
                Assert.DoesNotContain("<VCTimestamp>" + ts + "</VCTimestamp>", repository);
            }
            finally
            {
                Console.SetIn(oldIn);
                // No RemoveClean runs here because the volume is already gone and the sync dropped
                // its record, so only the database folder remains to delete.
                Directory.Delete(TestEnv.DataRoot + "MSSQLSERVER/" + db, true);
            }
        }

        [Fact]
        public void XmlNamesEveryDatabaseOfTheDefaultInstance()
        {
            // An empty folder under the default instance is enough to count as a database, so the
            // new one must show up in the output.
            string db = TestEnv.DataRoot + "MSSQLSERVER/xml" + TestEnv.NewTimestamp(), output;
            Directory.CreateDirectory(db);
            try
            {
                Assert.Equal(0u, TestEnv.Run(out output, "xml", "-s", TestEnv.Host));
                string xml = File.ReadAllText(TestEnv.DataPath + "SQLServerInfo.xml");
                Assert.Contains("<Name>(local)</Name>", xml);
                // Every folder under the default instance must appear as a Name element, including
                // databases that other tests still have on disk.
                foreach (string database in Directory.GetDirectories(TestEnv.DataRoot + "MSSQLSERVER"))
                    Assert.Contains("<Name>" + Path.GetFileName(database) + "</Name>", xml);
            }
            finally
            {
                Directory.Delete(db, true);
            }
        }

        [Fact]
        public void PortConfigChangesThePortAndBack()
        {
            // The current port is saved first so that finally can set it back through the console.
            string old = (string)TestEnv.Settings.GetValue("PortNo"), output;
            try
            {
                Assert.Equal(0u, TestEnv.Run(out output, "portconfig", "-s", TestEnv.Host, "-n", "9933"));
                Assert.Equal("9933", TestEnv.Settings.GetValue("PortNo"));
                // Asking for port 80 returns status 1.
                Assert.Equal(1u, TestEnv.Run(out output, "portconfig", "-s", TestEnv.Host, "-n", "80"));
                // Settings without a PortNo: both sides take 9932 (PreRunCheck's port check).
                using (RegistryKey settings = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENTETRA\VCDBA_SQL", true))
                    settings.DeleteValue("PortNo");
                // checkport must still succeed once the value is deleted, so a missing PortNo is
                // not taken as a mismatch.
                Assert.True(RmsShared.checkport(TestEnv.Host));
            }
            finally
            {
                // Writing the saved port back also recreates the value deleted above, and the
                // assertion after the try block confirms it.
                Assert.Equal(0u, TestEnv.Run(out output, "portconfig", "-s", TestEnv.Host, "-n", old));
            }
            Assert.Equal(old, TestEnv.Settings.GetValue("PortNo"));
        }

        [Fact]
        public void TimeConfigSetsBothTimeoutsAndShowsThem()
        {
            string output;
            try
            {
                // -prt takes seconds and -bkt minutes, as the printed lines below show.
                Assert.Equal(0u, TestEnv.Run(out output, "timeconfig", "-s", TestEnv.Host, "-prt", "10", "-bkt", "12"));
                Assert.Equal(0u, TestEnv.Run(out output, "timeconfig", "-s", TestEnv.Host));
                Assert.Contains("promote time out is 10 seconds", output);
                Assert.Contains("backup time out is 12 minutes", output);
                // Values never written show the defaults.
                using (RegistryKey settings = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENTETRA\VCDBA_SQL", true))
                {
                    // DeleteValue throws when a value is missing, so these deletions rely on the
                    // set above having written both values.
                    settings.DeleteValue("PromoteTimeout");
                    settings.DeleteValue("BackupTimeout");
                }
                Assert.Equal(0u, TestEnv.Run(out output, "timeconfig", "-s", TestEnv.Host));
                Assert.Contains("promote time out is 30 seconds", output);
                Assert.Contains("backup time out is 5 minutes", output);
            }
            finally
            {
                // The defaults are written back explicitly so that both values exist again for
                // other tests; the status is not checked.
                TestEnv.Run(out output, "timeconfig", "-s", TestEnv.Host, "-prt", "30", "-bkt", "5");
            }
        }

        [Fact]
        public void JobCleanRemovesTheRequestKeyThatStartLeft()
        {
            string output;
            // A create request started through SQLObject leaves a REQUEST key under the settings,
            // and jobclean is expected to delete it.
            new SQLObject().start("create -s " + TestEnv.Host);
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENTETRA\VCDBA_SQL\REQUEST"));
            Assert.Equal(0u, TestEnv.Run(out output, "jobclean", "-s", TestEnv.Host));
            // OpenSubKey returns null for a missing key, which is how the removal is checked.
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENTETRA\VCDBA_SQL\REQUEST"));
        }

        [Fact]
        public void ReportIsSavedToADriveLetterFolder()
        {
            // The console is given this same folder as c: with backslashes and must map it back to
            // this path.
            string dir = "/var/tmp/rmsqlreport" + TestEnv.NewTimestamp(), output;
            try
            {
                Assert.Equal(0u, TestEnv.Run(out output, "report", "-s", TestEnv.Host, "-output", "c:" + dir.Replace('/', '\\')));
                // Exactly one file named RMReport_ plus a suffix must be written.
                Assert.Single(Directory.GetFiles(dir, "RMReport_*.txt"));
                // The same folder given without a drive letter is refused with status 1.
                Assert.Equal(1u, TestEnv.Run(out output, "report", "-s", TestEnv.Host, "-output", dir));
            }
            finally
            {
                // The existence check covers a run where the first report failed and the folder
                // was never made.
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
        }
    }
}
