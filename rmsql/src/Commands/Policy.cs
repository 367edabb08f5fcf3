/*
 * Queries or changes the virtual copy retention policy of a SQL server and instance. Validate must
 * run first: it stores the server, instance and requested limits in instance fields, and it
 * chooses between query mode (-q) and set mode (-in and/or -n, optionally -r). Execute reads those
 * fields. In query mode it first checks for saved policy XML files, then asks the RmSqlObject for
 * the current limits and logs them. In set mode it also reads the current limits, so that a limit
 * left unspecified keeps its current value, then writes the merged values back through
 * SetVirtualCopyPolicy.
 */
using System;
using System.Collections.Generic;
using rmsql.Helper;
using vcdbaPSlib;

namespace rmsql.Commands
{

	/// <summary>
	/// Summary description for Policy.
	/// </summary>
	internal class Policy : ICmd
	{
        /// <summary>
        /// Flag specification shared by every Policy instance: flag name to argument count and
        /// whether it is required. The static constructor fills it once, and ValidateFlags checks
        /// the parsed flags against it.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags;
        private string log;

        static Policy()
        {
            _supportedFlags = new Dictionary<string, OptionProperties>();

            _supportedFlags.Add("s", new OptionProperties { ArgCount = 1, Required = true });
			_supportedFlags.Add("i", new OptionProperties { ArgCount = 1, Required = false });
			
            _supportedFlags.Add("q", new OptionProperties { ArgCount = 0, Required = false });
            _supportedFlags.Add("in", new OptionProperties { ArgCount = 1, Required = false });
			_supportedFlags.Add("n", new OptionProperties { ArgCount = 1, Required = false });
			_supportedFlags.Add("r", new OptionProperties { ArgCount = 0, Required = false });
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

            // Indexing -s directly depends on ValidateFlags having rejected a missing required
            // flag.
            virtualserver = flags["s"][0];
			if (flags.ContainsKey("i"))
				instance = flags["i"][0].ToUpper();
			
			// Query mode is chosen only by the presence of -q; the field's initial value is always
			// overwritten here.
			queryPolicy = flags.ContainsKey("q");
			
			if( !queryPolicy )
			{
				try{
					if (flags.ContainsKey("in"))
						newInstVCs = UInt32.Parse(flags["in"][0]);
					if (flags.ContainsKey("n"))
						newDbVCs = UInt32.Parse(flags["n"][0]);			
				}catch (Exception ) 
				{
					Logger.Write(log, "The input for [-in] or [-n] was not in the correct format", 1);
					return 1;
				}
					
				// -r means keep the oldest virtual copy, so it clears the default "delete oldest"
				// setting.
				if( flags.ContainsKey("r") == true )
					newRemoveVC = false;
			}

			// && binds tighter than ||, so this rejects two cases: -q together with -in or -n, and
			// none of -q, -in, -n. For example "-s srv1 -r" alone is rejected because -r is not
			// enough to request a change.
			if( flags.ContainsKey("q") && 
				(flags.ContainsKey("in") || flags.ContainsKey("n") ) ||
				!flags.ContainsKey("q")  && 
				!flags.ContainsKey("in") && !flags.ContainsKey("n")   )
			{
				Logger.Write( log, "Incorrect option specified. Please specify [-q] OR [-in] and/or [-n] \n", 1 );
				return 1;
			}
			
            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
			RmSqlObject RmObj=null;
			uint status = 0;
			
			uint instance_policy=0, database_policy=0;
			bool remove_vc=false;

            Logger.Write(log, "<<policy functions called>>", 0);

			if(queryPolicy)
			{
				string datafilePath = "", inst_policy_xml_file = "", policy_xml_file = "";
				
				datafilePath = RmsShared.DataFilePath;
				
				// For server srv1 with no -i this gives DataFilePath followed by
				// srv1\srv1_(LOCAL)_Policy.INST.xml; the instance is uppercased here whether or
				// not Validate did so.
				inst_policy_xml_file = datafilePath + virtualserver + "\\"+ virtualserver + "_" + instance.ToUpper() + "_Policy.INST.xml";
				policy_xml_file = datafilePath + virtualserver + "\\"+ virtualserver + "_" + instance.ToUpper() + "_Policy.xml";
					
				// Only when both files are missing does the query stop early; if either exists it
				// goes on to ask the RmSqlObject.
				if( System.IO.File.Exists(inst_policy_xml_file)==false && 
					System.IO.File.Exists(policy_xml_file)==false )
				{
					Logger.Write(log, "No Policy record is found for this query.\n", 1);
					Logger.Write(log, "By default, a policy limit of 10 is used at both instance and database level.\n\n", 1);
					return 1;
				}
			}
			// The policy object is created for this machine's uppercased host name, not for the
			// server named with -s.
			RmsShared.CreateRmSqlObject( System.Net.Dns.GetHostName().ToUpper(), ref RmObj );
			
			// Runs in both modes: set mode needs the current limits so that any limit not given on
			// the command line is kept.
			status=RmObj.QueryVirtualCopyPolicy( virtualserver, instance, "", ref database_policy, ref instance_policy, ref remove_vc);
			
			if(queryPolicy)
			{				
				if(status!=0)
				{
					Logger.Write(log, "No Policy record is found for this query.\n", 1);
					Logger.Write(log, "By default, a policy limit of 10 is used at both instance and database level.\n\n", 1);
				}
				else
				{
					Logger.Write( log, "\n\n["+instance+"] virtual copy policy for Instance:  "   +instance_policy, 1);
					Logger.Write( log, "\n["+instance+"] virtual copy policy for Database:  "+database_policy, 1);
					Logger.Write(log, "\nDelete oldest virtual copy is set to: ["+(remove_vc?"YES":"NO")+"]\n", 1);
				}
				return status;
			}
			else
			{
				// The combined limit may be at most 500: 250 + 250 passes, 300 + 250 = 550 is
				// rejected. On rejection nothing is written, and the values logged below are those
				// returned by the query, not the requested ones.
				if( (newInstVCs + newDbVCs) > 500 )
				{
					Logger.Write(log, "\nThe sum of (instance policy + database policy) exceeds the limit of 500. The sum should be less than 500.\n", 1);
					status=1;
				}
				else
				{
					// A requested value of 0 means "not given". With only -n 12, the instance
					// limit keeps its queried value and the database limit becomes 12.
					instance_policy = ( newInstVCs == 0 ? instance_policy : newInstVCs );
					database_policy = ( newDbVCs == 0 ? database_policy : newDbVCs );
					
					status=RmObj.SetVirtualCopyPolicy( virtualserver, instance, "", database_policy, instance_policy, newRemoveVC);
					if(status!=0)
					{
						Logger.Write( log,"\nFailed to set the policy.\n", 1);
						return status;
					}
				}				
				Logger.Write( log, "\n\n["+instance+"] virtual copy policy for Instance:  "   +instance_policy, 1);
				Logger.Write( log, "\n["+instance+"] virtual copy policy for Database:  "+database_policy, 1);
				// Reports the requested delete-oldest setting, not the remove_vc value returned by
				// the query.
				Logger.Write(log, "\nDelete oldest virtual copy is set to: ["+((newRemoveVC)?"YES":"NO")+"]\n", 1);
			}
			return status;
        }

        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql policy -s <SQL Server> [-i <SQL instance>] [-q] ");
			Console.WriteLine("                  [-in <instance VC limit>] [-n <database VC limit>] [<-r>]");

            Console.WriteLine("\nOptions:");

            Console.WriteLine("      -s  SQL Server       SQL server for which database belongs");
			Console.WriteLine("      -i  SQL instance     SQL instance for which database belongs");
			Console.WriteLine("                           Optional: Use MSSQLSERVER as default if not specified");		

            Console.WriteLine("      -q                   Optional: Query current policy status");
			
			Console.WriteLine("      -in number           Optional: Number of instance VC to retain within the system");
			Console.WriteLine("      -n  number           Optional: Number of database VC to retain within the system");
			Console.WriteLine("      -r                   Optional: Retain the oldest VC when number of VC exceed");
			Console.WriteLine("                                     its limit. Default is set to retain");
						
			Console.WriteLine("\nNote: No new Virtual Copy will be created with combination of number of virtual");
			Console.WriteLine("        copy exceed the limitation and -r option specified");
            Console.WriteLine("");

            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will change the policy of server1 to 12 ");
            Console.WriteLine("");			
            Console.WriteLine("             RMSql policy -s server1 -n 12 ");
            Console.WriteLine("");
			Console.WriteLine("      Use quotes (\"\") where spaces are included.");
            Console.WriteLine("");
        }

        // Parsed flags
        private string virtualserver = "";
        /// <summary>
        /// Used as the instance name whenever -i is not given.
        /// </summary>
        private string instance = "(local)";
		
		private uint newInstVCs = 0;
		private uint newDbVCs = 0;
		private bool queryPolicy = true;
		/// <summary>
		/// True means the oldest virtual copy is deleted; only -r in set mode clears it.
		/// </summary>
		private bool newRemoveVC=true;
	}
}
