using System;

namespace RM.Sql
{
    /// <summary>
    /// The engine, NetBackup backups: CreateBackup (design §7 item 8) and DeleteBackup (item 9).
    /// Skeleton: written in its engine issue.
    /// </summary>
    public partial class RmSqlOpsNet
    {
        public uint CreateBackup(string timestamp, string policy, string schedule, string master) { throw new NotImplementedException(); }
        public uint DeleteBackup(string timestamp) { throw new NotImplementedException(); }
    }
}
