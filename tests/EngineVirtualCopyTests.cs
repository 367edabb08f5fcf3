using System;
using System.IO;
using System.Security.Principal;
using System.Xml;
using Microsoft.Win32;
using rmsql.Helper;
using vcdbaPSlib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The virtual-copy jobs (create, mount, unmount, restore, remove/clean) behind the licence check:
    /// the console stops each at RmsShared.PreRunCheck, so the helpers below make, in the command's
    /// order and with its arguments (-s this host, -non), the calls that its Execute makes after it.
    /// Every job starts and closes the agent's SQL object, so each test runs jobs one after the other
    /// against the same agent.
    /// </summary>
    public class EngineVirtualCopyTests
    {
        static string Host { get { return TestEnv.Host; } }
        static string Vv(string name) { return (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\StandIn\InServ").GetValue("StatePath") + "/vv/" + name; }
        static string XmlDoc { get { return TestEnv.DataPath + Host + "/XMLDoc/"; } }
        static string Repository { get { return TestEnv.DataPath + Host + "/" + Host + "_RCSQLServerRepository.xml"; } }

        /// <summary>The job's SQL object, started as each command starts it right after PreRunCheck.</summary>
        static SQLObject Start(string server, string arguments)
        {
            RmsShared.ReadRegistryValues();
            SQLObject sql = null;
            RmsShared.CreateSQLObject(server, ref sql);
            sql.start(arguments);
            return sql;
        }

        /// <summary>Create.Execute without -rc: the policy, CreateVC, the oldest copy removed when over the policy.</summary>
        static uint Create(string instance, string database, ref string ts)
        {
            SQLObject sql = Start(Host, "create -s " + Host + " -i " + instance + " -d " + database + " -non");
            string oldest = "";
            bool removeOldest = false;
            uint ret = RmsShared.ApplyPolicy(Host, instance, database, Host, ref oldest, ref removeOldest);
            if (ret == 0)
            {
                ret = RmsShared.CreateVC(Host, database, instance, Host, false, false, true, ref ts);
                if (ret == 0 && removeOldest)
                    RmsShared.ApplyPolicyAndRemoveVCs(Host, instance, database, true);
            }
            sql.close();
            return ret;
        }

        /// <summary>Mount.Execute: RmsShared.Mount on this host.</summary>
        static uint Mount(string ts, string database, string mountPoint, ref bool mounted)
        {
            SQLObject sql = Start(Host, "mount -s " + Host + " -t " + ts + " -d " + database + " -non");
            uint ret = RmsShared.Mount(sql, ts, Host, Host, mountPoint, database, "(local)", RmsShared.DataFilePath, true, ref mounted);
            sql.close();
            return ret;
        }

        /// <summary>UnMount.Execute: where the repository says the copy is mounted (asked before the licence), then RmsShared.UnMount there.</summary>
        static uint UnMount(string ts, string database)
        {
            string instance = "", db = "";
            int mounts = 0;
            string at = XmlRepository.MountServer(ts, Host, Host, ref instance, ref db, RmsShared.log, ref mounts);
            if (at.Equals("") || at.Equals("False"))
                return 1;
            SQLObject sql = Start(at, "unmount -s " + Host + " -t " + ts + " -d " + database + " -non");
            uint ret = RmsShared.UnMount(sql, ts, Host, at, database, "(local)", true);
            sql.close();
            return ret;
        }

        /// <summary>Remove.Execute: RmsShared.RemoveClean.</summary>
        static uint Remove(string ts, string instance, string database)
        {
            SQLObject sql = Start(Host, "remove -s " + Host + " -i " + instance + " -d " + database + " -t " + ts + " -non");
            uint ret = RmsShared.RemoveClean(ts, Host, database, instance, true) == 0 ? 0u : 1u;
            sql.close();
            return ret;
        }

        /// <summary>
        /// Restore.Execute of this host's default instance, not clustered: -snap refuses a mounted copy and
        /// promotes its snapshots; a file copy validates the server and database, mounts the copy unless it
        /// is mounted, copies the files back (or into -a) and unmounts what it mounted.
        /// </summary>
        static uint Restore(string ts, string database, string alterLocation, bool snap)
        {
            SQLObject sql = Start(Host, "restore -s " + Host + " -t " + ts + " -d " + database + (snap ? " -snap" : "") + " -non");
            RmSqlObject agent = null;
            uint ret;
            if (snap)
            {
                string instance = "", db = "";
                int mounts = 0;
                if (!XmlRepository.MountServer(ts, Host, Host, ref instance, ref db, RmsShared.log, ref mounts).Equals(""))
                {
                    sql.close();
                    return 1;
                }
                RmsShared.CopySnapshotInfoXml(ts, Host, sql);
                RmsShared.CreateRmSqlObject(Host, ref agent);
                ret = agent.Restore(Host, "(local)", database, ts, alterLocation, "", false, true);
                RmsShared.DeleteSnapshotInfoXml(ts, Host, sql);
            }
            else
            {
                if (!database.Equals("") && (RmsShared.ValidateServer(Host) != 0 || rmsql.Helper.Smo.ValidateSqlConfig(Host, "(local)", database, RmsShared.log) != 0))
                    return 1;
                bool unmount = false;
                ret = RmsShared.Mount(sql, ts, Host, Host, "", database, "(local)", RmsShared.DataFilePath, true, ref unmount);
                if (ret != 0)
                {
                    sql.close();
                    return ret;
                }
                RmsShared.CopyWriterXml(ts, Host, sql);
                RmsShared.CreateRmSqlObject(Host, ref agent);
                ret = agent.Restore(Host, "(local)", database, ts, alterLocation, "", false, false);
                RmsShared.DeleteWriterXml(ts, Host, sql);
                if (unmount)
                    RmsShared.UnMount(sql, ts, Host, Host, database, "(local)", true);
            }
            sql.close();
            return ret;
        }

        static XmlNode Record(string ts)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Repository);
            return doc.SelectSingleNode("//Snapshot[VCTimestamp=" + ts + "]");
        }

        static string Mounted(string ts, string db)
        {
            return TestEnv.InstallPath + "Mount/" + Host + "_" + ts + "/MSSQLSERVER/" + db + "/" + db + ".mdf";
        }

        [Fact]
        public void CreateMountUnmountRestoreRemoveADatabaseCopy()
        {
            string db = "vc" + TestEnv.NewTimestamp(), dir = TestEnv.NewDatabase("MSSQLSERVER", db), alter = TestEnv.DataPath + "alter_" + db, ts = "";
            bool mounted = false;
            try
            {
                Assert.Equal(0u, Create("(local)", db, ref ts));
                Assert.Matches("^[0-9]{12}$", ts);
                Assert.Equal("data of " + db, File.ReadAllText(Vv("sqldata_ro_" + ts) + "/MSSQLSERVER/" + db + "/" + db + ".mdf"));
                Assert.False(Directory.Exists(Vv("sqldata_rw_" + ts)));
                foreach (string f in new[] { ts + "_snapshotinfo.xml", Host + "_" + ts + ".xml", Host + "_writer_" + ts + ".xml" })
                    Assert.True(File.Exists(XmlDoc + "reserve/" + f), f);
                Assert.False(File.Exists(XmlDoc + ts + "_snapshotinfo.xml"));
                // The record names who made the copy: the account's SID, which mount's ownership check compares.
                XmlNode record = Record(ts);
                Assert.Equal(WindowsIdentity.GetCurrent().User.Value, record.SelectSingleNode("Ownership").InnerText);
                Assert.Equal(WindowsIdentity.GetCurrent().Name, record.SelectSingleNode("owner").InnerText);

                // The database changes; the copy mounted at the default folder still holds the old data.
                File.WriteAllText(dir + db + ".mdf", "changed");
                Assert.Equal(0u, Mount(ts, db, "", ref mounted));
                Assert.True(mounted);
                Assert.Equal("data of " + db, File.ReadAllText(Mounted(ts, db)));
                Assert.Equal(Host, Record(ts).SelectSingleNode("Exposure").InnerText);

                Assert.Equal(0u, UnMount(ts, db));
                Assert.False(File.Exists(Mounted(ts, db)));
                Assert.Null(Record(ts).SelectSingleNode("Exposure"));

                // File copy restore mounts the copy, copies the files back in place, then into -a, and unmounts again.
                Assert.Equal(0u, Restore(ts, db, "", false));
                Assert.Equal("data of " + db, File.ReadAllText(dir + db + ".mdf"));
                Assert.Equal(0u, Restore(ts, db, alter, false));
                Assert.Equal("log of " + db, File.ReadAllText(alter + "/" + db + "/" + db + "_log.ldf"));
                Assert.False(File.Exists(Mounted(ts, db)));
                Assert.Null(Record(ts).SelectSingleNode("Exposure"));

                Assert.Equal(0u, Remove(ts, "(local)", db));
                Assert.False(Directory.Exists(Vv("sqldata_ro_" + ts)));
                Assert.False(File.Exists(XmlDoc + "reserve/" + ts + "_snapshotinfo.xml"));
                Assert.Null(Record(ts));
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
            string db = "vc" + TestEnv.NewTimestamp(), dir = TestEnv.NewDatabase("MSSQLSERVER", db), ts = "";
            try
            {
                Assert.Equal(0u, Create("(local)", "", ref ts));
                Assert.True(File.Exists(Vv("sqldata_ro_" + ts) + "/MSSQLSERVER/master/master.mdf"));
                File.WriteAllText(dir + db + ".mdf", "changed");
                Assert.Equal(0u, Restore(ts, "", "", true));
                Assert.Equal("data of " + db, File.ReadAllText(dir + db + ".mdf"));
                Assert.False(File.Exists(XmlDoc + ts + "_snapshotinfo.xml"));
                Assert.Equal(0u, Remove(ts, "(local)", ""));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>create -i INST1 in a named instance, twice, with a policy of one copy a database that removes the oldest.</summary>
        [Fact]
        public void CreateInANamedInstanceRemovesTheOldestCopyOverThePolicy()
        {
            string db = "vc" + TestEnv.NewTimestamp(), output, ts1 = "", ts2 = "";
            TestEnv.NewDatabase("INST1", db);
            string policy = TestEnv.DataPath + Host + "/" + Host + "_INST1_Policy";
            try
            {
                Assert.Equal(0u, TestEnv.Run(out output, "policy", "-s", Host, "-i", "INST1", "-n", "1"));
                Assert.Equal(0u, Create("INST1", db, ref ts1));
                Assert.Equal("INST1", Record(ts1).SelectSingleNode("../../../../Name").InnerText);
                Assert.Equal("data of " + db, File.ReadAllText(Vv("sqldata_ro_" + ts1) + "/INST1/" + db + "/" + db + ".mdf"));
                Assert.Equal(0u, Create("INST1", db, ref ts2));
                Assert.Null(Record(ts1));
                Assert.False(Directory.Exists(Vv("sqldata_ro_" + ts1)));
                Assert.NotNull(Record(ts2));
                Assert.Equal(0u, Remove(ts2, "INST1", db));
            }
            finally
            {
                Directory.Delete(TestEnv.DataRoot + "INST1", true);
                File.Delete(policy + ".xml");
                File.Delete(policy + ".INST.xml");
            }
        }

        [Fact]
        public void DatabaseNotOnTheArrayFails()
        {
            string db = "vc" + TestEnv.NewTimestamp(), outside = TestEnv.DataPath + "outside_" + db, link = TestEnv.DataRoot + "MSSQLSERVER/" + db, ts = "";
            Directory.CreateDirectory(outside);
            File.WriteAllText(outside + "/" + db + ".mdf", "data");
            System.Diagnostics.Process.Start("ln", "-s " + outside + " " + link).WaitForExit();
            TextWriter old = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Equal(3271693525u, Create("(local)", db, ref ts));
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
        public void MountUnmountRestoreAndRemoveErrors()
        {
            string db = "vc" + TestEnv.NewTimestamp(), dir = TestEnv.NewDatabase("MSSQLSERVER", db), taken = TestEnv.DataPath + "taken_" + db, ts = "";
            bool mounted = true;
            try
            {
                Assert.Equal(1u, Mount("991231235959", db, "", ref mounted));
                Assert.False(mounted);
                Assert.Equal(0u, Create("(local)", db, ref ts));
                Assert.Equal(1u, UnMount(ts, db));

                // A mount point that holds a file is taken; the clean-up after the failed mount leaves nothing mounted.
                Directory.CreateDirectory(taken);
                File.WriteAllText(taken + "/other", "x");
                Assert.NotEqual(0u, Mount(ts, db, taken, ref mounted));
                Assert.Null(Record(ts).SelectSingleNode("Exposure"));
                Assert.False(File.Exists(XmlDoc + ts + "_snapshotinfo.xml"));

                // Another account's copy is not mounted.
                string repository = File.ReadAllText(Repository), sid = WindowsIdentity.GetCurrent().User.Value;
                File.WriteAllText(Repository, repository.Replace("<Ownership>" + sid, "<Ownership>S-1-5-21-1-2-3-1001"));
                Assert.Equal(88u, Mount(ts, db, "", ref mounted));
                File.WriteAllText(Repository, repository);

                // Mounted twice: the second mount finds it mounted here and mounts nothing more; a mount for
                // another database, a volume restore and a removal are refused while it is mounted.
                Assert.Equal(0u, Mount(ts, db, "", ref mounted));
                Assert.Equal(0u, Mount(ts, db, "", ref mounted));
                Assert.False(mounted);
                Assert.Equal(1, Record(ts).SelectNodes("Exposure").Count);
                Assert.Equal(1u, Mount(ts, "other", "", ref mounted));
                Assert.Equal(1u, Restore(ts, db, "", true));
                Assert.Equal(1u, Remove(ts, "(local)", db));
                Assert.True(File.Exists(Mounted(ts, db)));
                Assert.Equal(0u, UnMount(ts, db));
                Assert.Equal(0u, Remove(ts, "(local)", db));
            }
            finally
            {
                Directory.Delete(dir, true);
                if (Directory.Exists(taken))
                    Directory.Delete(taken, true);
            }
        }
    }
}
