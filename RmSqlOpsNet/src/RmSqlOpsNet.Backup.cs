using System;
using System.Collections.Generic;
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
    /// The engine, NetBackup backups (backup, its notify scripts, DeleteBackup, the media restore), through NetBackup's
    /// tools under its INSTALLDIR. A backup's image carries the keyword BackupKeyword(ts), the name of its
    /// progress log ProgressLog(ts).
    /// </summary>
    public partial class RmSqlOpsNet
    {
        const string NbuKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\VERITAS\NetBackup\CurrentVersion";

        /// <summary>
        /// Backs up the files of the mounted copy ts: for each database of the copy (this database, or every one
        /// of the instance) the folder that holds it, as the array shows it at the copy's mount. The include list
        /// goes where SQLObject.getNBUincludesFile points; the result is bpbackup's status (230, 237, 25...).
        /// </summary>
        public uint CreateBackup(string timestamp, string policy, string schedule, string master)
        {
            string nbuDir = (string)Registry.GetValue(NbuKey, "INSTALLDIR", null);
            string type = (string)Registry.GetValue(NbuKey, "Install Type", null);
            List<string> includes = new List<string>();
            if (nbuDir == null || type == null || NbuMountedFolders(timestamp, includes) != 0)
            {
                Log("CreateBackup " + timestamp + ": " + (nbuDir == null || type == null ? "NetBackup is not installed" : "no mounted copy of the database(s)"));
                return 1;
            }

            // SQLObject.getNBUincludesFile and Backup: a client keeps <policy>.inc, a master the policy's includes.
            string includeFile = type.Contains("Client") ? Path.Combine(nbuDir, "NetBackup", policy + ".inc")
                : Path.Combine(nbuDir, "NetBackup", "db", "class", policy, "includes");
            if (Directory.Exists(Path.GetDirectoryName(includeFile)))
                File.WriteAllLines(includeFile, includes);

            // The notify scripts that Backup filled in go where NetBackup runs them for this policy and schedule.
            // bpbackup only queues the job (Backup tells the user that it has started), so they stay until
            // PostBackup, run from bpend_notify, removes them; a refused request takes them back at once.
            List<string> notify = new List<string>();
            foreach (string script in NotifyScripts)
            {
                string saved = Path.Combine(ServerFolder, script + ".bat");
                if (!File.Exists(saved))
                    continue;
                notify.Add(NbuTool(script + "." + policy + "." + schedule + ".bat"));
                File.Copy(saved, notify[notify.Count - 1], true);
            }
            int status = NbuRun(NbuTool("bpbackup.exe"), "-p", policy, "-s", schedule, "-S", master,
                "-k", BackupKeyword(timestamp), "-L", NbuProgressLog(timestamp), "-f", includeFile);
            if (status != 0)
                notify.ForEach(File.Delete);
            return (uint)status;
        }

        static readonly string[] NotifyScripts = { "bpstart_notify", "bpend_notify" };

        /// <summary>Removes the notify scripts that NetBackup keeps for the backup of ts (those naming -t ts).</summary>
        static void NbuRemoveNotifyScripts(string timestamp)
        {
            string bin = Path.GetDirectoryName(NbuTool("bpbackup.exe"));
            if (!Directory.Exists(bin))
                return;
            foreach (string script in NotifyScripts)
                foreach (string file in Directory.GetFiles(bin, script + ".*.bat"))
                    if (System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(file), " -t " + timestamp + @"(\s|$)"))
                        File.Delete(file);
        }

        /// <summary>Expires the NetBackup images of ts's backup records, then drops the records.</summary>
        public uint DeleteBackup(string timestamp)
        {
            XmlDocument doc = LoadRepository(true);
            List<XmlElement> records = NbuRecords(doc, timestamp);
            if (records.Count == 0)
            {
                Log("DeleteBackup " + timestamp + ": no backup record");
                return 1;
            }
            foreach (XmlElement record in records)
            {
                string master = NbuField(record, "Master");
                StringBuilder ids = new StringBuilder();
                int status = NbuRun(NbuTool("admincmd", "bpimagelist.exe"), ids, "-keyword", NbuField(record, "BackupKeyword"), "-idonly", "-M", master);
                if (status != 0 && status != 227)
                    return (uint)status;
                foreach (string line in ids.ToString().Split('\n').Where(l => l.Contains("ID: ")))
                {
                    status = NbuRun(NbuTool("admincmd", "bpexpdate.exe"), "-backupid", line.Substring(line.IndexOf("ID: ") + 4).Trim().Split(' ')[0], "-d", "0", "-force", "-M", master);
                    if (status != 0)
                        return (uint)status;
                }
            }
            foreach (XmlElement record in records)
                record.ParentNode.RemoveChild(record);
            SaveRepository(doc, true);
            Log("DeleteBackup " + timestamp + ": " + records.Count + " record(s) and their images expired");
            return 0;
        }

        /// <summary>
        /// Restore's media branch: puts the files of ts's backups, from master backupServer, into alterLocation,
        /// under their path below the folders they were backed up from (below their common folder when several).
        /// 0xC1330017 when alterLocation is no usable folder, 0xC1330016 when one of the files is already there.
        /// </summary>
        uint RestoreFromMedia(string timestamp, string alterLocation, string backupServer)
        {
            List<XmlElement> records = NbuRecords(LoadRepository(true), timestamp);
            if (records.Count == 0)
            {
                Log("Restore " + timestamp + " from NetBackup: no backup record");
                return 1;
            }
            try
            {
                if (alterLocation.Trim() == "" || !Path.IsPathRooted(alterLocation) || File.Exists(alterLocation))
                    return 0xC1330017;
                Directory.CreateDirectory(alterLocation);
            }
            catch (Exception)
            {
                return 0xC1330017;
            }
            List<string> dirs = records.SelectMany(r => r.SelectNodes("IncludePath").Cast<XmlNode>())
                .Select(n => n.Attributes["Dir"].Value.TrimEnd('/', '\\')).Distinct().ToList();
            if (dirs.Count == 0)
                return 1;
            string root = dirs.Count == 1 ? dirs[0] : dirs.Aggregate((a, b) => NbuCommonFolder(a, b));
            string log = NbuProgressLog(timestamp), rename = log + ".rename";
            File.WriteAllText(rename, "change " + root + " to " + alterLocation.TrimEnd('/', '\\') + "\n");
            foreach (XmlElement record in records)
            {
                string[] from = { "-S", backupServer, "-k", NbuField(record, "BackupKeyword") };
                string[] paths = record.SelectNodes("IncludePath").Cast<XmlNode>().Select(n => n.Attributes["Dir"].Value).ToArray();
                StringBuilder files = new StringBuilder();
                int status = NbuRun(NbuTool("bplist.exe"), files, from.Concat(new[] { "-R" }).Concat(paths).ToArray());
                if (status != 0)
                    return (uint)status;
                foreach (string file in files.ToString().Split('\n').Select(l => l.Trim()).Where(l => l != ""))
                    if (File.Exists(alterLocation.TrimEnd('/', '\\') + file.Substring(root.Length)))
                        return 0xC1330016;
                status = NbuRun(NbuTool("bprestore.exe"), from.Concat(new[] { "-L", log, "-R", rename, "-w" }).Concat(paths).ToArray());
                if (status != 0)
                    return (uint)status;
            }
            File.Delete(rename);
            return 0;
        }

        string NbuProgressLog(string timestamp)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ProgressLog(timestamp)));
            return ProgressLog(timestamp);
        }

        static string NbuTool(params string[] path)
        {
            string nbuDir = (string)Registry.GetValue(NbuKey, "INSTALLDIR", "");
            return Path.Combine(nbuDir, "NetBackup", "bin", Path.Combine(path));
        }

        static int NbuRun(string tool, params string[] args) { return NbuRun(tool, new StringBuilder(), args); }

        /// <summary>Runs a NetBackup tool to its end; its output into output, its exit status returned.</summary>
        static int NbuRun(string tool, StringBuilder output, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo(tool, string.Join(" ", args.Select(a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.CreateNoWindow = true;
            using (Process p = Process.Start(start))
            {
                output.Append(p.StandardOutput.ReadToEnd());
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        static string NbuCommonFolder(string a, string b)
        {
            int i = 0, end = 0;
            for (; i < a.Length && i < b.Length && a[i] == b[i]; i++)
                if (a[i] == '/' || a[i] == '\\') end = i;
            return (i == a.Length || a[i] == '/' || a[i] == '\\') && (i == b.Length || b[i] == '/' || b[i] == '\\') ? a.Substring(0, i) : a.Substring(0, end);
        }

        static string NbuField(XmlNode record, string name)
        {
            XmlNode n = record.SelectSingleNode(name);
            return n == null ? "" : n.InnerText;
        }

        /// <summary>ts's backup records (one Snapshots element each) of this instance, and of this database when named.</summary>
        List<XmlElement> NbuRecords(XmlDocument doc, string timestamp)
        {
            return BackupRecords(doc, timestamp).Where(r =>
            {
                XmlNode owner = r.ParentNode, instance = owner.Name == "Database" ? owner.ParentNode.ParentNode : owner;
                return timestamp != "" && instance.Name == "Instance" && NbuInstance(instance.FirstChild.InnerText) == NbuInstance(_instance)
                    && (_database == "" || (owner.Name == "Database" && owner.FirstChild.InnerText.Equals(_database, StringComparison.OrdinalIgnoreCase)));
            }).ToList();
        }

        static string NbuInstance(string name)
        {
            return name == "" || name.Equals("(local)", StringComparison.OrdinalIgnoreCase) ? "MSSQLSERVER" : name.ToUpper();
        }

        /// <summary>
        /// The folders of the copy's databases where the copy is mounted: the array's export of each snapshot vv
        /// of the copy's record (or of a read-write snapshot of it), at the database's path below its base vv's
        /// export. Non-zero when there is no record, the copy is not mounted or holds none of the databases.
        /// </summary>
        uint NbuMountedFolders(string timestamp, List<string> folders)
        {
            XmlDocument doc;
            XmlElement snapshot = FindSnapshot(timestamp, out doc);
            string vluns;
            Dictionary<string, string> exports = new Dictionary<string, string>(), parents;
            if (snapshot == null || ArrayCommand("showvlun", out vluns) != 0 || ArrayVolumes(out parents) != 0)
                return 1;
            foreach (string[] l in vluns.Split('\n').Select(l => l.Trim().Split(new[] { ' ' }, 2)).Where(l => l.Length == 2))
                exports[l[0]] = l[1].Trim();

            string serverName = _instance.Equals("") || _instance.Equals("(local)") ? _server : _server + "\\" + _instance;
            Server sql = new Server(serverName);
            List<string> paths = new List<string>();
            if (_database != "" && sql.Databases[_database] == null)
                return 1;
            if (_database != "")
                paths.Add(sql.Databases[_database].PrimaryFilePath);
            else
                for (int i = 0; i < sql.Databases.Count; i++)
                    paths.Add(sql.Databases[i].PrimaryFilePath);

            foreach (XmlNode ro in snapshot.SelectNodes("RCsnapshotvv"))
            {
                string baseVv = ro.PreviousSibling.InnerText, mounted = exports.Keys.FirstOrDefault(v => v == ro.InnerText || (parents.ContainsKey(v) && parents[v] == ro.InnerText));
                if (mounted == null || !exports.ContainsKey(baseVv))
                    continue;
                string production = exports[baseVv].TrimEnd('/', '\\');
                foreach (string path in paths.Select(p => p.TrimEnd('/', '\\')).Where(p => p.StartsWith(production + "/") || p.StartsWith(production + "\\")))
                    folders.Add(exports[mounted].TrimEnd('/', '\\') + path.Substring(production.Length));
            }
            return folders.Count == 0 ? 1u : 0u;
        }
    }
}
