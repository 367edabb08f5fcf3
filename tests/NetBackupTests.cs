using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using rmsql.Helper;
using vcdbaPSlib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// NetBackup backups (design §6.4, §7 items 7, 8, 9, §8) as the console reaches them: the tools as Backup
    /// runs them (RmsShared.exec), the agent's RmSqlObject, the console's listbackup/deletebackup and the
    /// templates as Backup fills them. Under Mono backup and restore stop before (§2), so the tests make the
    /// calls that come after: a copy made and mounted as Backup's CreateVC and Mount make them, then the engine.
    /// </summary>
    public class NetBackupTests
    {
        const string Policy = "rmsql", Schedule = "full";
        static string NbuDir { get { return (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\VERITAS\NetBackup\CurrentVersion", "INSTALLDIR", null); } }
        static string DataRoot { get { return (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\MSSQLServer\Setup").GetValue("SQLDataRoot"); } }

        static RmSqlObject Agent()
        {
            RmsShared.ReadRegistryValues();
            RmSqlObject obj = null;
            RmsShared.CreateRmSqlObject(TestEnv.Host, ref obj);
            return obj;
        }

        /// <summary>A database of the default instance, its copy made and mounted at the default folder as Backup does.</summary>
        static string MountedCopy(string db, RmSqlObject agent, SQLObject sql)
        {
            string dir = DataRoot + "MSSQLSERVER/" + db + "/", ts = "";
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + db + ".mdf", "data of " + db);
            File.WriteAllText(dir + db + "_log.ldf", "log of " + db);
            Assert.Equal(0u, RmsShared.CreateVC(TestEnv.Host, db, "(local)", TestEnv.Host, false, false, true, ref ts));
            RmsShared.CopySnapshotInfoXml(ts, TestEnv.Host, sql);
            RmsShared.CopyBackupXml(ts, TestEnv.Host, sql);
            Assert.Equal(0u, agent.MountVirtualCopy(TestEnv.Host, "(local)", db, TestEnv.Host, ts, "", false));
            Assert.Equal(0u, agent.UpdateMountUnmount(TestEnv.Host, "(local)", db, ts, TestEnv.Host, "", false, true));
            return ts;
        }

        /// <summary>Backup's NetBackup step: CreateBackup, then the include list kept for UpdateBackup as Backup keeps it.</summary>
        static uint Backup(string db, string ts, string policy, string schedule, string master, RmSqlObject agent, SQLObject sql)
        {
            uint ret = agent.CreateBackup(TestEnv.Host, "(local)", db, ts, policy, schedule, master);
            string includes = sql.getNBUincludesFile() + policy + @"\includes";
            if (ret == 0 && sql.FileExist(includes))
                XmlRepository.saveXMLPlain(sql.GetXMLPlain(includes), RmsShared.DataFilePath + TestEnv.Host + "_(local)_" + db + "_includes", RmsShared.log);
            return ret;
        }

        static void Drop(string db, string ts, RmSqlObject agent, SQLObject sql)
        {
            File.Delete(RmsShared.DataFilePath + TestEnv.Host + "_(local)_" + db + "_includes");
            RmsShared.UnMount(sql, ts, TestEnv.Host, TestEnv.Host, db, "(local)", true);
            agent.RemoveVirtualCopy(TestEnv.Host, "(local)", db, ts, true);
            Directory.Delete(DataRoot + "MSSQLSERVER/" + db, true);
        }

        static string Keyword(string db, string ts) { return TestEnv.Host + "_MSSQLSERVER_" + db + "_" + ts; }

        static string[] Images(string keyword)
        {
            return Directory.GetDirectories(NbuDir + "NetBackup/db/images").Where(i => File.ReadAllText(i + "/info").Contains("keyword=" + keyword + "\n")).ToArray();
        }

        [Fact]
        public void ToolsAnswerTheChecksOfBackup()
        {
            RmsShared.ReadRegistryValues();
            RmsShared.exec("bpbackup.exe", "-p", 0);
            Assert.Equal(144, RmsShared.exitcode);
            string schedules = RmsShared.exec(NbuDir + "NetBackup\\bin\\admincmd\\bpplsched.exe", Policy + " -M " + TestEnv.Host + " -L", 0);
            Assert.Equal(0, RmsShared.exitcode);
            Assert.Contains(Schedule, schedules);
            RmsShared.exec(NbuDir + "NetBackup\\bin\\admincmd\\bpplsched.exe", "nosuchpolicy -M " + TestEnv.Host + " -L", 0);
            Assert.Equal(230, RmsShared.exitcode);
            RmsShared.exec(NbuDir + "NetBackup\\bin\\bpclntcmd.exe", "-get_remote_host_version " + TestEnv.Host, 60000);
            Assert.Equal(0, RmsShared.exitcode);
            RmsShared.exec(NbuDir + "NetBackup\\bin\\bpclntcmd.exe", "-get_remote_host_version NOSUCHMASTER", 60000);
            Assert.Equal(25, RmsShared.exitcode);
        }

        [Fact]
        public void BackupOfAMountedCopyIsRecordedAndListed()
        {
            string db = "nb" + TestEnv.NewTimestamp();
            RmSqlObject agent = Agent();
            SQLObject sql = null;
            RmsShared.CreateSQLObject(TestEnv.Host, ref sql);
            string ts = MountedCopy(db, agent, sql);
            try
            {
                Assert.Equal(0u, Backup(db, ts, Policy, Schedule, TestEnv.Host, agent, sql));
                string image = Images(Keyword(db, ts)).Single();
                string mounted = TestEnv.InstallPath + "Mount/" + TestEnv.Host + "_" + ts + "/MSSQLSERVER/" + db;
                Assert.Equal("data of " + db, File.ReadAllText(image + "/files" + Path.GetFullPath(mounted) + "/" + db + ".mdf"));
                // Where Backup reads the include list and names the progress log.
                Assert.Contains(Path.GetFullPath(mounted), File.ReadAllText(sql.getNBUincludesFile() + Policy + @"\includes"));
                Assert.Contains("EXIT STATUS 0", File.ReadAllText(TestEnv.InstallPath + "log\\NBUlog\\" + Keyword(db, ts) + ".log"));

                Assert.Equal(0u, agent.UpdateBackup(TestEnv.Host, "(local)", db, ts, TestEnv.Host, Policy, true));
                string output;
                Assert.Equal(0u, TestEnv.Run(out output, "listbackup", "-s", TestEnv.Host, "-t", ts));
                Assert.Contains("Keyword: [" + Keyword(db, ts) + "]", output);
                Assert.Contains(Path.GetFullPath(mounted), output);
                Assert.Equal(0u, TestEnv.Run(out output, "deletebackup", "-s", TestEnv.Host, "-t", ts));
            }
            finally
            {
                Drop(db, ts, agent, sql);
            }
        }

        [Fact]
        public void BackupRefusesAnUnmountedCopyAndUnknownPolicyScheduleOrMaster()
        {
            string db = "nb" + TestEnv.NewTimestamp();
            RmSqlObject agent = Agent();
            SQLObject sql = null;
            RmsShared.CreateSQLObject(TestEnv.Host, ref sql);
            string ts = MountedCopy(db, agent, sql);
            try
            {
                Assert.Equal(230u, Backup(db, ts, "nosuchpolicy", Schedule, TestEnv.Host, agent, sql));
                Assert.Equal(237u, Backup(db, ts, Policy, "nosuchschedule", TestEnv.Host, agent, sql));
                Assert.Equal(25u, Backup(db, ts, Policy, Schedule, "NOSUCHMASTER", agent, sql));
                Assert.Equal(0u, RmsShared.UnMount(sql, ts, TestEnv.Host, TestEnv.Host, db, "(local)", true));
                Assert.Equal(1u, Backup(db, ts, Policy, Schedule, TestEnv.Host, agent, sql));
                Assert.Empty(Images(Keyword(db, ts)));
            }
            finally
            {
                Drop(db, ts, agent, sql);
            }
        }

        [Fact]
        public void MediaRestorePutsTheFilesIntoAFreeFolderAndDeleteBackupExpiresThem()
        {
            string db = "nb" + TestEnv.NewTimestamp(), alter = TestEnv.DataPath + "media_" + db, output;
            RmSqlObject agent = Agent();
            SQLObject sql = null;
            RmsShared.CreateSQLObject(TestEnv.Host, ref sql);
            string ts = MountedCopy(db, agent, sql);
            bool dropped = false;
            try
            {
                Assert.Equal(0u, Backup(db, ts, Policy, Schedule, TestEnv.Host, agent, sql));
                Assert.Equal(0u, agent.UpdateBackup(TestEnv.Host, "(local)", db, ts, TestEnv.Host, Policy, true));
                Drop(db, ts, agent, sql);
                dropped = true;

                Assert.Equal(0u, agent.Restore(TestEnv.Host, "(local)", db, ts, alter, TestEnv.Host, false, false));
                Assert.Equal("log of " + db, File.ReadAllText(alter + "/" + db + "_log.ldf"));
                Assert.Equal(0xC1330016, agent.Restore(TestEnv.Host, "(local)", db, ts, alter, TestEnv.Host, false, false));
                Assert.Equal(0xC1330017, agent.Restore(TestEnv.Host, "(local)", db, ts, alter + "/" + db + ".mdf", TestEnv.Host, false, false));

                Assert.Equal(0u, TestEnv.Run(out output, "deletebackup", "-s", TestEnv.Host, "-t", ts));
                Assert.Empty(Images(Keyword(db, ts)));
                Assert.DoesNotContain(ts, TestEnv.Run(out output, "listbackup", "-s", TestEnv.Host) == 0 ? output : "");
                Assert.NotEqual(0u, TestEnv.Run(out output, "deletebackup", "-s", TestEnv.Host, "-t", ts));
            }
            finally
            {
                if (!dropped)
                    Drop(db, ts, agent, sql);
                if (Directory.Exists(alter))
                    Directory.Delete(alter, true);
            }
        }

        [Fact]
        public void NotifyTemplatesBecomeTheScriptsBackupFillsIn()
        {
            string ts = TestEnv.NewTimestamp(), log = TestEnv.LogPath + "rmsql.log";
            string start = "bpstart -s \"" + TestEnv.Host + "\" -t " + ts + " -d \"db1\"";
            string end = "postbackup -s \"" + TestEnv.Host + "\" -ts \"" + TestEnv.Host + "\" -t " + ts + " -d \"db1\" -r ";
            try
            {
                XmlRepository.change("newbpstart_notify.bat", "bpstart_notify.bat", "2.2.4", start, log);
                XmlRepository.change("newbpend_notify.bat", "bpend_notify.bat", "postbackup -r", end, log);
                Assert.Contains("rmsql.exe " + start + "\n", File.ReadAllText(TestEnv.InstallPath + "bpstart_notify.bat"));
                Assert.Contains("rmsql.exe " + end + " %5\n", File.ReadAllText(TestEnv.InstallPath + "bpend_notify.bat"));
            }
            finally
            {
                File.Delete(TestEnv.InstallPath + "bpstart_notify.bat");
                File.Delete(TestEnv.InstallPath + "bpend_notify.bat");
            }
        }
    }
}
