/*
 * Checks a server and then builds SQL information for one of its instances by calling
 * Smo.SMOGenerateSQLTree with the server, the instance and the shared data-file path. Validate
 * stores -s and the uppercased -i in fields, so it must run before Execute. Execute returns the
 * server check's status if that fails, returns 1 if the generation call returns false, and
 * otherwise returns 0.
 */
using System;
using System.Collections.Generic;
using rmsql.Helper;
using vcdbaPSlib;

namespace rmsql.Commands
{
	/// <summary>
	/// Summary description for Xml.
	/// </summary>
	internal class Xml : ICmd
	{
        /// <summary>
        /// Flag specification shared by all instances: -s is required and -i is optional, each
        /// taking one argument.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags;
        private string log;

        static Xml()
        {
            _supportedFlags = new Dictionary<string, OptionProperties>();
            _supportedFlags.Add("s", new OptionProperties { ArgCount = 1, Required = true });
            _supportedFlags.Add("i", new OptionProperties { ArgCount = 1, Required = false });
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
			
            virtualserver = flags["s"][0];
            if (flags.ContainsKey("i"))
				instance = flags["i"][0].ToUpper();

            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            uint status = 0;
            Logger.Write(log, "<<xml function called>>", 0);

			// Any nonzero status from the server check is returned unchanged and no generation is
			// attempted.
			status = RmsShared.ValidateServer(virtualserver);
			if (status != 0)
				return status;
				
			String datafilePath = RmsShared.DataFilePath;
			
            // A false result is logged and reported as status 1; the call receives false and two
            // empty strings as its last three arguments.
            if (!Smo.SMOGenerateSQLTree(log, virtualserver, instance, false, datafilePath, "", "") )
            {
				Logger.Write( log, "Could not find databases for server "+virtualserver+" instance "+instance, 0);
				return 1;					
			}
			
            return 0;
        }

        public void Usage()
        {
            Console.WriteLine("\nUsage:");
            Console.WriteLine("      RMSql.exe xml -s <Server> [-i <instance>]");

            Console.WriteLine("\nOptions:");

            Console.WriteLine("      -s Server  SQL server");
			
			Console.WriteLine("      -i instance name (default is MSSQLSERVER)");
			
            Console.WriteLine("");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following register the SQL serverA with Default instance");

            Console.WriteLine("      RMSql xml -s SQLserverA");

            Console.WriteLine("      The following register the SQL serverA with instanceB");

            Console.WriteLine("      RMSql xml -s SQLserverA -i instanceB");

            Console.WriteLine("");
        }

        // Parsed flags
        private string virtualserver = "";
        private string instance = "(local)";
	}
}
