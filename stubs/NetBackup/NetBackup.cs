// Stands in for Veritas NetBackup's command-line tools on this host, and its client's backup jobs:
// bpbackup, bpplsched, bpclntcmd, bprestore, bplist, bpimagelist and bpexpdate, with the options the project uses. One program:
// the tool is the name it is started under (stubs/NetBackup/install.sh copies it where NetBackup keeps each
// tool). INSTALLDIR and the master servers come from HKLM\SOFTWARE\VERITAS\NetBackup\CurrentVersion
// (INSTALLDIR; Config\Server, names separated by commas). Plain files under <INSTALLDIR>NetBackup/db/:
//   class/<policy>/info, class/<policy>/schedule/<schedule>/info   policies and their schedules
//   images/<client>_<ctime>/info (keyword, policy, schedule, client, ctime), list (the backed-up files),
//   files/<path of each file>                                      the images
//   jobs/<client>_<ticks>                  a backup job (policy, schedule, keyword, log, file=... lines)
// Exit codes are NetBackup's status codes: 0 done, 1 partly done, 5 restore failed, 25 cannot connect to
// the master (not a known one), 71 none of the listed files exist, 144 invalid usage, 227 nothing found,
// 73 bpstart_notify failed, 230 unknown policy, 237 unknown schedule. Restores run to their end (as with -w);
// a backup without -w is queued and runs on by itself a few seconds later (a background process of this
// program), as a NetBackup client runs it: <INSTALLDIR>NetBackup/bin/bpstart_notify.<policy>.<schedule>.bat,
// the backup, bpend_notify.<policy>.<schedule>.bat with the status. -L appends to a progress log that ends
// with the EXIT STATUS line.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace NetBackup
{
    static class Tool
    {
        const string Key = @"HKEY_LOCAL_MACHINE\SOFTWARE\VERITAS\NetBackup\CurrentVersion";
        const string Version = "8.1";
        static string db, progressLog;
        static bool queued;
        static Dictionary<string, string> f;
        static List<string> rest = new List<string>();

        class UsageException : Exception { }

        static int Main(string[] args)
        {
            string tool = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLower();
            string dir = (string)Registry.GetValue(Key, "INSTALLDIR", null);
            if (dir == null)
                return Fail(1, "NetBackup is not installed (no INSTALLDIR)");
            db = Path.Combine(dir, "NetBackup", "db");
            int status;
            try
            {
                if (tool == "bpbackup" && args.Length == 2 && args[0] == "-job")
                    tool = "job";
                switch (tool)
                {
                    case "job": status = Job(args[1], false); break;
                    case "bpbackup": Parse(args, "p s S k L f", "w"); status = Backup(); break;
                    case "bprestore": Parse(args, "S k L R f", "w"); status = RestoreFiles(); break;
                    case "bplist": Parse(args, "S k", "R"); status = List(); break;
                    case "bpimagelist": Parse(args, "keyword M", "idonly"); status = ImageList(); break;
                    case "bpexpdate": Parse(args, "backupid d M", "force"); status = Expire(); break;
                    case "bpplsched": Parse(args, "M", "L"); status = Schedules(); break;
                    case "bpclntcmd": Parse(args, "get_remote_host_version", ""); status = HostVersion(); break;
                    default: status = Fail(144, "unknown NetBackup command " + tool); break;
                }
            }
            catch (UsageException)
            {
                status = Fail(144, "invalid command usage: " + tool + " " + string.Join(" ", args));
            }
            if (!queued)
                Log("EXIT STATUS " + status);
            return status;
        }

        // Options named in valued take the next argument; the others in plain stand alone; the rest are operands.
        static void Parse(string[] args, string valued, string plain)
        {
            f = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i].StartsWith("-") ? args[i].Substring(1) : null;
                if (name == null)
                    rest.Add(args[i]);
                else if (valued.Split(' ').Contains(name) && i + 1 < args.Length)
                    f[name] = args[++i];
                else if (plain.Split(' ').Contains(name))
                    f[name] = "";
                else
                    throw new UsageException();
            }
            if (valued.Split(' ').Contains("L") && f.ContainsKey("L"))
                progressLog = f["L"];
        }

        static string Opt(string name) { return f.ContainsKey(name) ? f[name] : null; }

        static string Required(string name)
        {
            if (!f.ContainsKey(name)) throw new UsageException();
            return f[name];
        }

        static int Fail(int status, string message)
        {
            Console.Error.WriteLine(message);
            Log(message);
            return status;
        }

        static void Log(string line)
        {
            if (progressLog != null)
                File.AppendAllText(progressLog, DateTime.Now.ToString("HH:mm:ss") + " " + line + Environment.NewLine);
        }

        // The master named (or the first configured one) must be one this host's NetBackup knows.
        static bool MasterKnown(string name)
        {
            string servers = (string)Registry.GetValue(Key + @"\Config", "Server", "") ?? "";
            string[] known = servers.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return known.Length > 0 && (name == null || known.Any(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase)));
        }

        static string PolicyDir(string policy) { return Path.Combine(db, "class", policy); }

        static List<string> Operands()
        {
            if (f.ContainsKey("f") && !File.Exists(f["f"])) throw new UsageException();
            List<string> paths = f.ContainsKey("f") ? File.ReadAllLines(f["f"]).Where(l => l.Trim() != "").ToList() : rest;
            if (paths.Count == 0) throw new UsageException();
            return paths;
        }

        static bool Under(string file, string dir)
        {
            dir = dir.TrimEnd('/', '\\');
            return file == dir || (file.StartsWith(dir) && (file[dir.Length] == '/' || file[dir.Length] == '\\'));
        }

        static string Stored(string image, string file)
        {
            return Path.Combine(image, "files", file.Replace(":", "").TrimStart('/', '\\'));
        }

        static Dictionary<string, string> Info(string image)
        {
            return File.ReadAllLines(Path.Combine(image, "info")).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
        }

        // The images of a keyword (all without one), oldest first.
        static List<string> Images(string keyword)
        {
            string dir = Path.Combine(db, "images");
            if (!Directory.Exists(dir)) return new List<string>();
            return Directory.GetDirectories(dir).Where(i => keyword == null || Info(i)["keyword"] == keyword)
                .OrderBy(i => long.Parse(Info(i)["ctime"])).ToList();
        }

        // bpbackup -p policy -s schedule [-S master] [-k keyword] [-L log] [-w] -f listfile | paths: the request
        // is checked and its job written under db/jobs/; with -w the job runs now, else it is queued.
        static int Backup()
        {
            string policy = Required("p"), schedule = Required("s"), master = Opt("S");
            if (!MasterKnown(master))
                return Fail(25, "cannot connect on socket: master server " + master + " is not known");
            if (!File.Exists(Path.Combine(PolicyDir(policy), "info")))
                return Fail(230, "the specified policy does not exist in the configuration database: " + policy);
            if (!File.Exists(Path.Combine(PolicyDir(policy), "schedule", schedule, "info")))
                return Fail(237, "the specified schedule does not exist in policy " + policy + ": " + schedule);
            List<string> paths = Operands();
            string job = Path.Combine(db, "jobs", System.Net.Dns.GetHostName().ToUpper() + "_" + DateTime.UtcNow.Ticks);
            Directory.CreateDirectory(Path.GetDirectoryName(job));
            File.WriteAllLines(job, new[] { "policy=" + policy, "schedule=" + schedule, "keyword=" + (Opt("k") ?? ""),
                "log=" + (progressLog ?? "") }.Concat(paths.Select(p => "file=" + p)));
            if (f.ContainsKey("w"))
                return Job(job, true);

            // The job outlives this request: a process of its own, in a session of its own, its output to nowhere.
            ProcessStartInfo start = new ProcessStartInfo("/bin/sh", "-c 'setsid mono \"$0\" -job \"$1\" </dev/null >/dev/null 2>&1 &' \"" +
                Assembly.GetEntryAssembly().Location + "\" \"" + job + "\"");
            start.UseShellExecute = false;
            using (Process p = Process.Start(start))
                p.WaitForExit();
            Log("backup of policy " + policy + " schedule " + schedule + " queued");
            Console.WriteLine("backup job " + Path.GetFileName(job) + " queued");
            queued = true;
            return 0;
        }

        // A backup job (queued ones start a few seconds after the request), as the client runs it: bpstart_notify,
        // the backup unless that failed (73), bpend_notify with the status; then its job file is removed.
        static int Job(string job, bool now)
        {
            Dictionary<string, string> info = new Dictionary<string, string>();
            List<string> paths = new List<string>();
            foreach (string[] l in File.ReadAllLines(job).Select(l => l.Split(new[] { '=' }, 2)))
                if (l[0] == "file") paths.Add(l[1]); else info[l[0]] = l[1];
            progressLog = info["log"] == "" ? null : info["log"];
            if (!now)
                Thread.Sleep(3000);
            string client = System.Net.Dns.GetHostName().ToUpper(), policy = info["policy"], schedule = info["schedule"];
            string type = File.ReadAllLines(Path.Combine(PolicyDir(policy), "schedule", schedule, "info"))
                .Where(l => l.StartsWith("Type: ")).Select(l => l.Substring(6).Split(' ')[0]).FirstOrDefault() ?? "FULL";
            int status = Notify("bpstart_notify", policy, schedule, client, policy, schedule, type) != 0
                ? Fail(73, "bpstart_notify failed") : Store(paths, info["keyword"], policy, schedule, client);
            Notify("bpend_notify", policy, schedule, client, policy, schedule, type, status.ToString());
            File.Delete(job);
            return status;
        }

        // Backs the files under the paths up into a new image: 1 when some were missing, 71 when all were.
        static int Store(List<string> paths, string keyword, string policy, string schedule, string client)
        {
            List<string> files = new List<string>();
            int missing = 0;
            foreach (string p in paths)
            {
                if (Directory.Exists(p))
                    files.AddRange(Directory.GetFiles(p, "*", SearchOption.AllDirectories));
                else if (File.Exists(p))
                    files.Add(p);
                else
                {
                    missing++;
                    Log("not found: " + p);
                }
            }
            if (files.Count == 0)
                return Fail(71, "none of the files in the file list exist");
            long ctime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            while (Directory.Exists(Path.Combine(db, "images", client + "_" + ctime))) ctime++;
            string image = Path.Combine(db, "images", client + "_" + ctime);
            Log("backup " + client + "_" + ctime + " of policy " + policy + " schedule " + schedule + " started");
            foreach (string file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Stored(image, file)));
                File.Copy(file, Stored(image, file));
                Log("backed up " + file);
            }
            File.WriteAllLines(Path.Combine(image, "list"), files);
            File.WriteAllText(Path.Combine(image, "info"), "keyword=" + keyword + "\npolicy=" + policy +
                "\nschedule=" + schedule + "\nclient=" + client + "\nctime=" + ctime + "\n");
            Console.WriteLine("Backup id " + client + "_" + ctime + ": " + files.Count + " files");
            return missing == 0 ? 0 : 1;
        }

        // Runs <INSTALLDIR>NetBackup/bin/<name>.<policy>.<schedule>.bat, when there is one, as cmd runs such a
        // script: "@echo off" and "rem" lines skipped, %1...%9 replaced by the arguments, each other line started
        // as a program (found on PATH) with its arguments, one after the other. Returns the last one's status.
        static int Notify(string name, string policy, string schedule, params string[] args)
        {
            string script = Path.Combine(Path.GetDirectoryName(db), "bin", name + "." + policy + "." + schedule + ".bat");
            if (!File.Exists(script))
                return 0;
            int status = 0;
            foreach (string text in File.ReadAllLines(script))
            {
                string line = text.Trim().TrimStart('@');
                if (line == "" || Regex.IsMatch(line, @"^(echo\s+(off|on)|rem)(\s|$)", RegexOptions.IgnoreCase))
                    continue;
                line = Regex.Replace(line, "%([1-9])", m => m.Groups[1].Value[0] - '0' <= args.Length ? args[m.Groups[1].Value[0] - '1'] : "");
                Match program = Regex.Match(line, "^(\"[^\"]*\"|\\S+)\\s*(.*)$");
                ProcessStartInfo start = new ProcessStartInfo(program.Groups[1].Value.Trim('"'), program.Groups[2].Value);
                start.UseShellExecute = false;
                try
                {
                    using (Process p = Process.Start(start))
                    {
                        p.WaitForExit();
                        status = p.ExitCode;
                    }
                }
                catch (Exception ex)
                {
                    status = 9009;
                    Log(name + ": " + ex.Message);
                }
                Log(name + ": " + line + ": exit " + status);
            }
            return status;
        }

        // bprestore [-S master] [-k keyword] [-L log] [-R renamefile] [-w] -f listfile | paths: the newest
        // backed-up copy of each file under the paths, put where the rename file's "change <from> to <to>" says.
        static int RestoreFiles()
        {
            List<string> paths = Operands();
            if (!MasterKnown(Opt("S")))
                return Fail(25, "cannot connect on socket: master server " + Opt("S") + " is not known");
            List<string[]> renames = f.ContainsKey("R") ? File.ReadAllLines(f["R"]).Where(l => l.StartsWith("change "))
                .Select(l => l.Substring(7).Split(new[] { " to " }, 2, StringSplitOptions.None)).ToList() : new List<string[]>();
            Dictionary<string, string> newest = new Dictionary<string, string>();
            foreach (string image in Images(Opt("k")))
                foreach (string file in File.ReadAllLines(Path.Combine(image, "list")))
                    if (paths.Any(p => Under(file, p)))
                        newest[file] = image;
            if (newest.Count == 0)
                return Fail(227, "no entity was found");
            try
            {
                foreach (KeyValuePair<string, string> e in newest)
                {
                    string[] r = renames.FirstOrDefault(c => Under(e.Key, c[0]));
                    string to = r == null ? e.Key : r[1].TrimEnd('/', '\\') + e.Key.Substring(r[0].TrimEnd('/', '\\').Length);
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(Stored(e.Value, e.Key), to, true);
                    Log("restored " + e.Key + " to " + to);
                }
            }
            catch (Exception ex)
            {
                return Fail(5, "the restore failed to recover the requested files: " + ex.Message);
            }
            return 0;
        }

        // bplist [-S master] [-k keyword] [-R] path: the backed-up files in path (with -R: under it).
        static int List()
        {
            List<string> paths = Operands();
            if (!MasterKnown(Opt("S")))
                return Fail(25, "cannot connect on socket: master server " + Opt("S") + " is not known");
            List<string> found = Images(Opt("k")).SelectMany(i => File.ReadAllLines(Path.Combine(i, "list")))
                .Where(file => paths.Any(p => f.ContainsKey("R") ? Under(file, p) : Path.GetDirectoryName(file) == p.TrimEnd('/', '\\')))
                .Distinct().ToList();
            found.ForEach(Console.WriteLine);
            return found.Count == 0 ? Fail(227, "no entity was found") : 0;
        }

        // bpimagelist -keyword phrase [-M master] [-idonly]: one line an image, oldest first.
        static int ImageList()
        {
            string keyword = Required("keyword");
            if (!MasterKnown(Opt("M")))
                return Fail(25, "cannot connect on socket: master server " + Opt("M") + " is not known");
            List<string> images = Images(keyword);
            foreach (string image in images)
            {
                Dictionary<string, string> info = Info(image);
                Console.WriteLine("Time: " + DateTimeOffset.FromUnixTimeSeconds(long.Parse(info["ctime"])).LocalDateTime.ToString("MM/dd/yyyy HH:mm:ss") +
                    "  ID: " + Path.GetFileName(image) + "  " + info["schedule"]);
            }
            return images.Count == 0 ? Fail(227, "no entity was found") : 0;
        }

        // bpexpdate -backupid id -d 0 [-M master] [-force]: expires the image now (no other date is kept).
        static int Expire()
        {
            string id = Required("backupid");
            if (Required("d") != "0") throw new UsageException();
            if (!MasterKnown(Opt("M")))
                return Fail(25, "cannot connect on socket: master server " + Opt("M") + " is not known");
            string image = Path.Combine(db, "images", id);
            if (id.Contains("/") || id.Contains("\\") || !Directory.Exists(image))
                return Fail(227, "no entity was found: " + id);
            Directory.Delete(image, true);
            Console.WriteLine("expired " + id);
            return 0;
        }

        // bpplsched policy [-M master] [-L]: the policy's schedules.
        static int Schedules()
        {
            if (rest.Count != 1) throw new UsageException();
            if (!MasterKnown(Opt("M")))
                return Fail(25, "cannot connect on socket: master server " + Opt("M") + " is not known");
            string dir = Path.Combine(PolicyDir(rest[0]), "schedule");
            if (!File.Exists(Path.Combine(PolicyDir(rest[0]), "info")))
                return Fail(230, "the specified policy does not exist in the configuration database: " + rest[0]);
            foreach (string s in Directory.Exists(dir) ? Directory.GetDirectories(dir).OrderBy(d => d) : Enumerable.Empty<string>())
            {
                Console.WriteLine("Schedule:              " + Path.GetFileName(s));
                foreach (string line in File.ReadAllLines(Path.Combine(s, "info")))
                    Console.WriteLine("  " + line);
            }
            return 0;
        }

        // bpclntcmd -get_remote_host_version host: NetBackup's version on a master this host knows.
        static int HostVersion()
        {
            string host = Required("get_remote_host_version");
            if (!MasterKnown(host))
                return Fail(25, "cannot connect on socket: " + host + " is not a known NetBackup server");
            Console.WriteLine(Version);
            return 0;
        }
    }
}
