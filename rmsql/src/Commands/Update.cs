/*
 * Validate checks the flags and subcommand and copies the option values into fields, which Execute
 * then reads, so Validate must run first on the same instance. Execute builds a repository object
 * for the local host and, only when the subcommand was "clean", asks it to drop the entry named by
 * server, instance, database and timestamp. It logs the result and returns the status. Usage only
 * prints help text.
 */
using System;
using System.Collections.Generic;
using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
    /// <summary>
    /// Implements "update clean": removes one virtual copy entry from the repository on this host.
    /// </summary>
    internal class Update : ICmd
    {
        private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>()
        {
            {"s", new OptionProperties{
                ArgCount = 1,
                Required = true
                }
            },
            {"i", new OptionProperties{
                ArgCount = 1,
                Required = false
                }
            },
            {"d", new OptionProperties{
                ArgCount = 1,
                Required = false
                }
            },
            {"t", new OptionProperties{
                ArgCount = 1,
                Required = true
                }
            },
            {"non", new OptionProperties{
                ArgCount = 0,
                Required = false
                }
            }
        };

        /// <summary>
        /// This is the only subcommand accepted. An empty subCmd skips the check, leaves clean
        /// false, and makes Execute a no-op that returns 0.
        /// </summary>
        private static string[] _supportedSubCmds = { "clean" };

        private string virtualserver = "";
        /// <summary>
        /// These defaults reach UpdateClean unchanged when -i or -d is absent: instance "(local)"
        /// and database "". Omitting -d therefore targets the empty database name.
        /// </summary>
        private string instance = "(local)";
        private string database = "";
        private string timestamp = "";
        /// <summary>
        /// Both flags are set only at the end of Validate, so they stay false if Validate returned
        /// early with an error code.
        /// </summary>
        private bool no_notify = false;
        private bool clean = false;
        private string log;

        #region ICmd Members

        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint ret = 0;
            log = RmsShared.log;

            // The flags are checked against the table first, so the -s and -t lookups below cannot
            // miss.
            ret = OptionProperties.ValidateFlags(flags, _supportedFlags);
            // A nonzero code from ValidateFlags is passed back as is, before any field is filled.
            if (ret != 0)
                return ret;

            // validate subcmd
            if (subCmd != "")
            {
                // Any subcommand outside _supportedSubCmds gives 1, with no message logged here.
                if (!OptionProperties.ValidateSubCmd(subCmd, _supportedSubCmds))
                    return 1;
            }

            // Only the first argument given for -s is kept. The same holds for -i, -d and -t
            // below.
            virtualserver = flags["s"][0];

            // -i
            if (flags.ContainsKey("i"))
                instance = flags["i"][0];
            // -d
            if (flags.ContainsKey("d"))
                database= flags["d"][0];
            // -t
            timestamp = flags["t"][0];

            // -non takes no argument; its presence alone sets no_notify.
            no_notify = flags.ContainsKey("non");

            // clean
            clean = (subCmd == "clean") ? true : false;

            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            // CreateRmSqlObject fills this reference through its ref parameter before UpdateClean
            // uses it.
            RmSqlObject RmsqlObj = null;
            uint status = 0;

	        // The repository object is made for this machine's host name in upper case, not for
	        // the -s server.
	        RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref RmsqlObj);
		
            if (clean)
            {
                // For "update clean -s SQLServer -d test -t 102309144857", this becomes
                // UpdateClean("SQLServer", "(local)", "test", "102309144857", false).
                status = RmsqlObj.UpdateClean(virtualserver, instance, database, timestamp,no_notify);
                if (status != 0)
                {
                    Logger.Write(log, "Failed to update the repository for virtual copy [" + timestamp + "]\n", 1);
                }
                else
                {
                    Logger.Write(log, "Removed virtual copy [" + timestamp + "] from the repository\n", 1);
                }
                // The status from UpdateClean becomes the process result; nonzero means the entry
                // was not removed.
                return status;
            }
            // This is reached only when the subcommand was not "clean". Nothing in the repository
            // is touched.
            return 0;
        }

        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql update clean -s <SQL Server> [-i <SQL instance>] [-d <database>] -t <timestamp>");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -i SQL instance     SQL server instance for which database belongs.");
            Console.WriteLine("                          Optional: if not specified, default instance MSSQLSERVER will be used");
            Console.WriteLine("      -d database         Optional: The database to virtual copy.");
            Console.WriteLine("      -t timestamp        The timestamp of virtual copy to remove");
            Console.WriteLine("");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will cleanup the virtual copy entry 102309144857 from the repository.");
            Console.WriteLine("");
            Console.WriteLine("              RMSql update clean -s SQLServer -d test -t 102309144857");
            Console.WriteLine("");
        }

        #endregion
    }
}
