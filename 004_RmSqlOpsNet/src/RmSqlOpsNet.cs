using System;
using System.Collections;

namespace RM.Sql
{
    /// <summary>
    /// The engine behind RmSqlObject: one instance per call, for one server, instance and database.
    /// Skeleton: the operations are written in the engine issues.
    /// </summary>
    public partial class RmSqlOpsNet : IDisposable
    {
        readonly string _server;
        readonly string _instance;
        readonly string _database;

        public RmSqlOpsNet(string server, string instance, string database)
        {
            _server = server;
            _instance = instance;
            _database = database;
        }

        public void Dispose() { }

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
        public uint NotifyJavaGUI(string eventName) { throw new NotImplementedException(); }
    }
}
