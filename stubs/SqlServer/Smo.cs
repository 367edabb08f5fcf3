// Stand-in for SQL Server on this machine and for the part of its management library (SMO,
// namespaces Microsoft.SqlServer.Management.Smo and .Common) that the project calls.
// No SQL Server runs here. Its data is a data root folder, named by SQL Server's own setting
// HKLM\SOFTWARE\Microsoft\MSSQLServer\Setup SQLDataRoot (install.sh), with one folder per instance
// (MSSQLSERVER for the default instance) and in it one folder per database holding its files.
// Only this host (its name in any case, "." or "(local)"), with or without "\instance", connects;
// another name or a missing instance fails with SmoException, as a failed connection does.
// The connecting user is the process's user (Windows authentication); root is the administrator,
// so a member of sysadmin.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Mono.Unix;

namespace Microsoft.SqlServer.Management.Common
{
    using Microsoft.SqlServer.Management.Smo;

    public class ServerConnection
    {
        static readonly Regex SysAdminQuestion = new Regex(
            @"^\s*IF\s*\(\s*IS_SRVROLEMEMBER\s*\(\s*'sysadmin'\s*\)\s*=\s*1\s*\)\s*BEGIN\s+SELECT\s+1\s+END\s+ELSE\s+BEGIN\s+SELECT\s+0\s+END\s*$",
            RegexOptions.IgnoreCase);

        public ServerConnection(string serverInstance) { ServerInstance = serverInstance; }
        internal string ServerInstance { get; }
        public bool LoginSecure { get; set; } = true;
        public string Login { get; set; }
        public string Password { get; set; }

        /// <summary>Answers only the sysadmin question that Smo.cs asks: 1 when the connecting user is root.</summary>
        public object ExecuteScalar(string sqlCommand)
        {
            Connect();
            if (!SysAdminQuestion.IsMatch(sqlCommand))
                throw new NotSupportedException("The SQL Server stand-in runs no SQL but the sysadmin role question: " + sqlCommand);
            return IsSysAdmin ? 1 : 0;
        }

        internal string User { get { return UnixEnvironment.EffectiveUser.UserName; } }
        internal bool IsSysAdmin { get { return UnixEnvironment.EffectiveUserId == 0; } }

        /// <summary>Connects: returns the instance's folder, or throws as a failed connection or login does.</summary>
        internal string Connect()
        {
            string[] parts = ServerInstance.Split('\\');
            string instance = parts.Length > 1 ? parts[1] : DataRoot.DefaultInstance;
            string folder = null;
            if (parts.Length <= 2 && DataRoot.IsThisHost(parts[0]))
                folder = DataRoot.InstanceFolders().FirstOrDefault(d => Path.GetFileName(d).Equals(instance, StringComparison.OrdinalIgnoreCase));
            if (folder == null)
                throw new SmoException("Failed to connect to server " + ServerInstance + ". A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible.");
            // No SQL logins exist here: only Windows authentication logs in.
            if (!LoginSecure)
                throw new SmoException("Login failed for user '" + Login + "'.");
            return folder;
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    using Microsoft.SqlServer.Management.Common;

    public class SmoException : Exception
    {
        public SmoException(string message) : base(message) { }
    }

    public enum DatabaseStatus { Normal = 1, RecoveryPending = 4 }

    /// <summary>The data root and its instance folders, from SQL Server's setup setting.</summary>
    static class DataRoot
    {
        internal const string DefaultInstance = "MSSQLSERVER";
        internal static readonly string[] SystemDatabases = { "master", "model", "msdb", "tempdb" };

        internal static RegistryKey Setup { get { return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\MSSQLServer\Setup"); } }

        internal static string[] InstanceFolders()
        {
            RegistryKey setup = Setup;
            string root = setup == null ? null : (string)setup.GetValue("SQLDataRoot");
            return root == null || !Directory.Exists(root) ? new string[0] : Directory.GetDirectories(root);
        }

        internal static bool IsThisHost(string name)
        {
            return name == "." || name.Equals("(local)", StringComparison.OrdinalIgnoreCase)
                || name.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);
        }
    }

    public class Information
    {
        internal Information()
        {
            RegistryKey setup = DataRoot.Setup;
            VersionString = (string)setup.GetValue("Version");
            Version = new Version(VersionString);
            Edition = (string)setup.GetValue("Edition");
        }

        public string VersionString { get; }
        public string Product { get; } = "Microsoft SQL Server";
        public string Edition { get; }
        public string ProductLevel { get; } = "RTM";
        // This machine belongs to no cluster, so no instance of it is a clustered one.
        public bool IsClustered { get; }
        public string State { get; } = "Existing";
        public Version Version { get; }
    }

    public class Database
    {
        /// <summary>The database kept in this folder: size from its files, owner from the folder's owner.</summary>
        internal Database(string folder, ServerConnection connection)
        {
            Name = Path.GetFileName(folder);
            FileInfo[] files = new DirectoryInfo(folder).GetFiles();
            Size = files.Sum(f => f.Length) / 1048576.0;
            IsSystemObject = DataRoot.SystemDatabases.Contains(Name, StringComparer.OrdinalIgnoreCase);
            PrimaryFilePath = folder;
            Owner = new UnixDirectoryInfo(folder).OwnerUser.UserName;
            // A database whose primary data file is missing cannot be recovered when the server starts.
            Status = files.Any(f => f.Extension.Equals(".mdf", StringComparison.OrdinalIgnoreCase)) ? DatabaseStatus.Normal : DatabaseStatus.RecoveryPending;
            IsDbOwner = connection.IsSysAdmin || Owner == connection.User;
        }

        public string Name { get; }
        public double Size { get; }
        public bool IsSystemObject { get; }
        public string PrimaryFilePath { get; }
        public string Owner { get; }
        public DatabaseStatus Status { get; }
        public bool IsDbOwner { get; }
    }

    public class DatabaseCollection
    {
        readonly List<Database> _databases;
        internal DatabaseCollection(List<Database> databases) { _databases = databases; }

        public int Count { get { return _databases.Count; } }
        public Database this[int index] { get { return _databases[index]; } }
        // Names compare as the server's default (case-insensitive) collation does; null when absent.
        public Database this[string name] { get { return _databases.Find(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); } }
    }

    public class Server
    {
        Information _information;
        DatabaseCollection _databases;

        public Server(ServerConnection connection) { ConnectionContext = connection; }
        public Server(string name) : this(new ServerConnection(name)) { }
        public ServerConnection ConnectionContext { get; }
        public string Name { get { return ConnectionContext.ServerInstance; } }

        /// <summary>Empty for the default instance.</summary>
        public string InstanceName
        {
            get
            {
                string instance = Path.GetFileName(ConnectionContext.Connect());
                return instance.Equals(DataRoot.DefaultInstance, StringComparison.OrdinalIgnoreCase) ? "" : instance;
            }
        }

        public Information Information
        {
            get
            {
                ConnectionContext.Connect();
                return _information ?? (_information = new Information());
            }
        }

        public DatabaseCollection Databases
        {
            get
            {
                if (_databases == null)
                {
                    string folder = ConnectionContext.Connect();
                    _databases = new DatabaseCollection(Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal)
                        .Select(d => new Database(d, ConnectionContext)).ToList());
                }
                return _databases;
            }
        }
    }

    public static class SmoApplication
    {
        /// <summary>This machine's instances, one row each: HOST for the default one, HOST\INSTANCE for the others.</summary>
        public static DataTable EnumAvailableSqlServers(bool localOnly)
        {
            DataTable table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            string host = Dns.GetHostName().ToUpper();
            foreach (string instance in DataRoot.InstanceFolders().Select(Path.GetFileName)
                .OrderBy(i => i.Equals(DataRoot.DefaultInstance, StringComparison.OrdinalIgnoreCase) ? "" : i, StringComparer.Ordinal))
                table.Rows.Add(instance.Equals(DataRoot.DefaultInstance, StringComparison.OrdinalIgnoreCase) ? host : host + "\\" + instance);
            return table;
        }
    }
}
