/*
 * Creates a virtual copy (snapshot) of a SQL Server instance or database and, when -rc is given,
 * hands that copy to a secondary server for remote copy. Validate checks the flags, stores them in
 * instance fields and resolves the cluster host. Execute must run after Validate on the same
 * object, because it reads those fields and the log path that Validate sets. Execute validates the
 * server, SQL configuration and licensing, applies the retention policy on the local or secondary
 * server, and creates the copy through RmsShared.CreateVC. On the remote path it then synchronizes
 * the remote copy group, updates the repository, sends three XML documents to the target and
 * starts rmsql.exe there. Every return after the SQL object is started closes it first.
 */
using System;
using System.IO;
using System.Collections;
using vcdbaPSlib;
using rmsql.Helper;
using System.Collections.Generic;
using System.Net.Sockets;
using Microsoft.Win32;
using RcUtilWrap;

namespace rmsql.Commands
{
    /// <summary>
    /// Options parsed by Validate are kept in fields rather than passed along, so Execute depends
    /// on Validate having already run on this same instance.
    /// </summary>
    class Create : ICmd
    {
        //Supported commands
        static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>() {
            {"s", new OptionProperties() { ArgCount = 1, Required=true }}, //SQL host = SQL Server instance
            {"i", new OptionProperties() { ArgCount = 1, Required=false }}, //SQL Server instance name
            {"d", new OptionProperties() { ArgCount = 1, Required=false }}, //DB name
            {"w", new OptionProperties() { ArgCount = 1, Required=false }}, //wait time
            {"rc", new OptionProperties() { ArgCount = 1, Required=false }}, //remote copy
            {"c", new OptionProperties() { ArgCount = 0, Required=false }}, //Create backup copy
            {"non", new OptionProperties() { ArgCount = 0, Required=false }}, //not to send email notification
        };
        //Additional options

        private string virtualserver = "";
        /// <summary>
        /// Defaults to "(local)" when -i is absent; the remote run command later leaves out -i for
        /// this value in any letter case.
        /// </summary>
        private string instance = "(local)";
        /// <summary>
        /// Empty means the whole instance; messages then name the instance instead of a database,
        /// and the registry key ends with a bare underscore.
        /// </summary>
        private string database = "";
        /// <summary>
        /// Set only by -rc; it switches Execute to the remote path: license check, lock check in
        /// the target registry, policy of the secondary server, and handoff to the target.
        /// </summary>
        private bool DisasterRecovery = false;
        /// <summary>
        /// Set only from -rc and read only on the remote path, including in its socket error
        /// message.
        /// </summary>
        private string secondaryserver;
        /// <summary>
        /// Kept as the original text so it can be passed on unchanged as -w to the remote run;
        /// empty means no -w is sent.
        /// </summary>
        private string waittime = "";
        /// <summary>
        /// Set by the presence of -c and passed straight to CreateVC.
        /// </summary>
        bool copyBackup = false;
        /// <summary>
        /// Set by -non and passed on to CreateVC, RemoveClean, UpdateClean, RemoveVirtualCopy and
        /// ApplyPolicyAndRemoveVCs.
        /// </summary>
        bool no_notify = false;
        string clusterHostName;    // The host name of the cluster node in case this is a cluster
        bool bIsCluster;           // Flag indicates if this is a windows cluster running

        /// <summary>
        /// Log path taken from RmsShared.log in Validate; Execute writes to it, which is another
        /// reason Validate must come first.
        /// </summary>
        string log;
 
        /// <summary>
        /// Returns 0 on success, the nonzero code from ValidateFlags, or ERR_RC for a bad -w. Only
        /// the first argument of each flag is read.
        /// </summary>
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint rv = 0;
            log = RmsShared.log;
            // Validate supplied options

            rv = OptionProperties.ValidateFlags(flags, _supportedFlags);
            // The lookups below index flags["s"][0] with no ContainsKey check, so they need this
            // check to have passed for the required -s flag.
            if (rv != 0)
                return rv;

            // The w flag can not be used without rc
            if (flags.ContainsKey("w") && !flags.ContainsKey("rc"))
            {
                Logger.Write(log, "[-w] option is valid only if [-rc] option is specified", (int)Verbosity.ERROR);
                return (uint)ReturnCode.ERR_RC;
            }

            // Check required options
            virtualserver = flags["s"][0];
            if (flags.ContainsKey("i")) { instance = flags["i"][0]; }
            if (flags.ContainsKey("d")) { database = flags["d"][0]; }
            if (flags.ContainsKey("rc"))
            {
                DisasterRecovery = true;
                secondaryserver = flags["rc"][0];
            }
            if (flags.ContainsKey("w"))
            {
                waittime = flags["w"][0];
                // Waittime should be between 1 - 120 seconds
                try
                {
                    // Convert.ToUInt32 throws on non-numeric text and on negative or too-large
                    // values such as "-5", and the catch reports all of these as a format error.
                    // "0" and "121" parse but fail the range test; "30" passes.
                    uint interval = Convert.ToUInt32(waittime);
                    if (interval > 120 || interval < 1)
                    {
                        Logger.Write(log, "The wait time value should be between 1 - 120\n", (int)Verbosity.ERROR);
                        return (uint)ReturnCode.ERR_RC;
                    }
                }
                catch (Exception)
                {
                    Logger.Write(log, "The input for [-w] was not in the correct format", (int)Verbosity.ERROR);
                    return (uint)ReturnCode.ERR_RC;
                }
            }
            // -c and -non take no argument, so only their presence matters.
            copyBackup = flags.ContainsKey("c");
            no_notify = flags.ContainsKey("non");

            /* Check if server is (or used to be) part of a cluster. 
             * If so, we should create cluster objects instead of plain old machine objects */
            RmsShared.ResolveClusterHost(virtualserver, ref clusterHostName, ref bIsCluster);

            // rv can only be 0 here. ResolveClusterHost has just filled clusterHostName, which
            // Execute uses as the host for the SQL object and for CreateVC.
            return rv;
        }

        /// <summary>
        /// Returns 0 on success. On failure it returns ERR_RC, 1, or a code passed up from a
        /// helper. The validation checks, the target reachability check, the registry lock and the
        /// policy all come before CreateVC, so a run that fails them ends before any copy is
        /// created.
        /// </summary>
        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            Logger.Write(log, "<<Create function called>>",(int)Verbosity.DEBUG);

            string oldest = "";
            RCObject remote = null;
            LocalObject local = null;
            SQLObject sqlobj_Source = null;
            RmSqlObject rmsql_Source = null;
            uint ret = 0;
            string policyserver = "";
            // ApplyPolicy sets this when the number of copies is over the policy limit. Locally it
            // triggers ApplyPolicyAndRemoveVCs; remotely it adds -r to the remote command.
            bool bRemoveBackup = false;
            // Filled by CreateVC. It names the new copy in the reserve file names, in every
            // cleanup call and in the remote command.
            string timestamp = "";
            // The group information is loaded before anything else, so that
            // SearchRCGroupNameByVVMember and ValidateVvBasedVolByRCGroup below work on freshly
            // loaded data.
            RcUtilWrap.RcUtilWrapper localrcutil = new RcUtilWrap.RcUtilWrapper(0, "", "");
            localrcutil.ReloadRCGroupInformation();

            bool securitycheck = true;    // The security check is always on; To shut off pass as argument and pass accordingly to PreRunCheck() function

            // These first checks return before any SQL object exists, so there is nothing to
            // close.
            ret = RmsShared.ValidateServer(virtualserver);
            if (ret != 0)
            {
                return ret;
            }

            // Checks the server, instance and database configuration through Helper.Smo; any
            // nonzero code is returned unchanged.
            ret = Helper.Smo.ValidateSqlConfig(virtualserver, instance, database, log);
            if (ret != 0)
            {
                return ret;
            }
            // The local object serves the license check, PreRunCheck and the PipeExecute of the
            // sync command.
            RmsShared.CreateLocalObject(ref local);

            // Check RC license for local machine
            if (DisasterRecovery)
            {
                // The remote copy license is checked on the local wrapper, and only when -rc was
                // given.
                if (local.localrcwrapper.CheckRCLicense() != 0)
                {
                    Logger.Write(log, "You don't have a valid license for Remote Copy", (int)Verbosity.ERROR);
                    return (uint)ReturnCode.ERR_RC;
                }
            }


            Logger.Write(log, "Server is:" + virtualserver + " Target is:" + clusterHostName, (int)Verbosity.DEBUG);
            // The SQL object is built for clusterHostName as resolved in Validate, not for the -s
            // name as typed.
            RmsShared.CreateSQLObject(clusterHostName, ref sqlobj_Source);
            // An empty data path triggers one call to SetDataPath; if that fails, the command
            // ends.
            if (sqlobj_Source.getDataPath().Equals(""))
            {
                if (sqlobj_Source.SetDataPath() != 0)
                {
                    Logger.Write(log, "Unable to Set the Data registry to the " + virtualserver,(int)Verbosity.DEBUG);
                    return (uint)ReturnCode.ERR_RC;
                }
            }

            // Only SocketException from contacting the secondary server is caught here; other
            // exceptions leave the method.
            try
            {
                if (DisasterRecovery)
                {
                    // Check the InServ level of the SQL server
                    string inservLevel = "";
                    // On the remote path, the source storage must pass this level check before the
                    // target is contacted.
                    if (!Helper.InServ.InserveLevelcheck(sqlobj_Source, ref inservLevel))
                        return (uint)ReturnCode.ERR_RC;

                    RmsShared.CheckRemoteVersion(secondaryserver);
                    Logger.Write(log, "Server is:" + virtualserver + " Target is:" + secondaryserver, (int)Verbosity.DEBUG);
                    RmsShared.CreateRCObject(secondaryserver, ref remote);   // object to establish connection to remote server
                    string remoteDataPath = "";
                    remoteDataPath = remote.getDataPath();    // path to the remote data directory
                }
            }
            catch (System.Net.Sockets.SocketException se)
            {
                // The socket error code is logged next to the target name to help tell an
                // unreachable host from a refused connection.
                Logger.Write(log, "Failed to connect to target server: " + secondaryserver + " " + se.ErrorCode + ".\n", (int)Verbosity.ERROR);
                sqlobj_Source.close();
                return (uint)ReturnCode.ERR_RC;
            }

            // A missing database name is only logged; the command continues and copies the whole
            // instance.
            if (database.Equals(""))
            {
                Logger.Write(log, "Database name is not provided\n",(int)Verbosity.DEBUG);
            }

            // For create, -s is passed as both host and server, and the security check is on;
            // mount passes the target host here instead.
            if (!RmsShared.PreRunCheck(local, virtualserver, virtualserver, instance, database, securitycheck) ||
                 !Helper.InServ.Inservecheck(sqlobj_Source, local))
            {
                return (uint)ReturnCode.ERR_RC;
            }

            // Started only after all prechecks pass. Every return from here on closes it.
            sqlobj_Source.start(arguments);  //Start the SQL object!
            Logger.Write(log, "After SQLObj start",(int)Verbosity.DEBUG);
        
            //Get Server policy.
            if (!DisasterRecovery)
            {
                // Without -rc, the policy is read on this machine, whose host name is upper-cased.
                policyserver = System.Net.Dns.GetHostName().ToUpper();
                Logger.Write(log, "Checking policy for local server: " + policyserver, (int)Verbosity.DEBUG);
            }
            else
            {
                // Disaster recovery
                // Check if there are already Remote copies started. The issue is not to have the local
                // RC jobs identified with the same ID. Remote copy does not allow using same name on same
                // base volume. If using the same remote copy group with the same remote volumes, the job will
                // fail. The registry will be locked for the duration of the copy of the snapshot to the repository
                // server only if the copy process (and not only the attempt) is remote. Every dbsnapshot is expected
                // to lock the registry and unlock it after the processes copy.
                Logger.Write(log, "Query RC status for Target: " + secondaryserver, (int)Verbosity.DEBUG);
                // The key is made of server, instance and database in upper case. For example, -s
                // sql01 -i inst1 -d sales gives SQL01_INST1_SALES. With the default "(local)"
                // instance and no -d it is SQL01_(LOCAL)_, the same as the empty-instance branch.
                string key = "";
                RegistryKey rk = null;
                if (instance.Equals(""))
                {
                    // Empty instance is the default which might be named instance or dafault instance (SQL Express)
                    // In case of empty string we'll consider default MSSQLSERVER as instance name
                    key = virtualserver.ToUpper() + "_" + "(LOCAL)" + "_" + database.ToUpper();
                }
                else
                {
                    // named instance is in use
                    key = virtualserver.ToUpper() + "_" + instance.ToUpper() + "_" + database.ToUpper();
                    
                }
                Logger.Write(log, "key : " + key, (int)Verbosity.DEBUG);
                // Search for specific base volume 
                try
                {
                    // Opens HKLM on the secondary server through the remote registry. The using
                    // block disposes only the base key; rk is a separate handle and is closed
                    // below if it was found.
                    using (RegistryKey remoteBase = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, secondaryserver))
                        rk = remoteBase.OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\" + key);
                }
                catch (Exception e)
                {
                    // If the target registry cannot be read, the state of the lock is unknown, so
                    // the command stops.
                    Logger.Write(log, "Cannot read the registry of target server [" + secondaryserver + "]: " + e.Message, (int)Verbosity.ERROR);
                    sqlobj_Source.close();
                    return (uint)ReturnCode.ERR_RC;
                }
                // The lock is the mere presence of the subkey; none of its values are read.
                if (rk == null)
                {
                    Logger.Write(log, "No registry lock. Proceed.", (int)Verbosity.DEBUG);
                }
                else
                {
                    // The message names the instance when no database was given, otherwise the
                    // database.
                    if (database.Equals(""))
                    {
                        Logger.Write(log, "Another RC job is currently running at Target server [" + secondaryserver + "] for Instance [" + instance + "]", (int)Verbosity.ERROR);
                    }
                     else
                    {
                        Logger.Write(log, "Another RC job is currently running at Target server [" + secondaryserver + "] for Database [" + database + "]", (int)Verbosity.ERROR);
                    }
                    rk.Close();
                    sqlobj_Source.close();
                    return (uint)ReturnCode.ERR_RC;
                }

                Logger.Write(log, "Check RC Policy...", (int)Verbosity.DEBUG);
                // With -rc, the secondary server's policy decides retention instead of the local
                // one.
                policyserver = secondaryserver;
                Logger.Write(log, "Checking policy for secondary server: " + policyserver, (int)Verbosity.DEBUG);
            }
            Logger.Write(log, "Checking Virtual Copy policy on server [" + policyserver + "]...\n", (int)Verbosity.NOTIFY);
            // ApplyPolicy may set oldest and bRemoveBackup; a nonzero code stops the command
            // before any copy is made.
            ret = RmsShared.ApplyPolicy(virtualserver, instance, database, policyserver, ref oldest, ref bRemoveBackup);
            if (ret != 0)
            {
                sqlobj_Source.close();
                return ret;
            }

            // CreateVC makes the copy and returns its timestamp through the ref parameter. Only a
            // return of 0 leads to the follow-up steps below.
            ret = RmsShared.CreateVC(virtualserver, database, instance, clusterHostName, copyBackup, DisasterRecovery,
                                     no_notify, ref timestamp);
            
            
            if (ret == 0)
            {
                // If this is a disaster recovery, then initiate the
                // remote run @ the remote site
                if (DisasterRecovery)
                {// '-rc' please
                    // getbaseVVsROsRWs fills base_vv, ro and rw from the snapshot info document.
                    // The sync command below pairs base_vv[i] with ro[i] by index.
                    ArrayList base_vv = new ArrayList();
                    ArrayList ro = new ArrayList();
                    ArrayList temp_ro = new ArrayList();
                    ArrayList rw = new ArrayList();
                    ArrayList sync_pair = new ArrayList();

                    string RC_groupName = "";
                    string sync = "";

                    Logger.Write(log, "Data File path: " + RmsShared.DataFilePath + "\n",(int)Verbosity.DEBUG);
                    // Built from the timestamp CreateVC returned; locally the -s name is used as
                    // typed, while the remote paths below upper-case it.
                    string snapshotinfo = RmsShared.DataFilePath + virtualserver + @"\XMLDoc\reserve\" + timestamp + "_snapshotinfo.xml";
                    Logger.Write(log, "Snapshotinfo file : " + snapshotinfo + "\n", (int)Verbosity.DEBUG);

                    Logger.Write(log, "Validating Remote Copy configuration...\n", (int)Verbosity.NOTIFY);

                    // Check the Remote copy group containing the base volumes
                    if (XmlRepository.getbaseVVsROsRWs(snapshotinfo, ref base_vv, ref ro, ref rw,
                        RmsShared.log) == (int)ReturnCode.OK)
                    {
                        // Only the first base volume is used to find the group;
                        // ValidateVvBasedVolByRCGroup below checks the whole list against it.
                        if (base_vv[0] != null)
                        {
                            if (localrcutil.SearchRCGroupNameByVVMember((string)base_vv[0], 0, ref RC_groupName) == true)
                            {
                                Logger.Write(log, "RCgroup found as " + RC_groupName, (int)Verbosity.DEBUG);

                            }
                            else
                            {
                                Logger.Write(log, "Remote Copy group for base volume [" + base_vv[0] + "] not found\n", (int)Verbosity.NOTIFY);
                                //Remove DB snapshot if RC group not found
                                if (RmsShared.RemoveClean(timestamp, virtualserver, database, instance, no_notify) == (uint)ReturnCode.ERR_OK)
                                {
                                    // The new copy is removed and the command returns ERR_RC in
                                    // both branches; only a failed removal is logged.
                                    sqlobj_Source.close();
                                    return (uint)ReturnCode.ERR_RC;
                                }
                                Logger.Write(log, "Failed to remove the [" + timestamp + "]", (int)Verbosity.NOTIFY);
                                sqlobj_Source.close();
                                return (uint)ReturnCode.ERR_RC;
                            }

                        }
                        else
                        {
                            Logger.Write(log, "Failed to retrieve base volume information from repository\n", (int)Verbosity.NOTIFY);
                            sqlobj_Source.close();
                            return (uint)ReturnCode.ERR_RC;
                        }



                        // Check the sync pair contains all the existing database files
                        // If not, do not perform the RM Disaster Recovery for the snapshot
                        // 'check_RC_volume' accepts only full path name of a SQL database file
                        // thus need to prepare the list

                        for (int i = 0; i < base_vv.Count; i++)
                            Logger.Write(log, "basevv: " + (string)base_vv[i], (int)Verbosity.DEBUG);
                        // Each base volume must be in the group; otherwise the new copy is
                        // removed, the cleanup result is ignored, and the command fails.
                        if (localrcutil.ValidateVvBasedVolByRCGroup(RC_groupName, base_vv) == false)
                        {
                            Logger.Write(log, "The volumes in the Remote Copy group are not updated",
                                (int)Verbosity.NOTIFY);
                            RmsShared.RemoveClean(timestamp, virtualserver, database, instance, no_notify);
                            sqlobj_Source.close();
                            return (uint)ReturnCode.ERR_RC;
                        }
                        else
                        {
                            Logger.Write(log, "Remote Copy group [" + RC_groupName + "] is validated successfully \n\n", (int)Verbosity.NOTIFY);
                        }

                        Logger.Write(log, "Initiating synchronization...\n", (int)Verbosity.NOTIFY);

                        // For example, group rcg1 with base volumes vv1 and vv2 and read-only
                        // copies ro1 and ro2 gives "syncrcopy rcg1 vv1:ro1 vv2:ro2 ", trailing
                        // space included.
                        sync = "syncrcopy " + RC_groupName + " ";
                        for (int i = 0; i < ro.Count; i++)
                            sync = sync + base_vv[i] + ":" + (string)ro[i] + " ";


                        Logger.Write(log, "exec: " + sync + "\n",(int)Verbosity.DEBUG);
                        // The output of the local run is only logged; success is judged only by
                        // getExitcode afterwards.
                        Logger.Write(log, local.PipeExecute(sync) + "\n", (int)Verbosity.DEBUG);
                        if (local.getExitcode() != 0)
                        {
                            Logger.Write(log, "Failed to synchronize Remote Copy group [" + RC_groupName + "]\n", (int)Verbosity.NOTIFY);

                            // Remove the VC when the arguments supplied are wrong or when the policy initiated the creation of VC.
                            Logger.Write(log, "\nPerform clean up...\n", (int)Verbosity.NOTIFY);
                            // A failed cleanup returns its own code. A successful cleanup returns
                            // 1, so the caller still sees the run as failed.
                            ret = RmsShared.RemoveClean(timestamp, virtualserver, database, instance, no_notify);
                            if (ret != 0)
                            {
                                Logger.Write(log, "Clean up failed. Please manually remove ROs for this timestamp.", (int)Verbosity.NOTIFY);
                                sqlobj_Source.close();
                                return ret;
                            }
                            else
                            {
                                Logger.Write(log, "Clean up was done successfully for this failed RC attempt.", (int)Verbosity.NOTIFY);
                                sqlobj_Source.close();
                                return 1;
                            }
                        }

                        // The repository object is created for this machine's upper-cased host
                        // name, and only after the sync succeeded.
                        RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref rmsql_Source);

                        // If the repository update fails, the new copy is removed with
                        // RemoveVirtualCopy and the update's code is returned.
                        ret = rmsql_Source.UpdateClean(virtualserver, instance, database, timestamp, no_notify);
                        if (ret != 0)
                        {
                            Logger.Write(log, "Error during updating the Repository\n", (int)Verbosity.NOTIFY);
                            rmsql_Source.RemoveVirtualCopy(virtualserver, instance, database, timestamp, no_notify);
                            sqlobj_Source.close();
                            return ret;
                        }

                        //RMSql create to the remote host.

                        try
                        {
                            // For example, -s sql01 with timestamp T gives DataFilePath +
                            // "sql01\XMLDoc\reserve\sql01_T.xml".
                            string backupdoc =
                                RmsShared.DataFilePath + virtualserver + @"\XMLDoc\reserve\" + virtualserver + "_" + timestamp + ".xml";
                            string xml = XmlRepository.GetXMLPlain(backupdoc, log);
                            Logger.Write(log, "snapshotinfo xml @" + backupdoc, (int)Verbosity.DEBUG);
                            Logger.Write(log, "snapshotinfo xml will locate @" + remote.getDataPath() + virtualserver.ToUpper()
                                + @"\XMLDoc\reserve\" + virtualserver + "_" + timestamp + ".xml", (int)Verbosity.DEBUG);

                                // The remote reserve folder is checked with verifyDir before the
                                // first of the three saves into it.
                                remote.verifyDir(remote.getDataPath() + virtualserver.ToUpper() + @"\XMLDoc\reserve\");
                                remote.saveXMLPlain(xml, remote.getDataPath() + virtualserver.ToUpper()
                                        + @"\XMLDoc\reserve\" + virtualserver + "_" + timestamp + ".xml");

                            //copy snapshotinfo.xml to the target server
                            xml = XmlRepository.GetXMLPlain(snapshotinfo, log);
                            // The snapshot info document keeps the same file name in the remote
                            // reserve folder.
                            Logger.Write(log, "backupdoc xml @" + snapshotinfo, (int)Verbosity.DEBUG);
                            remote.saveXMLPlain(xml, remote.getDataPath() + virtualserver.ToUpper()
                                    + @"\XMLDoc\reserve\" + timestamp + "_snapshotinfo.xml");


                            // Third document, for example sql01_writer_T.xml; it also keeps its
                            // name on the target.
                            string backupwriter =
                                RmsShared.DataFilePath + virtualserver + @"\XMLDoc\reserve\" + virtualserver + "_writer_" + timestamp + ".xml";
                            xml = XmlRepository.GetXMLPlain(backupwriter, log);
                            Logger.Write(log, "backupdoc xml @" + backupwriter, (int)Verbosity.DEBUG);

                            remote.saveXMLPlain(xml, remote.getDataPath() + virtualserver.ToUpper()
                                + @"\XMLDoc\reserve\" + virtualserver + "_writer_" + timestamp + ".xml");

                            // Remove local repository files
                            if (System.IO.File.Exists(snapshotinfo)) { System.IO.File.Delete(snapshotinfo); }
                            // The local documents are deleted only after all three remote saves
                            // returned, since an exception jumps straight to the catch.
                            if (System.IO.File.Exists(backupdoc)) { System.IO.File.Delete(backupdoc); }
                            if (System.IO.File.Exists(backupwriter)) { System.IO.File.Delete(backupwriter); }

                            // execute backup command in the remote host.
                            string cmd = "remoterun -rcvv \"" + (string)base_vv[0] + "\" -t \"" + timestamp + "\" -s \"" + virtualserver
                                + "\" -ps \"" + System.Net.Dns.GetHostName() + "\"";

                            // -i is omitted for an empty instance and for "(local)" in any letter
                            // case. For example, -i inst1 adds -i "inst1", but -i (LOCAL) adds
                            // nothing.
                            if (!instance.Equals("") && string.Compare(instance, "(local)", true) != 0)
                                cmd += " -i \"" + instance + "\"";
                            if (!database.Equals(""))
                                cmd += " -d \"" + database + "\"";
                            // waittime is non-empty only after passing the 1 to 120 check in
                            // Validate, so it is appended without quotes.
                            if (!waittime.Equals(""))
                                cmd += " -w " + waittime;
                            // Passes the policy's request to remove the oldest copy on to the
                            // remote side.
                            if (bRemoveBackup)
                                cmd += " -r ";
                            // Starts rmsql.exe on the secondary server with this command; the
                            // notice below only reports that the request was sent.
                            remote.backExecute("rmsql.exe", cmd);

                            // Notify user
                            Logger.Write(log, "\nA Remote Virtual Copy request has been sent to server [" + secondaryserver + "]\n", (int)Verbosity.NOTIFY);
                        }
                        catch (Exception e)
                        {
                            Logger.Write(log, e.ToString(), (int)Verbosity.DEBUG);
                            // The whole exception text is searched, so a socket error wrapped
                            // inside another exception also gets the hint about port and protocol.
                            if (e.ToString().Contains("protocol violation") || e.ToString().Contains("System.Net.Sockets.SocketException"))
                            {
                                Console.WriteLine("-You have invalid protocol setting or the agent is not started. \nMake sure all the hosts using the same port and protocol. Then restart the service to resolve this issue.");
                            }
                            Logger.Write(log, "Cannot connect ", (int)Verbosity.NOTIFY);
                            // The record was dropped above: the engine removes the snapshots from the reserve documents.
                            rmsql_Source.RemoveVirtualCopy(virtualserver, instance, database, timestamp, no_notify);
                            // Every exception in the handoff ends the same way: the copy is
                            // removed and the command returns ERR_RC.
                            sqlobj_Source.close();
                            return (uint)ReturnCode.ERR_RC;
                        }
                    }
                    else
                    {
                        // Reached when the volume lists could not be read from the snapshot info
                        // document.
                        Logger.Write(log, "Unable to retrieve the base volume name of the database (" + database + ")", (int)Verbosity.NOTIFY);
                        sqlobj_Source.close();
                        return (uint)ReturnCode.ERR_RC;
                    }
                }
                else
                {
                    // only disaster recovery is supported when -rc specified
                    if (bRemoveBackup)
                    {//exceed policy
                        Logger.Write(log,
                            "\nThe number of Virtual Copies exceed the limit specified in the policy. The oldest Virtual Copy will be removed.\n",(int)Verbosity.NOTIFY);
                        // Without -rc, an exceeded policy removes old copies here, after the new
                        // copy already exists.
                        RmsShared.ApplyPolicyAndRemoveVCs(virtualserver, instance, database, no_notify);
                    }

                }

                // ret is 0 on both paths here.
                sqlobj_Source.close();
                return ret;

            }
            else
            {
                //IF THERE IS AN ERROR REPORT IT
                if (database != "")
                {
                    Logger.Write(log, "The [" + database + "] virtual copy can not be created\n", (int)Verbosity.NOTIFY);
                }
                else
                {
                    // The comparison is case-sensitive, so -i (LOCAL) is reported as [(LOCAL)]
                    // rather than [Default].
                    if (instance.Equals("") || instance.Equals("(local)"))
                    {
                        Logger.Write(log, "Failed to Create Virtual Copy for [Default] instance\n", (int)Verbosity.NOTIFY);
                    }
                    else
                    {
                        Logger.Write(log, "Failed to Create Virtual Copy for [" + instance + "] instance\n", (int)Verbosity.NOTIFY);
                    }
                }
                // The code from CreateVC is logged and returned unchanged.
                Logger.Write(log, "error code:" + ret, (int)Verbosity.DEBUG);
                sqlobj_Source.close();
                return ret;
            }

        }


        /// <summary>
        /// Only prints help text to the console; no state is read or changed.
        /// </summary>
        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql create -s <SQL Server> [-rc <target server> [-w <waittmie>]] "
                              + "[-i <SQL instance>] [-d <database>]");

            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -i SQL instance     SQL server instance for which database belongs.");
            Console.WriteLine("                          Optional: if not specified, default instance MSSQLSERVER will be used");
            Console.WriteLine("      -d database         Optional: The database to virtual copy.");
            Console.WriteLine("      -w waittime         Optional: Wait time unit in seconds. It is set to 120 seconds by default.");
            Console.WriteLine("                          This parameter is used by remote copy service to poll for RC status");
            Console.WriteLine("                          before creating a virtual copy at the secondary site.");
            Console.WriteLine("      -rc target server   Optional: For the Remote Copy Service, a Recovery Manager SQL server located at the secondary site ");
            Console.WriteLine("                          with Recovery Manager SQL installed must be provided .");
            Console.WriteLine("");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will create a snapshot for the database test on ");
            Console.WriteLine("      SQL server (SQLServer)");
            Console.WriteLine("");
            Console.WriteLine("              RMSql create -s SQLServer -d test");
            Console.WriteLine("");
            Console.WriteLine("      The following command will create a snapshot for the database test on ");
            Console.WriteLine("      Virtual SQL server(SQLVirtualServer) on a cluster ");
            Console.WriteLine("");
            Console.WriteLine("              RMSql create -s SQLVirtualServer -d test");
            Console.WriteLine("");
            Console.WriteLine("      Use quotes (\"\") for names that include spaces.");
            Console.WriteLine("\nExample:");
            Console.WriteLine("              RMSql create -s host -d \"db 123\"");
            Console.WriteLine("");
            Console.WriteLine("      The following command will create a RC for the database test on ");
            Console.WriteLine("      Virtual SQL server(SQLVirtualServer) on a cluster to a secondary site server SecondaryServer");
            Console.WriteLine("");
            Console.WriteLine("              RMSql create -s SQLVirtualServer -d test -rc Secondaryserver");
        }
    }
}
