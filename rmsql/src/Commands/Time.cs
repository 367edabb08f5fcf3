/*
 * Reads or sets two timeout values, a backup timeout and a promote timeout, in the HKLM registry
 * of a chosen Windows host. Validate parses -s, -prt and -bkt into fields, and Execute uses only
 * those fields, so Validate must run first on the same instance. Execute writes each timeout that
 * is non-zero as a DWORD. When both timeouts are zero, it logs the stored values instead.
 */
using rmsql.Helper;
using System;
using System.Collections.Generic;
using System.Net;

using vcdbaPSlib;
using VcdbaUtils;
using RcUtilWrap;

using rmsql;

namespace rmsql.Commands
{
    class Time : ICmd
    {
        /// <summary>
        /// All three flags are optional and take one value each.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>
         {
             
            { "s", new OptionProperties{ 
                ArgCount = 1, 
                Required = false
            } },   
             { "prt", new OptionProperties{ 
                ArgCount = 1, 
                Required = false
            } },   
             { "bkt", new OptionProperties{ 
                ArgCount = 1, 
                Required = false
            } },   
         };

        string virtualserver = "";
        /// <summary>
        /// Zero means the flag was not given. An explicit 0 is treated the same way, so nothing is
        /// written and the current values are shown.
        /// </summary>
        private uint backupTimeout = 0;
        private uint promoteTimeout = 0;

        private string log = "";

        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint status = RmsCliConsts.SUCCESS;
            log = RmsShared.log;
            // A "?" subcommand returns CMD_ERROR before any flag is checked.
            if (subCmd == "?")
            {
                return RmsCliConsts.CMD_ERROR;
            }

            // Flags are checked against the table only when at least one flag is present.
            if (flags.Count != 0)
            {
                status = OptionProperties.ValidateFlags(flags, _supportedFlags);
                if (status != RmsCliConsts.SUCCESS)
                    return status;
            }

            // Without -s, the local machine name is used. Either name is upper-cased before it is
            // used.
            if (flags.ContainsKey("s"))
                virtualserver = flags["s"][0].ToUpper();
            else
                virtualserver = Dns.GetHostName().ToUpper();

            // uint.Parse throws on text, on negative numbers such as "-5", and on values above
            // uint.MaxValue. Every such case ends as CMD_ERROR.
            try
            {
                if (flags.ContainsKey("bkt"))
                    backupTimeout = uint.Parse(flags["bkt"][0]);

                if (flags.ContainsKey("prt"))
                    promoteTimeout = uint.Parse(flags["prt"][0]);
            }
            catch (Exception)
            {
                Logger.Write(log, "The input for [-bkt] or [-prt] was not in the correct format", LogLevel.INFO);
                return RmsCliConsts.CMD_ERROR;
            }

            // The accepted ranges are 0–120 for -bkt and 0–720 for -prt. For example, -bkt 121 is
            // rejected. When both values are out of range, only the backup message is logged.
            if (backupTimeout < 0 || backupTimeout > 120)
            {
                Logger.Write(log, "Backup query time value should be between 1 - 120\n", LogLevel.INFO);
                return RmsCliConsts.CMD_ERROR;
            }
            else if (promoteTimeout < 0 || promoteTimeout > 720)
            {
                Logger.Write(log, "Promote query time value should be between 1 - 720\n", LogLevel.INFO);
                return RmsCliConsts.CMD_ERROR;
            }

            return RmsCliConsts.SUCCESS;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            uint status = 0;

            // The host is checked before any registry connection is attempted.
            status = RmsShared.ValidateServer(virtualserver);
            if (status != RmsCliConsts.SUCCESS)
                return status;

            // The remote registry is opened even for the local host name. The subkey is opened
            // writable because SetValue needs write access.
            Microsoft.Win32.RegistryKey rootRegistryKey = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, virtualserver);
            Microsoft.Win32.RegistryKey RMSqlRoot = rootRegistryKey.OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL", true);

            // A missing subkey returns null rather than throwing, so the root key is closed here
            // before returning.
            if (RMSqlRoot == null)
            {
                Logger.Write(log, "Could not open the RM SQL registry key, please check the installation ", LogLevel.INFO);
                rootRegistryKey.Close();
                return RmsCliConsts.CMD_ERROR;
            }

            if (backupTimeout != 0)
            {
                // The backup value is in minutes and the promote value in seconds, as the log
                // messages state.
                RMSqlRoot.SetValue("BackupTimeout", backupTimeout, Microsoft.Win32.RegistryValueKind.DWord);
                Logger.Write(log, "Updated the BackupTimeout for server " + virtualserver + " to " + backupTimeout + " minutes. \n", LogLevel.INFO);
            }

            if (promoteTimeout != 0)
            {
                RMSqlRoot.SetValue("PromoteTimeout", promoteTimeout, Microsoft.Win32.RegistryValueKind.DWord);
                Logger.Write(log, "Updated the PromoteTimeout for server " + virtualserver + " to " + promoteTimeout + " seconds. \n", LogLevel.INFO);
            }

            // The values are only shown when neither flag was given. A value never written shows
            // its default (30 seconds, 5 minutes).
            if (backupTimeout == 0 && promoteTimeout == 0)
            {
                Logger.Write(log, "-The promote time out is " + RMSqlRoot.GetValue("PromoteTimeout", 30).ToString() + " seconds. \n", LogLevel.INFO);
                Logger.Write(log, "-The backup time out is " + RMSqlRoot.GetValue("BackupTimeout", 5).ToString() + " minutes. \n", LogLevel.INFO);
            }
            // Both keys are closed on the success path, with the subkey closed first.
            RMSqlRoot.Close();
            rootRegistryKey.Close();
            return RmsCliConsts.SUCCESS;

        }

        /// <summary>
        /// The examples assume the defaults of 30 seconds and 5 minutes that Execute shows for
        /// values that were never written.
        /// </summary>
        public void Usage()
        {
            Console.WriteLine("\nUsage:");
            Console.WriteLine("      RMSql.exe timeconfig [-s <WindowsHost>] [<-prt promotetime>] [<-bkt backuptime]");

            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s   WindowsHost  Optional: Specify a Windows Host where Recovery Manager is installed (default is local host)");
            
            //timeout
            Console.WriteLine("      -prt promotetime  Optional: Promote Time to query the status (default is 30 seconds) ");
            Console.WriteLine("      -bkt backuptime   Optional: Backup Time to query the status (default is 5 mins) ");
            Console.WriteLine("");

            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will query the time value for each setting ");
            Console.WriteLine("      RMSql timeconfig ");
            Console.WriteLine("      The following command will change the promote time from 30 to 50 seconds ");
            Console.WriteLine("      RMSql timeconfig -prt 50");
            Console.WriteLine("      The following command will change the backup time from 5 to 7 minutes ");
            Console.WriteLine("      RMSql timeconfig -bkt 7");            
            Console.WriteLine("      The following command will change the server SQLserver backup time from 5 to 7 minutes ");
            Console.WriteLine("      RMSql timeconfig -bkt 7 -s SQLserver");
            Console.WriteLine("");
        }
    }
}
