/*
 * Finishes a backup run identified by a timestamp. Validate stores the server, instance, database,
 * timestamp, backup status and target server in fields, so it must run before Execute. Execute
 * opens a SQL connection to the target server and creates a policy object for the local host. It
 * runs the shared backup cleanup and then reports the backup status through PostBackup. Only the
 * cleanup result decides the return value; a PostBackup failure is just logged.
 */
using System;
using System.Collections.Generic;
using System.Net;
using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
	/// <summary>
	/// Summary description for PostBackup.
	/// </summary>
	internal class PostBackup : ICmd
	{
        private static Dictionary<string, OptionProperties> _supportedFlags;
        private string log;

        static PostBackup()
        {
            _supportedFlags = new Dictionary<string, OptionProperties>();

            _supportedFlags.Add("s", new OptionProperties { ArgCount = 1, Required = true });
			_supportedFlags.Add("i", new OptionProperties { ArgCount = 1, Required = false });
            _supportedFlags.Add("d", new OptionProperties { ArgCount = 1, Required = false });
			
			_supportedFlags.Add("t", new OptionProperties { ArgCount = 1, Required = true });
			_supportedFlags.Add("ts", new OptionProperties { ArgCount = 1, Required = false });
			
			_supportedFlags.Add("r", new OptionProperties { ArgCount = 1, Required = true });
			
			_supportedFlags.Add("non", new OptionProperties { ArgCount = 0, Required = false });
        }

        //
        // ICmd METHODS
        //
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint status = 0;
            log = RmsShared.log;
			
            status = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (status != 0)
            {
                return status;
            }

			// -s, -t and -r are required, so ValidateFlags has already ensured these entries
			// exist.
			virtualserver = flags["s"][0];

			if (flags.ContainsKey("i"))
				instance = flags["i"][0];
            	
			if (flags.ContainsKey("d"))
				database = flags["d"][0];
			
			timestamp = flags["t"][0];

			// Without -ts the target is this machine, and in both cases the name is uppercased.
			if( flags.ContainsKey("ts") )
				targetserver = flags["ts"][0].ToUpper();
            else
                targetserver = Dns.GetHostName().ToUpper();

			// -non takes no argument; its presence alone sets the flag passed to the cleanup.
			no_notify = flags.ContainsKey("non");
			backupStatus = flags["r"][0];
			
            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            uint status = 0;
			SQLObject SQLObj = null;			
			RmSqlObject RmObj = null;

            Logger.Write(log, "<<Postbackup function called>>", 0);
			
			RmsShared.CreateSQLObject(targetserver, ref SQLObj);
			RmsShared.CreateRmSqlObject(Dns.GetHostName().ToUpper(), ref RmObj);
			
			// A cleanup failure is logged but does not stop the PostBackup call below; its status
			// becomes the return value.
			status = RmsShared.backupcleanup(SQLObj, timestamp, virtualserver, targetserver, database, instance, true, no_notify);
			if(  status != 0 )
			{
				Logger.Write(log, "Failed to cleanup backup for ["+timestamp+"]\n", 1);
			}
			
			// This result is not stored, so a failure here still lets Execute return 0 if the
			// cleanup succeeded.
			if( RmObj.PostBackup( virtualserver, instance, database, timestamp, backupStatus ) != 0 )
			{
				Logger.Write(log, "Failed in PostBackup call for ["+timestamp+"]\n", 0);
			}

			// Closed on both paths above, since neither failure returns early.
			SQLObj.close();
			
            return status;
        }

        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql postbackup -r <backup status> ");

            Console.WriteLine("\nOptions:");

			Console.WriteLine("      -r backup status         The backup status report by NetBackup.");

            Console.WriteLine("");
        }

        // Parsed flags
        private string virtualserver = "";
        /// <summary>
        /// Used as the instance name whenever -i is not given; -i is stored as typed, without
        /// uppercasing.
        /// </summary>
        private string instance = "(local)";
        private string database = "";
		private string timestamp = "";
		private string targetserver = "";
		private bool no_notify = false;
		private string backupStatus = "";
	}
}
