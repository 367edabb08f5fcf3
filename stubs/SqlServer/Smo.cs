// Skeleton: filled in by the SQL Server stand-in issue.
using System;
using System.Data;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        public ServerConnection(string serverInstance) { ServerInstance = serverInstance; }
        public string ServerInstance { get; }
        public bool LoginSecure { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public object ExecuteScalar(string sqlCommand) { throw new NotImplementedException(); }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    using Microsoft.SqlServer.Management.Common;

    public class SmoException : Exception
    {
        public SmoException(string message) : base(message) { }
    }

    public enum DatabaseStatus { Normal = 1 }

    public class Information
    {
        public string VersionString { get; set; }
        public string Product { get; set; }
        public string Edition { get; set; }
        public string ProductLevel { get; set; }
        public bool IsClustered { get; set; }
        public string State { get; set; }
        public Version Version { get; set; }
    }

    public class Database
    {
        public string Name { get; set; }
        public double Size { get; set; }
        public bool IsSystemObject { get; set; }
        public string PrimaryFilePath { get; set; }
        public string Owner { get; set; }
        public DatabaseStatus Status { get; set; }
        public bool IsDbOwner { get; set; }
    }

    public class DatabaseCollection
    {
        public int Count { get { throw new NotImplementedException(); } }
        public Database this[int index] { get { throw new NotImplementedException(); } }
        public Database this[string name] { get { throw new NotImplementedException(); } }
    }

    public class Server
    {
        public Server(ServerConnection connection) { ConnectionContext = connection; }
        public Server(string name) : this(new ServerConnection(name)) { }
        public ServerConnection ConnectionContext { get; }
        public string Name { get { throw new NotImplementedException(); } }
        public string InstanceName { get { throw new NotImplementedException(); } }
        public Information Information { get { throw new NotImplementedException(); } }
        public DatabaseCollection Databases { get { throw new NotImplementedException(); } }
    }

    public static class SmoApplication
    {
        public static DataTable EnumAvailableSqlServers(bool localOnly) { throw new NotImplementedException(); }
    }
}
