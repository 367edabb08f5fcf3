/*
 * Implements the deletebackup command. Validate copies the parsed flags into fields and caches the
 * shared log path. Execute then asks an RmSqlObject created for the local host to delete the
 * backup entry for those values, and logs the outcome. Execute reads only what Validate stored, so
 * Validate must run first. Usage prints the syntax and an example.
 */
using System;
using System.Collections.Generic;
using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
    class DeleteBackup : ICmd
    {
        private string virtualserver = "";
        /// <summary>
        /// Default when -i is not given. It is passed to DeleteBackup unchanged.
        /// </summary>
        private string instance = "(local)";
        private string database = "";
        private string timestamp = "";
        private bool no_notify = false;

        /// <summary>
        /// Flag table checked by OptionProperties.ValidateFlags. -s and -t are required with one
        /// value each, -i and -d optionally take one value, and -non is a bare switch with no
        /// value.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>
        {
            {"s",new OptionProperties{ArgCount = 1, Required = true}},
            {"i",new OptionProperties{ArgCount = 1, Required = false}},
            {"d",new OptionProperties{ArgCount = 1, Required = false}},
            {"t",new OptionProperties{ArgCount = 1, Required = true}},
            {"non",new OptionProperties{ArgCount = 0, Required = false}}
    };
        private static string[] _supportedSubCmds = { "remote" };
        private string log;
        /// <summary>
        /// Any non-zero code from ValidateFlags is returned unchanged. The direct flags["s"][0] and
        /// flags["t"][0] lookups below depend on ValidateFlags having already rejected input that
        /// lacks those required flags.
        /// </summary>
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint l_ret = 0;
            // Cached here because Execute writes every message to this path and never sets it
            // itself.
            log = RmsShared.log;

            //check for invalid argument counts & required flags
            l_ret = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (l_ret != 0)
                return l_ret;


            virtualserver = flags["s"][0];
            if (flags.ContainsKey("i"))
                instance = flags["i"][0];
            if (flags.ContainsKey("d"))
                database = flags["d"][0];
            timestamp = flags["t"][0];
            // The -non switch carries no value, so its presence alone sets the field.
            no_notify = (flags.ContainsKey("non"));

            return 0;
        }


        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            RmSqlObject rmsqlObjRemote = null;
            uint l_ret = 0;

            // The RmSqlObject is bound to the local machine name in upper case, not to the -s
            // server. The server, instance and database travel as arguments to DeleteBackup
            // instead.
            RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref rmsqlObjRemote);

            Logger.Write(log, "\nDeleting Backup for Virtual Copy [" + timestamp + "]...\n", 1);
            // Zero means the entry was removed. Any other value is logged as a failure and
            // returned as the command's result.
            l_ret = rmsqlObjRemote.DeleteBackup( virtualserver, instance, database, timestamp);

            if (l_ret == 0)
                Logger.Write(log, "Backup for Virtual Copy [" + timestamp + "] deleted successfully\n", 1);
            else
                Logger.Write(log, "Failed to delete backup for Virtual Copy [" + timestamp + "]\n", 1);

            return l_ret;
        }

        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql deletebackup -s <SQL Server> [-i <SQL instance>] [-d <database>] -t <timestamp>");


            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -i SQL instance     SQL instance for which database belongs.");
            Console.WriteLine("                          Optional: if not specified, default instance MSSQLSERVER will be used");
            Console.WriteLine("      -d database         Optional: The database to virtual copy backup.");
            Console.WriteLine("      -t timestamp        The timestamp of backup entry for virtual copy to remove");

            Console.WriteLine("");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will delete the backup of 020405162103 ");
            Console.WriteLine("");
            Console.WriteLine("             RMSql deletebackup -s server1 -d db1 -t 020405162103 ");

            Console.WriteLine("");
            Console.WriteLine("      Use quotes (\"\") where spaces are included.");
            Console.WriteLine("");

        }
    }
}
