/*
 * Records that a backup has started by writing a "status" value of "Started" under a per-backup
 * key in the local machine registry hive. Validate copies the server, the optional instance and
 * database, and the timestamp from the parsed flags into fields. Execute must run after Validate
 * because it builds the key path from those fields. If a Status key is already found, it is
 * deleted and created again, so a repeated run leaves the value at "Started".
 */
using System;
using System.Collections.Generic;
using vcdbaPSlib;
using Microsoft.Win32;
namespace rmsql.Commands
{
    class BackupStart : ICmd
    {
        /// <summary>
        /// Accepted flags, each taking one argument: -s server and -t timestamp are marked
        /// required, while -i instance and -d database are optional.
        /// </summary>
        static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>
        {
            { "s", new OptionProperties { ArgCount = 1, Required = true } },
            { "i", new OptionProperties { ArgCount = 1, Required = false } },
            { "d", new OptionProperties { ArgCount = 1, Required = false } },
            { "t", new OptionProperties { ArgCount = 1, Required = true } }
        };

        string virtualserver = "";
        /// <summary>
        /// Kept as "(local)" when -i is absent; like the server and database, it is upper-cased
        /// when placed in the key path.
        /// </summary>
        string instance = "(local)";
        string database = "";
        string timestamp= "";
        string log = null;

        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint status = (uint)ErrorCode.SUCCESS;
            log = rmsql.Helper.RmsShared.log;
            // A nonzero result from the shared flag check is returned unchanged, before any flag
            // value is read into the fields.
            status = OptionProperties.ValidateFlags(flags, _supportedFlags);

            if (status != 0)
                return status;

            virtualserver = flags["s"][0]; // sql_server
            if (flags.ContainsKey("i"))
                instance = flags["i"][0];
            if (flags.ContainsKey("d"))
                database = flags["d"][0];   // db
            timestamp = flags["t"][0];

            return (uint)ErrorCode.SUCCESS;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            // Server, instance and database are upper-cased and joined as
            // server\instance@@database\timestamp\Status, and the timestamp keeps its case. For
            // example, -s srv -d db -t 123 with the default instance gives
            // SRV\(LOCAL)@@DB\123\Status.
            RegistryKey regkey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() + "\\" + timestamp + "\\Status", true);
            if (regkey == null)
            {
                Logger.Write(log, "Create all the Backup registry infomation", 0);
                RegistryKey createbpinfo = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + virtualserver.ToUpper() +"\\"+ instance.ToUpper() + "@@" + database.ToUpper() + "\\" + timestamp + "\\Status");
                createbpinfo.SetValue("status", "Started");
                createbpinfo.Close();
            }
            else
            {
                regkey.Close();
                // The existing Status key is removed and recreated instead of being updated, so
                // any other values it held are dropped and only "status" remains.
                Registry.LocalMachine.DeleteSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() + "\\" + timestamp + "\\Status");
                RegistryKey createbpinfo = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() + "\\" + timestamp + "\\Status");
                createbpinfo.SetValue("status", "Started");
                createbpinfo.Close();
            }
            return (uint)ErrorCode.SUCCESS;
        }

        public void Usage()
        {
        }
    }

}
