// Stand-in for the storage array ("InServ") and its command line: the array's state lives in one
// folder (registry HKLM\SOFTWARE\StandIn\InServ, value StatePath) as plain files: "system" (Name=,
// Serial=, Model=, ID=, Version=, CapacityMB=), "vvs" (id name parent ro sizeMB creationtime),
// "vluns" (vv hostpath), "rcgroups" (group status), "rcpairs" (group primary secondary); each
// vv's content is the folder vv/<name>/. An export makes the host path a symlink to that folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace InServStandIn
{
    public class ArrayException : Exception
    {
        public ArrayException(string message) : base(message) { }
    }

    /// <summary>One array command run against the state folder: Run returns 0 or an error status.</summary>
    public class InServArray
    {
        class Vv { public int Id; public string Name, Parent; public bool Ro; public long Size; public string Created; }

        [DllImport("libc", SetLastError = true)] static extern int symlink(string target, string link);
        [DllImport("libc", SetLastError = true)] static extern int unlink(string path);
        [DllImport("libc")] static extern int readlink(string path, byte[] buf, int size);

        readonly string state;
        Dictionary<string, string> sys = new Dictionary<string, string>();
        List<Vv> vvs = new List<Vv>();
        List<string[]> vluns, groups, pairs;
        readonly StringBuilder output = new StringBuilder();

        InServArray(string statePath) { state = statePath; }

        /// <summary>Runs one command (plain or wrapped as Tpd::rtpd {...}); output and error text out.</summary>
        public static int Run(string command, out string output, out string error)
        {
            output = error = "";
            string cmd = (command ?? "").Trim();
            if (cmd.StartsWith("Tpd::rtpd"))
            {
                int b = cmd.IndexOf('{'), e = cmd.LastIndexOf('}');
                cmd = b >= 0 && e > b ? cmd.Substring(b + 1, e - b - 1) : "";
            }
            string[] args = cmd.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\StandIn\InServ");
            string path = key == null ? null : key.GetValue("StatePath") as string;
            if (string.IsNullOrEmpty(path) || !File.Exists(Path.Combine(path, "system")))
            {
                error = "Error: the InServ is not reachable (no state folder configured)\n";
                return 2;
            }
            if (args.Length == 0)
            {
                error = "Error: no command given\n";
                return 1;
            }
            string lockFile = Path.Combine(path, "lock");
            for (int i = 0; ; i++)
            {
                try { new FileStream(lockFile, FileMode.CreateNew).Dispose(); break; }
                catch (IOException) { if (i == 300) File.Delete(lockFile); else Thread.Sleep(100); }
            }
            try
            {
                InServArray a = new InServArray(path);
                a.Load();
                a.Execute(args[0].ToLower(), args.Skip(1).ToArray());
                output = a.output.ToString();
                return 0;
            }
            catch (ArrayException e)
            {
                error = "Error: " + e.Message + "\n";
                return 1;
            }
            finally
            {
                File.Delete(lockFile);
            }
        }

        List<string[]> Rows(string file)
        {
            string f = Path.Combine(state, file);
            return File.Exists(f) ? File.ReadAllLines(f).Where(l => l.Trim() != "").Select(l => l.Split(new[] { ' ' }, file == "vluns" ? 2 : 6)).ToList() : new List<string[]>();
        }

        void Load()
        {
            foreach (string l in File.ReadAllLines(Path.Combine(state, "system")))
                if (l.Contains("=")) sys[l.Substring(0, l.IndexOf('='))] = l.Substring(l.IndexOf('=') + 1).Trim();
            vvs = Rows("vvs").Select(r => new Vv { Id = int.Parse(r[0]), Name = r[1], Parent = r[2], Ro = r[3] == "yes", Size = long.Parse(r[4]), Created = r[5] }).ToList();
            vluns = Rows("vluns");
            groups = Rows("rcgroups");
            pairs = Rows("rcpairs");
        }

        void Save()
        {
            Write("vvs", vvs.Select(v => v.Id + " " + v.Name + " " + v.Parent + " " + (v.Ro ? "yes" : "no") + " " + v.Size + " " + v.Created));
            Write("vluns", vluns.Select(r => string.Join(" ", r)));
            Write("rcgroups", groups.Select(r => string.Join(" ", r)));
            Write("rcpairs", pairs.Select(r => string.Join(" ", r)));
        }

        void Write(string file, IEnumerable<string> lines)
        {
            string f = Path.Combine(state, file);
            File.WriteAllLines(f + ".new", lines);
            if (File.Exists(f)) File.Delete(f);
            File.Move(f + ".new", f);
        }

        string Content(string vv) { return Path.Combine(state, "vv", vv); }

        Vv Find(string name)
        {
            Vv v = vvs.FirstOrDefault(x => x.Name == name);
            if (v == null) throw new ArrayException("VV " + name + " does not exist");
            return v;
        }

        string[] Group(string name)
        {
            string[] g = groups.FirstOrDefault(x => x[0] == name);
            if (g == null) throw new ArrayException("Remote Copy group " + name + " does not exist");
            return g;
        }

        static void Need(bool ok, string message) { if (!ok) throw new ArrayException(message); }

        static long Size(string s)
        {
            Match m = Regex.Match(s ?? "", @"^(\d+)([mgtMGT]?)$");
            Need(m.Success && long.Parse(m.Groups[1].Value) > 0, "invalid size " + s);
            string unit = m.Groups[2].Value.ToLower();
            return long.Parse(m.Groups[1].Value) * (unit == "g" ? 1024 : unit == "t" ? 1048576 : 1);
        }

        Vv NewVv(string name, Vv parent, bool ro, long size)
        {
            Need(name != null && Regex.IsMatch(name, @"^[\w.\-]+$"), "invalid vv name " + name);
            Need(vvs.All(x => x.Name != name), "VV " + name + " already exists");
            Vv v = new Vv { Id = vvs.Count == 0 ? 0 : vvs.Max(x => x.Id) + 1, Name = name, Parent = parent == null ? "-" : parent.Name, Ro = ro, Size = parent == null ? size : parent.Size, Created = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") };
            Directory.CreateDirectory(Content(name));
            if (parent != null) CopyContent(Content(parent.Name), Content(name));
            vvs.Add(v);
            return v;
        }

        /// <summary>Replaces the content of folder to with a copy of folder from.</summary>
        static void CopyContent(string from, string to)
        {
            DirectoryInfo t = new DirectoryInfo(to);
            foreach (FileInfo f in t.GetFiles()) f.Delete();
            foreach (DirectoryInfo d in t.GetDirectories()) d.Delete(true);
            CopyTree(new DirectoryInfo(from), to);
        }

        static void CopyTree(DirectoryInfo from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (FileInfo f in from.GetFiles()) f.CopyTo(Path.Combine(to, f.Name), true);
            foreach (DirectoryInfo d in from.GetDirectories()) CopyTree(d, Path.Combine(to, d.Name));
        }

        static string HostPath(string p)
        {
            Need(!string.IsNullOrEmpty(p), "no host path given");
            p = Path.GetFullPath(p.Replace('\\', '/'));
            return p.Length > 1 ? p.TrimEnd('/') : p;
        }

        void Args(string[] a, int n, string usage) { Need(a.Length == n, "usage: " + usage); }

        void Execute(string cmd, string[] a)
        {
            switch (cmd)
            {
                case "showsys": ShowSys(a.Contains("-d")); return;
                case "showversion":
                    output.Append("Release version " + sys["Version"] + "\n");
                    return;
                case "showlicense":
                    // The array holds no licence for Recovery Manager or for Remote Copy.
                    output.Append("Licensed features:\n    Virtual Copy\n");
                    return;
                case "showvv": ShowVv(a); return;
                case "showvlun":
                    foreach (string[] r in vluns) output.Append(r[0] + " " + r[1] + "\n");
                    return;
                case "showrcopy":
                    foreach (string[] g in groups)
                    {
                        output.Append(g[0] + " " + g[1] + "\n");
                        foreach (string[] p in pairs.Where(p => p[0] == g[0])) output.Append("  " + p[1] + " " + p[2] + "\n");
                    }
                    return;
                case "createvv":
                    Args(a, 2, "createvv <vv> <sizeMB>");
                    NewVv(a[0], null, false, Size(a[1]));
                    break;
                case "createaldvv":
                    Args(a, 4, "createaldvv -szs <snapsize> <vv> <size>");
                    Need(a[0] == "-szs", "usage: createaldvv -szs <snapsize> <vv> <size>");
                    // Only the form of the snapshot size is checked, and the value is then
                    // dropped, so no separate snapshot space is ever reserved or reported, unlike
                    // the array, which sets aside that space for the new volume's snapshots.
                    Size(a[1]);
                    NewVv(a[2], null, false, Size(a[3]));
                    break;
                case "createsv":
                    {
                        bool ro = a.Length > 0 && a[0] == "-ro";
                        string[] r = ro ? a.Skip(1).ToArray() : a;
                        Args(r, 2, "createsv [-ro] <sv> <vv>");
                        NewVv(r[0], Find(r[1]), ro, 0);
                        break;
                    }
                case "creategroupsv":
                    {
                        bool ro = a.Length > 0 && a[0] == "-ro";
                        string[][] svs = a.Skip(ro ? 1 : 0).Select(x => x.Split(':')).ToArray();
                        Need(svs.Length > 0 && svs.All(x => x.Length == 2), "usage: creategroupsv [-ro] <vv>:<sv> ...");
                        foreach (string[] p in svs)
                        {
                            Find(p[0]);
                            Need(vvs.All(x => x.Name != p[1]) && svs.Count(x => x[1] == p[1]) == 1, "VV " + p[1] + " already exists");
                        }
                        foreach (string[] p in svs) NewVv(p[1], Find(p[0]), ro, 0);
                        break;
                    }
                case "removevv":
                    {
                        Args(a, 1, "removevv <vv>");
                        Vv v = Find(a[0]);
                        Need(vluns.All(r => r[0] != v.Name), "VV " + v.Name + " is exported");
                        Need(vvs.All(x => x.Parent != v.Name), "VV " + v.Name + " has snapshots");
                        Need(pairs.All(p => p[1] != v.Name && p[2] != v.Name), "VV " + v.Name + " is in a Remote Copy group");
                        Directory.Delete(Content(v.Name), true);
                        vvs.Remove(v);
                        break;
                    }
                case "promotesv":
                    {
                        Args(a, 1, "promotesv <sv>");
                        Vv v = Find(a[0]);
                        Need(v.Parent != "-", "VV " + v.Name + " is not a snapshot");
                        CopyContent(Content(v.Name), Content(v.Parent));
                        break;
                    }
                case "createvlun":
                    {
                        Args(a, 2, "createvlun <vv> <hostpath>");
                        Vv v = Find(a[0]);
                        string p = HostPath(a[1]);
                        bool link = readlink(p, new byte[4096], 4096) >= 0 || vluns.Any(r => r[1] == p);
                        Need(!link && !File.Exists(p) && (!Directory.Exists(p) || !Directory.EnumerateFileSystemEntries(p).Any()), "host path " + p + " is in use");
                        if (Directory.Exists(p)) Directory.Delete(p);
                        Directory.CreateDirectory(Path.GetDirectoryName(p));
                        Need(symlink(Content(v.Name), p) == 0, "cannot export to " + p + " (errno " + Marshal.GetLastWin32Error() + ")");
                        vluns.Add(new[] { v.Name, p });
                        break;
                    }
                case "removevlun":
                    {
                        Args(a, 2, "removevlun <vv> <hostpath>");
                        string p = HostPath(a[1]);
                        string[] r = vluns.FirstOrDefault(x => x[0] == a[0] && x[1] == p);
                        Need(r != null, "VV " + a[0] + " is not exported at " + p);
                        unlink(p);
                        vluns.Remove(r);
                        break;
                    }
                case "creatercopygroup":
                    Args(a, 1, "creatercopygroup <group>");
                    Need(Regex.IsMatch(a[0], @"^[\w.\-]+$"), "invalid group name " + a[0]);
                    Need(groups.All(g => g[0] != a[0]), "Remote Copy group " + a[0] + " already exists");
                    groups.Add(new[] { a[0], "New" });
                    break;
                case "admitrcopyvv":
                    {
                        Args(a, 3, "admitrcopyvv <primaryvv> <group> <secondaryvv>");
                        string[] g = Group(a[1]);
                        foreach (Vv v in new[] { Find(a[0]), Find(a[2]) })
                        {
                            Need(v.Parent == "-", "VV " + v.Name + " is a snapshot");
                            Need(pairs.All(p => p[1] != v.Name && p[2] != v.Name), "VV " + v.Name + " is already in a Remote Copy group");
                        }
                        Need(a[0] != a[2], "primary and secondary vv must differ");
                        pairs.Add(new[] { a[1], a[0], a[2] });
                        g[1] = "New";
                        break;
                    }
                case "syncrcopy":
                    {
                        Need(a.Length >= 1, "usage: syncrcopy <group> [<vv>:<sv> ...]");
                        string[] g = Group(a[0]);
                        List<string[]> members = pairs.Where(p => p[0] == g[0]).ToList();
                        Need(members.Count > 0, "Remote Copy group " + g[0] + " has no volumes");
                        // Each pair vv:sv sends the snapshot sv of primary vv; with no pairs, every primary.
                        List<string[]> sends = new List<string[]>();
                        foreach (string[] s in a.Skip(1).Select(x => x.Split(':')))
                        {
                            Need(s.Length == 2, "usage: syncrcopy <group> [<vv>:<sv> ...]");
                            string[] m = members.FirstOrDefault(p => p[1] == s[0]);
                            Need(m != null, "VV " + s[0] + " is not a primary volume of group " + g[0]);
                            Need(Find(s[1]).Parent == s[0], "VV " + s[1] + " is not a snapshot of " + s[0]);
                            sends.Add(new[] { s[1], m[2] });
                        }
                        if (a.Length == 1) sends = members.Select(p => new[] { p[1], p[2] }).ToList();
                        foreach (string[] s in sends) CopyContent(Content(s[0]), Content(s[1]));
                        g[1] = "Synced";
                        break;
                    }
                default:
                    throw new ArrayException("unknown command " + cmd);
            }
            Save();
        }

        void ShowSys(bool detail)
        {
            long alloc = vvs.Where(v => v.Parent == "-").Sum(v => v.Size), total = long.Parse(sys["CapacityMB"]);
            if (detail)
                output.Append("System Name," + sys["Name"] + "\nSystem Model," + sys["Model"] + "\nSerial Number," + sys["Serial"]
                    + "\nSystem ID," + sys["ID"] + "\nRelease Version," + sys["Version"] + "\nTotal Capacity MB," + total
                    + "\nAllocated Capacity MB," + alloc + "\nFree Capacity MB," + (total - alloc) + "\n");
            else
                output.Append("ID Name Model Serial Version VVs TotalCap_MB AllocCap_MB FreeCap_MB\n" + sys["ID"] + " " + sys["Name"] + " "
                    + sys["Model"] + " " + sys["Serial"] + " " + sys["Version"] + " " + vvs.Count + " " + total + " " + alloc + " " + (total - alloc) + "\n");
        }

        void ShowVv(string[] a)
        {
            bool detail = a.Contains("-d");
            string[] names = a.Where(x => x != "-d").ToArray();
            List<Vv> list = names.Length == 0 ? vvs : names.Select(Find).ToList();
            // Both header lines carry fewer and other columns than the array's showvv prints, for
            // example no provisioning type, state or used-space columns. Any parser exercised
            // against this output sees only these fields, in this order, separated by single
            // spaces.
            output.Append(detail ? "Id Name Type CopyOf BsId Rd VSize_MB VLuns RcGroup Snaps CreationTime\n" : "Id Name Parent RO CreationTime\n");
            foreach (Vv v in list)
            {
                if (!detail)
                {
                    output.Append(v.Id + " " + v.Name + " " + v.Parent + " " + (v.Ro ? "yes" : "no") + " " + v.Created + "\n");
                    continue;
                }
                Vv b = v;
                while (b.Parent != "-") b = Find(b.Parent);
                string[] p = pairs.FirstOrDefault(x => x[1] == v.Name || x[2] == v.Name);
                output.Append(v.Id + " " + v.Name + " " + (v.Parent == "-" ? "base" : "snp") + " " + (v.Parent == "-" ? "--" : v.Parent) + " " + b.Id
                    + " " + (v.Ro ? "RO" : "RW") + " " + v.Size + " " + vluns.Count(r => r[0] == v.Name) + " " + (p == null ? "--" : p[0])
                    + " " + vvs.Count(x => x.Parent == v.Name) + " " + v.Created + "\n");
            }
        }
    }
}
