using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using Microsoft.Win32;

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

        // Settings (design §3), read once per call object.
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

        /// <summary>&lt;DataFilePath&gt;S\XMLDoc\reserve\&lt;ts&gt;_snapshotinfo.xml (design §5).</summary>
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
            XmlElement owner = instances == null ? null : NamedChild(instances, "Instance", _instance);
            if (owner == null)
            {
                if (!create || instances == null)
                    return null;
                owner = AddElement(instances, "Instance", null);
                AddElement(owner, "Name", _instance);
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

        /// <summary>The (base vv, read-only snapshot vv) pairs of a snapshot info document (design §5).</summary>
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

        /// <summary>Raises the event of a call (design §7.14) unless no_notify.</summary>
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
            string inst = (_instance.Equals("") || _instance.Equals("(local)")) ? "MSSQLSERVER" : _instance;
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

        public uint ListBackup(string timestamp) { throw new NotImplementedException(); }
        public uint PostBackup(string timestamp, string backupStatus) { throw new NotImplementedException(); }
        public uint SetVirtualCopyPolicy(uint numDatabaseVCs, uint numInstanceVCs, bool removeVC) { throw new NotImplementedException(); }
        public uint QueryVirtualCopyPolicy(ref uint numDatabaseVCs, ref uint numInstanceVCs, ref bool removeVC) { throw new NotImplementedException(); }
        public uint Repository(string alterLocation, bool retainOriginal) { throw new NotImplementedException(); }
        public uint GetRepositoryPath(ref string repositoryPath) { throw new NotImplementedException(); }
        public uint MoveRepository(string alterLocation, bool retainOriginal) { throw new NotImplementedException(); }
        public uint MigrateRepository() { throw new NotImplementedException(); }
        public uint AnalyzeRepository(ref ArrayList notOnInServ, ref ArrayList notInRepository) { throw new NotImplementedException(); }
        public uint UpdateCreate(string timestamp, string rcgroup, bool no_notify) { throw new NotImplementedException(); }
        public uint UpdateClean(string timestamp, bool no_notify) { throw new NotImplementedException(); }
        public uint UpdateBackup(string timestamp, string master, string policy, bool no_notify) { throw new NotImplementedException(); }
        public uint UpdateMountUnmount(string timestamp, string host, string mountBase, bool unmount, bool no_notify) { throw new NotImplementedException(); }
        public uint CheckServiceState(string serviceName) { throw new NotImplementedException(); }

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
