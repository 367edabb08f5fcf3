using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using Microsoft.SqlServer.Management.Smo;

namespace RM.Sql
{
    /// <summary>
    /// The engine behind RmSqlObject: one instance per call, for one server, instance and database.
    /// This file holds the shared core (settings, repository files, records, array commands, the
    /// event line) and the bookkeeping calls: records, policy, repository, service state.
    /// </summary>
    public partial class RmSqlOpsNet : IDisposable
    {
        public const string SettingsKey = @"SOFTWARE\ZENTETRA\VCDBA_SQL";
        public const string RCRepositoryName = "RCSQLServerRepository.xml";
        public const string NBURepositoryName = "SQLNBUBackupRepository.xml";

        readonly string _server;
        readonly string _instance;
        readonly string _database;

        // The product's settings (HKLM\SOFTWARE\ZENTETRA\VCDBA_SQL), read once per call object.
        readonly string _installPath;
        readonly string _dataPath;
        readonly string _logPath;

        public RmSqlOpsNet(string server, string instance, string database)
        {
            _server = server ?? "";
            _instance = instance ?? "";
            _database = database ?? "";
            _installPath = Setting("InstallPath");
            _dataPath = Setting("DataFilePath");
            _logPath = Setting("LogFilePath");
        }

        public void Dispose() { }

        //
        // Shared core
        //

        /// <summary>A product setting (HKLM\SOFTWARE\ZENTETRA\VCDBA_SQL), "" when missing. The key is closed
        /// after reading so that a value another process wrote is read afresh.</summary>
        public static string Setting(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKey))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? "" : value.ToString();
            }
        }

        static void SetSetting(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey))
            {
                key.SetValue(name, value);
                key.Flush();
            }
        }

        /// <summary>The server's name as the repository folders and files spell it.</summary>
        string ServerName { get { return _server.ToUpper(); } }

        /// <summary>&lt;DataFilePath&gt;S: the server's repository folder.</summary>
        string ServerFolder { get { return Path.Combine(_dataPath, ServerName); } }

        /// <summary>&lt;DataFilePath&gt;S\S_RCSQLServerRepository.xml, or with nbu the NetBackup repository.</summary>
        string RepositoryFile(bool nbu)
        {
            return Path.Combine(ServerFolder, ServerName + "_" + (nbu ? NBURepositoryName : RCRepositoryName));
        }

        /// <summary>&lt;DataFilePath&gt;S\XMLDoc\reserve\&lt;ts&gt;_snapshotinfo.xml.</summary>
        string ReserveSnapshotInfo(string timestamp)
        {
            return Path.Combine(ServerFolder, "XMLDoc", "reserve", timestamp + "_snapshotinfo.xml");
        }

        /// <summary>The repository document, or a new empty one for this server when the file is absent.</summary>
        XmlDocument LoadRepository(bool nbu)
        {
            XmlDocument doc = new XmlDocument();
            string file = RepositoryFile(nbu);
            if (File.Exists(file))
            {
                doc.Load(file);
            }
            else
            {
                doc.LoadXml("<SQLServerRepository><Server><Name/><Instances/></Server></SQLServerRepository>");
                doc.SelectSingleNode("/SQLServerRepository/Server/Name").InnerText = ServerName;
            }
            return doc;
        }

        void SaveRepository(XmlDocument doc, bool nbu)
        {
            Directory.CreateDirectory(ServerFolder);
            doc.Save(RepositoryFile(nbu));
        }

        static XmlElement AddElement(XmlNode parent, string name, string text)
        {
            XmlElement e = (parent.OwnerDocument ?? (XmlDocument)parent).CreateElement(name);
            if (text != null)
                e.InnerText = text;
            parent.AppendChild(e);
            return e;
        }

        /// <summary>The child element named name whose first child (its Name) has this text, any case.</summary>
        static XmlElement NamedChild(XmlNode parent, string name, string text)
        {
            foreach (XmlNode n in parent.ChildNodes)
                if (n.Name == name && n.FirstChild != null && String.Compare(n.FirstChild.InnerText, text, true) == 0)
                    return (XmlElement)n;
            return null;
        }

        /// <summary>
        /// The element that holds this call's records: the Instance (database "") or its Database,
        /// made when create is set. Instance: Name, Databases, Snapshots; Database: Name, Snapshots.
        /// </summary>
        XmlElement RecordOwner(XmlDocument doc, bool create, bool nbu)
        {
            XmlNode instances = doc.SelectSingleNode("/SQLServerRepository/Server/Instances");
            // The readers take the instance name element's text, so it is never left empty.
            string instance = _instance.Equals("") ? "(local)" : _instance;
            XmlElement owner = instances == null ? null : NamedChild(instances, "Instance", instance);
            if (owner == null)
            {
                if (!create || instances == null)
                    return null;
                owner = AddElement(instances, "Instance", null);
                AddElement(owner, "Name", instance);
                AddElement(owner, "Databases", null);
                if (!nbu)
                    AddElement(owner, "Snapshots", null);
            }
            if (_database.Equals(""))
                return owner;
            XmlNode databases = owner.SelectSingleNode("Databases") ?? (create ? AddElement(owner, "Databases", null) : null);
            XmlElement db = databases == null ? null : NamedChild(databases, "Database", _database);
            if (db == null && create)
            {
                db = AddElement(databases, "Database", null);
                AddElement(db, "Name", _database);
                if (!nbu)
                    AddElement(db, "Snapshots", null);
            }
            return db;
        }

        /// <summary>The Snapshot record of a virtual copy, wherever it is in this server's repository.</summary>
        static XmlElement FindSnapshot(XmlDocument doc, string timestamp)
        {
            return (XmlElement)doc.SelectSingleNode("//Snapshot[VCTimestamp='" + timestamp + "']");
        }

        /// <summary>Loads this server's repository and finds the record of timestamp (null when none).</summary>
        XmlElement FindSnapshot(string timestamp, out XmlDocument doc)
        {
            doc = LoadRepository(false);
            return IsTimestamp(timestamp) ? FindSnapshot(doc, timestamp) : null;
        }

        /// <summary>A repository timestamp: digits only (MountServer puts it in an XPath unquoted).</summary>
        public static bool IsTimestamp(string timestamp)
        {
            if (String.IsNullOrEmpty(timestamp))
                return false;
            foreach (char c in timestamp)
                if (c < '0' || c > '9')
                    return false;
            return true;
        }

        /// <summary>The (base vv, read-only snapshot vv) pairs of a snapshot info document.</summary>
        static List<string[]> SnapshotInfoVolumes(string snapshotInfoFile)
        {
            List<string[]> volumes = new List<string[]>();
            XmlDocument info = new XmlDocument();
            info.Load(snapshotInfoFile);
            foreach (XmlNode s in info.SelectNodes("//Snapshotinfo/SnapshotSet/Snapshot"))
            {
                XmlNode vv = s.SelectSingleNode("vvname"), ro = s.SelectSingleNode("svro");
                if (vv != null && ro != null)
                    volumes.Add(new string[] { vv.InnerText, ro.InnerText });
            }
            return volumes;
        }

        /// <summary>
        /// Runs one array command through VcdbaUtilsWrapper.ExecCmd2: its exit status, output in output
        /// (the error text when it failed).
        /// </summary>
        public uint ArrayCommand(string command, out string output)
        {
            StringBuilder stdout = new StringBuilder(), stderr = new StringBuilder();
            int errLength = 0;
            int rc = new VcdbaUtils.VcdbaUtilsWrapper().ExecCmd2(0, command, stdout, stderr, "", "", ref errLength);
            output = rc == 0 ? stdout.ToString() : stderr.ToString();
            Log("array: " + command + " -> " + rc + (rc == 0 ? "" : " " + output.Trim()));
            return (uint)rc;
        }

        /// <summary>The array's vvs from showvv: name → parent ("-" for a base vv).</summary>
        uint ArrayVolumes(out Dictionary<string, string> parents)
        {
            parents = new Dictionary<string, string>();
            string output;
            uint rc = ArrayCommand("showvv", out output);
            if (rc != 0)
                return rc;
            string[] lines = output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The first line is the header; then "<id> <name> <parent or -> <ro> <creationtime>".
            for (int i = 1; i < lines.Length; i++)
            {
                string[] t = lines[i].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length >= 3)
                    parents[t[1]] = t[2];
            }
            return 0;
        }

        /// <summary>The engine's own log, &lt;LogFilePath&gt;RmSqlOpsNet.log.</summary>
        void Log(string text)
        {
            try
            {
                File.AppendAllText(Path.Combine(_logPath, "RmSqlOpsNet.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + _server + "/" + _instance + "/" + _database + "] " + text + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>Raises the event of a call (a line in the console's event file) unless no_notify.</summary>
        void RaiseEvent(string eventName, bool no_notify)
        {
            if (!no_notify)
                NotifyJavaGUI(eventName);
        }

        /// <summary>The console's event file in the log folder.</summary>
        public string EventFile { get { return Path.Combine(_logPath, "RMSQLEvents.log"); } }

        /// <summary>
        /// The name of a backup of timestamp, as Backup.cs names its progress log:
        /// &lt;server&gt;_&lt;instance or MSSQLSERVER&gt;_&lt;database&gt;_&lt;ts&gt;. Also the NetBackup keyword of the copy.
        /// </summary>
        public string BackupKeyword(string timestamp)
        {
            string inst = (_instance.Equals("") || String.Compare(_instance, "(local)", true) == 0) ? "MSSQLSERVER" : _instance;
            return _server + "_" + inst + "_" + _database + "_" + timestamp;
        }

        /// <summary>The progress log of a backup run: &lt;InstallPath&gt;log\NBUlog\&lt;BackupKeyword&gt;.log.</summary>
        public string ProgressLog(string timestamp)
        {
            return Path.Combine(_installPath, "log", "NBUlog", BackupKeyword(timestamp) + ".log");
        }

        /// <summary>The folder a copy is mounted at when no mount point is given.</summary>
        public string DefaultMountPoint(string timestamp)
        {
            return Path.Combine(_installPath, "Mount", ServerName + "_" + timestamp);
        }

        //
        // Virtual copy records: create, clean, mount and unmount
        //

        /// <summary>
        /// Adds the Snapshot record of timestamp: one RCvv/RCsnapshotvv pair a volume, from the reserve
        /// snapshot info, or with rcgroup from the array: each secondary vv of the group paired with
        /// its snapshot named ..._ro_&lt;ts&gt; (the ones remoterun makes).
        /// </summary>
        public uint UpdateCreate(string timestamp, string rcgroup, bool no_notify)
        {
            XmlDocument doc;
            if (!IsTimestamp(timestamp))
            {
                Log("UpdateCreate: not a timestamp: " + timestamp);
                return 1;
            }
            if (FindSnapshot(timestamp, out doc) != null)
            {
                Log("UpdateCreate: [" + timestamp + "] is already recorded");
                return 1;
            }
            List<string[]> volumes = new List<string[]>();
            if (String.IsNullOrEmpty(rcgroup))
            {
                string info = ReserveSnapshotInfo(timestamp);
                if (!File.Exists(info))
                {
                    Log("UpdateCreate: no snapshot info " + info);
                    return 1;
                }
                volumes = SnapshotInfoVolumes(info);
            }
            else
            {
                List<string> secondaries;
                Dictionary<string, string> parents;
                if (RemoteCopySecondaries(rcgroup, out secondaries) != 0 || ArrayVolumes(out parents) != 0)
                    return 1;
                foreach (KeyValuePair<string, string> vv in parents)
                    if (secondaries.Contains(vv.Value) && vv.Key.EndsWith("_ro_" + timestamp))
                        volumes.Add(new string[] { vv.Value, vv.Key });
            }
            if (volumes.Count == 0)
            {
                Log("UpdateCreate: no volumes for [" + timestamp + "]");
                return 1;
            }
            XmlElement snapshot = AddElement(RecordOwner(doc, true, false).SelectSingleNode("Snapshots"), "Snapshot", null);
            AddElement(snapshot, "VCTimestamp", timestamp);
            foreach (string[] v in volumes)
            {
                AddElement(snapshot, "RCvv", v[0]);
                AddElement(snapshot, "RCsnapshotvv", v[1]);
            }
            SaveRepository(doc, false);
            Log("UpdateCreate: recorded [" + timestamp + "] with " + volumes.Count + " volume(s)");
            RaiseEvent("VirtualCopyCreated " + timestamp, no_notify);
            return 0;
        }

        /// <summary>The secondary vvs of a Remote Copy group, from showrcopy.</summary>
        uint RemoteCopySecondaries(string rcgroup, out List<string> secondaries)
        {
            secondaries = new List<string>();
            string output;
            uint rc = ArrayCommand("showrcopy", out output);
            if (rc != 0)
                return rc;
            bool inGroup = false;
            foreach (string line in output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] t = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // A group line starts in the first column; its pairs are indented.
                if (!Char.IsWhiteSpace(line[0]))
                    inGroup = t.Length > 0 && t[0] == rcgroup;
                else if (inGroup && t.Length >= 2)
                    secondaries.Add(t[1]);
            }
            if (secondaries.Count == 0)
            {
                Log("Remote Copy group [" + rcgroup + "] not found or empty");
                return 1;
            }
            return 0;
        }

        /// <summary>Drops the record of timestamp; an error when there is none.</summary>
        public uint UpdateClean(string timestamp, bool no_notify)
        {
            XmlDocument doc;
            XmlElement snapshot = FindSnapshot(timestamp, out doc);
            if (snapshot == null)
            {
                Log("UpdateClean: no record for [" + timestamp + "]");
                return 1;
            }
            snapshot.ParentNode.RemoveChild(snapshot);
            SaveRepository(doc, false);
            Log("UpdateClean: removed [" + timestamp + "]");
            RaiseEvent("VirtualCopyRemoved " + timestamp, no_notify);
            return 0;
        }

        /// <summary>
        /// Mount: an Exposure (text host, MountPoint the mount base or the default folder) per volume,
        /// after the volumes and before any Ownership. Unmount: drops host's Exposures (error when none).
        /// </summary>
        public uint UpdateMountUnmount(string timestamp, string host, string mountBase, bool unmount, bool no_notify)
        {
            XmlDocument doc;
            XmlElement snapshot = FindSnapshot(timestamp, out doc);
            if (snapshot == null || String.IsNullOrEmpty(host))
            {
                Log("UpdateMountUnmount: no record for [" + timestamp + "] or no host");
                return 1;
            }
            int dropped = 0;
            foreach (XmlNode e in new List<XmlNode>(snapshot.SelectNodes("Exposure").Cast<XmlNode>()))
            {
                if (String.Compare(e.InnerText, host, true) == 0)
                {
                    snapshot.RemoveChild(e);
                    dropped++;
                }
            }
            if (unmount && dropped == 0)
            {
                Log("UpdateMountUnmount: [" + timestamp + "] is not mounted on " + host);
                return 1;
            }
            if (!unmount)
            {
                XmlNode after = snapshot.SelectSingleNode("(VCTimestamp|RCvv|RCsnapshotvv|Exposure)[last()]");
                string mountPoint = String.IsNullOrEmpty(mountBase) ? DefaultMountPoint(timestamp) : mountBase;
                foreach (XmlNode vv in snapshot.SelectNodes("RCsnapshotvv"))
                {
                    XmlElement exposure = doc.CreateElement("Exposure");
                    exposure.SetAttribute("MountPoint", mountPoint);
                    exposure.InnerText = host;
                    after = snapshot.InsertAfter(exposure, after);
                }
            }
            SaveRepository(doc, false);
            Log("UpdateMountUnmount: [" + timestamp + "] " + (unmount ? "unmounted from " : "mounted on ") + host);
            RaiseEvent((unmount ? "VirtualCopyUnmounted " : "VirtualCopyMounted ") + timestamp, no_notify);
            return 0;
        }

        //
        // Backup records
        //

        /// <summary>The NetBackup records (one Snapshots element a backup) of timestamp, all when "".</summary>
        static List<XmlElement> BackupRecords(XmlDocument doc, string timestamp)
        {
            List<XmlElement> records = new List<XmlElement>();
            foreach (XmlNode ts in doc.GetElementsByTagName("VCTimestamp"))
                if (timestamp.Equals("") || ts.InnerText.Equals(timestamp))
                    records.Add((XmlElement)ts.ParentNode);
            return records;
        }

        /// <summary>
        /// Adds the backup record of timestamp under this instance or database: VCTimestamp,
        /// BackupKeyword, BackupTimestamp (now), Master, then an IncludePath per line of the include
        /// list that Backup copies to &lt;DataFilePath&gt;S_&lt;instance&gt;_&lt;database&gt;_includes. A record of
        /// the same timestamp there is replaced.
        /// </summary>
        public uint UpdateBackup(string timestamp, string master, string policy, bool no_notify)
        {
            if (!IsTimestamp(timestamp) || String.IsNullOrEmpty(master))
            {
                Log("UpdateBackup: bad timestamp [" + timestamp + "] or no master");
                return 1;
            }
            XmlDocument doc = LoadRepository(true);
            XmlElement owner = RecordOwner(doc, true, true);
            foreach (XmlElement old in BackupRecords(doc, timestamp))
                if (old.ParentNode == owner)
                    owner.RemoveChild(old);
            XmlElement record = AddElement(owner, "Snapshots", null);
            AddElement(record, "VCTimestamp", timestamp);
            AddElement(record, "BackupKeyword", BackupKeyword(timestamp));
            AddElement(record, "BackupTimestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            AddElement(record, "Master", master);
            string includes = _dataPath + ServerName + "_" + _instance + "_" + _database + "_includes";
            if (File.Exists(includes))
            {
                foreach (string line in File.ReadAllLines(includes))
                    if (line.Trim().Length > 0)
                        AddElement(record, "IncludePath", null).SetAttribute("Dir", line.Trim());
            }
            else
            {
                Log("UpdateBackup: no include list at " + includes);
            }
            SaveRepository(doc, true);
            Log("UpdateBackup: recorded backup of [" + timestamp + "] on master " + master + ", policy " + policy);
            RaiseEvent("BackupRecorded " + timestamp, no_notify);
            return 0;
        }

        /// <summary>Logs the backup records of timestamp (all when ""); an error when there are none.</summary>
        public uint ListBackup(string timestamp)
        {
            if (!File.Exists(RepositoryFile(true)))
            {
                Log("ListBackup: no backup repository");
                return 1;
            }
            List<XmlElement> records = BackupRecords(LoadRepository(true), timestamp ?? "");
            foreach (XmlElement r in records)
            {
                StringBuilder line = new StringBuilder("ListBackup: " + r.ParentNode.FirstChild.InnerText);
                foreach (XmlNode c in r.ChildNodes)
                    line.Append(" " + c.Name + "=" + (c.Attributes["Dir"] != null ? c.Attributes["Dir"].Value : c.InnerText));
                Log(line.ToString());
            }
            if (records.Count == 0)
                Log("ListBackup: no backup of [" + timestamp + "]");
            return records.Count == 0 ? 1u : 0u;
        }

        /// <summary>
        /// End of a backup run: the status into its progress log, the notify scripts removed from
        /// &lt;DataFilePath&gt;S and from NetBackup, and when the status is not 0 the run's backup record dropped.
        /// </summary>
        public uint PostBackup(string timestamp, string backupStatus)
        {
            string progress = ProgressLog(timestamp);
            Directory.CreateDirectory(Path.GetDirectoryName(progress));
            File.AppendAllText(progress, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " Backup of [" + timestamp + "] ended with status " + backupStatus + Environment.NewLine);
            foreach (string script in NotifyScripts)
                File.Delete(Path.Combine(ServerFolder, script + ".bat"));
            NbuRemoveNotifyScripts(timestamp);
            if (backupStatus != "0" && File.Exists(RepositoryFile(true)))
            {
                XmlDocument doc = LoadRepository(true);
                XmlElement owner = RecordOwner(doc, false, true);
                foreach (XmlElement r in BackupRecords(doc, timestamp))
                    if (r.ParentNode == owner)
                        owner.RemoveChild(r);
                SaveRepository(doc, true);
                Log("PostBackup: failed run, record of [" + timestamp + "] dropped");
            }
            return 0;
        }

        //
        // Policy: <DataFilePath>S\S_<INSTANCE>_Policy.xml and ..._Policy.INST.xml
        //

        string PolicyFile(bool instanceLevel)
        {
            return Path.Combine(ServerFolder, ServerName + "_" + _instance.ToUpper() + (instanceLevel ? "_Policy.INST.xml" : "_Policy.xml"));
        }

        public uint SetVirtualCopyPolicy(uint numDatabaseVCs, uint numInstanceVCs, bool removeVC)
        {
            if (numDatabaseVCs + numInstanceVCs > 500)
            {
                Log("SetVirtualCopyPolicy: " + numDatabaseVCs + " + " + numInstanceVCs + " exceeds 500");
                return 1;
            }
            Directory.CreateDirectory(ServerFolder);
            WritePolicy(PolicyFile(false), numDatabaseVCs, removeVC);
            WritePolicy(PolicyFile(true), numInstanceVCs, removeVC);
            Log("SetVirtualCopyPolicy: database " + numDatabaseVCs + ", instance " + numInstanceVCs + ", remove oldest " + removeVC);
            return 0;
        }

        static void WritePolicy(string file, uint number, bool removeVC)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = (XmlElement)AddElement(doc, "CVcdbaPolicyData", null);
            AddElement(root, "NumberOfVCs", number.ToString());
            AddElement(root, "RemoveOldestVC", removeVC ? "true" : "false");
            doc.Save(file);
        }

        /// <summary>The two limits and the remove flag; an absent file means 10 and false.</summary>
        public uint QueryVirtualCopyPolicy(ref uint numDatabaseVCs, ref uint numInstanceVCs, ref bool removeVC)
        {
            try
            {
                bool dbRemove = false, instRemove = false;
                bool dbFile = ReadPolicy(PolicyFile(false), out numDatabaseVCs, out dbRemove);
                ReadPolicy(PolicyFile(true), out numInstanceVCs, out instRemove);
                removeVC = dbFile ? dbRemove : instRemove;
                return 0;
            }
            catch (Exception e)
            {
                Log("QueryVirtualCopyPolicy: " + e.Message);
                return 1;
            }
        }

        static bool ReadPolicy(string file, out uint number, out bool removeVC)
        {
            number = 10;
            removeVC = false;
            if (!File.Exists(file))
                return false;
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlNode first = doc.SelectSingleNode("//CVcdbaPolicyData").FirstChild;
            number = UInt32.Parse(first.InnerText);
            removeVC = Boolean.Parse(first.NextSibling.InnerText);
            return true;
        }

        //
        // Repository location: path, move, migrate
        //

        public uint GetRepositoryPath(ref string repositoryPath)
        {
            repositoryPath = _dataPath;
            return _dataPath.Equals("") ? 1u : 0u;
        }

        public uint Repository(string alterLocation, bool retainOriginal)
        {
            return MoveRepository(alterLocation, retainOriginal);
        }

        /// <summary>
        /// Copies the whole repository (DataFilePath) to alterLocation (an absolute folder, neither
        /// inside it nor holding it), points DataFilePath there and deletes the old unless retained.
        /// </summary>
        public uint MoveRepository(string alterLocation, bool retainOriginal)
        {
            // A Windows-style \path is taken as /path here (the console reads /word as a flag).
            char sep = Path.DirectorySeparatorChar;
            alterLocation = (alterLocation ?? "").Replace('\\', sep);
            if (!Path.IsPathRooted(alterLocation) || _dataPath.Equals(""))
            {
                Log("MoveRepository: not an absolute folder: " + alterLocation);
                return 1;
            }
            string from = Path.GetFullPath(_dataPath).TrimEnd('/', '\\') + sep;
            string to = Path.GetFullPath(alterLocation).TrimEnd('/', '\\') + sep;
            if (to.StartsWith(from) || from.StartsWith(to))
            {
                Log("MoveRepository: " + to + " and " + from + " overlap");
                return 1;
            }
            try
            {
                CopyFolder(from, to);
                SetSetting("DataFilePath", to);
                if (!retainOriginal)
                    Directory.Delete(from, true);
            }
            catch (Exception e)
            {
                Log("MoveRepository: " + e.Message);
                return 1;
            }
            Log("MoveRepository: " + from + " -> " + to + (retainOriginal ? " (original kept)" : ""));
            return 0;
        }

        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            if (!Directory.Exists(from))
                return;
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            foreach (string dir in Directory.GetDirectories(from))
                CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        /// <summary>
        /// Moves the files of the older flat layout, &lt;DataFilePath&gt;S_….xml, into &lt;DataFilePath&gt;S\
        /// (only this server's when one is named). A file already there is left in place: an error.
        /// </summary>
        public uint MigrateRepository()
        {
            uint ret = 0;
            int moved = 0;
            if (!Directory.Exists(_dataPath))
                return 1;
            foreach (string file in Directory.GetFiles(_dataPath, "*_*.xml"))
            {
                string name = Path.GetFileName(file);
                string server = name.Substring(0, name.IndexOf('_')).ToUpper();
                if (!ServerName.Equals("") && !server.Equals(ServerName))
                    continue;
                string target = Path.Combine(_dataPath, server, server + name.Substring(server.Length));
                if (File.Exists(target))
                {
                    Log("MigrateRepository: " + target + " exists, " + file + " left in place");
                    ret = 1;
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Move(file, target);
                Log("MigrateRepository: " + file + " -> " + target);
                moved++;
            }
            Log("MigrateRepository: " + moved + " file(s) moved");
            return ret;
        }

        //
        // Analyze: the repository against the array
        //

        /// <summary>
        /// notOnInServ: the snapshot vvs of the records that the array lacks. notInRepository: the
        /// array's ..._ro_&lt;ts&gt; snapshots of this server's vvs that no record names; this server's vvs
        /// are those exported at the folders of its databases and those its records name. Each null
        /// when empty.
        /// </summary>
        public uint AnalyzeRepository(ref ArrayList notOnInServ, ref ArrayList notInRepository)
        {
            Dictionary<string, string> parents;
            List<string[]> exports = VcExports();
            if (ArrayVolumes(out parents) != 0 || exports == null)
                return 1;
            XmlDocument doc = LoadRepository(false);
            List<string> recorded = new List<string>(), serverVVs = DatabaseVolumes(exports);
            foreach (XmlNode n in doc.SelectNodes("//Snapshot/RCsnapshotvv"))
                recorded.Add(n.InnerText);
            foreach (XmlNode n in doc.SelectNodes("//Snapshot/RCvv"))
                serverVVs.Add(n.InnerText);

            ArrayList missing = new ArrayList(), unknown = new ArrayList();
            foreach (string vv in recorded)
                if (!parents.ContainsKey(vv) && !missing.Contains(vv))
                    missing.Add(vv);
            foreach (KeyValuePair<string, string> vv in parents)
            {
                int at = vv.Key.LastIndexOf("_ro_");
                if (at > 0 && IsTimestamp(vv.Key.Substring(at + 4)) && serverVVs.Contains(vv.Value) && !recorded.Contains(vv.Key))
                    unknown.Add(vv.Key);
            }
            notOnInServ = missing.Count == 0 ? null : missing;
            notInRepository = unknown.Count == 0 ? null : unknown;
            Log("AnalyzeRepository: " + missing.Count + " not on the array, " + unknown.Count + " not in the repository");
            return 0;
        }

        /// <summary>
        /// The vvs exported at the folders of this server's databases, in each of its instances that
        /// SQL Server lists; an instance that does not answer adds none.
        /// </summary>
        List<string> DatabaseVolumes(List<string[]> exports)
        {
            List<string> vvs = new List<string>();
            foreach (DataRow row in SmoApplication.EnumAvailableSqlServers(false).Rows)
            {
                string name = (string)row["Name"];
                if (String.Compare(name.Split('\\')[0], _server, true) != 0)
                    continue;
                try
                {
                    Server srv = new Server(name);
                    for (int i = 0; i < srv.Databases.Count; i++)
                    {
                        string inVv;
                        string vv = VcVolumeOf(srv.Databases[i].PrimaryFilePath, exports, out inVv);
                        if (vv != null && !vvs.Contains(vv))
                            vvs.Add(vv);
                    }
                }
                catch (Exception e)
                {
                    Log("AnalyzeRepository: the databases of " + name + ": " + e.Message);
                }
            }
            return vvs;
        }

        //
        // Service state
        //

        /// <summary>0 when &lt;InstallPath&gt;&lt;name&gt;.lock names a live process, else 1.</summary>
        public uint CheckServiceState(string serviceName)
        {
            string lockFile = _installPath + serviceName + ".lock";
            try
            {
                int pid = Int32.Parse(File.ReadAllText(lockFile).Trim());
                using (Process p = Process.GetProcessById(pid))
                    return p.HasExited ? 1u : 0u;
            }
            catch (Exception)
            {
                Log("CheckServiceState: " + serviceName + " is not running (" + lockFile + ")");
                return 1;
            }
        }

        /// <summary>Appends the event line: time, event, server, instance, database (tab-separated).</summary>
        public uint NotifyJavaGUI(string eventName)
        {
            try
            {
                Directory.CreateDirectory(_logPath);
                File.AppendAllText(EventFile, String.Join("\t", new string[] {
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), eventName, _server, _instance, _database }) + Environment.NewLine);
                return 0;
            }
            catch (Exception e)
            {
                Log("NotifyJavaGUI: " + e.Message);
                return 1;
            }
        }
    }
}
