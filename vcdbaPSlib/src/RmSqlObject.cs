/*
 * Wraps a set of SQL Server virtual copy, backup, repository and notification operations, each
 * exposed as a public method that takes a server, instance and database name. Every method follows
 * the same pattern: it logs the call, creates a fresh RM.Sql.RmSqlOpsNet for that server, instance
 * and database, forwards its remaining arguments, disposes the wrapper, logs the returned uint
 * status and hands that status back unchanged. The only state the methods share is the log file
 * path, which the constructor resolves once from the registry. No method interprets the status, so
 * its meaning comes entirely from RmSqlOpsNet.
 */
using System;
using System.Collections;
using Microsoft.Win32;

namespace vcdbaPSlib
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets callers in another application domain use an instance
    /// through a proxy rather than a copy. Apart from the log path, instances hold no state between
    /// calls, because each method builds and disposes its own RmSqlOpsNet.
    /// </summary>
    [Serializable]
    public class RmSqlObject : MarshalByRefObject
    {
        /// <summary>
        /// Written only by the constructor and read by every method. It is the base log path from
        /// the registry with "_rmsql_obj.log" appended.
        /// </summary>
        string _rmSqlLogFilePath;

        /// <summary>
        /// Reads the log location before any operation can run, so every later Logger.Write has a
        /// path to use.
        /// </summary>
        public RmSqlObject()
        {
            string logkey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL";
            // Registry.GetValue returns the default (null here) when the value name is absent, and
            // null when the key itself is absent. The cast to string assumes the stored value is a
            // string.
            string logFilePath = (string)Registry.GetValue(logkey, "LogFilePath", null);
            // If the registry lookup gave null, string concatenation treats it as empty, so the
            // path becomes just "_rmsql_obj.log". For example, a stored value of "C:\logs\vcdba"
            // gives "C:\logs\vcdba_rmsql_obj.log".
            _rmSqlLogFilePath = logFilePath + "_rmsql_obj.log";

            // Runs once per instance, so each new RmSqlObject adds one start marker to the log.
            Logger.Write(_rmSqlLogFilePath, "Starting RmSql Object logging...");
        }

        /// <summary>
        /// timestamp is passed by ref straight to RmSqlOpsNet.CreateVirtualCopy, so the caller sees
        /// whatever value that call leaves in it. Only the three names are logged, not the flags or
        /// the timestamp.
        /// </summary>
        public uint CreateVirtualCopy(string serverName, string instanceName, string databaseName, bool disaster, bool copyBackup, ref string timestamp)
        {
            Logger.Write(_rmSqlLogFilePath, "CreateVirtualCopy for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            // A new wrapper is built for every call, and the using block disposes it before the
            // result is logged. If the constructor or the operation throws, the exception
            // propagates, and the "returned" log line is never written.
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                // status is assigned inside the using block and read after it. The compiler
                // accepts this because an exception skips the later reads.
                status = RmSqlOps.CreateVirtualCopy(disaster, copyBackup, ref timestamp);
            }

            Logger.Write(_rmSqlLogFilePath, "CreateVirtualCopy returned " + status);
            return status;
        }

        /// <summary>
        /// remoteServerName, timestamp, mountPoint and readWrite are forwarded as they are. Only
        /// the local server, instance and database appear in the log.
        /// </summary>
        public uint MountVirtualCopy(string serverName, string instanceName, string databaseName, string remoteServerName, string timestamp, string mountPoint, bool readWrite)
        {
            Logger.Write(_rmSqlLogFilePath, "MountVirtualCopy for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.MountVirtualCopy(remoteServerName, timestamp, mountPoint, readWrite);
            }

            Logger.Write(_rmSqlLogFilePath, "MountVirtualCopy returned " + status);
            return status;
        }

        /// <summary>
        /// Takes the same identifying arguments as MountVirtualCopy, minus the mount point and
        /// access mode, and forwards remoteServerName and timestamp.
        /// </summary>
        public uint UnmountVirtualCopy(string serverName, string instanceName, string databaseName, string remoteServerName, string timestamp)
        {
            Logger.Write(_rmSqlLogFilePath, "UnmountVirtualCopy for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.UnmountVirtualCopy(remoteServerName, timestamp);
            }

            Logger.Write(_rmSqlLogFilePath, "UnmountVirtualCopy returned " + status);
            return status;
        }

        /// <summary>
        /// The no_notify flag is forwarded unchanged. This wrapper neither reads it nor logs it.
        /// </summary>
        public uint RemoveVirtualCopy(string serverName, string instanceName, string databaseName, string timestamp, bool no_notify)
        {
            Logger.Write(_rmSqlLogFilePath, "RemoveVirtualCopy for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.RemoveVirtualCopy(timestamp, no_notify);
            }

            Logger.Write(_rmSqlLogFilePath, "RemoveVirtualCopy returned " + status);
            return status;
        }

        /// <summary>
        /// Forwards only the timestamp. The status is returned exactly as
        /// RmSqlOpsNet.CleanVirtualCopy gives it.
        /// </summary>
        public uint CleanVirtualCopy(string serverName, string instanceName, string databaseName, string timestamp)
        {
            Logger.Write(_rmSqlLogFilePath, "CleanVirtualCopy for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.CleanVirtualCopy(timestamp);
            }

            Logger.Write(_rmSqlLogFilePath, "CleanVirtualCopy returned " + status);
            return status;
        }

        /// <summary>
        /// The five restore arguments, from timestamp through snap, reach RmSqlOpsNet.Restore in
        /// their declared order, with no checks for null or empty strings at this level.
        /// </summary>
        public uint Restore(string serverName, string instanceName, string databaseName, string timestamp, string alterLocation, string backupServer, bool isClustered, bool snap)
        {
            Logger.Write(_rmSqlLogFilePath, "Restore for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.Restore(timestamp, alterLocation, backupServer, isClustered, snap);
            }

            Logger.Write(_rmSqlLogFilePath, "Restore returned " + status);
            return status;
        }

        /// <summary>
        /// The parameter order here (backupPolicy, backupSchedule, backupServer) matches the
        /// forwarded call. UpdateBackup uses a different order, with backupServer before
        /// backupPolicy.
        /// </summary>
        public uint CreateBackup(string serverName, string instanceName, string databaseName, string timestamp, string backupPolicy, string backupSchedule, string backupServer)
        {
            Logger.Write(_rmSqlLogFilePath, "CreateBackup for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.CreateBackup(timestamp, backupPolicy, backupSchedule, backupServer);
            }

            Logger.Write(_rmSqlLogFilePath, "CreateBackup returned " + status);
            return status;
        }

        /// <summary>
        /// Same shape as ListBackup: three names plus a timestamp, which is forwarded alone.
        /// </summary>
        public uint DeleteBackup(string serverName, string instanceName, string databaseName, string timestamp)
        {
            Logger.Write(_rmSqlLogFilePath, "DeleteBackup for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.DeleteBackup(timestamp);
            }

            Logger.Write(_rmSqlLogFilePath, "DeleteBackup returned " + status);
            return status;
        }

        /// <summary>
        /// Only a status comes back. Any listing produced by RmSqlOpsNet.ListBackup is not returned
        /// through this method.
        /// </summary>
        public uint ListBackup(string serverName, string instanceName, string databaseName, string timestamp)
        {
            Logger.Write(_rmSqlLogFilePath, "ListBackup for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.ListBackup(timestamp);
            }

            Logger.Write(_rmSqlLogFilePath, "ListBackup returned " + status);
            return status;
        }

        /// <summary>
        /// backupStatus is a string passed straight through. This layer does not restrict its
        /// values.
        /// </summary>
        public uint PostBackup(string serverName, string instanceName, string databaseName, string timestamp, string backupStatus)
        {
            Logger.Write(_rmSqlLogFilePath, "PostBackup for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.PostBackup(timestamp, backupStatus);
            }

            Logger.Write(_rmSqlLogFilePath, "PostBackup returned " + status);
            return status;
        }

        /// <summary>
        /// The two counts are uint, so negative values cannot be passed. A count of zero is
        /// forwarded like any other value.
        /// </summary>
        public uint SetVirtualCopyPolicy(string serverName, string instanceName, string databaseName, uint numDatabaseVCs, uint numInstanceVCs, bool removeVC)
        {
            Logger.Write(_rmSqlLogFilePath, "SetVirtualCopyPolicy for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.SetVirtualCopyPolicy(numDatabaseVCs, numInstanceVCs, removeVC);
            }

            Logger.Write(_rmSqlLogFilePath, "SetVirtualCopyPolicy returned " + status);
            return status;
        }

        /// <summary>
        /// The three ref parameters are handed to RmSqlOpsNet.QueryVirtualCopyPolicy by reference,
        /// so the caller reads the policy from them after the call. Whatever values the caller
        /// passed in are visible to that call.
        /// </summary>
        public uint QueryVirtualCopyPolicy(string serverName, string instanceName, string databaseName, ref uint numDatabaseVCs, ref uint numInstanceVCs, ref bool removeVC)
        {
            Logger.Write(_rmSqlLogFilePath, "QueryVirtualCopyPolicy for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.QueryVirtualCopyPolicy(ref numDatabaseVCs, ref numInstanceVCs, ref removeVC);
            }

            Logger.Write(_rmSqlLogFilePath, "QueryVirtualCopyPolicy returned " + status);
            return status;
        }

        /// <summary>
        /// alterLocation and retainOriginal go to RmSqlOpsNet.Repository. MoveRepository takes the
        /// same arguments but calls a different operation.
        /// </summary>
        public uint Repository(string serverName, string instanceName, string databaseName, string alterLocation, bool retainOriginal)
        {
            Logger.Write(_rmSqlLogFilePath, "Repository for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.Repository(alterLocation, retainOriginal);
            }

            Logger.Write(_rmSqlLogFilePath, "Repository returned " + status);
            return status;
        }

        /// <summary>
        /// repositoryPath is passed by ref, so the path set by RmSqlOpsNet.GetRepositoryPath
        /// reaches the caller.
        /// </summary>
        public uint GetRepositoryPath(string serverName, string instanceName, string databaseName, ref string repositoryPath)
        {
            Logger.Write(_rmSqlLogFilePath, "GetRepositoryPath for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.GetRepositoryPath(ref repositoryPath);
            }


            // Logs the path after the using block, so the entry shows the value written by the
            // call. It is the only method here that logs an output besides the status.
            Logger.Write(_rmSqlLogFilePath, "GetRepositoryPath returned " + status + " path " + repositoryPath);
            return status;
        }

        /// <summary>
        /// The signature matches Repository. Both forward alterLocation and retainOriginal as they
        /// are, each to its own RmSqlOpsNet operation.
        /// </summary>
        public uint MoveRepository(string serverName, string instanceName, string databaseName, string alterLocation, bool retainOriginal)
        {
            Logger.Write(_rmSqlLogFilePath, "MoveRepository for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            // Like every other method, it builds a new wrapper here, which is disposed before the
            // status is logged.
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.MoveRepository(alterLocation, retainOriginal);
            }


            Logger.Write(_rmSqlLogFilePath, "MoveRepository returned " + status);
            return status;
        }

        /// <summary>
        /// Takes no arguments beyond the three names, so the migration is fully determined by them
        /// and by RmSqlOpsNet.
        /// </summary>
        public uint MigrateRepository(string serverName, string instanceName, string databaseName)
        {
            Logger.Write(_rmSqlLogFilePath, "MigrateRepository for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.MigrateRepository();
            }

            Logger.Write(_rmSqlLogFilePath, "MigrateRepository returned " + status);
            return status;
        }

        /// <summary>
        /// Both ArrayList parameters are passed by ref, so RmSqlOpsNet.AnalyzeRepository can fill
        /// the caller's lists or replace them. Their contents are not logged.
        /// </summary>
        public uint AnalyzeRepository(string serverName, string instanceName, string databaseName, ref ArrayList notOnInServ, ref ArrayList notInRepository)
        {
            Logger.Write(_rmSqlLogFilePath, "AnalyzeRepository for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.AnalyzeRepository(ref notOnInServ, ref notInRepository);
            }

            Logger.Write(_rmSqlLogFilePath, "AnalyzeRepository returned " + status);
            return status;
        }

        /// <summary>
        /// Forwards timestamp, rcgroup and no_notify in that order to RmSqlOpsNet.UpdateCreate.
        /// </summary>
        public uint UpdateCreate(string serverName, string instanceName, string databaseName, string timestamp, string rcgroup, bool no_notify)
        {
            Logger.Write(_rmSqlLogFilePath, "UpdateCreate for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.UpdateCreate(timestamp, rcgroup, no_notify);
            }


            Logger.Write(_rmSqlLogFilePath, "UpdateCreate returned " + status);
            return status;
        }

        /// <summary>
        /// Same as UpdateCreate without rcgroup. The timestamp and flag are forwarded unchanged.
        /// </summary>
        public uint UpdateClean(string serverName, string instanceName, string databaseName, string timestamp, bool no_notify)
        {
            Logger.Write(_rmSqlLogFilePath, "UpdateClean for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.UpdateClean(timestamp, no_notify);
            }

            Logger.Write(_rmSqlLogFilePath, "UpdateClean returned " + status);
            return status;
        }

        /// <summary>
        /// The arguments are forwarded in the order timestamp, backupServer, backupPolicy,
        /// no_notify. Callers must keep this order, since the two strings cannot be told apart by
        /// type.
        /// </summary>
        public uint UpdateBackup(string serverName, string instanceName, string databaseName, string timestamp, string backupServer, string backupPolicy, bool no_notify)
        {
            Logger.Write(_rmSqlLogFilePath, "UpdateBackup for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.UpdateBackup(timestamp, backupServer, backupPolicy, no_notify);
            }

            Logger.Write(_rmSqlLogFilePath, "UpdateBackup returned " + status);
            return status;
        }

        /// <summary>
        /// A single method covers both directions. The unmount flag is passed through, and this
        /// wrapper does not branch on it.
        /// </summary>
        public uint UpdateMountUnmount(string serverName, string instanceName, string databaseName, string timestamp, string remoteServerName, string mountBase, bool unmount, bool no_notify)
        {
            Logger.Write(_rmSqlLogFilePath, "UpdateMountUnmount for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.UpdateMountUnmount(timestamp, remoteServerName, mountBase, unmount, no_notify);
            }

            Logger.Write(_rmSqlLogFilePath, "UpdateMountUnmount returned " + status);
            return status;
        }

        /// <summary>
        /// The database name is still needed to build the RmSqlOpsNet, even though only serviceName
        /// is forwarded to the check.
        /// </summary>
        public uint CheckServiceState(string serverName, string instanceName, string databaseName, string serviceName)
        {
            Logger.Write(_rmSqlLogFilePath, "CheckServiceState for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                status = RmSqlOps.CheckServiceState(serviceName);
            }

            Logger.Write(_rmSqlLogFilePath, "CheckServiceState returned " + status);
            return status;
        }

        /// <summary>
        /// eventName is forwarded as it is. As with every other method, a failure inside
        /// RmSqlOpsNet surfaces only through the returned status or a propagated exception.
        /// </summary>
        public uint NotifyJavaGUI(string serverName, string instanceName, string databaseName, string eventName)
        {
            Logger.Write(_rmSqlLogFilePath, "NotifyJavaGUI for server: " + serverName + " instance: " + instanceName + " database: " + databaseName);

            uint status;
            using (RM.Sql.RmSqlOpsNet RmSqlOps = new RM.Sql.RmSqlOpsNet(serverName, instanceName, databaseName))
            {
                // This call is made inside the using block, so the wrapper is disposed before the
                // status is logged and returned.
                status = RmSqlOps.NotifyJavaGUI(eventName);
            }

            Logger.Write(_rmSqlLogFilePath, "NotifyJavaGUI returned " + status);
            return status;
        }
    }
}
