/*
 * Manages virtual copies of SQL Server databases on array volumes. Creating one finds the vv
 * behind each database file by walking up to the nearest exported folder, snapshots all those vvs
 * together read-only, adds a read-write snapshot of each, and then saves the writer, backup and
 * snapshot info documents. Mount, unmount, clean, remove and restore read the snapshot set back
 * through VcSnapshotSet and compare it with the array's exports from VcExports (showvlun). Every
 * public entry except the media restore runs its work through VcGuard, so all outcomes are logged
 * and returned as uint statuses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Microsoft.SqlServer.Management.Smo;

namespace RM.Sql
{
    /// <summary>
    /// The engine, virtual copies: create, mount, unmount, clean, remove, restore.
    /// A file is on the array vv exported at the nearest folder above it; a link (reparse point) on the way
    /// that is no export leaves the array. Each vv of a copy gets the read-only snapshot vv_ro_ts and its
    /// read-write snapshot vv_rw_ts. The snapshot info, backup and writer documents are written under
    /// DataFilePath\SERVER\XMLDoc\ (the console keeps reserve copies and copies them back as needed).
    /// </summary>
    public partial class RmSqlOpsNet
    {
        /// <summary>A database file that is on no array vv (RmsShared.CreateVC prints its message).</summary>
        public const uint VC_NOT_ON_ARRAY = 3271693525;
        /// <summary>
        /// The lock is static, so it covers every instance in the process. It serializes choosing a
        /// timestamp and creating the snapshots; writing the documents happens after it is
        /// released.
        /// </summary>
        static readonly object VcCreateLock = new object();

        public uint CreateVirtualCopy(bool disaster, bool copyBackup, ref string timestamp)
        {
            // Anonymous methods cannot use ref parameters, so the value goes through the local ts.
            // VcCreate writes ts directly, so a timestamp it has already chosen is handed back
            // even when a later step fails or throws.
            string ts = timestamp;
            uint ret = VcGuard("CreateVirtualCopy", delegate { return VcCreate(disaster, copyBackup, ref ts); });
            timestamp = ts;
            return ret;
        }

        public uint MountVirtualCopy(string host, string timestamp, string mountPoint, bool readWrite)
        {
            // host appears only in the log line; VcMount does not use it.
            return VcGuard("MountVirtualCopy " + timestamp + " on " + host, delegate { return VcMount(timestamp, mountPoint, readWrite); });
        }

        public uint UnmountVirtualCopy(string host, string timestamp)
        {
            // mustBeMounted true makes the call return 1 when none of the copy's snapshots is
            // exported.
            return VcGuard("UnmountVirtualCopy " + timestamp + " on " + host, delegate { return VcUnexport(timestamp, true); });
        }

        /// <summary>Undoes what a failed mount left (exports, read-write snapshot); the records stay.</summary>
        public uint CleanVirtualCopy(string timestamp)
        {
            // mustBeMounted false lets a copy with nothing exported still return 0, provided every
            // removal succeeds.
            return VcGuard("CleanVirtualCopy " + timestamp, delegate { return VcUnexport(timestamp, false); });
        }

        public uint RemoveVirtualCopy(string timestamp, bool no_notify)
        {
            return VcGuard("RemoveVirtualCopy " + timestamp, delegate { return VcRemove(timestamp, no_notify); });
        }

        /// <summary>
        /// snap: promote each read-only snapshot back to its vv. backupServer set: the NetBackup media
        /// restore (RmSqlOpsNet.Backup.cs). Else copy the files of the writer document from where the copy
        /// is mounted back to their folders, or into alterLocation\database\.
        /// </summary>
        public uint Restore(string timestamp, string alterLocation, string backupServer, bool isClustered, bool snap)
        {
            // The media branch is not wrapped in VcGuard: it logs on its own, and an exception
            // from it reaches the caller.
            if (!String.IsNullOrEmpty(backupServer))
                return RestoreFromMedia(timestamp, alterLocation, backupServer);
            return VcGuard("Restore " + timestamp + (snap ? " -snap" : " file copy"), delegate
            {
                // A null alterLocation becomes "", which VcCopyBack reads as copying back to each
                // file's recorded path.
                return snap ? VcPromote(timestamp) : VcCopyBack(timestamp, alterLocation ?? "");
            });
        }

        delegate uint VcCall();

        /// <summary>
        /// Logs the start, then the result or the exception. Any exception becomes status 1.
        /// </summary>
        uint VcGuard(string what, VcCall call)
        {
            Log(what);
            try
            {
                uint ret = call();
                Log(what + " returned " + ret);
                return ret;
            }
            catch (Exception e)
            {
                Log(what + " failed: " + e);
                return 1;
            }
        }

        /// <summary>
        /// Records the files of the selected databases, makes the snapshots under VcCreateLock,
        /// then writes the documents. A failure before the snapshot step leaves nothing on the
        /// array.
        /// </summary>
        uint VcCreate(bool disaster, bool copyBackup, ref string timestamp)
        {
            List<Database> dbs = new List<Database>();
            // An instance of "" or "(local)", in any case, is reached by the server name alone.
            bool local = _instance == "" || String.Compare(_instance, "(local)", true) == 0;
            Server srv = new Server(local ? _server : _server + "\\" + _instance);
            if (_database != "")
            {
                Database db = srv.Databases[_database];
                if (db == null)
                {
                    Log("No database [" + _database + "] on " + srv.Name);
                    return 1;
                }
                dbs.Add(db);
            }
            else
            {
                // tempdb is made anew at each start of SQL Server and is never copied.
                for (int i = 0; i < srv.Databases.Count; i++)
                    if (String.Compare(srv.Databases[i].Name, "tempdb", true) != 0)
                        dbs.Add(srv.Databases[i]);
            }

            // Each database file: which vv holds it and its path inside that vv.
            List<string[]> exports = VcExports();
            if (exports == null)
                return 1;
            XmlDocument writer = new XmlDocument();
            XmlElement root = writer.CreateElement("WriterDocument");
            writer.AppendChild(root);
            List<string> vvs = new List<string>();
            foreach (Database db in dbs)
            {
                XmlElement dbNode = writer.CreateElement("Database");
                dbNode.SetAttribute("Name", db.Name);
                dbNode.SetAttribute("Path", db.PrimaryFilePath);
                root.AppendChild(dbNode);
                // Every file directly in the folder of the primary data file is recorded;
                // subfolders are not walked.
                foreach (string file in Directory.GetFiles(VcPath(db.PrimaryFilePath)))
                {
                    string inVv;
                    string vv = VcVolumeOf(file, exports, out inVv);
                    if (vv == null)
                    {
                        Log("File " + file + " of database [" + db.Name + "] is on no array volume");
                        // Nothing has been made on the array yet, so this return leaves no
                        // snapshots or documents behind.
                        return VC_NOT_ON_ARRAY;
                    }
                    if (!vvs.Contains(vv))
                        vvs.Add(vv);
                    XmlElement f = writer.CreateElement("File");
                    f.SetAttribute("Path", Path.GetFullPath(file));
                    f.SetAttribute("Vv", vv);
                    f.SetAttribute("VvPath", inVv);
                    dbNode.AppendChild(f);
                }
            }
            // Reached when every database folder holds no files, or when no database was selected.
            if (vvs.Count == 0)
            {
                Log("No database files found");
                return 1;
            }

            string xmlDoc = VcXmlDoc();
            lock (VcCreateLock)
            {
                // A new timestamp: now, unless a snapshot or a snapshot info already carries it.
                Dictionary<string, string> names;
                // names holds the array's volume names; below it is used to see whether any
                // snapshot already ends in _timestamp.
                if (ArrayVolumes(out names) != 0)
                    return 1;
                bool taken;
                do
                {
                    // The format has one-second resolution, so on a clash the loop sleeps a second
                    // and tries the next value.
                    timestamp = DateTime.Now.ToString("yyMMddHHmmss");
                    string suffix = "_" + timestamp;
                    // A timestamp counts as taken if a snapshot info for it is in XMLDoc or
                    // XMLDoc\reserve, or if any volume already ends in the same suffix.
                    taken = File.Exists(xmlDoc + timestamp + "_snapshotinfo.xml") || File.Exists(xmlDoc + "reserve" + Path.DirectorySeparatorChar + timestamp + "_snapshotinfo.xml")
                        || new List<string>(names.Keys).Exists(delegate (string n) { return n.EndsWith(suffix); });
                    if (taken)
                        Thread.Sleep(1000);
                } while (taken);

                // The read-only snapshots of all vvs at one point in time, then a read-write one of each.
                string group = "creategroupsv -ro";
                // For vvs A and B this builds "creategroupsv -ro A:A_ro_ts B:B_ro_ts". One command
                // gives every read-only snapshot the same point in time.
                foreach (string vv in vvs)
                    group += " " + vv + ":" + vv + "_ro_" + timestamp;
                if (ArrayRun(group) != 0)
                    return 1;
                foreach (string vv in vvs)
                {
                    // Each read-write snapshot is made from its read-only snapshot. On a failure,
                    // both snapshots of every vv are removed, including ones never made; errors
                    // from those removals are ignored.
                    if (ArrayRun("createsv " + vv + "_rw_" + timestamp + " " + vv + "_ro_" + timestamp) != 0)
                    {
                        foreach (string v in vvs)
                        {
                            ArrayRun("removevv " + v + "_rw_" + timestamp);
                            ArrayRun("removevv " + v + "_ro_" + timestamp);
                        }
                        return 1;
                    }
                }
            }

            // The documents: writer (databases and files), backup (the same with type and remote copy
            // flag), and the snapshot info naming them and pairing each vv with its snapshots.
            string store = xmlDoc + "CSWriter_store" + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(store);
            // These attributes are set after the file loop but before the copy below, so the
            // backup document receives them too.
            root.SetAttribute("Timestamp", timestamp);
            root.SetAttribute("Server", _server);
            root.SetAttribute("Instance", _instance);
            XmlDocument backup = new XmlDocument();
            XmlElement broot = (XmlElement)backup.AppendChild(backup.CreateElement("BackupDocument"));
            foreach (XmlAttribute a in root.Attributes)
                broot.SetAttribute(a.Name, a.Value);
            broot.SetAttribute("BackupType", copyBackup ? "COPY" : "FULL");
            broot.SetAttribute("RemoteCopy", disaster ? "true" : "false");
            foreach (XmlNode n in root.ChildNodes)
                broot.AppendChild(backup.ImportNode(n, true));
            // Both documents sit in XMLDoc\CSWriter_store under the timestamp; the snapshot info
            // records them by full path.
            string backupHome = store + timestamp + "_backup.xml", writerHome = store + timestamp + "_writer.xml";
            backup.Save(backupHome);
            writer.Save(writerHome);

            XmlDocument info = new XmlDocument();
            XmlElement set = info.CreateElement("SnapshotSet");
            info.AppendChild(info.CreateElement("Snapshotinfo")).AppendChild(set);
            set.AppendChild(info.CreateElement("BackupDocHome")).InnerText = backupHome;
            set.AppendChild(info.CreateElement("WriterDocHome")).InnerText = writerHome;
            foreach (string vv in vvs)
            {
                XmlNode s = set.AppendChild(info.CreateElement("Snapshot"));
                s.AppendChild(info.CreateElement("vvname")).InnerText = vv;
                s.AppendChild(info.CreateElement("svro")).InnerText = vv + "_ro_" + timestamp;
                s.AppendChild(info.CreateElement("svrw")).InnerText = vv + "_rw_" + timestamp;
            }
            // The snapshot info is saved last. A copy becomes visible to VcSnapshotSet, and blocks
            // its timestamp for later creates, only once both documents exist.
            info.Save(xmlDoc + timestamp + "_snapshotinfo.xml");
            Log("Virtual copy " + timestamp + " of " + dbs.Count + " database(s) on " + String.Join(", ", vvs.ToArray()));
            return 0;
        }

        /// <summary>
        /// Exports one snapshot per vv of the copy. It refuses when any read-only or read-write
        /// snapshot of the set is already exported.
        /// </summary>
        uint VcMount(string timestamp, string mountPoint, bool readWrite)
        {
            List<string[]> set = VcSnapshotSet(timestamp);
            List<string[]> exports = VcExports();
            if (set == null || exports == null)
                return 1;
            string mounted = VcMountedAt(set, exports);
            if (mounted != null)
            {
                Log("Virtual copy " + timestamp + " is already mounted at " + mounted);
                return 1;
            }
            if (String.IsNullOrEmpty(mountPoint))
            {
                mountPoint = DefaultMountPoint(timestamp);
            }
            // One vv shows at the mount point itself, several each in a folder named after its vv.
            foreach (string[] s in set)
            {
                // For one vv at M the export is M itself; for vvs A and B it is M\A and M\B. Only
                // the parent folder is created here.
                string at = Path.GetFullPath(VcPath(set.Count == 1 ? mountPoint : mountPoint + "\\" + s[0]));
                Directory.CreateDirectory(Path.GetDirectoryName(at));
                string sv = s[1];
                // Read-write mounts make the rw snapshot now from the ro one; otherwise the ro
                // snapshot itself is exported. A failure part way leaves earlier exports and
                // snapshots, which CleanVirtualCopy removes.
                if (readWrite)
                {
                    sv = s[2];
                    if (ArrayRun("createsv " + sv + " " + s[1]) != 0)
                        return 1;
                }
                if (ArrayRun("createvlun " + sv + " " + at) != 0)
                    return 1;
                Log(sv + " mounted at " + at);
            }
            return 0;
        }

        /// <summary>Unexports the snapshots of a copy and removes its read-write snapshots.</summary>
        uint VcUnexport(string timestamp, bool mustBeMounted)
        {
            List<string[]> set = VcSnapshotSet(timestamp);
            List<string[]> exports = VcExports();
            Dictionary<string, string> names;
            if (set == null || exports == null || ArrayVolumes(out names) != 0)
                return 1;
            uint ret = 0;
            int mounted = 0;
            foreach (string[] s in set)
            {
                foreach (string[] e in exports)
                {
                    // Every export of either snapshot is removed. A failure sets ret to 1 but the
                    // loops go on, so the remaining exports are still tried.
                    if (e[0] == s[1] || e[0] == s[2])
                    {
                        mounted++;
                        if (ArrayRun("removevlun " + e[0] + " " + e[1]) != 0)
                            ret = 1;
                    }
                }
                // The rw snapshot is removed only when the array lists it; the ro snapshot and the
                // base vv stay.
                if (names.ContainsKey(s[2]) && ArrayRun("removevv " + s[2]) != 0)
                    ret = 1;
            }
            // mounted counts the exports found. With mustBeMounted false, a copy with nothing
            // exported returns ret, which is 0 when the rw removals succeed.
            if (mounted == 0 && mustBeMounted)
            {
                Log("Virtual copy " + timestamp + " is not mounted");
                return 1;
            }
            return ret;
        }

        uint VcRemove(string timestamp, bool no_notify)
        {
            // The snapshots: those of the reserve snapshot info and those of the record.
            List<string> ros = new List<string>();
            // Only the reserve snapshot info is read here; the record's RCsnapshotvv names are
            // then added, without duplicates.
            List<string[]> set = VcSnapshotSet(timestamp, "reserve");
            if (set != null)
                foreach (string[] s in set)
                    ros.Add(s[1]);
            XmlDocument doc;
            XmlElement record = FindSnapshot(timestamp, out doc);
            bool recorded = record != null;
            if (recorded)
                foreach (XmlNode n in record.SelectNodes("RCsnapshotvv"))
                    if (!ros.Contains(n.InnerText))
                        ros.Add(n.InnerText);
            if (set == null && !recorded)
            {
                Log("No virtual copy " + timestamp);
                return 1;
            }

            List<string[]> exports = VcExports();
            Dictionary<string, string> names;
            if (exports == null || ArrayVolumes(out names) != 0)
                return 1;
            foreach (string ro in ros)
            {
                int at = ro.LastIndexOf("_ro_");
                // The rw name is derived from the ro name: "A_ro_ts" gives "A_rw_ts". A name
                // without "_ro_" gives "", which matches no export or volume.
                string rw = at < 0 ? "" : ro.Substring(0, at) + "_rw_" + ro.Substring(at + 4);
                // Removal stops when either snapshot is exported; snapshots of vvs handled in
                // earlier iterations are already gone by then.
                string mounted = VcExportOf(exports, ro, rw);
                if (mounted != null)
                {
                    Log("Virtual copy " + timestamp + " is mounted at " + mounted + ": unmount it first");
                    return 1;
                }
                // The rw snapshot goes first because it was made from the ro snapshot. A name the
                // array does not list is skipped.
                foreach (string sv in new string[] { rw, ro })
                    if (names.ContainsKey(sv) && ArrayRun("removevv " + sv) != 0)
                        return 1;
            }
            if (recorded)
            {
                uint ret = UpdateClean(timestamp, no_notify);
                if (ret != 0)
                    return ret;
            }
            string reserve = VcXmlDoc() + "reserve" + Path.DirectorySeparatorChar;
            // File.Delete raises no error for a missing file, so any of these four reserve files
            // may be absent.
            foreach (string f in new string[] { timestamp + "_snapshotinfo.xml", _server + "_" + timestamp + ".xml",
                _server.ToUpper() + "_" + timestamp + ".xml", _server.ToUpper() + "_writer_" + timestamp + ".xml" })
                File.Delete(reserve + f);
            return 0;
        }

        /// <summary>
        /// Promotes each ro snapshot back to its vv, in set order, and only while nothing of the
        /// copy is exported. The first failure stops the loop, and vvs already promoted stay
        /// promoted.
        /// </summary>
        uint VcPromote(string timestamp)
        {
            List<string[]> set = VcSnapshotSet(timestamp);
            List<string[]> exports = VcExports();
            if (set == null || exports == null)
                return 1;
            string at = VcMountedAt(set, exports);
            if (at != null)
            {
                Log("Virtual copy " + timestamp + " is mounted at " + at + ": unmount it first");
                return 1;
            }
            foreach (string[] s in set)
                if (ArrayRun("promotesv " + s[1]) != 0)
                    return 1;
            return 0;
        }

        uint VcCopyBack(string timestamp, string alterLocation)
        {
            // The writer document is read from XMLDoc as SERVER_writer_ts.xml, with the server
            // name upper-cased.
            string writerDoc = VcXmlDoc() + _server.ToUpper() + "_writer_" + timestamp + ".xml";
            List<string[]> exports = VcExports();
            if (exports == null)
                return 1;
            if (!File.Exists(writerDoc))
            {
                Log("No writer document " + writerDoc);
                return 1;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(writerDoc);
            int copied = 0;
            foreach (XmlElement db in doc.SelectNodes("//Database"))
            {
                if (_database != "" && String.Compare(db.GetAttribute("Name"), _database, true) != 0)
                    continue;
                foreach (XmlElement f in db.SelectNodes("File"))
                {
                    string vv = f.GetAttribute("Vv");
                    // Either the ro or the rw snapshot of the file's vv may be the mounted one;
                    // the first matching export is used.
                    string at = VcExportOf(exports, vv + "_ro_" + timestamp, vv + "_rw_" + timestamp);
                    if (at == null)
                    {
                        Log("Virtual copy " + timestamp + " of " + vv + " is not mounted");
                        return 1;
                    }
                    // Without alterLocation the file returns to its recorded path. Otherwise, for
                    // D:\R, database Sales and E:\data\sales.mdf, the target is
                    // D:\R\Sales\sales.mdf.
                    string source = Path.Combine(at, VcPath(f.GetAttribute("VvPath")));
                    string target = alterLocation == "" ? f.GetAttribute("Path")
                        : Path.Combine(Path.Combine(VcPath(alterLocation), db.GetAttribute("Name")), Path.GetFileName(f.GetAttribute("Path")));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // An existing target file is overwritten.
                    File.Copy(source, target, true);
                    Log("Restored " + source + " to " + target);
                    copied++;
                }
            }
            // copied stays 0 when no Database element matches _database, or when the matching ones
            // have no File elements.
            if (copied == 0)
            {
                Log("No files of database [" + _database + "] in " + writerDoc);
                return 1;
            }
            return 0;
        }

        /// <summary>(vv, ro, rw) of each vv in the snapshot info of XMLDoc\ (or XMLDoc\reserve\); null when none.</summary>
        List<string[]> VcSnapshotSet(string timestamp, params string[] folders)
        {
            // With no folders given, XMLDoc is tried before XMLDoc\reserve, and the first snapshot
            // info found is used.
            if (folders.Length == 0)
                folders = new string[] { "", "reserve" };
            foreach (string folder in folders)
            {
                string file = VcXmlDoc() + (folder == "" ? "" : folder + Path.DirectorySeparatorChar) + timestamp + "_snapshotinfo.xml";
                // A timestamp rejected by IsTimestamp skips every folder, so the result is null.
                if (!IsTimestamp(timestamp) || !File.Exists(file))
                    continue;
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                List<string[]> set = new List<string[]>();
                foreach (XmlNode s in doc.SelectNodes("/Snapshotinfo/SnapshotSet/Snapshot"))
                {
                    XmlNode rw = s.SelectSingleNode("svrw");
                    string ro = s.SelectSingleNode("svro").InnerText;
                    // A snapshot info without svrw gets its rw name by replacing each "_ro_" in
                    // the ro name.
                    set.Add(new string[] { s.SelectSingleNode("vvname").InnerText, ro, rw != null ? rw.InnerText : ro.Replace("_ro_", "_rw_") });
                }
                return set;
            }
            Log("No snapshot info for virtual copy [" + timestamp + "]");
            return null;
        }

        /// <summary>The array's exports as (vv, host path); null when the array does not answer.</summary>
        List<string[]> VcExports()
        {
            string output;
            if (ArrayCommand("showvlun", out output) != 0)
                return null;
            List<string[]> exports = new List<string[]>();
            foreach (string line in output.Split('\n'))
            {
                // Each line is split at its first space into the volume name and the host path.
                // The path is made full and loses its trailing separator so that it compares equal
                // with the folders VcVolumeOf walks.
                string l = line.Trim();
                int sp = l.IndexOf(' ');
                if (sp > 0)
                    exports.Add(new string[] { l.Substring(0, sp), Path.GetFullPath(VcPath(l.Substring(sp + 1).Trim())).TrimEnd(Path.DirectorySeparatorChar) });
            }
            return exports;
        }

        /// <summary>Where a snapshot set (base, ro, rw) is exported, or null when none of it is.</summary>
        static string VcMountedAt(List<string[]> set, List<string[]> exports)
        {
            foreach (string[] s in set)
            {
                string at = VcExportOf(exports, s[1], s[2]);
                if (at != null)
                    return at;
            }
            return null;
        }

        static string VcExportOf(List<string[]> exports, string ro, string rw)
        {
            foreach (string[] e in exports)
                if (e[0] == ro || e[0] == rw)
                    return e[1];
            return null;
        }

        /// <summary>The vv holding a file and the file's path inside it, or null when it is on none.</summary>
        static string VcVolumeOf(string file, List<string[]> exports, out string inVv)
        {
            string p = Path.GetFullPath(VcPath(file));
            // For E:\data\db\x.mdf with export (A, E:\data), the walk tests E:\data\db\x.mdf, then
            // E:\data\db, then E:\data. That last one matches, so inVv is db\x.mdf and A is
            // returned. The loop ends when Path.GetDirectoryName returns null above the root.
            for (string d = p; d != null; d = Path.GetDirectoryName(d))
            {
                foreach (string[] e in exports)
                {
                    if (e[1] == d)
                    {
                        inVv = p.Substring(d.Length).TrimStart(Path.DirectorySeparatorChar);
                        return e[0];
                    }
                }
                // A reparse point that is not itself an export ends the search, so the file counts
                // as on no vv.
                if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0)
                    break;
            }
            inVv = null;
            return null;
        }

        /// <summary>
        /// The command's output is discarded; only its status is returned.
        /// </summary>
        uint ArrayRun(string command)
        {
            string output;
            return ArrayCommand(command, out output);
        }

        static string VcPath(string path)
        {
            // Both separator kinds become the platform's, so paths from the array, documents and
            // SMO compare alike.
            return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>DataFilePath\SERVER\XMLDoc\, made when missing.</summary>
        string VcXmlDoc()
        {
            string dir = Path.Combine(ServerFolder, "XMLDoc") + Path.DirectorySeparatorChar;
            // The folder is created on every call, so callers can write into it at once.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
