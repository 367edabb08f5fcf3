using System;
using System.Collections.Generic;
using vcdbaPSlib;
using System.Net;
using rmsql.Helper;

namespace rmsql.Commands
{
    /// <summary>
    /// Moves the repository files of the older flat layout (DataFilePath\SERVER_....xml) into their
    /// server folders (DataFilePath\SERVER\) on this machine, through this host's agent.
    /// </summary>
    class Migrate : ICmd
    {
        private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>();
        private string log;

        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            log = RmsShared.log;

            // "?" as sub-command returns 1 so that usage can be shown.
            if (subCmd == "?")
                return 1;

            // No flags are taken; any flag is reported as invalid.
            if (flags.Count != 0)
                return OptionProperties.ValidateFlags(flags, _supportedFlags);

            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            RmSqlObject rmsqlObjRemote = null;
            uint l_ret = 0;
            string repPath = "";

            RmsShared.CreateRmSqlObject(Dns.GetHostName().ToUpper(), ref rmsqlObjRemote);

            l_ret = rmsqlObjRemote.GetRepositoryPath("", "", "", ref repPath);
            if (l_ret != 0)
            {
                Logger.Write(log, "Error while reading the repository path\n", 1);
                return 1;
            }

            l_ret = rmsqlObjRemote.MigrateRepository("", "", "");
            if (l_ret != 0)
            {
                Logger.Write(log, "Error while migrating the repository at " + repPath + "\n", 1);
                return l_ret;
            }
            Logger.Write(log, "\nRepository at " + repPath + " migrated to the per-server layout\n", 1);
            return 0;
        }

        public void Usage()
        {
            Console.WriteLine("USAGE:");
            Console.WriteLine("      RMSql migrate");

            Console.WriteLine("Options:");
            Console.WriteLine("      Moves the repository files of the older layout into a folder per server");

            Console.WriteLine("");
        }
    }
}
