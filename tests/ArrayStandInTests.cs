using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using rmsql.Helper;
using RcUtilWrap;
using vcdbaPSlib;
using Xunit;

namespace Tests
{
    /// <summary>The storage array stand-in as the first commit's callers reach it.</summary>
    public class ArrayStandInTests
    {
        /// <summary>
        /// The three objects start null and are filled through the ref argument of the RmsShared
        /// calls in the constructor; C# lets a readonly field be passed by ref only from within a
        /// constructor.
        /// </summary>
        readonly LocalObject local = null;
        readonly SQLObject sql = null;
        readonly RCObject rc = null;

        public ArrayStandInTests()
        {
            RmsShared.ReadRegistryValues();
            RmsShared.CreateLocalObject(ref local);
            RmsShared.CreateSQLObject(TestEnv.Host, ref sql);
            RmsShared.CreateRCObject(TestEnv.Host, ref rc);
        }

        /// <summary>Runs an array command through the agent's LocalObject; returns its output, or null on failure.</summary>
        string ArrayCmd(string cmd)
        {
            string output = local.PipeExecute(cmd);
            // The exit code is read from the same object right after the call. Callers use
            // Assert.NotNull on the result as the success check, and cleanup calls ignore it.
            return local.getExitcode() == 0 ? output : null;
        }

        static string Content(string vv)
        {
            string state = (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\StandIn\InServ").GetValue("StatePath");
            return Path.Combine(state, "vv", vv);
        }

        /// <summary>The vv's id as RemoteRun reads it: the token after the CreationTime label of cli.exe showvv -d.</summary>
        string IdOf(string vv)
        {
            // Commas, spaces, newlines and tabs all split the text, and empty tokens are dropped,
            // so "CreationTime,12" and "CreationTime 12" both leave 12 as the next token.
            string[] t = rc.Execute("cli.exe", "showvv -d " + vv).Split(new[] { ',', ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            int i = System.Array.FindIndex(t, x => x.Contains("CreationTime"));
            // Null when the label is missing or is the last token.
            return i >= 0 && i + 1 < t.Length ? t[i + 1] : null;
        }

        bool Listed(string vv)
        {
            // A showvv line matches when its second space-separated field equals the name. The
            // first field is the id, as in the "id name - no" row checked in the createvv test.
            return ArrayCmd("showvv").Split('\n').Any(l => l.Split(' ').Length > 1 && l.Split(' ')[1] == vv);
        }

        [Fact]
        public void SerialIsTheSameThroughEveryObject()
        {
            // The serial check between sql and local must pass before rc's own serial is compared
            // with showsys -d.
            Assert.True(InServ.Inservecheck(sql, local));
            string serial = rc.getInserve();
            Assert.Matches("^[0-9]+$", serial);
            // The expected text carries the comma label and the trailing newline, so a longer
            // serial that only starts with the same digits would not match.
            Assert.Contains("Serial Number," + serial + "\n", sql.PipeExecute(" showsys -d "));
        }

        [Fact]
        public void LevelIsAboveTheMinimumAndNoLicenceIsGranted()
        {
            string version = "";
            Assert.True(InServ.InserveLevelcheck(sql, ref version));
            Assert.Equal("2.3.1", version);
            // A newer level with a two-digit part passes too.
            string system = Path.Combine(Content(".."), "system"), text = File.ReadAllText(system);
            File.WriteAllText(system, text.Replace("Version=2.3.1", "Version=2.10.0"));
            // The finally restores the original text even when the assertion fails, so later tests
            // still see version 2.3.1.
            try { Assert.True(InServ.InserveLevelcheck(sql, ref version)); }
            finally { File.WriteAllText(system, text); }
            Assert.False(InServ.checklicense(local, "Recovery Manager for SQL"));
            Assert.False(InServ.checklicense(local, "Remote Copy"));
            // A nonzero result from the RC wrapper's own licence check agrees with checklicense
            // refusing Remote Copy.
            Assert.NotEqual(0, local.localrcwrapper.CheckRCLicense());
        }

        [Fact]
        public void CreatevvIsListedWithItsIdAndRemoveRefusesUnknownVv()
        {
            string vv = "h4vv" + TestEnv.NewTimestamp();
            Assert.Equal(0, rc.createvv(vv, "1g", "2g"));
            string id = IdOf(vv);
            Assert.Matches("^[0-9]+$", id);
            // The leading newline bounds the id as a whole field. The row reads id, name, then "-"
            // and "no".
            Assert.Contains("\n" + id + " " + vv + " - no ", ArrayCmd("showvv"));
            Assert.NotEqual(0, rc.createvv(vv, "1g", "2g"));
            // The vv goes through the Tpd::rtpd wrapper, so the plain removevv that follows
            // targets a vv that no longer exists.
            Assert.NotNull(ArrayCmd("Tpd::rtpd {removevv " + vv + "}"));
            StringBuilder output = new StringBuilder(), error = new StringBuilder();
            int errLength = -1;
            // ExecCmd2 fills both builders and sets errLength through ref. errLength starts at -1,
            // so its equality with the error length shows it was written.
            Assert.NotEqual(0, new VcdbaUtils.VcdbaUtilsWrapper().ExecCmd2(0, "removevv " + vv, output, error, "", "", ref errLength));
            Assert.Contains("does not exist", error.ToString());
            Assert.Equal(error.Length, errLength);
        }

        /// <summary>
        /// create -s HOST -d db -rc HOST -w 1 behind the Remote Copy licence: RmsShared.CreateVC, then the
        /// steps Create.Execute takes after it (the group of the first base vv, the sync of base:ro
        /// pairs, the primary's record dropped, the documents handed to the secondary's reserve and
        /// deleted here, the remoterun request sent), then the remoterun that the agent starts.
        /// </summary>
        [Fact]
        public void CreateRcHandsTheCopyToRemoteRunOnTheSecondary()
        {
            // virtualserver is this host, so it serves as both primary and secondary; waittime is
            // passed as -w.
            string database = "h14rc" + TestEnv.NewTimestamp(), virtualserver = TestEnv.Host, instance = "(local)", waittime = "1";
            string timestamp = "", sv = "", output;
            string dir = TestEnv.NewDatabase("MSSQLSERVER", database);
            RcUtilWrapper localrcutil = new RcUtilWrapper(0, "", "");
            localrcutil.ReloadRCGroupInformation();
            try
            {
                // CreateVC hands back the copy's timestamp through ref. That timestamp names the
                // reserve documents and the snapshots used below.
                Assert.Equal(0u, RmsShared.CreateVC(virtualserver, database, instance, virtualserver, false, true, true, ref timestamp));
                // The live file changes after the copy. The final check expects the earlier "data
                // of" content in the secondary snapshot, so that content comes from the copy and
                // not from the live file.
                File.WriteAllText(dir + database + ".mdf", "changed");

                ArrayList base_vv = new ArrayList(), ro = new ArrayList(), rw = new ArrayList();
                string RC_groupName = "";
                string snapshotinfo = RmsShared.DataFilePath + virtualserver + @"\XMLDoc\reserve\" + timestamp + "_snapshotinfo.xml";
                // The three lists come back parallel: ro[i] is the read-only snapshot of
                // base_vv[i].
                Assert.Equal((int)rmsql.ReturnCode.OK, XmlRepository.getbaseVVsROsRWs(snapshotinfo, ref base_vv, ref ro, ref rw, RmsShared.log));
                Assert.True(localrcutil.SearchRCGroupNameByVVMember((string)base_vv[0], 0, ref RC_groupName));
                Assert.True(localrcutil.ValidateVvBasedVolByRCGroup(RC_groupName, base_vv));
                string sync = "syncrcopy " + RC_groupName + " ";
                for (int i = 0; i < ro.Count; i++)
                    sync = sync + base_vv[i] + ":" + (string)ro[i] + " ";
                local.PipeExecute(sync);
                Assert.Equal(0, local.getExitcode());
                RmSqlObject rmsql_Source = null;
                RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref rmsql_Source);
                // The record is dropped on the agent of this host's upper-cased name, which is the
                // primary side.
                Assert.Equal(0u, rmsql_Source.UpdateClean(virtualserver, instance, database, timestamp, true));

                // The three documents to the secondary's reserve, then deleted here: with one machine as
                // both, that deletes the copies just saved.
                string reserve = RmsShared.DataFilePath + virtualserver + @"\XMLDoc\reserve\", remote = rc.getDataPath() + virtualserver.ToUpper() + @"\XMLDoc\reserve\";
                string[] docs = { virtualserver + "_" + timestamp + ".xml", timestamp + "_snapshotinfo.xml", virtualserver + "_writer_" + timestamp + ".xml" };
                rc.verifyDir(remote);
                foreach (string doc in docs)
                    rc.saveXMLPlain(XmlRepository.GetXMLPlain(reserve + doc, RmsShared.log), remote + doc);
                foreach (string doc in docs)
                    if (File.Exists(reserve + doc)) File.Delete(reserve + doc);
                Assert.False(File.Exists(remote + docs[1]));

                // The request as Create builds it for -d and -w (default instance, no policy removal).
                string cmd = "remoterun -rcvv \"" + (string)base_vv[0] + "\" -t \"" + timestamp + "\" -s \"" + virtualserver
                    + "\" -ps \"" + System.Net.Dns.GetHostName() + "\"" + " -d \"" + database + "\"" + " -w " + waittime;
                // backExecute does not wait for the run; the loop below polls for its result.
                rc.backExecute("rmsql.exe", cmd);

                // remoterun runs on by itself: its snapshot of the secondary vv and its record.
                sv = "rc" + IdOf("sqldata_sec") + "_ro_" + timestamp;
                string repository = TestEnv.DataPath + virtualserver + "/" + virtualserver + "_RCSQLServerRepository.xml";
                // Up to 120 checks 500 ms apart, about a minute in all. A timeout is caught by the
                // Matches that follows.
                for (int i = 0; i < 120 && !File.ReadAllText(repository).Contains("<RCsnapshotvv>" + sv + "</RCsnapshotvv>"); i++)
                    System.Threading.Thread.Sleep(500);
                // The regex ties the timestamp, the secondary vv and the snapshot together in that
                // order, with only whitespace between them.
                Assert.Matches("<VCTimestamp>" + timestamp + "</VCTimestamp>\\s*<RCvv>sqldata_sec</RCvv>\\s*<RCsnapshotvv>" + sv + "</RCsnapshotvv>", File.ReadAllText(repository));
                Assert.Equal("data of " + database, File.ReadAllText(Path.Combine(Content(sv), "MSSQLSERVER", database, database + ".mdf")));
                Assert.Equal(0u, TestEnv.Run(out output, "display", "-s", virtualserver, "-rc", virtualserver));
                Assert.Matches(timestamp + @"\s+" + virtualserver + @"\s+\(local\)\s+" + database, output);
            }
            finally
            {
                TestEnv.Run(out output, "update", "clean", "-s", virtualserver, "-d", database, "-t", timestamp);
                // sv stays "" until its name is built, so an earlier failure skips this removal.
                if (sv != "") ArrayCmd("removevv " + sv);
                // Removes the primary's ro snapshot of sqldata for this timestamp.
                ArrayCmd("removevv sqldata_ro_" + timestamp);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RemoteRunFailuresLeaveNoSnapshot()
        {
            string ts = TestEnv.NewTimestamp(), g = "h4f" + ts, output;
            foreach (string v in new[] { "a", "b", "c", "d" })
                Assert.NotNull(ArrayCmd("createvv h4" + v + ts + " 100"));
            Assert.NotNull(ArrayCmd("creatercopygroup " + g));
            Assert.NotNull(ArrayCmd("admitrcopyvv h4a" + ts + " " + g + " h4b" + ts));
            Assert.NotNull(ArrayCmd("admitrcopyvv h4c" + ts + " " + g + " h4d" + ts));
            Assert.NotNull(ArrayCmd("syncrcopy " + g));
            // first is the name the run gives b's snapshot. taken is d's name, created beforehand
            // so that the run's snapshot of d collides with it.
            string first = "rc" + IdOf("h4b" + ts) + "_ro_" + ts, taken = "rc" + IdOf("h4d" + ts) + "_ro_" + ts;
            Assert.NotNull(ArrayCmd("createvv " + taken + " 100"));
            Assert.NotEqual(0u, TestEnv.Run(out output, "remoterun", "-s", TestEnv.Host, "-ps", TestEnv.Host, "-rcvv", "h4a" + ts, "-t", ts, "-w", "1", "-d", "h4db"));
            // The run's failure on d leaves no snapshot of b behind.
            Assert.False(Listed(first));
            // Freeing the name lets the later runs fail for their own reasons.
            Assert.NotNull(ArrayCmd("removevv " + taken));
            // Named by its secondary vv, which create -rc never sends, the group is not found.
            Assert.NotEqual(0u, TestEnv.Run(out output, "remoterun", "-s", TestEnv.Host, "-ps", TestEnv.Host, "-rcvv", "h4b" + ts, "-t", ts, "-w", "1", "-d", "h4db"));
            Assert.Contains("Couldn't find RC group", output);
            // A wait time that is no number fails the run before any snapshot is made.
            Assert.NotEqual(0u, TestEnv.Run(out output, "remoterun", "-s", TestEnv.Host, "-ps", TestEnv.Host, "-rcvv", "h4a" + ts, "-t", ts, "-w", "x", "-d", "h4db"));
            Assert.False(Listed(first));
        }

        [Fact]
        public void RemoteRunClearsTheLockAnInterruptedRunLeftAndReleasesItsOwnOnce()
        {
            string ts = TestEnv.NewTimestamp(), g = "h4i" + ts, output, lockKey = @"SOFTWARE\ZENTETRA\VCDBA_SQL\RC\" + TestEnv.Host + "_(LOCAL)_H4DB";
            Assert.NotNull(ArrayCmd("createvv h4p" + ts + " 100"));
            Assert.NotNull(ArrayCmd("createvv h4s" + ts + " 100"));
            Assert.NotNull(ArrayCmd("creatercopygroup " + g));
            Assert.NotNull(ArrayCmd("admitrcopyvv h4p" + ts + " " + g + " h4s" + ts));
            Assert.NotNull(ArrayCmd("syncrcopy " + g));
            // The lock is written before the run, as a run that never finished would leave it.
            RmsShared.SetRCOn(TestEnv.Host, "", "h4db", "000000000000");
            try
            {
                Assert.Equal(0u, TestEnv.Run(out output, "remoterun", "-s", TestEnv.Host, "-ps", TestEnv.Host, "-rcvv", "h4p" + ts, "-t", ts, "-w", "1", "-d", "h4db"));
                Assert.DoesNotContain("RC crash", output);
                Assert.Null(Registry.LocalMachine.OpenSubKey(lockKey));
            }
            finally
            {
                TestEnv.Run(out output, "update", "clean", "-s", TestEnv.Host, "-d", "h4db", "-t", ts);
                ArrayCmd("removevv rc" + IdOf("h4s" + ts) + "_ro_" + ts);
            }
        }
    }
}
