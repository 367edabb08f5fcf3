/*
 * Backs up a SQL Server database through NBU by way of a virtual copy. Validate turns the
 * command-line flags into fields, and Execute then runs its checks, creates or reuses a virtual
 * copy, mounts it on the target server and starts an NBU backup of it. Execute checks the servers,
 * the SQL configuration, the NBU installation and any given timestamp before it changes anything.
 * It then records the job under a registry key per server, instance, database and timestamp, and
 * writes the bpstart_notify and bpend_notify scripts with command lines that name this copy. A
 * failed backup triggers backupcleanup; a started one copies the policy's include file and reports
 * where its progress log is.
 */
using System;
using System.Collections.Generic;
using vcdbaPSlib;
using Microsoft.Win32;
using rmsql.Helper;
using System.Net;
using System.Xml.XPath;

namespace rmsql.Commands
{
    /// <summary>
    /// Validate must be called before Execute on the same instance, because Execute and
    /// ValidateNBUInstallation read only the fields that Validate fills, including the log path.
    /// </summary>
    class Backup : ICmd
    {
        /// <summary>
        /// These option values keep their defaults when the optional flags are absent. For example,
        /// with no -i the instance stays "(local)", and with no -t the timestamp stays empty, which
        /// makes Execute create a new virtual copy.
        /// </summary>
        string virtualserver = "";
        string instance = "(local)";
        string database = "";
        string timestamp = "";
        bool retain = false;
        string targetserver = "";
        string policyname = "";
        string nbubkupserver = "";
        string nbuschedule = "";
        bool copyBackup = false;
        private bool no_notify = false;
        /// <summary>
        /// Maps each accepted flag to its argument count and whether it is required. Flags s, p, u
        /// and M are required. "t" and "r" are both optional here, so their mutual exclusion is
        /// enforced in Validate instead.
        /// </summary>
        private static Dictionary<String, OptionProperties> _supportedFlags = new Dictionary<String, OptionProperties>()
        {
            { "s", new OptionProperties{ ArgCount = 1, Required = true} },
            { "i", new OptionProperties{ ArgCount = 1, Required = false} },
            { "d", new OptionProperties{ ArgCount = 1, Required = false} },
            { "t", new OptionProperties{ ArgCount = 1, Required = false} },
            { "r", new OptionProperties{ ArgCount = 0, Required = false} },
            { "ts",new OptionProperties{ ArgCount = 1, Required = false} },
            {"p", new OptionProperties{ ArgCount = 1, Required = true} },
            { "u", new OptionProperties{ ArgCount = 1, Required = true} },
            {"M", new OptionProperties{ArgCount = 1, Required = true}},
            {"c", new OptionProperties{ArgCount = 0, Required = false}},
            {"non", new OptionProperties{ArgCount = 0, Required = false}}
        };

        #region ICmd Members
        
        /// <summary>
        /// Registry.GetValue takes a full key name that starts with the hive, so this path includes
        /// HKEY_LOCAL_MACHINE rather than being opened through Registry.LocalMachine.
        /// </summary>
        const string REG_NBU_PATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\VERITAS\NetBackup\CurrentVersion";
        /// <summary>
        /// Filled by RmsShared.ResolveClusterHost in Validate; Execute passes clusterHostName on to
        /// CreateVC.
        /// </summary>
        string clusterHostName;
        bool bIsCluster;
        /// <summary>
        /// Log path copied from RmsShared.log at the start of Validate; every Logger.Write in this
        /// class writes to it.
        /// </summary>
        string log;

        /// <summary>
        /// Returns 0 on success and nonzero otherwise. Any failure from ValidateFlags is passed
        /// back unchanged, and a -t given together with -r returns 1.
        /// </summary>
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint ret = 0;
            log = RmsShared.log;

            ret = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (ret != 0)
                return ret;
            // Flags s, p, u and M are indexed directly here, which would throw
            // KeyNotFoundException if one were missing. This relies on a zero result from
            // ValidateFlags meaning the required flags are present.
            virtualserver = flags["s"][0];

            if (flags.ContainsKey("i"))
                instance = flags["i"][0];
            if (flags.ContainsKey("d"))
                database = flags["d"][0];
            if (flags.ContainsKey("t"))
                timestamp = flags["t"][0];
            // The target server is upper-cased, and it falls back to this machine's host name, so
            // that it is written to the registry as "backuphost" in the same case on either path.
            if (flags.ContainsKey("ts"))
                targetserver = flags["ts"][0].ToUpper();
            else
                targetserver = System.Net.Dns.GetHostName().ToUpper();
            retain = flags.ContainsKey("r");
            policyname = flags["p"][0];
            nbuschedule = flags["u"][0];
            nbubkupserver = flags["M"][0];
            copyBackup = flags.ContainsKey("c");
            no_notify = flags.ContainsKey("non");
            
            // A retention policy only makes sense for a copy that this run creates. An existing
            // timestamp combined with -r is therefore rejected before any cluster lookup.
            if (!timestamp.Equals("") && retain)
            {
                Logger.Write(log, "\n-r retain parameter can not be used on an existing timestamp.\n\n", Logger.WARN);
                return 1;
            }

            RmsShared.ResolveClusterHost(virtualserver, ref clusterHostName, ref bIsCluster);
            return 0;
        }

        /// <summary>
        /// Returns 0 once the NBU backup has been started; otherwise it returns the first nonzero
        /// code from a check or step. Each step's result gates the next one, so nothing is created
        /// or mounted until every check has passed.
        /// </summary>
        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            bool securitycheck = true;
            LocalObject lobj = null;
            SQLObject sqlobj = null;
            vcdbaPSlib.RmSqlObject rmsqlobj = null;
            string script = "";
            uint ret = 0;
            string xmlView;
            string nbuscript = "";
            string nbumasterhint = "";
            bool createVC = false;
            bool mount = false;
            string NBUtype = "";
            RegistryKey skey;
            string regkey;
            string mountpoint = "";
            string basereg = @"SOFTWARE\ZENTETRA\VCDBA_SQL\BACKUP\";

            //can Ping with Server
            ret = RmsShared.ValidateServer(virtualserver);
            if (ret != 0)
                return ret;

            // validate SQL Server connection and SQL instance name
            ret = Smo.ValidateSqlConfig(virtualserver, instance, database, log);
            if (ret != 0)
                return ret;
            
            // The target server is validated separately from the SQL server because the copy is
            // mounted and backed up there; by default it is this machine.
            ret = RmsShared.ValidateServer(targetserver);
            if (ret != 0)
                return ret;

            // can use Ping to test the connectivity
            ret = RmsShared.PingServer(nbubkupserver);
            if (ret != 0)
                return ret;

            //create objects
            RmsShared.CreateLocalObject(ref lobj);
            // sqlobj and rmsqlobj are bound to the target server. From here on, every return first
            // calls sqlobj.close().
            RmsShared.CreateSQLObject(targetserver, ref sqlobj);
            RmsShared.CreateRmSqlObject(targetserver, ref rmsqlobj);

            Logger.Write(log, "<<Backup function called>>", Logger.INFO);

            // When an existing timestamp is given, PreRunCheck skips its SQL Server security check.
            // The timestamp itself is checked by ValidateTimestamp further down.
            if (!timestamp.Equals(""))
                securitycheck = false;
            //Pre Run check
            if (RmsShared.PreRunCheck(lobj, targetserver, virtualserver, instance, database, securitycheck)==false || (InServ.Inservecheck(sqlobj, lobj) == false))
            {
                sqlobj.close();
                return 1;
            }

            // validate NBU installation and configuration
            NBUtype = sqlobj.isNBUinstalled();
            // NBUtype is the string reported by sqlobj.isNBUinstalled(). ValidateNBUInstallation
            // treats null as not installed and accepts only the master server and client values.
            ret = ValidateNBUInstallation(NBUtype, targetserver, nbubkupserver);
            if (ret != 0)
            {
                sqlobj.close();
                return ret;
            }

            //timestamp validation
            if (!timestamp.Equals(""))
            {
                ret = RmsShared.ValidateTimestamp(virtualserver, database, timestamp, true);
                if (ret != 0)
                {
                    sqlobj.close();
                    return ret;
                }
            }

            //check if any backup job is running at the current database
            if (IsBackupJobRunning(virtualserver, database, instance, log))
            {
                Logger.Write(log, "-There is a backup job running at the current database.\n", Logger.WARN);
                sqlobj.close();
                return 1;
            }

            //create VC
            if (timestamp.Equals(""))
            {
                //if retain is used, apply old retention policy
                if (retain)
                {
                    bool expireVC_result = false;
                    string oldest = "";
                    // The policy is applied for this machine's host name rather than targetserver.
                    // Only a positive result aborts the run.
                    ret = RmsShared.ApplyPolicy(virtualserver, instance, database, Dns.GetHostName().ToUpper(), ref oldest, ref expireVC_result);
                    if (ret > 0)
                    {
                        sqlobj.close();
                        return ret;
                    }
                }

                //virtual copy
                ret = RmsShared.CreateVC(virtualserver, database, instance, clusterHostName, copyBackup, false, no_notify, ref timestamp);
                if (ret != 0)
                {
                    Logger.Write(log, "Error during create Virtual Copy\n", Logger.WARN);
                    sqlobj.close();
                    return ret;
                }
                createVC = true;
            }

            //create reg settting
            skey = Registry.LocalMachine.OpenSubKey(basereg + virtualserver.ToUpper());
            if (skey == null)
            {
                Logger.Write(log, "Create all the Backup registry information", Logger.INFO);
                skey = Registry.LocalMachine.CreateSubKey(basereg + virtualserver.ToUpper());
            }
            skey.Close();

            // Example: server "sqlvs", instance "(local)", database "test_db" and timestamp
            // "020405162103" give the key basereg + "SQLVS\(LOCAL)@@TEST_DB\020405162103". The
            // timestamp part is not upper-cased.
            regkey = basereg + virtualserver.ToUpper() + @"\" + instance.ToUpper() + @"@@" + database.ToUpper() + @"\" + timestamp;

            skey = Registry.LocalMachine.OpenSubKey(regkey, true);
            // An existing key for this exact timestamp is taken as a backup already in progress.
            // Otherwise CreateSubKey creates the key, together with any missing parent keys.
            if (skey == null)
            {
                Logger.Write(log, "Creating the backup registry for " + timestamp, Logger.INFO);
                skey = Registry.LocalMachine.CreateSubKey(regkey);
            }
            else
            {
                Logger.Write(log, "Backup process in progress for timestamp [" + timestamp + "] \n", Logger.WARN);
                skey.Close();
                sqlobj.close(); 
                return 1;
            }

            skey.SetValue("createVC", createVC);
            skey.SetValue("retain", retain);
            // "mount" is written as false first, so a failure during mounting leaves false in the
            // registry. It is rewritten after Mount sets it by ref.
            skey.SetValue("mount", mount);
            skey.SetValue("policy", policyname);
            skey.SetValue("nbuserver", nbubkupserver);
            skey.SetValue("nbuschedule", nbuschedule);
            skey.SetValue("backuphost", targetserver);

            //mount VC
            ret = RmsShared.Mount(sqlobj, timestamp, virtualserver, targetserver, mountpoint, database, instance,RmsShared.DataFilePath, no_notify, ref mount);
                if (ret > 0)
                {
                    Logger.Write(log, "Error during mounting Virtual Copy " + timestamp + "\n", Logger.WARN);
                    RmsShared.backupcleanup(sqlobj, timestamp, virtualserver, targetserver, database, instance, false, no_notify);
                    skey.Close();
                    sqlobj.close();
                    return ret;
                }

            skey.SetValue("mount", mount);
            skey.Close();

            RmsShared.CopyWriterXml(timestamp, virtualserver, sqlobj);

             RmsShared.CopyRepositoryXml(virtualserver, sqlobj);


            //step: Prepare bpend_notify
            nbumasterhint = "-r ";
            nbuscript = "postbackup -r";
            // The -ts passed to postbackup is the target server where the copy is mounted.
            script = "postbackup -s \"" + virtualserver + "\" -ts \"" + targetserver + "\" -t " + timestamp;
              
            if (!database.Equals(""))
            {
                script = script + " -d \"" + database + "\"";
            }
            if (!instance.Equals("") && string.Compare(instance, "(local)", true) != 0)
            {
                script = script + " -i " + instance;
            }
            script += " " + nbumasterhint;
            //newbpend_notify.bat file change here
            Logger.Write(log, "changing the file", Logger.INFO);
            // Passes the old-to-new file names, nbuscript and the built command line to
            // XmlRepository.change. The resulting bpend_notify.bat in the install path is then
            // read back as text.
            XmlRepository.change("newbpend_notify.bat", "bpend_notify.bat", nbuscript, script, log);
            xmlView = XmlRepository.GetXMLPlain(RmsShared.InstallPath + "bpend_notify.bat",log);
           
            Logger.Write(log, "Bpend_notify.bat @" + RmsShared.InstallPath, Logger.INFO);
            Logger.Write(log, "Bpend_notify.bat will locate @" + sqlobj.getDataPath() + virtualserver.ToUpper()+@"\bpend_notify.bat",Logger.INFO);

            // The script is saved under the target's data path, in a folder named after the
            // upper-cased virtual server. For example, sqlvs gives <data
            // path>SQLVS\bpend_notify.bat.
            sqlobj.saveXMLPlain(xmlView, sqlobj.getDataPath() + virtualserver.ToUpper()+@"\bpend_notify.bat");


            //step: Prepare bpstart_notify
            string script1 = "";
            // The bpstart line carries the same server, timestamp, database and instance values as
            // the postbackup line, but it has no -ts option and no trailing -r.
            if (!database.Equals(""))
            {
                script1 = "bpstart -s \"" + virtualserver + "\" -t " + timestamp+" -d \""+database +"\"";
            }
            else
            {
                script1 = "bpstart -s \"" + virtualserver + "\" -t " + timestamp;
            }
            if (!instance.Equals("") && string.Compare(instance, "(local)", true) != 0)
            {
                script1 = script1 + " -i " + instance;
            }
            // Third argument for the bpstart_notify change, passed as it stands.
            nbuscript = "2.2.4";

            //newbpstart_notify.bat file change here
            Logger.Write(log, "changing the file", Logger.INFO);
            XmlRepository.change("newbpstart_notify.bat", "bpstart_notify.bat", nbuscript, script1, log);
            
            xmlView = XmlRepository.GetXMLPlain(RmsShared.InstallPath + "bpstart_notify.bat",log);
            Logger.Write(log, "bpstart_notify.bat @" + RmsShared.InstallPath, Logger.INFO);
            Logger.Write(log, "bpstart_notify.bat will locate @" + sqlobj.getDataPath() + virtualserver.ToUpper() + @"\bpstart_notify.bat",Logger.INFO);
           sqlobj.saveXMLPlain(xmlView, sqlobj.getDataPath() + virtualserver.ToUpper() + @"\bpstart_notify.bat");


            //run NBU backup
            Logger.Write(log, "\nBacking up Virtual Copy [" + timestamp + "]...\n", Logger.HIGHLIGHT);
            // Starts the NBU backup for the named policy, schedule and master server. Codes 230
            // and 237 are reported as a missing policy and a missing schedule, as the messages
            // below state.
            ret = rmsqlobj.CreateBackup(virtualserver, instance, database, timestamp, policyname, nbuschedule, nbubkupserver);
            if (ret != 0)
            {
                if (ret == 230)
                {
                    Logger.Write(log, "The policy [" + policyname + "] does not exist\n", Logger.WARN);
                }
                else if (ret == 237)
                {
                    Logger.Write(log, "The schedule [" + nbuschedule + "] does not exist\n", Logger.WARN);
                }
                else if (ret == 25) // NBU errorcode[25]: called for IP address NBU couldn't connect to
                {
                    Logger.Write(log, "Failed to connect to NBU master server [" + nbubkupserver.ToUpper() + "] \n", Logger.WARN);
                }
                else 
                { 
                    Logger.Write(log, "Failed to backup Virtual Copy [" + timestamp + "]\n", Logger.WARN);
                    Logger.Write(log, "Result: " + ret + "\n", Logger.INFO); 
                }

                //cleanup
                Logger.Write(log, "Cleaning up...\n", Logger.INFO);
                // A failed cleanup is only logged. The method still returns the backup's own error
                // code.
                if(rmsql.Helper.RmsShared.backupcleanup(sqlobj, timestamp, virtualserver, targetserver, database, instance, false,no_notify)!=0)
                {
                    Logger.Write(log, "Error while cleaning up backup " + timestamp + "\n", Logger.INFO);
                }

                sqlobj.close();

                return ret;
            }
            else
            {
                //merge the backup log up the the current log
                nbuscript = sqlobj.getNBUincludesFile();
                NBUtype = sqlobj.isNBUinstalled();
                if (NBUtype.Contains("Client") == true)
                {
                    nbuscript = nbuscript + policyname + ".inc";
                }
                else{
                    nbuscript = nbuscript + policyname + @"\includes";
                }
                Logger.Write(log, "Include file is located at " + nbuscript + "\n", Logger.HIGHLIGHT);

                if(sqlobj.FileExist(nbuscript)==true)
                {
                    xmlView = sqlobj.GetXMLPlain(nbuscript);
                    // The include file is copied only if it exists on the target. The copy is
                    // named after the upper-cased server, but the instance and database keep their
                    // original case, e.g. SQLVS_inst1_test_db_includes.
                    XmlRepository.saveXMLPlain(xmlView, RmsShared.DataFilePath + virtualserver.ToUpper() + "_" + instance + "_" + database + "_includes",log);
                }

                string backupname = virtualserver+"_";
                // As in the script building above, "(local)" in any case is the default instance.
                if (instance.Equals("") || string.Compare(instance, "(local)", true) == 0)
                    backupname+="MSSQLSERVER";
                else
                    backupname += instance;
                string NBUsuccessbackup = backupname;
                    NBUsuccessbackup+="_" + database + "_" + timestamp;

                string NBUfile = RmsShared.InstallPath+"log\\NBUlog\\" + NBUsuccessbackup + ".log";
                Logger.Write(log, "The NBU backup process has started\n", Logger.HIGHLIGHT);
                Logger.Write(log, "To monitor the backup progress you can check the progress log " + NBUfile + "\n", Logger.HIGHLIGHT);

                sqlobj.close();

                // A 0 return means the NBU backup process has been started; its progress is shown
                // in the log file named above.
                return 0;
            }
        }

        /// <summary>
        /// is the job running
        /// </summary>
        /// <param name="virtualserver"></param>
        /// <param name="database"></param>
        /// <param name="instance"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        private static bool IsBackupJobRunning(string virtualserver, string database, string instance, string log)
        {
            RegistryKey skey;
            Logger.Write(log, "<<IsBackupJobRunning>>", Logger.INFO);
            Logger.Write(log, "Is Back Up Job Running ", Logger.INFO);
            // With no database, the key ends in "@@", which matches how Execute builds the key
            // when database is empty.
            if (!database.Equals(""))
            {
                skey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + virtualserver.ToUpper() + @"\" + instance.ToUpper() + @"@@" + database.ToUpper());
            }
            else
            {
                skey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + virtualserver.ToUpper() + @"\" + instance.ToUpper() + @"@@");
            }
            if (skey != null)
            {
                skey.Close();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 0 only when NBU is installed, bpbackup exits with 144, and the type-specific
        /// check passes. The policy name and schedule used in the master-server check come from the
        /// fields set in Validate, not from parameters.
        /// </summary>
        private uint ValidateNBUInstallation(string NBUtype, string targetserver, string nbubkupserver)
        {
            string parameter;
            string buf;
            string nbuinstallpath = "";

            parameter = "-p";

            Logger.Write(log, targetserver.ToUpper() + " Veritas Netbackup Installation Checking...", Logger.HIGHLIGHT);

            if (NBUtype == null)
            {
                Logger.Write(log, "FAILED\n\n", Logger.HIGHLIGHT);
                Logger.Write(log, "Target server " + targetserver + " does not have Veritas Netbackup installed\n", Logger.HIGHLIGHT);
                return 1;
            }
            else
            {
                Logger.Write(log, "PASSED!!\n\n", Logger.HIGHLIGHT);
            }

            // An exception from exec is only logged. The decision that follows reads
            // RmsShared.exitcode either way.
            try
            {
                buf = RmsShared.exec("bpbackup.exe", parameter, 0);
                Logger.Write(log, "Backup validation result:" + buf, Logger.INFO);
            }
            catch (Exception)
            {
                Logger.Write(log, "bpbackup ERROR:\n", Logger.HIGHLIGHT);
            }

            if (RmsShared.exitcode == 144)
            {
                Logger.Write(log, "Bpbackup is validated.", Logger.INFO);
            }
            else
            {
                // Exit code 9009 is reported as bpbackup not being found on PATH. Any other code
                // besides 144 is reported as a general NBU fault.
                if (RmsShared.exitcode == 9009)
                {
                    Logger.Write(log, "We were NOT able to validate your Veritas Netbackup.\n", Logger.HIGHLIGHT);
                    Logger.Write(log, "Please make sure (NBU installation directory)\\Veritas\\NetBackup\\bin is in your PATH environment variable.\n", Logger.HIGHLIGHT);
                    return 1;
                }

                Logger.Write(log, "Your Veritas Netbackup is NOT functioning properly.\n", Logger.HIGHLIGHT);
                Logger.Write(log, "Please check your NBU configuration.\n", Logger.HIGHLIGHT);
                return 1;
            }

            // On a master server, the policy and schedule are checked only when -M names this
            // machine, compared without regard to case. For a different master server, this branch
            // passes with no further check.
            if (NBUtype.Equals("NetBackup Master Server"))
            {
                if (String.Compare(nbubkupserver, Environment.MachineName, true) == 0)
                {
                    // INSTALLDIR is used as a direct prefix of "NetBackup\bin\...", so the value
                    // must end with a path separator for the command path to be valid.
                    nbuinstallpath = (string)Registry.GetValue(REG_NBU_PATH, "INSTALLDIR", null);
                    if (nbuinstallpath == null)
                    {
                        Logger.Write(log, "\nNBU registry error.\n", Logger.HIGHLIGHT);
                        return 1;
                    }
                    
                    // A zero exit means the policy exists. The schedule is then checked with a
                    // substring search of the listing output, and a nonzero exit is reported as a
                    // missing policy.
                    buf = RmsShared.exec(nbuinstallpath + "NetBackup\\bin\\admincmd\\bpplsched.exe", policyname + " -M " + nbubkupserver + " -L", 0);
                    if (RmsShared.exitcode == 0)
                    {
                        if (!buf.Contains(nbuschedule))
                        {
                            Logger.Write(this.log, "The policy [" + policyname + "] and schedule [" + nbuschedule + "] pair you specified do not exist", Logger.HIGHLIGHT);
                            return 1;
                        }
                        Logger.Write(this.log, "The policy [" + policyname + "] and schedule [" + nbuschedule + "] check complete\n", Logger.HIGHLIGHT);  
                    }
                    else
                    {
                        Logger.Write(log, "The policy [" + policyname + "] does not exist\n", Logger.HIGHLIGHT);
                        return 1;
                    }
                }
            }
            else if (NBUtype.Equals("NetBackup Client"))
            {
                nbuinstallpath = (string)Registry.GetValue(REG_NBU_PATH, "INSTALLDIR", null);
                if (nbuinstallpath == null)
                {
                    Logger.Write(log, "\nNBU registry error.\n", Logger.HIGHLIGHT);
                    return 1;
                }
                Logger.Write(log, "\nNBU Connectivity Test...", Logger.HIGHLIGHT);
                // Checks that this client can reach the master server. This exec gets 60000 as its
                // third argument, where the bpbackup and bpplsched calls pass 0. Exit codes 25 and
                // 48 get their own messages, and any other nonzero code is reported as an invalid
                // master server.
                buf = RmsShared.exec(nbuinstallpath + "NetBackup\\bin\\bpclntcmd.exe", "-get_remote_host_version " + nbubkupserver, 60000);
                if (RmsShared.exitcode == 0)
                {
                    Logger.Write(log, "PASS\n\n", Logger.HIGHLIGHT);
                }
                else
                {
                    if (RmsShared.exitcode == 25)
                    {
                        Logger.Write(log, "FAIL\n\n", Logger.HIGHLIGHT);
                        Logger.Write(log, "Cannot connect to [" + nbubkupserver.ToUpper() + "]; socket error.\n\n", Logger.HIGHLIGHT);
                        return 1;
                    }
                    else if (RmsShared.exitcode == 48)
                    {
                        Logger.Write(log, "FAIL\n\n", Logger.HIGHLIGHT);
                        Logger.Write(log, "Unable to connect to Master Server [" + nbubkupserver.ToUpper() + "]\n\n", Logger.HIGHLIGHT);
                        return 1;
                    }
                    else
                    {
                        Logger.Write(log, "FAIL\n\n", Logger.HIGHLIGHT);
                        Logger.Write(log, "Invalid Master Server [" + nbubkupserver.ToUpper() + "]\n\n", Logger.HIGHLIGHT);
                        return 1;
                    }
                }
            }
            else
            {
                Logger.Write(log, "Recovery Manager for SQL does NOT support this particular NetBackup model.", Logger.HIGHLIGHT);
                return 1;
            }
            return 0;
        }

        #endregion

        #region ICmdHelp Members

        /// <summary>
        /// Prints the command syntax, the options and an example to the console.
        /// </summary>
        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql backup -s <SQL Server> [-i <SQL instance>] [-d <database>] ");
            Console.WriteLine("                   [-t <timestamp> | -r ] [-ts <Target Server>]");
            Console.WriteLine("                    -p <policyName> -u <fullScheduleName> -M <masterServer>");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -i SQL instance     SQL server instance for which database belongs.");
            Console.WriteLine("                          Optional: if not specified, default instance MSSQLSERVER will be used");
            Console.WriteLine("      -d database         Optional: The database to virtual copy.");
            Console.WriteLine("      -t timestamp        The timestamp of virtual copy to backup");
            Console.WriteLine("                          Optional: Without <-t timestamp> specified, a point-in-time");
            Console.WriteLine("                                    virtual copy will be created for backup purpose,");
            Console.WriteLine("                                    and then removed after backup completed.");
            Console.WriteLine("      -r                  Optional: Retain the virtual copy created when without -t option");
            Console.WriteLine("      -ts                           Target Server to do the backup");
            Console.WriteLine("                          Optional: use current server name as default");
            Console.WriteLine("      -p policyName       NBU Policy name");
            Console.WriteLine("      -u fullScheduleName Name of schedule for a full backup");
            Console.WriteLine("      -M masterServer     NBU master server name");
            Console.WriteLine("");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will do a backup of virtual copy 020405162103 whose data has currently been mounted to drives i:\\ and j:\\ ");
            Console.WriteLine("");
            Console.WriteLine("             RMSql backup -s inst1 -d test_db -t 020405162103 -p test -u full -M host1 ");
            Console.WriteLine("");
            Console.WriteLine("      Use quotes (\"\") where spaces are included.");
            Console.WriteLine("");
        }

        #endregion

    }
}
