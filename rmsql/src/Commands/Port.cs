/*
 * Reads or changes the port number stored for Recovery Manager for SQL on a Windows host, through
 * that host's remote registry. Validate must run first. It parses the -s and -n flags into the
 * instance fields, uses the local machine name when -s is absent, and leaves the port at 0 when -n
 * is absent. Execute then pings the host and opens the product's key under HKEY_LOCAL_MACHINE. It
 * writes PortNo when a port was given, and otherwise logs the current PortNo.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.CodeDom.Compiler;
using System.Security.Principal;

using Microsoft.Win32;

using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
    class Port : ICmd
    {

        /// <summary>
        /// Both flags are optional and take exactly one argument; ValidateFlags checks the parsed
        /// flags against this table.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags
            = new Dictionary<string, OptionProperties>
            {
                { "s", new OptionProperties { ArgCount = 1, Required = false }},
                { "n", new OptionProperties { ArgCount = 1, Required = false }},
            };

        /// <summary>
        /// Filled by Validate and read by Execute; a portNumber of 0 means query only.
        /// </summary>
        string virtualserver = "";
        uint portNumber = 0;
        string log;

        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint retVal = RmsShared.OK;

            log = RmsShared.log;

            // A "?" subcommand returns 1 at once, without parsing any flags.
            if (subCmd == "?")
                return 1;

            if (flags.Count != 0)
            {
                retVal = OptionProperties.ValidateFlags(flags, _supportedFlags);

                if (retVal != 0)
                    return retVal;
            }

            // The host name is uppercased, so "sqlhost" becomes "SQLHOST" in log messages and in
            // the registry connection.
            if (flags.ContainsKey("s"))
                virtualserver = (flags["s"][0]).ToUpper();
            else
                virtualserver = Dns.GetHostName().ToUpper();

            try
            {
                // UInt32.Parse throws on text such as "abc", "-5" or anything above 4294967295;
                // each of these is caught and reported as a format error.
                if(flags.ContainsKey("n"))
                    portNumber = UInt32.Parse(flags["n"][0]);
            }
            catch (Exception)
            {
                Logger.Write(log, "The input for [-n] was not in the correct format", (int)Logger.Level.Error);
                return RmsShared.NOT_OK;
            }

            // 0 skips the range check because it selects query mode; for example 80 and 70000 are
            // rejected, while 9999 is accepted.
            if ( portNumber != 0 && (portNumber <= 1023 || portNumber >= 65536) )
            {
                Logger.Write(log, "Port number should be in between 1024 and 65535 " + portNumber, (int)Logger.Level.Error);
                return RmsShared.NOT_OK;
            }
            return RmsShared.OK;
        }

        /// <summary>
        ///      Execute the main function.
        /// </summary>

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            uint retVal = RmsShared.OK;
            // A host that fails the ping stops here with the ping's own status, before any
            // registry access.
            retVal = RmsShared.PingServer(this.virtualserver);

            if (retVal != RmsShared.OK)
                return retVal;

            // Exceptions from opening the remote registry are not caught in this method and reach
            // its caller.
            RegistryKey remote = RegistryKey.OpenRemoteBaseKey(
                                    RegistryHive.LocalMachine, this.virtualserver);
            // The key is opened writable (true) because SetValue below needs write access.
            RegistryKey rk = remote.OpenSubKey(@"SOFTWARE\ZENTETRA\VCDBA_SQL", true);

            if (rk == null)
            {
                remote.Close();
                Logger.Write(log, "Failed to change the port. Recovery Manager for SQL is not installed on server ["+ virtualserver +"]\n", (int) Logger.Level.Error);
                return RmsShared.NOT_OK;
            }

            if (portNumber != 0)
            {
                // The port is stored as a string value, for example "9999".
                rk.SetValue("PortNo",  portNumber.ToString());
                Logger.Write(log, "Updated the server [" + virtualserver + "] Port to [" + portNumber + "]\n", (int)Logger.Level.Normal);
            }
            else
            {
                // If PortNo does not exist, GetValue returns null and the message ends with
                // nothing after the colon.
                Logger.Write(log, "Current port number is: " + rk.GetValue("PortNo"), (int)Logger.Level.Normal);
            }
            rk.Close();
            remote.Close();

            return RmsShared.OK;
        }



        /// <summary>
        ///      Print general usage summary.
        /// </summary>

        public void Usage()
        {
            Console.WriteLine("\nUsage:");
            Console.WriteLine("      RMSql.exe portconfig [-s <WindowsHost>] [<-n number>]");

            Console.WriteLine("\nOptions:");
          
            Console.WriteLine("      -s WindowsHost Optional: Specify a Windows Host where Recovery Manager is installed");
            Console.WriteLine("                               if not specified, local hostname will be used");
            Console.WriteLine("      -n number      Optional: port number (default is 9932) ");
            Console.WriteLine("");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will query the port number that is using now ");
            Console.WriteLine("      RMSql portconfig ");
            Console.WriteLine("      The following command will change the local port to 9999 ");
            Console.WriteLine("      RMSql portconfig -n 9999");
            Console.WriteLine("      The following command will change the server SQLserver port to 9999 ");
            Console.WriteLine("      RMSql portconfig -s SQLserver -n 9999 ");
            Console.WriteLine("");
        }
    }
}
