using System;
using System.IO;
using Microsoft.Win32;
using rmsql.Helper;
using vcdbaPSlib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The engine's virtual copies (design §7 items 1, 5, 6, 7) as the console reaches them: the agent's
    /// RmSqlObject over TCP and the RmsShared helpers. Under Mono the commands stop before (§2), as
    /// does CreateVC at WindowsIdentity.User after its record is written, so the tests check what
    /// comes before that and make the calls that Mount, RemoveClean and Restore make after MountServer.
    /// </summary>
    public class EngineVirtualCopyTests
    {
        static string DataRoot { get { return (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\MSSQLServer\Setup").GetValue("SQLDataRoot"); } }
        static string Vv(string name) { return (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\StandIn\InServ").GetValue("StatePath") + "/vv/" + name; }
        static string XmlDoc { get { return TestEnv.DataPath + TestEnv.Host + "/XMLDoc/"; } }
        static string Repository { get { return TestEnv.DataPath + TestEnv.Host + "/" + TestEnv.Host + "_RCSQLServerRepository.xml"; } }

        static RmSqlObject Agent()
        {
            RmsShared.ReadRegistryValues();
            RmSqlObject obj = null;
            RmsShared.CreateRmSqlObject(TestEnv.Host, ref obj);
            return obj;
        }

        /// <summary>A database of the default instance: its folder with a data and a log file.</summary>
        static string NewDatabase(string name)
        {
            string dir = DataRoot + "MSSQLSERVER/" + name + "/";
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + name + ".mdf", "data of " + name);
            File.WriteAllText(dir + name + "_log.ldf", "log of " + name);
            return dir;
        }

        /// <summary>RmsShared.CreateVC: the copy, the reserve documents and the record.</summary>
        static string CreateVC(string database)
        {
            string ts = "";
            Assert.Equal(0u, RmsShared.CreateVC(TestEnv.Host, database, "(local)", TestEnv.Host, false, false, true, ref ts));
            return ts;
        }

        [Fact]
        public void CreateMountRestoreUnmountRemoveADatabaseCopy()
        {
            string db = "vc" + TestEnv.NewTimestamp(), dir = NewDatabase(db), alter = TestEnv.DataPath + "alter_" + db;
            RmSqlObject agent = Agent();
            SQLObject sql = null;
            RmsShared.CreateSQLObject(TestEnv.Host, ref sql);
            try
            {
                string ts = CreateVC(db);
                Assert.Matches("^[0-9]{12}$", ts);
                Assert.Equal("data of " + db, File.ReadAllText(Vv("sqldata_ro_" + ts) + "/MSSQLSERVER/" + db + "/" + db + ".mdf"));
                Assert.False(Directory.Exists(Vv("sqldata_rw_" + ts)));
                foreach (string f in new[] { ts + "_snapshotinfo.xml", TestEnv.Host + "_" + ts + ".xml", TestEnv.Host + "_writer_" + ts + ".xml" })
                    Assert.True(File.Exists(XmlDoc + "reserve/" + f), f);
                Assert.False(File.Exists(XmlDoc + ts + "_snapshotinfo.xml"));
                Assert.Contains("<VCTimestamp>" + ts + "</VCTimestamp>", File.ReadAllText(Repository));

                // The database changes; RmsShared.Mount's calls mount the copy at the default folder.
                File.WriteAllText(dir + db + ".mdf", "changed");
                RmsShared.CopySnapshotInfoXml(ts, TestEnv.Host, sql);
                RmsShared.CopyBackupXml(ts, TestEnv.Host, sql);
                Assert.Equal(0u, agent.MountVirtualCopy(TestEnv.Host, "(local)", db, TestEnv.Host, ts, "", false));
                Assert.Equal(0u, agent.UpdateMountUnmount(TestEnv.Host, "(local)", db, ts, TestEnv.Host, "", false, true));
                string mounted = TestEnv.InstallPath + "Mount/" + TestEnv.Host + "_" + ts + "/MSSQLSERVER/" + db + "/" + db + ".mdf";
                Assert.Equal("data of " + db, File.ReadAllText(mounted));
                Assert.NotEqual(0u, agent.RemoveVirtualCopy(TestEnv.Host, "(local)", db, ts, true));

                // File copy restore (Restore.cs): the files back in place, then into an alternate location.
                RmsShared.CopyWriterXml(ts, TestEnv.Host, sql);
                Assert.Equal(0u, agent.Restore(TestEnv.Host, "(local)", db, ts, "", "", false, false));
                Assert.Equal("data of " + db, File.ReadAllText(dir + db + ".mdf"));
                Assert.Equal(0u, agent.Restore(TestEnv.Host, "(local)", db, ts, alter, "", false, false));
                Assert.Equal("log of " + db, File.ReadAllText(alter + "/" + db + "/" + db + "_log.ldf"));
                RmsShared.DeleteWriterXml(ts, TestEnv.Host, sql);

                Assert.Equal(0u, RmsShared.UnMount(sql, ts, TestEnv.Host, TestEnv.Host, db, "(local)", true));
                Assert.False(File.Exists(mounted));

                Assert.Equal(0u, agent.RemoveVirtualCopy(TestEnv.Host, "(local)", db, ts, true));
                Assert.False(Directory.Exists(Vv("sqldata_ro_" + ts)));
                Assert.False(File.Exists(XmlDoc + "reserve/" + ts + "_snapshotinfo.xml"));
                Assert.DoesNotContain("<VCTimestamp>" + ts + "</VCTimestamp>", File.ReadAllText(Repository));
            }
            finally
            {
                Directory.Delete(dir, true);
                if (Directory.Exists(alter))
                    Directory.Delete(alter, true);
            }
        }

        [Fact]
        public void InstanceCopyAndVolumeRestore()
        {
            string db = "vc" + TestEnv.NewTimestamp(), dir = NewDatabase(db);
            RmSqlObject agent = Agent();
            SQLObject sql = null;
            RmsShared.CreateSQLObject(TestEnv.Host, ref sql);
            try
            {
                string ts = CreateVC("");
                Assert.True(File.Exists(Vv("sqldata_ro_" + ts) + "/MSSQLSERVER/master/master.mdf"));
                File.WriteAllText(dir + db + ".mdf", "changed");
                RmsShared.CopySnapshotInfoXml(ts, TestEnv.Host, sql);
                Assert.Equal(0u, agent.Restore(TestEnv.Host, "(local)", "", ts, "", "", false, true));
                RmsShared.DeleteSnapshotInfoXml(ts, TestEnv.Host, sql);
                Assert.Equal("data of " + db, File.ReadAllText(dir + db + ".mdf"));
                Assert.Equal(0u, agent.RemoveVirtualCopy(TestEnv.Host, "(local)", "", ts, true));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void DatabaseNotOnTheArrayFails()
        {
            string db = "vc" + TestEnv.NewTimestamp(), outside = TestEnv.DataPath + "outside_" + db, link = DataRoot + "MSSQLSERVER/" + db;
            Directory.CreateDirectory(outside);
            File.WriteAllText(outside + "/" + db + ".mdf", "data");
            System.Diagnostics.Process.Start("ln", "-s " + outside + " " + link).WaitForExit();
            TextWriter old = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                RmsShared.ReadRegistryValues();
                string ts = "";
                Assert.Equal(3271693525u, RmsShared.CreateVC(TestEnv.Host, db, "(local)", TestEnv.Host, false, false, true, ref ts));
                Assert.Contains("One or more of your databases are on the system volume", output.ToString());
            }
            finally
            {
                Console.SetOut(old);
                File.Delete(link);
                Directory.Delete(outside, true);
            }
        }

        [Fact]
        public void MountUnmountAndRestoreErrors()
        {
            string db = "vc" + TestEnv.NewTimestamp(), dir = NewDatabase(db), taken = TestEnv.DataPath + "taken_" + db;
            RmSqlObject agent = Agent();
            SQLObject sql = null;
            RmsShared.CreateSQLObject(TestEnv.Host, ref sql);
            try
            {
                Assert.NotEqual(0u, agent.MountVirtualCopy(TestEnv.Host, "(local)", db, TestEnv.Host, "991231235959", "", false));
                string ts = CreateVC(db);
                RmsShared.CopySnapshotInfoXml(ts, TestEnv.Host, sql);
                RmsShared.CopyWriterXml(ts, TestEnv.Host, sql);
                Assert.NotEqual(0u, agent.UnmountVirtualCopy(TestEnv.Host, "(local)", db, TestEnv.Host, ts));
                Assert.NotEqual(0u, agent.Restore(TestEnv.Host, "(local)", db, ts, "", "", false, false));

                // A mount point that holds a file is taken; the clean-up after the failed mount leaves nothing mounted.
                Directory.CreateDirectory(taken);
                File.WriteAllText(taken + "/other", "x");
                Assert.NotEqual(0u, agent.MountVirtualCopy(TestEnv.Host, "(local)", db, TestEnv.Host, ts, taken, true));
                Assert.Equal(0u, agent.CleanVirtualCopy(TestEnv.Host, "(local)", db, ts));
                Assert.False(Directory.Exists(Vv("sqldata_rw_" + ts)));
                RmsShared.DeleteSnapshotInfoXml(ts, TestEnv.Host, sql);
                RmsShared.DeleteWriterXml(ts, TestEnv.Host, sql);
                Assert.Equal(0u, agent.RemoveVirtualCopy(TestEnv.Host, "(local)", db, ts, true));
            }
            finally
            {
                Directory.Delete(dir, true);
                Directory.Delete(taken, true);
            }
        }
    }
}
