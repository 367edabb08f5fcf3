/*
 * Tests the engine's bookkeeping through RmSqlObject on the agent, through the console via
 * TestEnv.Run, and through private Display methods reached by reflection. Most tests build records
 * with Record, which writes a reserve snapshot info document and then records it through
 * UpdateCreate on a freshly created agent object. They then read the records back from the
 * server's repository file, from console output, or from captured Display output. Array steps go
 * through SQLObject and must succeed. Each test uses its own server name and drops that server's
 * folder at the end.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using rmsql.Helper;
using vcdbaPSlib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The engine's bookkeeping (records, backups, policy, repository, analyze, events, service
    /// state) through RmSqlObject over the agent and the console. Records are made for servers of
    /// their own (H5...) so the tests stay apart.
    /// </summary>
    public class EngineRecordsTests
    {
        /// <summary>
        /// Each call reads the settings and makes a new object, so a data path moved by the
        /// repository test is seen at once.
        /// </summary>
        static RmSqlObject Agent()
        {
            RmSqlObject obj = null;
            RmsShared.ReadRegistryValues();
            RmsShared.CreateRmSqlObject(TestEnv.Host, ref obj);
            return obj;
        }

        static string DataPath()
        {
            string path = "";
            // Empty server, instance and database ask for the root data path. It comes back
            // through ref and ends with a separator, as the path comparisons in the repository
            // test show.
            Agent().GetRepositoryPath("", "", "", ref path);
            return path;
        }

        static string Repo(string server)
        {
            // For server H5X this is <data>/H5X/H5X_ followed by the rcrepository file name.
            return Path.Combine(DataPath(), server, server + "_" + RmsShared.rcrepository);
        }

        /// <summary>Writes the reserve snapshot info of ts (as CreateVC keeps it) and records it.</summary>
        static uint Record(string server, string inst, string db, string ts, params string[] vvs)
        {
            string dir = Path.Combine(DataPath(), server, "XMLDoc", "reserve");
            // CreateDirectory also makes any missing server and XMLDoc folders, and does nothing
            // if the folder already exists.
            Directory.CreateDirectory(dir);
            string xml = "<Snapshotinfo><SnapshotSet><BackupDocHome>b</BackupDocHome><WriterDocHome>w</WriterDocHome>";
            foreach (string vv in vvs)
                xml += "<Snapshot><vvname>" + vv + "</vvname><svro>" + vv + "_ro_" + ts + "</svro><svrw>" + vv + "_rw_" + ts + "</svrw></Snapshot>";
            File.WriteAllText(Path.Combine(dir, ts + "_snapshotinfo.xml"), xml + "</SnapshotSet></Snapshotinfo>");
            // Records with no group name. UpdateCreate fails with 1 when the timestamp is already
            // recorded or has no reserve document.
            return Agent().UpdateCreate(server, inst, db, ts, "", true);
        }

        /// <summary>Runs a console helper and returns what it printed.</summary>
        static string Printed(Action action)
        {
            TextWriter old = Console.Out;
            StringWriter sw = new StringWriter();
            Console.SetOut(sw);
            // Console.Out is restored even when the action throws, so a failing reflection call
            // does not leave later output captured.
            try { action(); } finally { Console.SetOut(old); }
            return sw.ToString();
        }

        static void Drop(string server)
        {
            // Deletes everything under the server's folder recursively, including its reserve
            // documents.
            if (Directory.Exists(Path.Combine(DataPath(), server)))
                Directory.Delete(Path.Combine(DataPath(), server), true);
        }

        static string Array(string command)
        {
            SQLObject sql = null;
            RmsShared.CreateSQLObject(TestEnv.Host, ref sql);
            string output = sql.PipeExecute(command);
            // The command is the assertion message, so a failing array step is named in the test
            // output.
            Assert.True(sql.getexit() == 0, command);
            return output;
        }

        [Fact]
        public void PolicySetQueryAndRefusal()
        {
            string server = "H5P" + TestEnv.NewTimestamp(), output;   // default instance
            // Querying before any policy is set fails with 1.
            Assert.Equal(1u, TestEnv.Run(out output, "policy", "-s", server, "-q"));
            Assert.Contains("No Policy record", output);
            // -in sets the instance limit to 20 and -n the database limit to 12.
            Assert.Equal(0u, TestEnv.Run(out output, "policy", "-s", server, "-in", "20", "-n", "12"));
            Assert.Equal(0u, TestEnv.Run(out output, "policy", "-s", server, "-q"));
            Assert.Contains("for Instance:  20", output);
            Assert.Contains("for Database:  12", output);
            Assert.Contains("[YES]", output);
            // Setting -n again with -r changes the flag shown from [YES] to [NO], while the
            // instance limit of 20 stays.
            Assert.Equal(0u, TestEnv.Run(out output, "policy", "-s", server, "-n", "12", "-r"));
            TestEnv.Run(out output, "policy", "-s", server, "-q");
            Assert.Contains("[NO]", output);
            Assert.Contains("for Instance:  20", output);
            // 300 + 300 = 600 is over the limit, so the set fails with 1.
            Assert.Equal(1u, TestEnv.Run(out output, "policy", "-s", server, "-in", "300", "-n", "300"));
            Assert.Contains("exceeds the limit of 500", output);
            Drop(server);
        }

        [Fact]
        public void PolicyDefaultsAndTheSumOf500()
        {
            string inst = "D" + TestEnv.NewTimestamp();
            uint db = 0, ins = 0;
            bool remove = true;
            RmSqlObject agent = Agent();
            Assert.Equal(0u, agent.QueryVirtualCopyPolicy("H5POL", inst, "", ref db, ref ins, ref remove));
            // Without a set policy, the query returns 10, 10 and false.
            Assert.Equal(new object[] { 10u, 10u, false }, new object[] { db, ins, remove });
            // 250 + 251 = 501 is refused and 250 + 250 = 500 is accepted, so a sum of exactly 500
            // is allowed.
            Assert.Equal(1u, agent.SetVirtualCopyPolicy("H5POL", inst, "", 250, 251, true));
            Assert.Equal(0u, agent.SetVirtualCopyPolicy("H5POL", inst, "", 250, 250, true));
            agent.QueryVirtualCopyPolicy("H5POL", inst, "", ref db, ref ins, ref remove);
            Assert.Equal(new object[] { 250u, 250u, true }, new object[] { db, ins, remove });
            Drop("H5POL");
        }

        [Fact]
        public void ApplyPolicyStopsAtTheLimitAndRemoveVCsOnlyAboveIt()
        {
            // oldest and shouldRemove are filled through ref by ApplyPolicy.
            string inst = "A" + TestEnv.NewTimestamp(), oldest = "";
            bool shouldRemove = true;
            // The arguments are database limit 2, instance limit 5 and removal off, in the order
            // the query returns them.
            Assert.Equal(0u, Agent().SetVirtualCopyPolicy("H5POL", inst, "", 2, 5, false));
            string ts1 = TestEnv.NewTimestamp(), ts2 = TestEnv.NewTimestamp();
            Assert.Equal(0u, Record("H5POL", inst, "db1", ts1, "vv1"));
            Assert.Equal(0u, RmsShared.ApplyPolicy("H5POL", inst, "db1", TestEnv.Host, ref oldest, ref shouldRemove));
            // One copy is below the database limit of 2.
            Assert.False(shouldRemove);
            Assert.Equal(0u, Record("H5POL", inst, "db1", ts2, "vv1"));
            // 2 copies against a database limit of 2: ApplyPolicy (>=) refuses, since removal is off ...
            Assert.Equal(1u, RmsShared.ApplyPolicy("H5POL", inst, "db1", TestEnv.Host, ref oldest, ref shouldRemove));
            // The refusal also reports the older of the two timestamps.
            Assert.Equal(ts1, oldest);
            // ... while ApplyPolicyAndRemoveVCs (>) leaves them alone.
            Assert.Equal(0u, RmsShared.ApplyPolicyAndRemoveVCs("H5POL", inst, "db1", true));
            int mounts = 0;
            // listsnapshot still counts both copies, so nothing was removed.
            Assert.Equal(2, XmlRepository.listsnapshot("H5POL", inst, "db1", TestEnv.Host, ref oldest, RmsShared.log, ref mounts));
            Drop("H5POL");
        }

        [Fact]
        public void RecordsReadByDisplayGetVCTypeMountServerAndListsnapshot()
        {
            // One database copy and one instance copy, for a server named with the timestamp.
            string tsDb = TestEnv.NewTimestamp(), tsInst = TestEnv.NewTimestamp(), oldest = "", S = "H5R" + tsDb;
            Assert.Equal(0u, Record(S, "(local)", "sales", tsDb, "vvA", "vvB"));
            // An empty database name records a copy of the whole instance.
            Assert.Equal(0u, Record(S, "(local)", "", tsInst, "vvA"));
            Assert.Equal(1u, Record(S, "(local)", "", tsInst, "vvA"));   // already recorded
            // false with a mount point marks a mount; the unmount below passes true and no mount
            // point.
            Assert.Equal(0u, Agent().UpdateMountUnmount(S, "(local)", "sales", tsDb, TestEnv.Host, "/mnt/h5", false, true));

            string xml = File.ReadAllText(Repo(S));
            // GetVCType reads the repository text and gives the copy kind per timestamp, or
            // "nothing" for a timestamp that is not present.
            Assert.Equal("database", RmsShared.GetVCType(xml, S, tsDb));
            Assert.Equal("instance", RmsShared.GetVCType(xml, S, tsInst));
            Assert.Equal("nothing", RmsShared.GetVCType(xml, S, "1"));

            // MountServer: where the copy is mounted, and its instance and database from the record's place.
            string inst = "", db = "";
            int mounted = 0;
            Assert.Equal(TestEnv.Host, XmlRepository.MountServer(tsDb, S, TestEnv.Host, ref inst, ref db, RmsShared.log, ref mounted));
            Assert.Equal(new[] { "(local)", "sales" }, new[] { inst, db });
            // The instance copy is not mounted, so the host comes back empty while the instance is
            // still filled.
            Assert.Equal("", XmlRepository.MountServer(tsInst, S, TestEnv.Host, ref inst, ref db, RmsShared.log, ref mounted));
            Assert.Equal("(local)", inst);

            int mounts = 0;
            // Counted per database: one copy, its timestamp as the oldest, and one mount.
            Assert.Equal(1, XmlRepository.listsnapshot(S, "(local)", "sales", TestEnv.Host, ref oldest, RmsShared.log, ref mounts));
            Assert.Equal(tsDb, oldest);
            Assert.Equal(1, mounts);
            // With no database name, only the instance copy is counted and not the database copy.
            Assert.Equal(1, XmlRepository.listsnapshot(S, "(local)", "", TestEnv.Host, ref oldest, RmsShared.log, ref mounts));

            // Display's list and -t views (Display.Execute stops at ValidateServer under Mono).
            Type display = typeof(rmsql.Commands.Display);
            BindingFlags f = BindingFlags.NonPublic | BindingFlags.Static;
            // rcdisplay takes the repository text, the server, an empty string, the instance and
            // the log; its console output is captured.
            string list = Printed(() => display.GetMethod("rcdisplay", f).Invoke(null, new object[] { xml, S, "", "(local)", RmsShared.log }));
            Assert.Matches(tsDb + @"\s+" + S + @"\s+\(local\)\s+sales\s+" + TestEnv.Host, list);
            // The instance copy shows All in place of a database and Available in place of a mount
            // host.
            Assert.Matches(tsInst + @"\s+" + S + @"\s+\(local\)\s+All\s+Available", list);
            Assert.Contains("There are 2 virtual copies found", list);
            string detail = Printed(() => display.GetMethod("rcdisplay_t", f).Invoke(null, new object[] { xml, S, "", "(local)", tsDb, RmsShared.log }));
            // The -t view lists each vv of the copy, here the second vv, vvB, with its snapshot.
            Assert.Contains("OriginalVolumeName: vvB", detail);
            Assert.Contains("Snapshot: vvB_ro_" + tsDb, detail);
            Assert.Contains("Exposure: " + TestEnv.Host + " [/mnt/h5]", detail);

            // Unmounted again: no Exposure left, and a second unmount has nothing to drop.
            Assert.Equal(0u, Agent().UpdateMountUnmount(S, "(local)", "sales", tsDb, TestEnv.Host, "", true, true));
            Assert.DoesNotContain("Exposure", File.ReadAllText(Repo(S)));
            // With the exposure gone, a second unmount fails with 1.
            Assert.Equal(1u, Agent().UpdateMountUnmount(S, "(local)", "sales", tsDb, TestEnv.Host, "", true, true));
            Drop(S);
        }

        [Fact]
        public void RepeatedTimestampKeepsEachSnapshotsExposure()
        {
            // Database a holds ts twice, the first mounted at H1; database b holds ts mounted at H2.
            string ts = TestEnv.NewTimestamp(), S = "H5T" + ts;
            // snap builds one Snapshot entry for ts, with the given exposure element or none.
            Func<string, string> snap = exposure => "<Snapshot><VCTimestamp>" + ts + "</VCTimestamp><RCvv>vv</RCvv><RCsnapshotvv>vv_ro_" + ts
                + "</RCsnapshotvv>" + exposure + "</Snapshot>";
            Func<string, string, string> db = (name, snaps) => "<Database><Name>" + name + "</Name><Snapshots>" + snaps + "</Snapshots></Database>";
            string xml = "<SQLServerRepository><Server><Name>" + S + "</Name><Instances><Instance><Name>(local)</Name><Databases>"
                + db("a", snap("<Exposure MountPoint=\"/m1\">H1</Exposure>") + snap("")) + db("b", snap("<Exposure MountPoint=\"/m2\">H2</Exposure>"))
                + "</Databases></Instance></Instances></Server></SQLServerRepository>";
            Directory.CreateDirectory(Path.GetDirectoryName(Repo(S)));
            File.WriteAllText(Repo(S), xml);

            string oldest = "";
            int mounts = 0;
            // Database a's two entries share one timestamp and count as one copy with one mount.
            Assert.Equal(1, XmlRepository.listsnapshot(S, "(local)", "a", TestEnv.Host, ref oldest, RmsShared.log, ref mounts));
            Assert.Equal(1, mounts);
            string detail = Printed(() => typeof(rmsql.Commands.Display).GetMethod("rcdisplay_t", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { xml, S, "", "(local)", ts, RmsShared.log }));
            // The detail for ts still prints b's exposure at H2, so a's unexposed repeat does not
            // hide it.
            Assert.Contains("Exposure: H2 [/m2]", detail);
            Drop(S);
        }

        [Fact]
        public void UpdateCleanRemovesTheRecordAndFailsForAnUnknownOne()
        {
            string ts = TestEnv.NewTimestamp(), output;
            // A record under this host's server name, cleaned below by timestamp alone.
            Assert.Equal(0u, Record(TestEnv.Host, "(local)", "h5db", ts, "h5vv"));
            Assert.Equal(0u, TestEnv.Run(out output, "update", "clean", "-s", TestEnv.Host, "-t", ts));
            Assert.Contains("Removed virtual copy [" + ts + "]", output);
            Assert.DoesNotContain(ts, File.ReadAllText(Repo(TestEnv.Host)));
            // Cleaning the same timestamp again finds no record and fails with 1.
            Assert.Equal(1u, TestEnv.Run(out output, "update", "clean", "-s", TestEnv.Host, "-t", ts));
            Assert.Contains("Failed to update the repository", output);
            // The other updates of an unknown timestamp fail too.
            Assert.Equal(1u, Agent().UpdateMountUnmount(TestEnv.Host, "(local)", "", ts, TestEnv.Host, "", false, true));
            // A fresh timestamp has no reserve document, so UpdateCreate fails.
            Assert.Equal(1u, Agent().UpdateCreate(TestEnv.Host, "(local)", "", TestEnv.NewTimestamp(), "", true));
            // Removes the reserve document that Record wrote, since this test does not drop the
            // host's folder.
            File.Delete(Path.Combine(DataPath(), TestEnv.Host, "XMLDoc", "reserve", ts + "_snapshotinfo.xml"));
        }

        [Fact]
        public void EventLineWrittenUnlessNoNotify()
        {
            // Event lines are tab-separated: event, server, instance and database follow a leading
            // tab.
            string events = Path.Combine(TestEnv.LogPath, "RMSQLEvents.log"), ts = TestEnv.NewTimestamp(), output;
            Assert.Equal(0u, Agent().NotifyJavaGUI("H5EV", "inst1", "db1", "H5Event" + ts));
            Assert.Contains("\tH5Event" + ts + "\tH5EV\tinst1\tdb1", File.ReadAllText(events));
            Assert.Equal(0u, Record("H5EV", "(local)", "db1", ts, "vv1"));   // no_notify
            // Record's copy adds no VirtualCopyCreated line, while the clean below does add
            // VirtualCopyRemoved.
            Assert.DoesNotContain("VirtualCopyCreated " + ts, File.ReadAllText(events));
            Assert.Equal(0u, TestEnv.Run(out output, "update", "clean", "-s", "H5EV", "-d", "db1", "-t", ts));
            Assert.Contains("\tVirtualCopyRemoved " + ts + "\tH5EV\t(local)\tdb1", File.ReadAllText(events));
            Drop("H5EV");
        }

        [Fact]
        public void CheckServiceStateFollowsTheLockFile()
        {
            // Returns 0 for RMSQLAgent and 1 for an unknown service name.
            Assert.Equal(0u, Agent().CheckServiceState(TestEnv.Host, "", "", "RMSQLAgent"));
            Assert.Equal(1u, Agent().CheckServiceState(TestEnv.Host, "", "", "H5NoSuchService"));
        }

        /// <summary>The agent, paused by mono-service (SIGUSR1), stops listening until it is continued (SIGUSR2).</summary>
        [Fact]
        public void AgentPausedListensAgainWhenContinued()
        {
            // The agent's process id comes from its lock file, and its port from the PortNo
            // setting.
            string pid = File.ReadAllText(TestEnv.InstallPath + "RMSQLAgent.lock").Trim();
            int port = int.Parse((string)TestEnv.Settings.GetValue("PortNo"));
            Func<bool, bool> listensWithin = expected =>
            {
                // Up to 60 connection attempts 250 ms apart, about 15 s in all. The sleep runs
                // after each attempt as the loop's step.
                for (int i = 0; i < 60; i++, System.Threading.Thread.Sleep(250))
                {
                    // A connection that succeeds, or one that is refused, returns true at once
                    // when it matches expected; otherwise polling goes on.
                    try { new System.Net.Sockets.TcpClient("127.0.0.1", port).Close(); if (expected) return true; }
                    catch (System.Net.Sockets.SocketException) { if (!expected) return true; }
                }
                return false;
            };
            System.Diagnostics.Process.Start("kill", "-USR1 " + pid).WaitForExit();
            try
            {
                Assert.True(listensWithin(false));
            }
            finally
            {
                System.Threading.Thread.Sleep(6000);   // mono-service takes no continue while OnPause runs (5 s)
                // The continue is sent even when the pause check fails, so later tests find the
                // agent listening.
                System.Diagnostics.Process.Start("kill", "-USR2 " + pid).WaitForExit();
                Assert.True(listensWithin(true));
            }
        }

        [Fact]
        public void RepositoryShowsAndMovesTheDataPath()
        {
            // orig is kept so that the finally can move the repository back.
            string orig = DataPath(), output, ts = TestEnv.NewTimestamp();
            // Given Windows-style: the console takes a value starting with / for a flag.
            string alt = "/tmp/h5repo" + ts + "/", kept = "/tmp/h5kept" + ts + "/";
            // A record under H5REPO gives the move a server folder to carry.
            Assert.Equal(0u, Record("H5REPO", "(local)", "", ts, "vv1"));
            Assert.Equal(0u, TestEnv.Run(out output, "repository"));
            Assert.Contains(orig, output);
            try
            {
                Assert.Equal(0u, TestEnv.Run(out output, "repository", "-a", alt.Replace('/', '\\')));
                // The path given with backslashes comes back in its slash form.
                Assert.Equal(alt, DataPath());
                Assert.True(File.Exists(alt + "H5REPO/H5REPO_" + RmsShared.rcrepository));
                // Without -r, the old server folder is gone.
                Assert.False(Directory.Exists(orig + "H5REPO"));
                // The next command uses the new place.
                Assert.Equal(0u, TestEnv.Run(out output, "update", "clean", "-s", "H5REPO", "-t", ts));
                Assert.DoesNotContain(ts, File.ReadAllText(alt + "H5REPO/H5REPO_" + RmsShared.rcrepository));
                // -r keeps the old files.
                Assert.Equal(0u, TestEnv.Run(out output, "repository", "-a", kept.Replace('/', '\\'), "-r"));
                Assert.Equal(kept, DataPath());
                Assert.True(File.Exists(kept + "H5REPO/H5REPO_" + RmsShared.rcrepository));
                Assert.True(File.Exists(alt + "H5REPO/H5REPO_" + RmsShared.rcrepository));
            }
            finally
            {
                // Moves the repository back to orig through the agent, even when a check above
                // failed.
                Assert.Equal(0u, Agent().MoveRepository("", "", "", orig, false));
                if (Directory.Exists(alt))
                    Directory.Delete(alt, true);
            }
            Assert.Equal(orig, DataPath());
            Drop("H5REPO");
        }

        [Fact]
        public void MigrateMovesFlatFilesIntoTheServerFolder()
        {
            string server = "H5MIG" + TestEnv.NewTimestamp(), output;
            // A repository file lying directly in the data folder, outside any server folder, is
            // the flat form that migrate moves.
            string flat = Path.Combine(DataPath(), server + "_" + RmsShared.rcrepository);
            File.WriteAllText(flat, "<SQLServerRepository/>");
            Assert.Equal(0u, TestEnv.Run(out output, "migrate"));
            Assert.Contains("migrated", output);
            Assert.False(File.Exists(flat));
            Assert.True(File.Exists(Repo(server)));
            Drop(server);
        }

        [Fact]
        public void PostBackupRecordsTheBackupForListBackup()
        {
            string ts = TestEnv.NewTimestamp(), output, db = "bk" + ts;
            // postbackup gets -r 0, which the backup log reports as ended with status 0.
            Assert.Equal(0u, PostBackup(db, ts, "0"));
            string key = @"SOFTWARE\ZENTETRA\VCDBA_SQL\BACKUP\H5BK\(LOCAL)@@" + db.ToUpper();
            // postbackup removes the backup key and the notify script after the run.
            Assert.Null(Registry.LocalMachine.OpenSubKey(key));
            Assert.False(File.Exists(Path.Combine(DataPath(), "H5BK", "bpend_notify.bat")));
            Assert.Contains("ended with status 0", File.ReadAllText(Path.Combine(TestEnv.InstallPath, "log", "NBUlog", "H5BK_MSSQLSERVER_" + db + "_" + ts + ".log")));

            Assert.Equal(0u, TestEnv.Run(out output, "listbackup", "-s", "H5BK"));
            // A listbackup row gives the timestamp, the date and time, the server, the instance
            // and the database.
            Assert.Matches(ts + @"\s+\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\s+H5BK\s+\(local\)\s+" + db, output);
            Assert.Equal(0u, TestEnv.Run(out output, "listbackup", "-s", "H5BK", "-t", ts));
            Assert.Contains("Backup Master Server: [" + TestEnv.Host + "]", output);
            Assert.Contains("Keyword: [H5BK_MSSQLSERVER_" + db + "_" + ts + "]", output);
            // The -t detail lists the files from the include list.
            Assert.Contains("/h5/data/" + db + ".mdf", output);
            Assert.Contains("There are 1 backups found", output);
            Assert.Equal(0u, Agent().ListBackup("H5BK", "(local)", db, ts));
            Drop("H5BK");
        }

        [Fact]
        public void PostBackupOfAFailedRunDropsItsRecord()
        {
            string ts = TestEnv.NewTimestamp(), output, db = "bkf" + ts;
            // With -r 2, postbackup still exits 0, but no backup is recorded.
            Assert.Equal(0u, PostBackup(db, ts, "2"));
            TestEnv.Run(out output, "listbackup", "-s", "H5BK", "-t", ts);
            Assert.Contains("There are 0 backups found", output);
            Assert.Equal(1u, Agent().ListBackup("H5BK", "(local)", db, ts));
            Drop("H5BK");
        }

        /// <summary>bpstart, the backup key as Backup writes it, the include list and notify scripts, then postbackup.</summary>
        static uint PostBackup(string db, string ts, string backupStatus)
        {
            string output;
            // One key per timestamp, under the database key that bpstart creates.
            string key = @"SOFTWARE\ZENTETRA\VCDBA_SQL\BACKUP\H5BK\(LOCAL)@@" + db.ToUpper() + @"\" + ts;
            Assert.Equal(0u, TestEnv.Run(out output, "bpstart", "-s", "H5BK", "-d", db, "-t", ts));
            // bpstart and postbackup share this process here: write bpstart's key out before postbackup
            // deletes it, or Mono's registry later fails to save it.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key + @"\Status"))
                k.Flush();
            // CreateSubKey opens the existing key, so these values sit beside bpstart's Status
            // subkey.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                foreach (string name in new[] { "createVC", "retain", "mount" })
                    k.SetValue(name, "False");
                k.SetValue("policy", "h5policy");
                k.SetValue("nbuserver", TestEnv.Host);
                k.SetValue("nbuschedule", "full");
                k.SetValue("backuphost", TestEnv.Host);
            }
            string data = DataPath();
            // The include list sits at the root of the data folder, with one file path per line.
            string includes = data + "H5BK_(local)_" + db + "_includes";
            File.WriteAllText(includes, "/h5/data/" + db + ".mdf\n/h5/data/" + db + ".ldf\n");
            Directory.CreateDirectory(data + "H5BK");
            // The notify script goes in the server folder, and postbackup removes it.
            File.WriteAllText(data + "H5BK/bpend_notify.bat", "rmsql postbackup");
            uint status = TestEnv.Run(out output, "postbackup", "-s", "H5BK", "-d", db, "-t", ts, "-r", backupStatus);
            // The include list is removed whatever postbackup returned.
            File.Delete(includes);
            return status;
        }

        [Fact]
        public void AnalyzeListsWhatTheArrayAndTheRepositoryLack()
        {
            string ts = TestEnv.NewTimestamp(), server = "H5AN" + ts, vv = "h5an" + ts, output;
            string ts2 = TestEnv.NewTimestamp(), ts3 = TestEnv.NewTimestamp();
            bool made = false;
            // The base vv of size 16 for the snapshots below.
            Array("createvv " + vv + " 16");
            try
            {
                Array("createsv -ro " + vv + "_ro_" + ts + " " + vv);
                // One snapshot on the array and one record with the same vv and timestamp, so
                // analyze reports In-Sync.
                Assert.Equal(0u, Record(server, "(local)", "", ts, vv));
                Assert.Equal(0u, TestEnv.Run(out output, "analyze", "-s", server));
                Assert.Contains("In-Sync", output);
                Array("createsv -ro " + vv + "_ro_" + ts2 + " " + vv);      // on the array only
                Assert.Equal(0u, Record(server, "(local)", "", ts3, vv));    // in the repository only
                Assert.Equal(0u, TestEnv.Run(out output, "analyze", "-s", server));
                // Each list follows its heading, with the name in brackets after whitespace.
                Assert.Matches(@"in the repository but not in the InServ:\s+\[" + vv + "_ro_" + ts3 + @"\]", output);
                Assert.Matches(@"in the InServ but not in the repository:\s+\[" + vv + "_ro_" + ts2 + @"\]", output);
                Assert.DoesNotContain("In-Sync", output);

                // This host's databases are on sqldata: a snapshot of it made by hand is listed, though
                // no record names sqldata.
                Array("createsv -ro sqldata_ro_" + ts2 + " sqldata");
                // If this host has no repository file, an empty one is written, and made has it
                // deleted afterwards.
                if (!File.Exists(Repo(TestEnv.Host)))
                {
                    made = true;
                    Directory.CreateDirectory(Path.GetDirectoryName(Repo(TestEnv.Host)));
                    File.WriteAllText(Repo(TestEnv.Host), "<SQLServerRepository/>");
                }
                Assert.Equal(0u, TestEnv.Run(out output, "analyze", "-s", TestEnv.Host));
                // (\[.*\]\s+)* lets other bracketed names come before the hand-made snapshot.
                Assert.Matches(@"in the InServ but not in the repository:\s+(\[.*\]\s+)*\[sqldata_ro_" + ts2 + @"\]", output);
            }
            finally
            {
                // Snapshots are removed before their base vv.
                Array("removevv sqldata_ro_" + ts2);
                if (made)
                    File.Delete(Repo(TestEnv.Host));
                Array("removevv " + vv + "_ro_" + ts2);
                Array("removevv " + vv + "_ro_" + ts);
                Array("removevv " + vv);
                Drop(server);
            }
        }

        [Fact]
        public void UpdateCreateWithAGroupRecordsTheSecondarySnapshots()
        {
            string ts = TestEnv.NewTimestamp(), server = "H5RC" + ts, snap = "rc9_ro_" + ts;
            // A read-only snapshot of sqldata_sec, named in the rc<n>_ro_<timestamp> form that
            // remoterun uses.
            Array("createsv -ro " + snap + " sqldata_sec");
            try
            {
                // An unknown group fails with 1.
                Assert.Equal(1u, Agent().UpdateCreate(server, "(local)", "db1", ts, "nosuchgroup", true));
                Assert.Equal(0u, Agent().UpdateCreate(server, "(local)", "db1", ts, "rcgroup1", true));
                // Spaces and line breaks are stripped, so the check does not depend on how the
                // repository is indented.
                Assert.Contains("<RCvv>sqldata_sec</RCvv><RCsnapshotvv>" + snap + "</RCsnapshotvv>", File.ReadAllText(Repo(server)).Replace(" ", "").Replace("\n", "").Replace("\r", ""));
            }
            finally
            {
                Array("removevv " + snap);
                Drop(server);
            }
        }
    }
}
