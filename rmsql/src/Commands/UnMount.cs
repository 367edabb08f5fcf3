/*
 * Unmounts a mounted Virtual Copy identified by its source server and timestamp. Validate must run
 * first to copy -s, -t, -i, -d and -non into fields and to pick up the shared log. Execute
 * validates the source server and asks the XML repository which host holds the mount, then
 * validates that host too. After the pre-run and InServ serial checks, it opens an SQLObject
 * session on the mount host, hands it to RmsShared.UnMount and closes it.
 */
using System;
using System.Collections.Generic;
using System.Net;

using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
    class UnMount : ICmd
    {
        private static Dictionary<string, OptionProperties> _supportedFlags;

        private string virtualserver = "";
        /// <summary>
        /// instance and database keep these defaults unless -i or -d is given; both are passed to
        /// PreRunCheck and RmsShared.UnMount.
        /// </summary>
        private string instance = "(local)";
        private string database = "";
        private string timestamp = "";
        /// <summary>
        /// Set from -non and passed straight to RmsShared.UnMount.
        /// </summary>
        private bool no_notify;
        private string log;

        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint returnValue = RmcliRetVal.SUCCESS;
            log = RmsShared.log;
            returnValue = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (returnValue != RmcliRetVal.SUCCESS)
                return returnValue;

            // ValidateFlags has already required -s and -t with at least one value each, so [0]
            // exists for both.
            virtualserver = flags["s"][0];
            timestamp = flags["t"][0];

            if (flags.ContainsKey("i"))
                instance = flags["i"][0];
            if (flags.ContainsKey("d"))
                database = flags["d"][0];
            no_notify = flags.ContainsKey("non");
            return RmcliRetVal.SUCCESS;

        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            LocalObject LocalObj = null;
            SQLObject SQLObj = null;
            uint retValue = RmcliRetVal.SUCCESS;
            string copyInstance = "";
            string virtserv = "";
            int mountCount = 0;
            string copyDatabase = "";
            // Passed to PreRunCheck as false and never changed.
            bool securitycheck = false;

            retValue = RmsShared.ValidateServer(virtualserver);
            if (retValue != RmcliRetVal.SUCCESS)
                return retValue;

            // MountServer looks the copy up by timestamp, reports the mount host through its
            // return value, and fills copyInstance, copyDatabase and mountCount by reference.
            virtserv = XmlRepository.MountServer(timestamp, virtualserver, Dns.GetHostName().ToUpper(), ref copyInstance,ref  copyDatabase, log, ref mountCount);

            // Return values: an empty string means the copy exists but is not mounted, the literal
            // text False means the timestamp is not in the repository, and anything else is the
            // mount host's name.
            if (virtserv.Equals(""))
            {
                Logger.Write(log, "The Virtual Copy " + timestamp + " is not mounted\n", Logger.ERROR);
                return RmcliRetVal.FAILURE;
            }
            if (virtserv.Equals("False"))
            {
                Logger.Write(log, "Virtual Copy [" + timestamp + "] not found in repository.\n", Logger.ERROR);
                return RmcliRetVal.FAILURE;
            }
            // The mount host can differ from the source server, so it is validated separately
            // before any object is created for it.
            retValue = RmsShared.ValidateServer(virtserv);
            if (retValue != RmcliRetVal.SUCCESS)
                return retValue;

            Logger.Write(log, "The Virtual copy mounted at " + virtserv + "\n");

            RmsShared.CreateLocalObject(ref LocalObj);
            RmsShared.CreateSQLObject(virtserv, ref SQLObj);

            // || short-circuits, so the InServ serial check, which runs showsys on both sides, is
            // skipped once PreRunCheck fails.
            if (!RmsShared.PreRunCheck(LocalObj, virtserv, virtualserver, instance, database, securitycheck) ||
                !InServ.Inservecheck(SQLObj, LocalObj))
            {
                return RmcliRetVal.FAILURE;
            }

            // The session is started before RmsShared.UnMount uses SQLObj. The early returns above
            // all happen before start, so only this path reaches close.
            SQLObj.start(arguments);
            Logger.Write(log, "After SQLObj start", Logger.DBG);

            Logger.Write(log, "<<UnMount function called>>",Logger.DBG);
            retValue = RmsShared.UnMount(SQLObj, timestamp, virtualserver, virtserv, database, instance, no_notify);

            if (retValue != RmcliRetVal.SUCCESS)
                Logger.Write(log, "Failed to unmount the Virtual Copy [" + timestamp + "]\n", Logger.ERROR);
            // close runs whether UnMount succeeded or failed, and the UnMount result is returned
            // unchanged.
            SQLObj.close();
            return retValue;
        }

        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql unmount -s <SQL Server> -t <timestamp>");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -t timestamp        The timestamp of virtual copy to unmount");
            Console.WriteLine("");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will unmount virtual copy 020405162103");
            Console.WriteLine("");
            Console.WriteLine("             RMSql unmount -s server1 -t 020405162103 ");
            Console.WriteLine("");
            Console.WriteLine("      Use quotes (\"\") where spaces are included.");
            Console.WriteLine("");
        }

        static UnMount()
        {
            _supportedFlags =
                new Dictionary<string, OptionProperties>()
                {
                    { "s", new OptionProperties() { ArgCount = 1, Required = true } },
                    { "i", new OptionProperties() { ArgCount = 1, Required = false } },
                    { "d", new OptionProperties() { ArgCount = 1, Required = false } },
                    { "t", new OptionProperties() { ArgCount = 1, Required = true } },
                    { "non",new OptionProperties() { ArgCount = 0, Required = false } }
                };
        }
    }
}
