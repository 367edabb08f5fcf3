/*
 * Mounts an existing virtual copy, found by server name and timestamp, on a target host. Validate
 * checks the flags, stores them in fields and, when -ts is absent, uses this machine's upper-cased
 * host name as the target. Execute must follow Validate; it validates both servers, runs the
 * prechecks without the SQL security check, starts a SQL object on the target and passes
 * everything to RmsShared.Mount. When the call reaches RmsShared.Mount, the SQL object is closed
 * afterwards whatever the result.
 */
using System;
using vcdbaPSlib;
using rmsql.Helper;
using System.Net.Sockets;
using rmsql.Properties;
using Microsoft.Win32;
using System.Collections.Generic;


namespace rmsql.Commands
{
    /// <summary>
    /// Mount Command Object
    /// </summary>
    class Mount : ICmd
    {
        //Supported commands
        static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>() {
            {"s", new OptionProperties() { ArgCount = 1, Required=true }}, //SQL host = SQL Server instance
            {"i", new OptionProperties() { ArgCount = 1, Required=false }}, //SQL Server instance name
            {"d", new OptionProperties() { ArgCount = 1, Required=false }}, //DB name
            {"t", new OptionProperties() { ArgCount = 1, Required=true }}, //Time stamp
            {"ts", new OptionProperties() { ArgCount = 1, Required=false }}, //target Server
            {"m",new OptionProperties() { ArgCount = 1, Required=false}}, //mount point
            {"non", new OptionProperties() { ArgCount = 0, Required=false }}, //no notify
        };
        //Additional options
        
        private string virtualserver = "";
        /// <summary>
        /// Defaults to "(local)" when -i is absent and is passed to PreRunCheck and Mount in that
        /// form.
        /// </summary>
        private string instance = "(local)";
        private string database = "";
        /// <summary>
        /// Taken from -ts, or this machine's upper-cased host name when -ts is absent; Execute
        /// validates it like the source server.
        /// </summary>
        private string targetserver = "";
        private string timestamp = "";
        /// <summary>
        /// Stays empty when -m is absent and is passed to RmsShared.Mount in that form.
        /// </summary>
        private string mountpoint = "";
        bool no_notify = false;
        
        /// <summary>
        /// Log path taken from RmsShared.log in Validate, so Execute logs correctly only after
        /// Validate has run.
        /// </summary>
        string log;

        /// <summary>
        /// Returns 0 or the code from ValidateFlags. -s and -t are required and are read without
        /// ContainsKey checks.
        /// </summary>
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint rv = 0;
            log = RmsShared.log;
            //Validate supplied options
            
            rv = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (rv != 0)
                return rv;

            //Check required options
            virtualserver = flags["s"][0];            
            if (flags.ContainsKey("i")) { instance = flags["i"][0]; }
            if (flags.ContainsKey("d")) { database = flags["d"][0]; }
            no_notify = flags.ContainsKey("non");
            timestamp = flags["t"][0];
            if (flags.ContainsKey("m")) { mountpoint = flags["m"][0]; }
            if (flags.ContainsKey("ts"))
            {
                targetserver = flags["ts"][0];
            }
            else
            {
                targetserver = System.Net.Dns.GetHostName().ToUpper();
            }

            return rv;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            LocalObject local = null;
            SQLObject sqlobj_Target = null;
            uint ret = 0;
            VcdbaUtils.VcdbaUtilsWrapper vcdbautilwrap = new VcdbaUtils.VcdbaUtilsWrapper();
            bool mountResult = false;
            // The SQL Server security check is skipped for mount, unlike create.
            bool securitycheck = false;

            // The source and target servers are both checked before any object is created, so
            // these returns have nothing to close.
            ret = RmsShared.ValidateServer(virtualserver);
            if (ret != 0)
            {
                return ret;
            }

            ret = RmsShared.ValidateServer(targetserver);
            if (ret != 0)
            {
                return ret;
            }

            Logger.Write(log, "<<Mount function called>>",(int)Verbosity.DEBUG);
            RmsShared.CreateLocalObject(ref local);
            
            // The SQL object is created for the target host, where the copy will be mounted, not
            // for the -s server.
            RmsShared.CreateSQLObject(targetserver, ref sqlobj_Target);

            // The target is the host and -s is the server, with securitycheck false; this return
            // comes before the SQL object is started.
            if (!RmsShared.PreRunCheck(local, targetserver, virtualserver, instance, database, securitycheck) ||
                !Helper.InServ.Inservecheck(sqlobj_Target, local))
            {
                return (uint)ReturnCode.ERR_RC;
            }

            sqlobj_Target.start(arguments);  //This will kick start the sqlobj
            Logger.Write(log, "After SQLObj start",(int)Verbosity.DEBUG);

            Logger.Write(log, "Server: " + virtualserver +
                " instance: " + instance +
                " database: " + database, (int)Verbosity.DEBUG);

            // RmsShared.DataFilePath is passed as the repository root. The returned code becomes
            // the command's result, and mountResult is filled through the ref parameter.
            ret = RmsShared.Mount(sqlobj_Target, timestamp, virtualserver, targetserver, mountpoint,
                database, instance, RmsShared.DataFilePath, no_notify, ref mountResult);

            sqlobj_Target.close();
            return ret;
        }


        /// <summary>
        /// Only prints help text to the console; it lists -s, -t, -m and -ts.
        /// </summary>
        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql mount -s <SQL Server> -t <timestamp> [-m <mount point>] [-ts <hostname>]");

            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -t timestamp        The timestamp of virtual copy to be mounted.");
            Console.WriteLine("      -m mount point      Optional: Mount point for virtual copy.");
            Console.WriteLine("                          Default mount point: <SystemDrive:>\\zentetraSnapshot");
            Console.WriteLine("      -ts target server   Optional: the destination server where virtual copy will be mounted.");
            
            Console.WriteLine("");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will perform a mount of virtual copy 020405162103 to mount path j:\\MNT ");
            Console.WriteLine("");
            Console.WriteLine("             RMSql mount -s server1 -t 112233445566 -m J:\\MNT -ts server2");
            Console.WriteLine("");
            Console.WriteLine("      Use quotes (\"\") where spaces are included.");
            Console.WriteLine("");
        }

    }
}
