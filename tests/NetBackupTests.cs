/*
 * NetBackup backup and restore tests that drive the console's commands and the agent directly
 * rather than through the command line. The shared helpers read the NetBackup install folder from
 * the registry, make and mount a database copy, find backup images by their keyword, parse flags
 * and reach private command members by reflection. The main test reproduces Backup.Execute's steps
 * by hand and then polls the job's progress log, since NetBackup finishes the job and its notify
 * scripts in other processes. Each test keeps one SQL object open for its whole run, and its
 * finally block clears what a failed run may leave behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using rmsql;
using rmsql.Commands;
using rmsql.Helper;
using vcdbaPSlib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// NetBackup backups as the console reaches them: the tools as Backup runs them (RmsShared.exec), the agent's
    /// RmSqlObject, the console's listbackup/deletebackup. backup and restore stop at the licence check, so the
    /// tests begin behind it, with the steps that Backup.Execute and Restore.Execute take after PreRunCheck.
    /// </summary>
    public class NetBackupTests
    {
        /// <summary>
        /// Both names must exist in the NetBackup setup; the refusal test swaps each one for an
        /// unknown name to get its error code.
        /// </summary>
        const string Policy = "rmsql", Schedule = "full";
        /// <summary>
        /// Read from HKLM; the value is joined to paths with no separator added, so it has to end
        /// with one.
        /// </summary>
        static string NbuDir { get { return (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\VERITAS\NetBackup\CurrentVersion", "INSTALLDIR", null); } }

        static RmSqlObject Agent()
        {
            // The registry values are read before the agent object is created.
            RmsShared.ReadRegistryValues();
            RmSqlObject obj = null;
            RmsShared.CreateRmSqlObject(TestEnv.Host, ref obj);
            return obj;
        }

        /// <summary>A database of the default instance, its copy made and mounted at the default folder as Backup does.</summary>
        static string MountedCopy(string db, SQLObject sql)
        {
            string ts = "";
            TestEnv.NewDatabase("MSSQLSERVER", db);
            // The copy's timestamp comes back through ts and is what every later call uses to
            // refer to the copy.
            Assert.Equal(0u, RmsShared.CreateVC(TestEnv.Host, db, "(local)", TestEnv.Host, false, false, true, ref ts));
            // The snapshot info and backup XML are copied through the SQL object before Mount.
            RmsShared.CopySnapshotInfoXml(ts, TestEnv.Host, sql);
            RmsShared.CopyBackupXml(ts, TestEnv.Host, sql);
            bool mounted = false;
            Assert.Equal(0u, RmsShared.Mount(sql, ts, TestEnv.Host, TestEnv.Host, "", db, "(local)", RmsShared.DataFilePath, false, ref mounted));
            return ts;
        }

        /// <summary>
        /// Cleanup order matters: the copy is unmounted before RemoveClean, because removing a copy
        /// that is still mounted is refused; the database folder goes last.
        /// </summary>
        static void Drop(string db, string ts, SQLObject sql)
        {
            File.Delete(TestEnv.InstallPath + "log/NBUlog/" + Keyword(db, ts) + ".log");
            RmsShared.UnMount(sql, ts, TestEnv.Host, TestEnv.Host, db, "(local)", true);
            RmsShared.RemoveClean(ts, TestEnv.Host, db, "(local)", true);
            Directory.Delete(TestEnv.DataRoot + "MSSQLSERVER/" + db, true);
        }

        /// <summary>
        /// For host H, database nb1 and timestamp T this gives "H_MSSQLSERVER_nb1_T", the name
        /// shared by the progress log and the image keyword.
        /// </summary>
        static string Keyword(string db, string ts) { return TestEnv.Host + "_MSSQLSERVER_" + db + "_" + ts; }

        static string[] Images(string keyword)
        {
            // The trailing newline forces a whole-line match, so a keyword ending in T does not
            // also pick up images whose keyword ends in T1.
            return Directory.GetDirectories(NbuDir + "NetBackup/db/images").Where(i => File.ReadAllText(i + "/info").Contains("keyword=" + keyword + "\n")).ToArray();
        }

        static Dictionary<string, List<string>> Flags(params string[] args)
        {
            CommandLine line = new CommandLine();
            // Flags are taken from the parsed line, in the same form Validate receives them.
            line.Parse(args);
            return line.Flags;
        }

        /// <summary>A private method or field of a console command, as its Execute reaches it.</summary>
        static object Call(object cmd, Type type, string method, params object[] args)
        {
            // One lookup covers both instance and static members; for a static method the caller
            // passes null as cmd, and the boxed result is cast by the caller.
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(cmd, args);
        }

        /// <summary>
        /// Only instance fields are searched, on the runtime type of cmd.
        /// </summary>
        static FieldInfo Field(object cmd, string name) { return cmd.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance); }

        /// <summary>
        /// backup -s HOST -d db -p rmsql -u full -M HOST: Backup.Execute's steps after PreRunCheck, then the job that
        /// NetBackup runs on by itself: bpstart_notify, the backup, bpend_notify whose postbackup records it, unmounts
        /// and removes the copy and the backup key. Then restore -M's steps and deletebackup.
        /// </summary>
        [Fact]
        public void BackupJobRunsTheNotifyScriptsAndPostbackupRecordsIt()
        {
            RmSqlObject agent = Agent();
            SQLObject sql = null;
            RmsShared.CreateSQLObject(TestEnv.Host, ref sql);
            string db = "nb" + TestEnv.NewTimestamp(), dir = TestEnv.NewDatabase("MSSQLSERVER", db), alter = TestEnv.DataPath + "media_" + db;
            string ts = "", log = RmsShared.log, output, bin = NbuDir + "NetBackup/bin/", saved = TestEnv.DataPath + TestEnv.Host + "/";
            // The job key uses the instance and the database in upper case, and the job's settings
            // go in a subkey named after the timestamp.
            string includes = RmsShared.DataFilePath + TestEnv.Host + "_(local)_" + db + "_includes", jobKey = @"SOFTWARE\ZENTETRA\VCDBA_SQL\BACKUP\" + TestEnv.Host + @"\(LOCAL)@@" + db.ToUpper();
            Backup backup = new Backup();
            try
            {
                Assert.Equal(0u, backup.Validate("", Flags("backup", "-s", TestEnv.Host, "-d", db, "-p", Policy, "-u", Schedule, "-M", TestEnv.Host)));
                // Runs through reflection because it is private; its first argument is what the
                // SQL object reports about the NetBackup install.
                Assert.Equal(0u, Call(backup, typeof(Backup), "ValidateNBUInstallation", sql.isNBUinstalled(), TestEnv.Host, TestEnv.Host));
                Assert.False((bool)Call(null, typeof(Backup), "IsBackupJobRunning", TestEnv.Host, db, "(local)", log));
                // The cluster host name is taken from the Backup object after Validate has run on
                // it.
                Assert.Equal(0u, RmsShared.CreateVC(TestEnv.Host, db, "(local)", (string)Field(backup, "clusterHostName").GetValue(backup), false, false, false, ref ts));

                RegistryKey skey = Registry.LocalMachine.CreateSubKey(jobKey + @"\" + ts);
                bool mount = false;
                skey.SetValue("createVC", true);
                skey.SetValue("retain", false);
                skey.SetValue("mount", mount);
                skey.SetValue("policy", Policy);
                skey.SetValue("nbuserver", TestEnv.Host);
                skey.SetValue("nbuschedule", Schedule);
                skey.SetValue("backuphost", TestEnv.Host);
                Assert.Equal(0u, RmsShared.Mount(sql, ts, TestEnv.Host, TestEnv.Host, "", db, "(local)", RmsShared.DataFilePath, false, ref mount));
                skey.SetValue("mount", mount);
                skey.Flush(); // The job's console processes read it; this one stays.
                skey.Close();
                RmsShared.CopyWriterXml(ts, TestEnv.Host, sql);
                RmsShared.CopyRepositoryXml(TestEnv.Host, sql);

                string script = "postbackup -s \"" + TestEnv.Host + "\" -ts \"" + TestEnv.Host + "\" -t " + ts + " -d \"" + db + "\" -r ";
                XmlRepository.change("newbpend_notify.bat", "bpend_notify.bat", "postbackup -r", script, log);
                // The generated script is read from the install folder and saved under the host's
                // data folder, where postbackup's cleanup must delete it again.
                sql.saveXMLPlain(XmlRepository.GetXMLPlain(RmsShared.InstallPath + "bpend_notify.bat", log), sql.getDataPath() + TestEnv.Host + @"\bpend_notify.bat");
                XmlRepository.change("newbpstart_notify.bat", "bpstart_notify.bat", "2.2.4", "bpstart -s \"" + TestEnv.Host + "\" -t " + ts + " -d \"" + db + "\"", log);
                sql.saveXMLPlain(XmlRepository.GetXMLPlain(RmsShared.InstallPath + "bpstart_notify.bat", log), sql.getDataPath() + TestEnv.Host + @"\bpstart_notify.bat");

                Assert.Equal(0u, agent.CreateBackup(TestEnv.Host, "(local)", db, ts, Policy, Schedule, TestEnv.Host));
                // NetBackup's include list for the policy; a plain copy is saved to includes,
                // which the finally block deletes.
                string list = sql.getNBUincludesFile() + Policy + @"\includes";
                Assert.True(sql.FileExist(list));
                XmlRepository.saveXMLPlain(sql.GetXMLPlain(list), includes, log);

                // The job runs on by itself: wait (bounded) for the last line of its progress log.
                string progress = TestEnv.InstallPath + "log\\NBUlog\\" + Keyword(db, ts) + ".log";
                // The wait is bounded at 240 tries of 500 ms, about two minutes, before the log is
                // read anyway.
                for (int i = 0; i < 240 && !(File.Exists(progress) && File.ReadAllText(progress).Contains("EXIT STATUS")); i++)
                    Thread.Sleep(500);
                string ran = File.ReadAllText(progress);
                Assert.Contains("bpstart_notify: rmsql.exe bpstart -s \"" + TestEnv.Host + "\" -t " + ts + " -d \"" + db + "\": exit 0", ran);
                // The pattern fixes the order: the backup status, then bpend_notify's command with
                // its exit code, then the final exit status.
                Assert.Matches("ended with status 0[^$]*" + System.Text.RegularExpressions.Regex.Escape("bpend_notify: rmsql.exe " + script + " 0: exit 0") + "[^$]*EXIT STATUS 0", ran);

                string mounted = TestEnv.InstallPath + "Mount/" + TestEnv.Host + "_" + ts + "/MSSQLSERVER/" + db;
                // The image's files folder mirrors the mounted folder's full path; Single also
                // requires that exactly one image holds the keyword.
                Assert.Equal("data of " + db, File.ReadAllText(Images(Keyword(db, ts)).Single() + "/files" + Path.GetFullPath(mounted) + "/" + db + ".mdf"));
                Assert.Equal(0u, TestEnv.Run(out output, "listbackup", "-s", TestEnv.Host, "-t", ts));
                Assert.Contains("Keyword: [" + Keyword(db, ts) + "]", output);
                Assert.Contains(Path.GetFullPath(mounted), output);
                // postbackup's cleanup: the copy unmounted and removed, the key gone, the notify scripts removed.
                Assert.False(Directory.Exists(mounted));
                // The repository saved for the host no longer lists the copy's timestamp.
                Assert.DoesNotContain("<VCTimestamp>" + ts + "<", File.ReadAllText(saved + TestEnv.Host + "_RCSQLServerRepository.xml"));
                Assert.False((bool)Call(null, typeof(Backup), "IsBackupJobRunning", TestEnv.Host, db, "(local)", log));
                // Neither the plain scripts in the data folder nor the timestamped ones in
                // NetBackup's bin folder may remain.
                Assert.Empty(Directory.GetFiles(saved, "bp*_notify.bat").Concat(Directory.GetFiles(bin, "bp*_notify.*.bat")));

                // restore -M -a alter: Restore.Execute's steps after PreRunCheck (SQLObj start, RestoreFromBackup, close).
                Func<string, uint> media = to =>
                {
                    // A new Restore for every call, given the SQL object that Execute would
                    // otherwise start; Validate gets -a with backslashes, while start gets it as
                    // passed in.
                    Restore restore = new Restore();
                    Assert.Equal(0u, restore.Validate("", Flags("restore", "-s", TestEnv.Host, "-d", db, "-t", ts, "-M", TestEnv.Host, "-a", to.Replace('/', '\\'))));
                    Field(restore, "SQLObj").SetValue(restore, sql);
                    sql.start("restore -s " + TestEnv.Host + " -d " + db + " -t " + ts + " -M " + TestEnv.Host + " -a " + to);
                    uint ret = (uint)Call(restore, typeof(Restore), "RestoreFromBackup");
                    sql.close();
                    return ret;
                };
                Assert.Equal(0u, media(alter));
                Assert.Equal("log of " + db, File.ReadAllText(alter + "/" + db + "_log.ldf"));
                // A second restore into the same folder, which now holds the files, and a target
                // that names the restored .mdf file each fail with their own code.
                Assert.Equal(0xC1330016, media(alter));
                Assert.Equal(0xC1330017, media(alter + "/" + db + ".mdf"));

                Assert.Equal(0u, TestEnv.Run(out output, "deletebackup", "-s", TestEnv.Host, "-t", ts));
                Assert.Empty(Images(Keyword(db, ts)));
                // listbackup's output is checked only when it returns 0; otherwise an empty string
                // is checked.
                Assert.DoesNotContain(ts, TestEnv.Run(out output, "listbackup", "-s", TestEnv.Host) == 0 ? output : "");
                // Deleting a backup that is already gone must fail.
                Assert.NotEqual(0u, TestEnv.Run(out output, "deletebackup", "-s", TestEnv.Host, "-t", ts));
            }
            finally
            {
                // What a failed run may have left: the key, the copy, the images and the files made.
                if (Registry.LocalMachine.OpenSubKey(jobKey) != null)
                    Registry.LocalMachine.DeleteSubKeyTree(jobKey);
                // ts stays empty unless CreateVC set it, and then there is no copy, image or log
                // to clear.
                if (ts != "")
                {
                    RmsShared.UnMount(sql, ts, TestEnv.Host, TestEnv.Host, db, "(local)", true);
                    agent.RemoveVirtualCopy(TestEnv.Host, "(local)", db, ts, true);
                    foreach (string image in Images(Keyword(db, ts)))
                        Directory.Delete(image, true);
                    File.Delete(TestEnv.InstallPath + "log/NBUlog/" + Keyword(db, ts) + ".log");
                }
                foreach (string f in Directory.GetFiles(saved, "bp*_notify.bat").Concat(Directory.GetFiles(bin, "bp*_notify.*.bat")))
                    File.Delete(f);
                File.Delete(TestEnv.InstallPath + "bpstart_notify.bat");
                File.Delete(TestEnv.InstallPath + "bpend_notify.bat");
                File.Delete(includes);
                Directory.Delete(dir, true);
                if (Directory.Exists(alter))
                    Directory.Delete(alter, true);
            }
        }

        [Fact]
        public void BackupRefusesAnUnmountedCopyAndUnknownPolicyScheduleOrMaster()
        {
            string db = "nb" + TestEnv.NewTimestamp();
            RmSqlObject agent = Agent();
            SQLObject sql = null;
            RmsShared.CreateSQLObject(TestEnv.Host, ref sql);
            string ts = MountedCopy(db, sql);
            try
            {
                Assert.Equal(230u, agent.CreateBackup(TestEnv.Host, "(local)", db, ts, "nosuchpolicy", Schedule, TestEnv.Host));
                Assert.Equal(237u, agent.CreateBackup(TestEnv.Host, "(local)", db, ts, Policy, "nosuchschedule", TestEnv.Host));
                Assert.Equal(25u, agent.CreateBackup(TestEnv.Host, "(local)", db, ts, Policy, Schedule, "NOSUCHMASTER"));
                Assert.Equal(0u, RmsShared.UnMount(sql, ts, TestEnv.Host, TestEnv.Host, db, "(local)", true));
                Assert.Equal(1u, agent.CreateBackup(TestEnv.Host, "(local)", db, ts, Policy, Schedule, TestEnv.Host));
                // No refusal may have started an image.
                Assert.Empty(Images(Keyword(db, ts)));
            }
            finally
            {
                Drop(db, ts, sql);
            }
        }

        [Fact]
        public void ExecWithATimeoutReadsALongOutput()
        {
            // As ValidateNBUInstallation runs bpclntcmd: an output larger than the pipe holds.
            Assert.Equal(30000, RmsShared.exec("seq", "30000", 60000).Split('\n').Length - 1);
            // The exit code of the last exec call is kept for getexit to return.
            Assert.Equal(0, RmsShared.getexit());
        }
    }
}
