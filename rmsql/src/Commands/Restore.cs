/*
 * Implements the restore command and, in a second namespace, the command-line parser that builds
 * the flag dictionary each command reads. Validate turns flags into fields and picks the target
 * server: -ts if given, otherwise the host resolved from -s, or the local host when -M asks for a
 * NetBackup media restore. Execute validates the server and timestamp, runs pre-checks, connects,
 * and takes one of three paths: media restore via RestoreFromBackup, volume restore with -snap, or
 * file copy restore. Each path ends in RmSqlObject.Restore on the target server. On a cluster,
 * instance-level and volume restores first require the SQL service to be offline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using rmsql.Helper;
using vcdbaPSlib;

namespace rmsql.Commands
{
    class Restore : ICmd
    {
        private string virtualserver = "";
        /// <summary>
        /// Execute and RestoreFromBackup treat this value, or an empty string, as the default
        /// instance and map it to MSSQLSERVER.
        /// </summary>
        private string instance = "(local)";
        private string database = "";
        private string timestamp = "";
        private bool no_notify = false;
        /// <summary>
        /// Filled in by Validate. It is upper-cased when it comes from -ts or from the local host
        /// name.
        /// </summary>
        private string targetserver = "";
        private string policyname = "";
        /// <summary>
        /// A non-empty value, from -M, selects the media restore path in both Validate and Execute.
        /// </summary>
        private string nbubkupserver = "";
        /// <summary>
        /// Required whenever -M is given, because Validate rejects a media restore without -a.
        /// </summary>
        private string alterLocation = "";
        private bool snaprestore = false;
        /// <summary>
        /// Set only through ResolveClusterHost, which runs only when neither -ts nor -M is given;
        /// otherwise it stays false.
        /// </summary>
        bool bIsCluster = false;
        /// <summary>
        /// Created in Execute and used by RestoreFromBackup, so RestoreFromBackup can only run
        /// after Execute has created and started it.
        /// </summary>
        private SQLObject SQLObj = null;

        /// <summary>
        /// Flag table for ValidateFlags. -s and -t are required, -snap and -non are bare switches,
        /// and the rest take one value each. Flag names are matched case-sensitively, so -M is
        /// distinct from -m.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>
        {
            {"s",new OptionProperties{ArgCount = 1, Required = true}},
            {"i",new OptionProperties{ArgCount = 1, Required = false}},
            {"d",new OptionProperties{ArgCount = 1, Required = false}},
            {"t",new OptionProperties{ArgCount = 1, Required = true}},
            {"ts",new OptionProperties{ArgCount = 1, Required = false}},
            {"p",new OptionProperties{ArgCount = 1, Required = false}},
            {"M",new OptionProperties{ArgCount = 1, Required = false}},
            {"a",new OptionProperties{ArgCount = 1, Required = false}},
            {"snap",new OptionProperties{ArgCount = 0, Required = false}},
            {"non",new OptionProperties{ArgCount = 0, Required = false}}
    };
        private string log;
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint l_ret = 0;
            log = RmsShared.log;


            // A failure code from ValidateFlags is returned as-is, before any field is set.
            l_ret = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (l_ret != 0)
                return l_ret;


            virtualserver = flags["s"][0];
            if (flags.ContainsKey("i"))
                instance = flags["i"][0];
            if (flags.ContainsKey("d"))
                database = flags["d"][0];
            timestamp = flags["t"][0];

            if (flags.ContainsKey("M"))
                nbubkupserver = flags["M"][0];

            if (flags.ContainsKey("p"))
                policyname = flags["p"][0];

            snaprestore = flags.ContainsKey("snap");
            no_notify = flags.ContainsKey("non");
            if (flags.ContainsKey("a"))
                alterLocation = flags["a"][0];

            // Picks the target. For example, "-s sqlclus -M master" without -ts targets the local
            // host. "-s sqlclus" alone lets ResolveClusterHost fill targetserver and bIsCluster
            // from the -s name.
            if (flags.ContainsKey("ts"))
                targetserver = flags["ts"][0].ToUpper();
            else
            {
                //if NBU media restore, target server to perform restore is current server
                if (nbubkupserver.Equals(""))
                {

                    RmsShared.ResolveClusterHost(virtualserver, ref targetserver,ref bIsCluster);
                }
                else
                {
                    targetserver = Dns.GetHostName().ToUpper();
                }

            }

            // This check runs after every field is set, so a rejected media restore still leaves
            // the fields filled.
            if (!nbubkupserver.Equals(""))
            {
                //need alternate location for NBU restore
                if (!(flags.ContainsKey("a")))
                {
                    Logger.Write(log, "No alternate restore location [-a] specified.\n", 1);
                    return 1;
                }
            }

            return 0;
        }


        /// <summary>
        /// Runs the restore. The order is validate server, check timestamp, pre-run checks,
        /// connect, then branch; every return after SQLObj is created releases it first.
        /// </summary>
        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
           


            // Becomes true only for a database-level file copy restore; it decides whether
            // PreRunCheck runs its security check.
            bool securitycheck = false;
            LocalObject localObj = null;
            RmSqlObject rmsqlObjRemote = null;
            RmSqlObject rmsqlObjLocal = null;

            uint l_ret = 0;
            string copyInstance = "";
            string copyDatabase = "";
            uint serviceState = 0;
            bool unmount = false;
            int mountCount = 0;

            //Check IsCluster
            // Note when this program is spawned by the JSE, the parent flags, ( i.e S and I values, will not be passed 
            //as command line params thats why if the command is build_cmd then cluster will be true => ignore unmount-mount stuff
            bool bClusterInstance = (!snaprestore && database.Equals("") && bIsCluster);

            Logger.Write(log, "<<Restore function called>>", 0);




            //if the target server does not exist, l_ret will be non-zero
            l_ret = RmsShared.ValidateServer(targetserver);
            if (l_ret != 0)
                return l_ret;

            RmsShared.CreateLocalObject(ref localObj);
            RmsShared.CreateSQLObject(targetserver, ref SQLObj);
            // This target-bound RmSqlObject is used for the cluster service check.
            RmsShared.CreateRmSqlObject(targetserver, ref rmsqlObjRemote);
            RmsShared.CreateRmSqlObject(Dns.GetHostName().ToUpper(), ref rmsqlObjLocal);

            //For Flat File and Volume restore
            //we need to bring the database offline since we need to
            //drop/clear the databases when doing files copy or volume restore operation
            //Do not set Database Offline when restoring from backup

            bool needDBOff = nbubkupserver.Equals("");

            // Every field Validate derived feeds this check. A failure here closes SQLObj, which
            // is created just above, and returns the code unchanged.
            l_ret = RmsShared.ValidateTimestamp(virtualserver, database, timestamp, needDBOff);

            if (l_ret != 0)
            {
                SQLObj.close();
                return l_ret;
            }


            // Whether PreRunCheck runs the SQL Server security check
            if (!snaprestore && !database.Equals("") && nbubkupserver.Equals(""))
                securitycheck = true;


            // securitycheck is set only for a database-level file copy restore.
            if (!RmsShared.PreRunCheck(localObj, targetserver, virtualserver, instance, database, securitycheck) ||
                !InServ.Inservecheck(SQLObj, localObj))
            {
                SQLObj.close();
                return 1;
            }

            // Just to connect SQL server
            SQLObj.start(arguments);

            Logger.Write(log, "After SQLObj start", 0);
            // Media restore leaves Execute here. It skips the cluster service check, the mount
            // logic and the final cluster reminder.
            if (!nbubkupserver.Equals(""))
            {
                // restore from backup
                // get the NBU repository for this server

                Logger.Write(log, "Performing Restore from backup for [" + timestamp + "] ...\n\n", 1);
                l_ret = RestoreFromBackup();

                SQLObj.close();

                return l_ret;
            }
            // Declared outside the branch so the closing "please online" message can name the same
            // service.
            string service_string = "";
            // Example: -i inst yields service MSSQL$inst, while "(local)" or an empty instance
            // yields MSSQLSERVER.
            if (bIsCluster && (database.Equals("") || snaprestore))
            {
                // The service has to be down before performing the restore (e.g. cannot do
                // file copy restore while the files are being opened by SQL Server)
                Logger.Write(log, "Checking SQL Service...\n", 0);
                // Determine service
                if (instance.Equals("") || instance.Equals("(local)"))
                    service_string = "MSSQLSERVER";
                else
                    service_string = "MSSQL$" + instance;

                serviceState = rmsqlObjRemote.CheckServiceState(targetserver,"","",service_string);
                Logger.Write(log, "We need to pull for MSSQL Service(s) status and force user to take service resource(s) offline manually before continuing...\n",0);
                // A non-zero state is read as "service down" and lets the restore go on. Zero is
                // read as "running", and the command stops with 1 so the user can take the
                // resource offline.
                if (serviceState != 0)
                {
                    //we can continue...
                    Logger.Write(log, "\nSQL Service is DOWN...\n",0);
                    Logger.Write(log, "\nWe are good to go...\n", 0);

                }
                else
                {
                    Logger.Write(log, "\nThe SQL Server [" + service_string + "] is currently up and running...\n", 1);
                    Logger.Write(log, "Please Offline the SQL Server [" + service_string + "] using the Failover Cluster Manager\n", 1);
                    SQLObj.close();
                    return 1;
                }
            }

            if (snaprestore)
            {
                Logger.Write(log, "Kim: Volume Restore...\n", 0);
                //before restore is called, all the writer XMLs and SnapshotInfo.xml <space separated volume names onlineList> need to be copied 

                // restoring a snapshot which is mounted is not allowed
                Logger.Write(log, "\nPerforming Volume Restore for [" + timestamp + "] ...\n", 1);

                // The returned string decides the outcome. An empty string means not mounted, so
                // the restore proceeds. "False" means the timestamp is not in the repository. Any
                // other value means the copy is mounted. The last two cases end with 1.
                string sErrRet = XmlRepository.MountServer(timestamp, virtualserver, Dns.GetHostName().ToUpper(), ref copyInstance, ref copyDatabase, log, ref mountCount);
                if (sErrRet.Equals(""))
                {
                    //virtualCopy is not mounted
                    Logger.Write(log, "This snapshot is NOT mounted. Continue", 0);
                }
                
                else
                {
                    if(sErrRet.Equals("False"))
                    {
                        //doesn't exist in repository
                        Logger.Write(log, "Virtual Copy [" + timestamp + "] not found in repository.\n", 1);
                        SQLObj.close();
                        return 1;
                    }
                    Logger.Write(log, "\nThis snapshot is currently mounted.\n", 1);
                    Logger.Write(log, "Please unmount it before issuing Volume Restore.\n", 1);
                    SQLObj.close();
                    return 1;
                }
                // The snapshot info XML is copied before Restore and deleted afterwards whatever
                // Restore returns.
                RmsShared.CopySnapshotInfoXml(timestamp, virtualserver, SQLObj);
                Logger.Write(log, "Syncing Volumes. Please wait...\n\n", 1);
                // A fresh RmSqlObject for the target replaces the earlier one right before
                // Restore.
                RmsShared.CreateRmSqlObject(targetserver, ref rmsqlObjRemote);
                l_ret = rmsqlObjRemote.Restore(virtualserver,
                    instance,
                    database,
                    timestamp,
                    alterLocation,
                    nbubkupserver,
                    bIsCluster, 
                    snaprestore);

                // The Restore result is kept in l_ret and becomes the command's return value after
                // the cluster reminder.
                if (l_ret != 0)
                {
                    Logger.Write(log, "Failed to restore [" + timestamp + "]\n", 1);
                }
                else
                {
                    Logger.Write(log, "Volume Restore for Virtual Copy [" + timestamp + "] completed successfully\n", 1);
                }
                RmsShared.DeleteSnapshotInfoXml(timestamp, virtualserver, SQLObj);
            }
            else
            {
                Logger.Write(log, "\nPerforming File Copy Restore for [" + timestamp + "] ...\n", 1);






                //For a qual target, SQL Name -s IS different than computer name
                if (!database.Equals(""))
                {
                    l_ret = RmsShared.ValidateServer(virtualserver);
                    if (l_ret != 0)
                    {
                        SQLObj.close();
                        return l_ret;
                    }

                    l_ret = Smo.ValidateSqlConfig(virtualserver, instance, database, log);
                    if (l_ret != 0)
                    {
                        SQLObj.close();
                        return l_ret;
                    }


                  
                }
                //when we are doing the "File Copy" restore, we need to mount as read-only first
     

                //The reason is because "restore" function uses RESTORE FILELISTONLY to
                //locate the FULL, Differential and Log Backups
                //RESTORE FILELISTONLY needs to read the database.
                //If the database is online & not accessible, the read statements fails.
                l_ret = RmsShared.Mount(SQLObj,
                    timestamp,
                    virtualserver,
                    targetserver,
                    "",
                    database,
                    instance,
                    RmsShared.DataFilePath,
                    no_notify,
                    ref unmount);
                
                if (l_ret != 0)
                {
                    SQLObj.close();
                    return l_ret;
                }
                Logger.Write(log, "Copying Files. Please wait...\n", 1);
                // As with the volume path, the writer XML is staged before Restore and removed
                // afterwards regardless of the result.
                RmsShared.CopyWriterXml(timestamp, virtualserver, SQLObj);

                RmsShared.CreateRmSqlObject(targetserver, ref rmsqlObjRemote);
                l_ret = rmsqlObjRemote.Restore(virtualserver,
                    instance,
                    database,
                    timestamp,
                    alterLocation,
                    nbubkupserver,
                    bIsCluster,
                    snaprestore);
                if (l_ret != 0)
                {
                    Logger.Write(log, "Failed to restore [" + timestamp + "]\n", 1);
                }
                else
                {
                    Logger.Write(log, "File Copy Restore for Virtual Copy [" + timestamp + "] completed successfully\n", 1);
                }

                RmsShared.DeleteWriterXml(timestamp, virtualserver, SQLObj);

                // A failed UnMount is only logged at level 0 and does not change l_ret, so the
                // Restore result is still what is returned.
                if (unmount)
                {
                    uint u = RmsShared.UnMount(SQLObj, timestamp, virtualserver, targetserver, database, instance, no_notify);
                    if (u != 0)
                    {
                        Logger.Write(log, "Error after UnMount...\n", 0);
                    }
                }

            }
            
            // Same condition as the service check above, so the reminder appears only when the
            // service had to be offline.
            if (bIsCluster && (database.Equals("") || snaprestore))
            {
                //we just need to make sure the customer brings the service back up...
                Logger.Write(log, "\nPlease Online the SQL Server [" + service_string + "] using the Failover Cluster Manager\n", 1);
            }
            SQLObj.close();
            return l_ret;
        }

        public void Usage()

        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql restore -s <SQL Server> [-i <instance>] [-d <database>] <-t timestamp> [-ts <target server>]");
            Console.WriteLine("                    [-M <masterServer>] [-a <altLocation>] [-snap] ");

            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs");
            Console.WriteLine("      -i SQL instance     SQL server instance for which database belongs");
            Console.WriteLine("                          Optional: if not specified, default instance MSSQLSERVER will be used");
            Console.WriteLine("      -d database         The database of virtual copy");
            Console.WriteLine("                          Optional: if not specified, instance-level restore will be performed");
            Console.WriteLine("      -t timestamp        The timestamp of virtual copy to restore");
            Console.WriteLine("      -ts target server   Target Server to perform restore (for Media Restore only)");
            Console.WriteLine("                          Optional: use current server name as default");
            Console.WriteLine("      -M masterServer     NBU master server name");
            Console.WriteLine("                          Optional: if not specified, restore from virtual copy will be performed");
            Console.WriteLine("      -a altLocation      Optional: Alternate restore location");
            Console.WriteLine("      -snap               Optional: Perform volume promote restore");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("\nExample:\n");
            Console.WriteLine("      Media Restore using NBU");
            Console.WriteLine("");
            Console.WriteLine("           RMSql restore -s server1 -i inst -d testdb -t 020405162103 -M server1 ");
            Console.WriteLine("           RMSql restore -s server1 -i inst -d testdb -t 020405162103 -M server1 -a J:\\ ");
            Console.WriteLine("");
            Console.WriteLine("      Filecopy Restore (instance level, database level)");
            Console.WriteLine("");
            Console.WriteLine("           RMSql restore -s server1 -i inst -t 020405162103 ");
            Console.WriteLine("           RMSql restore -s server1 -i inst -d testdb -t 020405162103 ");
            Console.WriteLine("");
            Console.WriteLine("      Volume Restore   (instance level, database level)");
            Console.WriteLine("");
            Console.WriteLine("           RMSql restore -s server1 -i inst -t 020405162103 -snap ");
            Console.WriteLine("           RMSql restore -s server1 -i inst -d testdb -t 020405162103 -snap ");
            Console.WriteLine("");
            Console.WriteLine("      Use quotes (\"\") where spaces are included.");
            Console.WriteLine("");
        }

        /// <summary>
        /// Performs the media restore path, called only from Execute after SQLObj is started. It
        /// needs NetBackup on the target and copies the NBU repository XML for the -s server from
        /// the local data folder into the target's data path. It then calls Restore on the target.
        /// On success it only reports where the NBU progress log will be written.
        /// </summary>
        uint RestoreFromBackup()
        {
            //First get NBU repository for master server

            string repFileName;
            string repFolder;
            string doc;
            uint retVal;
            RmSqlObject rmsqlObjRemote = null;
            string out_log, out_log_remote;
            
             
            RmsShared.CreateRmSqlObject(targetserver, ref rmsqlObjRemote);

            Logger.Write(log, "Restoring from Media\n", 0);
            Logger.Write(log, "Restoring [" + timestamp + "] from backup\n", 1);

            //Check NBU installed on target machine

            string buObj = SQLObj.isNBUinstalled();
            buObj = SQLObj.isNBUinstalled();

            // A null result means NetBackup was not found; control then falls to the final message
            // and returns 1.
            if (buObj != null)
            {
                //Load the XMl - copy it to the target machine if it is different from the source

                repFileName = virtualserver.ToUpper() + "_SQLNBUBackupRepository.xml";
                repFolder = RmsShared.DataFilePath + virtualserver.ToUpper() + "\\";

                if (!File.Exists(repFolder + repFileName))
                {
                    Logger.Write(log, "NBU repository file cannot be found: " + repFolder + repFileName + "\n", 1);
                    return 1;

                }

                //need to do this in case we are restoring to an alternate instance or to an alternate database and did not install rms agent in the target
                //current server
                SQLObj.verifyDir(SQLObj.getDataPath() + virtualserver.ToUpper());
                
                doc = XmlRepository.GetXMLPlain(repFolder + repFileName, log);

                Logger.Write(log, "NBU repository document xml @" + repFolder, 0);
                Logger.Write(log, "NBU repository document xml will locate @" + SQLObj.getDataPath() + "\\" + virtualserver.ToUpper() + repFileName, 0);

                // Writes the plain XML to the target data path plus the upper-cased server folder,
                // where the restore can find it.
                SQLObj.saveXMLPlain(doc, SQLObj.getDataPath() + virtualserver.ToUpper() + "\\" + repFileName);

                retVal = rmsqlObjRemote.Restore(virtualserver,
                    instance,
                    database,
                    timestamp,
                    alterLocation,
                    nbubkupserver,
                    bIsCluster, 
                    snaprestore);
                if (retVal != 0)
                {
                    Logger.Write(log, "Failed to restore [" + timestamp + "] from backup result:" +retVal, 0);
                    // Two specific return codes add a hint about the -a destination before the
                    // general failure line. The code itself is returned unchanged.
                    if (retVal == 0xC1330016)
                    {
                        Logger.Write(log, "Destination file already exists. Please specify a different restore location and try the operation again.\n", 1);
                    }
                    else if (retVal == 0xC1330017)
                    {
                        Logger.Write(log, "The specified restore destination is invalid. Please specify a valid destination folder and try the operation again.\n", 1);
                    }
                    Logger.Write(log, "Failed to restore [" + timestamp + "] from backup\n", 1);

                    return retVal;
                }
                else
                {
                    //Calculate the location of the log
                    //<MasterServerName>_<InstanceName>_<DBName>_<Timestamp>.log
                    out_log = virtualserver + "_";
                    if (instance.Equals("") || instance.Equals("(local)"))
                        out_log += "MSSQLSERVER";
                    else
                        out_log += instance;

                    out_log += "_" + database + "_" + timestamp;

                    // The log path is built under InstallPath + "log\NBUlog\" and only reported to
                    // the user; nothing here waits on it.
                    out_log_remote = RmsShared.InstallPath + "log\\NBUlog\\" + out_log + ".log";
                    Logger.Write(log, "The NBU restore process has started. To monitor the restore progress you " +
                        "can check the progress log [" + out_log_remote + "]\n", 1);

                    

                    return 0;
                }

            }
            Logger.Write(log, "Target server " + targetserver + " does not have Veritas Netbackup installed\n", 1);
            return 1;
        }


    }
}

namespace rmsql
{
    /// <summary>
    /// Splits raw arguments into a command, an optional subcommand and a flag dictionary. Each
    /// command's Validate and Execute read that dictionary.
    /// </summary>
    class CommandLine
    {
        private string[] _args;
        public string Cmd { get; set; }

        public string SubCmd { get; set; }

        public Dictionary<string, List<string>> Flags { get; set; }

        /// <summary>
        /// Tokens starting with - or / open a flag, and later plain tokens become its values until
        /// the next flag. Plain tokens before any flag fill Cmd and then SubCmd, both lower-cased;
        /// a third such token overwrites SubCmd. Example: "restore -s srv1 -t 0204 -snap" gives Cmd
        /// "restore", s=[srv1], t=[0204], snap=[].
        /// </summary>
        public void Parse(string[] args)
        {
            var current = "";
            _args = args;
            // Every Parse call starts from empty state, so an earlier parse leaves nothing behind.
            Flags = new Dictionary<string, List<string>>();
            Cmd = "";
            SubCmd = "";

            foreach (var arg in _args)
            {
                // Blank tokens are skipped, which also keeps arg[0] below from failing on an empty
                // string.
                if (arg.Trim() == "")
                {
                    continue;
                }

                // Once any flag has been seen, current is non-empty, so later plain tokens can
                // never become Cmd or SubCmd.
                if (current == "" && (arg[0] != '-' && arg[0] != '/'))
                {
                    if (Cmd == "")
                        Cmd = arg.ToLower();
                    else
                        SubCmd = arg.ToLower();
                    continue;
                }
                else if (arg[0] == '-' || arg[0] == '/')
                {
                    // Only the leading character is dropped and case is kept, so "/snap" and
                    // "-snap" share a key while "-M" and "-m" do not.
                    current = arg.Substring(1);
                    if (Flags.ContainsKey(current))
                    {
                        // A repeated flag discards its earlier values; only the last occurrence
                        // and its values survive.
                        Flags.Remove(current);
                    }
                    var val = new List<string>();
                    Flags.Add(current, val);

                    continue;
                }
                else if (current.Length != 0)
                {
                    // The flag was added when it was opened, so this test normally holds and the
                    // token is appended.
                    if (Flags.ContainsKey(current))
                    {
                        Flags[current].Add(arg);
                    }
                    else
                    {
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Echoes the parse result to the console and the shared log. The command line is logged at
        /// level 1, and each flag and value at level 0.
        /// </summary>
        public void PrintParsedOutput()
        {
            Console.WriteLine("Command {0} SubCommand {1} ", Cmd, SubCmd);
            Logger.Write(RmsShared.log, "Command " + Cmd + " SubCommand " + SubCmd, 1);
            foreach (var KVP in Flags)
            {

                var val = KVP.Value;
                Console.WriteLine("Flag " + KVP.Key + " values count " + val.Count);
                Logger.Write(RmsShared.log, "Flag " + KVP.Key + " values count " + val.Count, 0);
                for (var i = 0; i < val.Count; ++i)
                {
                    Console.WriteLine(val[i]);
                    Logger.Write(RmsShared.log, val[i], 0);
                }

            }

        }





    }
}
