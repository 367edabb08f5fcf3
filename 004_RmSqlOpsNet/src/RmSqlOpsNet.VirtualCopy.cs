using System;

namespace RM.Sql
{
    /// <summary>
    /// The engine, virtual copies: create, mount, unmount, clean, remove, restore (design §7 items 1, 5, 6, 7).
    /// Skeleton: written in its engine issue.
    /// </summary>
    public partial class RmSqlOpsNet
    {
        public uint CreateVirtualCopy(bool disaster, bool copyBackup, ref string timestamp) { throw new NotImplementedException(); }
        public uint MountVirtualCopy(string host, string timestamp, string mountPoint, bool readWrite) { throw new NotImplementedException(); }
        public uint UnmountVirtualCopy(string host, string timestamp) { throw new NotImplementedException(); }
        public uint RemoveVirtualCopy(string timestamp, bool no_notify) { throw new NotImplementedException(); }
        public uint CleanVirtualCopy(string timestamp) { throw new NotImplementedException(); }
        public uint Restore(string timestamp, string alterLocation, string backupServer, bool isClustered, bool snap) { throw new NotImplementedException(); }
    }
}
