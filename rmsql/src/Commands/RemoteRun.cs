/*
 * Creates read-only copies of every source volume in a remote-copy group once the group reports
 * "Synced", then records the copy in the repository. Validate copies the command-line flags into
 * instance fields and Execute reads only those fields, so Validate must run first on the same
 * instance. Execute marks RC on, finds the group that holds the -rcvv volume, names one new copy
 * per source volume from its creation time plus the -t timestamp, and polls the group status. When
 * the group is synced it creates the copies, undoing earlier ones if one fails, updates the
 * repository, optionally prunes old copies under -r, and marks RC off.
 */
using rmsql.Helper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using vcdbaPSlib;
using RcUtilWrap;
using VcdbaUtils;
using rmsql;

namespace rmsql.Commands
{
    class RemoteRun : ICmd
    {
        /// <summary>
        /// Flag table checked by ValidateFlags: -s and -ps are required with one value each, -r and
        /// -non take no value and act as switches, and the rest are optional with one value.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>
         {
             
            { "s", new OptionProperties{ 
                ArgCount = 1, 
                Required = true
            } },   
             { "i", new OptionProperties{ 
                ArgCount = 1, 
                Required = false
            } },   
            { "d", new OptionProperties{ 
                ArgCount = 1, 
                Required = false
            } },   
            { "ps", new OptionProperties{ 
                ArgCount = 1, 
                Required = true
            } },   
            { "rcvv", new OptionProperties{ 
                ArgCount = 1, 
                Required = false
            } },   
            { "t", new OptionProperties{ 
                ArgCount = 1, 
                Required = false
            } },   
            { "w", new OptionProperties{ 
                ArgCount = 1, 
                Required = false
            } },   
            { "r", new OptionProperties{ 
                ArgCount = 0, 
                Required =false
            } },             
            { "non", new OptionProperties{ 
                ArgCount = 0, 
                Required =false
            } }           
         };
        /// <summary>
        /// These fields hold the parsed flags between Validate and Execute, and empty strings mean
        /// the flag was absent.
        /// </summary>
        string virtualserver = "";
        /// <summary>
        /// Used as the instance name whenever -i is not given.
        /// </summary>
        string instance = "(local)";
        string database = "";
        string timestamp = "";
        string primaryserver = "";
        string waittime = "";
        string rcgroupvv = "";
        private bool no_notify = false;
        private bool shouldRemoveVC = false;   

        string log = "";

        /// <summary>
        /// Returns the ValidateFlags code on a table mismatch, CMD_ERROR on a bad timestamp,
        /// otherwise SUCCESS.
        /// </summary>
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint status = 0;
            log = RmsShared.log;
            status = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (status != 0)
                return status;

                        
            // -s and -ps are marked Required in the table, so they are read without a ContainsKey
            // check once ValidateFlags returned 0.
            virtualserver = flags["s"][0];
            if (flags.ContainsKey("i"))
                instance = flags["i"][0];

            if (flags.ContainsKey("d"))
                database = flags["d"][0];

            primaryserver = flags["ps"][0];
            if (flags.ContainsKey("t"))
                timestamp = flags["t"][0];
            // The timestamp is later placed inside the braced command string that creates each
            // copy, so braces, brackets, ';', '$', quotes, backslashes and whitespace are
            // rejected. For example, "-t ab;c" fails here, while an absent -t leaves "" and
            // passes.
            if (timestamp.IndexOfAny(new char[] { '{', '}', '[', ']', ';', '$', '"', '\\', ' ', '\t', '\r', '\n' }) >= 0)
            {
                Logger.Write(log, "The input for [-t] contains characters that are not allowed\n", LogLevel.INFO);
                return RmsCliConsts.CMD_ERROR;
            }
            if (flags.ContainsKey("rcvv"))
                rcgroupvv = flags["rcvv"][0];
            if (flags.ContainsKey("w"))
                waittime = flags["w"][0];
            // Both switches are set only by the presence of the flag.
            no_notify = flags.ContainsKey("non");

            //flag for option '-r'
            shouldRemoveVC = flags.ContainsKey("r");
            
            return RmsCliConsts.SUCCESS;
            
        }


        /// <summary>
        /// Returns CMD_ERROR when the group is not found, a copy cannot be created, or an exception
        /// is raised. Otherwise it returns the repository update code, which the pruning result
        /// replaces under -r only when the update succeeded.
        /// </summary>
        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            RCObject RemoteServerobject = null;
            SQLObject sqlobj = null;
            RmSqlObject rmSqlObject = null;
            uint rtn = 0;
            // Group information is reloaded before any group lookup, so the searches below see
            // current data.
            RcUtilWrapper rc = new RcUtilWrapper(0, "", "");
            rc.ReloadRCGroupInformation();
            VcdbaUtilsWrapper myvcdbautil = new VcdbaUtilsWrapper();
            int retstatus = -1;
            // sqlobj is built for the -s server and is closed on every exit path.
            RmsShared.CreateSQLObject(virtualserver, ref sqlobj);

            StringBuilder outputstr = new StringBuilder();
            StringBuilder errorstr = new StringBuilder();
            string[] results = new String[32];

            //rcgroup
            string status = "";
            string rcgroup = "";
                                    
            // vv_list holds source volume names and vv_list_final holds the new copy names at the
            // same index, so entry i of one pairs with entry i of the other.
            ArrayList vv_list = new ArrayList();
            ArrayList vv_list_final = new ArrayList();
            
            // Set to 1 when the group is missing or its status query fails, which stops the wait
            // loop and skips copy creation.
            int terminate = 0;

            Logger.Write(log,"<<REMOTERUN>>\n",LogLevel.INFO);
            // RC is switched on before any work. Every later exit switches it off again with the
            // same server, instance, database and timestamp.
            RmsShared.SetRCOn(virtualserver, instance,database, timestamp);
          
            Logger.Write(log,"Server is:" + virtualserver + " Target is:" + primaryserver,LogLevel.DEBUG);
            //1. connect to remote server
            RmsShared.CreateRCObject(primaryserver, ref RemoteServerobject);

            //2. create snapshot
            //find RC group
            //find original vv list
            
            try
            {
                rc.SearchRCGroupNameByVVMember(rcgroupvv, 1, ref rcgroup);
                // An empty name after the search means no group contains the -rcvv volume.
                if (rcgroup.Equals(""))
                {
                    Logger.Write(log, "-Couldn't find RC group\n", LogLevel.INFO);
                    sqlobj.close();
                    terminate = 1;
                    rtn = RmsCliConsts.CMD_ERROR;
                }
                else
                {
                    rc.QuerySourceVvListByRCGroup(rcgroup, ref vv_list);
                    Logger.Write(log,"rcgroup : " + rcgroup + " rcgroupvv: " + rcgroupvv + " vv counts: " + vv_list.Count,LogLevel.INFO);
                    
                    for(int i=0; i < vv_list.Count ; i++)
                    {
                        Logger.Write(log, "<<vvlist>> : " + (string)vv_list[i], LogLevel.INFO);
                        Logger.Write(log,"output : " + outputstr.ToString(), LogLevel.INFO);
                        string showvvCmd = "";
                        string newVVName = "";
                        showvvCmd = "showvv -d " + (string)vv_list[i];
                        // ExecCmd2 appends the command output to outputstr, so the buffers are
                        // emptied at the end of each pass to keep outputs from running together.
                        myvcdbautil.ExecCmd2(0, showvvCmd, outputstr, errorstr, "", "", ref retstatus);
                        newVVName = outputstr.ToString();

                        Logger.Write(log, newVVName, LogLevel.DEBUG);
                        string VvCreationTime = "";
                        
                        // The output is split on commas, spaces, newlines and tabs, and the token
                        // after one that contains "CreationTime" is taken. For example,
                        // "CreationTime 12345" with -t T1 gives "rc12345_ro_T1". If no token
                        // matches, the name is "rc_ro_T1". If several tokens match, the last one
                        // wins.
                        results = newVVName.Split(new char[] { ',', ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int ii = 0; ii < results.Length; ii++)
                        {
                            if (results[ii].Contains("CreationTime"))
                            {
                                Logger.Write(log, "found:" + results[ii], LogLevel.DEBUG);
                                ii++;
                                Logger.Write(log, "found:" + results[ii], LogLevel.DEBUG);
                                VvCreationTime = results[ii];
                            }
                        }
                        newVVName = "rc" + VvCreationTime + "_ro_" + timestamp;

                        Logger.Write(log,newVVName,LogLevel.INFO);
                        vv_list_final.Add(newVVName);

                        outputstr.Remove(0, outputstr.Length);
                        errorstr.Remove(0, errorstr.Length);
                    }
                    for(int i=0; i < vv_list_final.Count; i++)
                    {
                        Logger.Write(log,"New VV will be named. " + (string)vv_list_final[i] ,LogLevel.INFO);
                    }
                    //sleep 2 mins by default or the given wait time
                    int thwaittime = 120000;                               
                    // -w is in seconds. For example, -w 30 gives 30000 ms. A non-numeric value
                    // makes Int32.Parse throw, and the catch below turns that into CMD_ERROR.
                    if (!waittime.Equals(""))
                        thwaittime = (Int32.Parse(waittime) * 1000);                

                    // The sleep runs before each status check, so at least one full wait always
                    // passes. The loop repeats until the status is exactly "Synced" or a query
                    // fails.
                    do
                    {
                        Thread.Sleep(thwaittime);

                        if (rc.QueryRCGroupStatus2(rcgroup, 1, ref status))
                        {
                            Logger.Write(log,"status: " + status +"\n",LogLevel.INFO);
                        }
                        else
                        {
                            Logger.Write(log,"RCGroup: [" +rcgroup + "] not valid\n",LogLevel.INFO);
                            terminate = 1;
                        }                    
                    }
                    while ((!(status.Equals("Synced"))) && (terminate == 0));
                    if(terminate == 0)
                    {
                        for (int i = 0; i < vv_list_final.Count; i++)
                        {
                            string exportCmd = "";
                            // Creates a read-only copy of source volume i under new name i.
                            exportCmd = "Tpd::rtpd {creategroupsv -ro " + (string)vv_list[i] + ":" + (string)vv_list_final[i] + "}";
                            
                            Logger.Write(log, "COMMAND:" + exportCmd, LogLevel.DEBUG);
                            myvcdbautil.ExecCmd2(0, exportCmd, outputstr, errorstr, "", "", ref retstatus);
                            // On a failure, only the copies made for indices before i are removed,
                            // because copy i was not created. retstatus is then reused by each
                            // removal, and a failed removal is only logged. RC is switched off
                            // here because this path returns before the common cleanup.
                            if (retstatus != 0)
                            {
                                for (int ii = 0; ii < i; ii++)
                                {
                                    Logger.Write(log, "REMOVE", LogLevel.DEBUG);
                                    exportCmd = "Tpd::rtpd {removevv " + (string)vv_list_final[ii] + "}";
                                    Logger.Write(log, "COMMAND:" + exportCmd, LogLevel.DEBUG);
                                    myvcdbautil.ExecCmd2(0, exportCmd, outputstr, errorstr, "", "", ref retstatus);
                                    if (retstatus != 0)
                                    {
                                        Logger.Write(log, "Problem at removing " + (string)vv_list_final[ii], LogLevel.DEBUG);
                                    }
                                }
                                RmsShared.SetRCOff(virtualserver, instance, database, timestamp, "1");
                                sqlobj.close();
                                return RmsCliConsts.CMD_ERROR;                            
                            }
                        }
                        Logger.Write(log,"UPDATE repository",LogLevel.DEBUG);
                        // The repository object is created for the local host name, upper-cased,
                        // and not for the -s server.
                        RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref rmSqlObject);
                        rtn = rmSqlObject.UpdateCreate(virtualserver, instance, database, timestamp, rcgroup, no_notify);
                                          
                        // A failed repository update is logged and its code kept; with -r the pruning
                        // result is returned only when the update succeeded.
                        if (rtn != RmsCliConsts.SUCCESS)
                        {
                            Logger.Write(log, "Error during updating the Repository\n", LogLevel.INFO);
                        }

                        //remove the oldest VCs according to the policy, if specified
                        if (shouldRemoveVC)
                        {
                            Logger.Write(log, "\nThe number of Virtual Copies exceed the limit specified in the policy. The oldest Virtual Copy will be removed.\n", LogLevel.INFO);
                            uint policyrtn = RmsShared.ApplyPolicyAndRemoveVCs(virtualserver, instance, database, no_notify);
                            if (rtn == RmsCliConsts.SUCCESS)
                                rtn = policyrtn;
                        }
                        
                        // Switches RC off on the success path. The cleanup after the try block
                        // switches it off again.
                        RmsShared.SetRCOff(virtualserver, instance, database, timestamp, "1");
                        
                    }//normal status synced
                }
            }
            catch (Exception e)
            {
                // Any exception in the group, copy or repository steps, including a bad -w value,
                // is logged and becomes CMD_ERROR.
                Logger.Write(log, e.Message, LogLevel.INFO);
                rtn = RmsCliConsts.CMD_ERROR;
            }
            sqlobj.close();

            //make sure RC unlocked
            try
            {
                // This runs for every path that reaches the end, including after an exception. A
                // failure here is only logged and does not change the returned code.
                RmsShared.SetRCOff(virtualserver, instance, database, timestamp, "1");
            }
            catch (Exception e)
            {
                Logger.Write(log, "RC crash: " + e.Message, LogLevel.INFO);
            }
            return rtn;
        }

        /// <summary>
        /// Prints nothing for this command.
        /// </summary>
        public void Usage()
        {
        }
    }
}
