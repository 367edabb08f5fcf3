/*
 * Implements the remove command, which deletes one virtual copy chosen by its timestamp. Validate
 * checks the flags against the static table and copies them into instance fields, and Execute
 * reads those fields, so Validate has to run first. Execute creates the local and SQL objects and
 * returns 1 if the pre-run check or the service check fails. Otherwise it starts the SQL object,
 * calls RmsShared.RemoveClean, closes the SQL object and returns 0 on success or 1 on failure.
 */
using System;
using System.Collections.Generic;
using System.Net;
using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
	/// <summary>
	/// Summary description for Remove.
	/// </summary>
	internal class Remove : ICmd
	{
        /// <summary>
        /// One flag table is shared by every instance and filled once by the static constructor. -s
        /// and -t are required, while -i, -d and -non are optional, and -non takes no argument.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags;
        private string log;

        static Remove()
        {
            _supportedFlags = new Dictionary<string, OptionProperties>();

            _supportedFlags.Add("s", new OptionProperties { ArgCount = 1, Required = true });
			_supportedFlags.Add("i", new OptionProperties { ArgCount = 1, Required = false });
            _supportedFlags.Add("d", new OptionProperties { ArgCount = 1, Required = false });
			
			_supportedFlags.Add("t", new OptionProperties { ArgCount = 1, Required = true });
			
			_supportedFlags.Add("non", new OptionProperties { ArgCount = 0, Required = false });
        }

        //
        // ICmd METHODS
        //
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint status = 0;
            log = RmsShared.log;
			
            // A nonzero status from the shared flag check is returned unchanged, and no fields are
            // set.
            status = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (status != 0)
            {
                return status;
            }
			
           	// Only the first value of each flag is used. Indexing -s and -t directly relies on
           	// ValidateFlags having enforced them as required.
           	virtualserver = flags["s"][0];
            if (flags.ContainsKey("i"))
                instance = flags["i"][0];
			if (flags.ContainsKey("d"))
				database = flags["d"][0];

			// Only the presence of -non matters here; the result is passed to RemoveClean as
			// no_notify.
			no_notify = flags.ContainsKey("non");
			timestamp = flags["t"][0];
			
			// The target is always the local machine; Remove has no -ts override, unlike
			// PostBackup.
			targetserver = Dns.GetHostName().ToUpper();
			
            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            LocalObject localObj = null;
			SQLObject SQLObj = null;

			bool securitycheck = false;
			
			// Both objects are created before the pre-run and service checks, which need them.
			RmsShared.CreateLocalObject( ref localObj);

			RmsShared.CreateSQLObject(targetserver, ref SQLObj);
			
			// The SQL Server security check is switched off here.
			if( !RmsShared.PreRunCheck( localObj, targetserver, virtualserver, instance, database, securitycheck ) )
			{
				return 1;
			}
			
			if( !InServ.Inservecheck( SQLObj, localObj ) )
			{
				return 1;
			}
			

			// start must come before RemoveClean; close is then called on both the success and the
			// failure branch.
			SQLObj.start( arguments );

			Logger.Write(log, "After SQLObj start", 0 );

            Logger.Write(log, "<<Remove/clean function called>>", 0);

			// RemoveClean reports success with 0. Any other value is treated as a failure, and
			// Execute returns 1 rather than that value.
			if( RmsShared.RemoveClean( timestamp, virtualserver, database, instance, no_notify ) == 0 )
			{
				SQLObj.close();
				
				return 0;
			}
			
            Logger.Write(log, "Failed to remove the Virtual Copy ["+timestamp+"]", 1);
					
			SQLObj.close();
			return 1;			
        }

        /// <summary>
        /// Usage shows only -s and -t, although -i, -d and -non are also accepted.
        /// </summary>
        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql remove -s <SQL Server> -t <timestamp>");

            Console.WriteLine("\nOptions:");

            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
			
            Console.WriteLine("      -t timestamp        The timestamp of virtual copy to remove");

            Console.WriteLine("");
			
			Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will remove a snapshot for the database test on ");
            Console.WriteLine("      SQL server (SQLServer)");
            Console.WriteLine("");
            Console.WriteLine("              RMSql remove -s SQLServer -t 060507184005");
            Console.WriteLine("");
        }

        // Parsed flags
        private string virtualserver = "";
        /// <summary>
        /// These defaults apply when -i or -d is absent. The database then stays empty and is
        /// passed as is to PreRunCheck and RemoveClean.
        /// </summary>
        private string instance = "(local)";
        private string database = "";
		private string targetserver = "";
		private string timestamp = "";
		private bool no_notify = false;
	}
}
