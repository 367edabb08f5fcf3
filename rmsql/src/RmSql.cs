/*
 * Runs the command-line tool: Main builds an RmSql and returns Run's status as the process exit
 * code. Run loads shared registry settings, takes the log path from them, and checks
 * authorization, returning early on either failure. It then prints the banner, logs the raw
 * arguments, parses them, and dispatches. ExecuteCommand maps the command word to a class name,
 * creates that class by reflection as an ICmd, and calls Validate, followed by Execute on success
 * or Usage on failure. Any exception from these steps is logged and makes the result 1.
 */
using System;
using System.Collections.Generic;
using vcdbaPSlib;

namespace rmsql
{
    class RmSql
    {
        static int Main(string[] args)
        {
            RmSql rmsql = new RmSql();

            return (int) rmsql.Run(args);
        }

        /// <summary>
        /// Run Function
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public uint Run(string[] args)
        {
            uint status = (uint) ErrorCode.SUCCESS;
            
            try
            {
                string usrinput = "";

                // Must come first: it fills RmsShared.log, which this method and the commands'
                // Validate methods read for their log path.
                status = rmsql.Helper.RmsShared.ReadRegistryValues();

                if (status != 0)
                    return status;

                log = rmsql.Helper.RmsShared.log;

                // A nonzero authorization result ends the run with that status before the banner
                // or any command.
                status = rmsql.Helper.RmsShared.IsAuthorized();

                if (status != 0)
                    return status;

                Logger.Write(log, "\r\nRMSQL: Recovery Manager for MS SQL Server, Version " + rmsql.Helper.RmsShared.recovery_manager_version + "\r\n" +
                    "Copyright (C) 2006-2010 ZENTETRA Inc. All rights reserved.\r\n" + "\r\n", (short) Logger.LogMsg.BOLD);


                // Check if command is empty
                if (args.Length == 0)
                {
                    // With no arguments, only the general usage is printed and the exit status is
                    // 0.
                    PrintUsage();
                    return (uint) ErrorCode.SUCCESS;
                }
                
                Logger.Write(log, "**** START of operation *****", 0);

                // Logs user input for auditing
                for (int index = 0; index < args.GetLength(0); index++)
                    usrinput = usrinput + args[index] + " ";
                // Arguments are joined with single spaces and a trailing space, so display -s srv
                // becomes "display -s srv ". The same string is later passed to Execute as its
                // arguments.
                Logger.Write(log, "User original input string: " + usrinput + "\n", 0);

                // Parse the command line arguments
                cmdLine.Parse(args);

                // Execute command
                status = ExecuteCommand(usrinput);
            }
            catch (Exception ex)
            {
                Logger.Write(log, "Exception: " + ex.ToString() + "\n", (short) Logger.LogMsg.INFO);
                // Every caught exception gives status 1, whatever its type.
                status = 1;

                // check if it's connection exception
                if (ex.ToString().Contains("System.Net.Sockets.SocketException"))
                {
                    // Detected by the type name in the full exception text, which includes inner
                    // exceptions, so a socket error wrapped in another exception also takes this
                    // branch.
                    Logger.Write(log, ex.Message + "\n", (short) Logger.LogMsg.BOLD);
                    Logger.Write(log, "If you changed the connection port then please restart the Recovery Manager for SQL service on the target server.\n", (short) Logger.LogMsg.BOLD);
                }
                else
                {
                    Logger.Write(log, "An unknown exception occurred: " + ex.Message + "\n", 1);
                }
            }
            // Logged after success, failure and caught exceptions alike, but not after the early
            // returns inside the try block.
            Logger.Write(log,"**** END of operation. Result: " + status + " *****", (short) Logger.LogMsg.INFO);
            return status;
        }

        /// <summary>
        /// Maps command words to fully qualified class names resolved in ExecuteCommand. Lookup is
        /// exact and case-sensitive, "clean" and "remove" map to the same class, and PrintUsage
        /// lists only some of these words.
        /// </summary>
        static Dictionary<string, string> _cmdList = new Dictionary<string, string>
            {
                { "analyze", "rmsql.Commands.Analyze" },
                { "backup", "rmsql.Commands.Backup" },
                { "bkupstatus", "rmsql.Commands.BackupStatus" },
                { "bpstart", "rmsql.Commands.BackupStart" },
                { "create", "rmsql.Commands.Create" },
                { "clean", "rmsql.Commands.Remove" },
                { "deletebackup", "rmsql.Commands.DeleteBackup" },
                { "display", "rmsql.Commands.Display" },
                { "jobclean", "rmsql.Commands.JobClean" },
                { "listbackup", "rmsql.Commands.ListBackup" },
                { "listhost", "rmsql.Commands.ListHost" },
                { "migrate", "rmsql.Commands.Migrate" }, 
                { "mount", "rmsql.Commands.Mount" },
                { "policy", "rmsql.Commands.Policy" },
                { "portconfig", "rmsql.Commands.Port" },
                { "postbackup", "rmsql.Commands.PostBackup" },
                { "remoterun", "rmsql.Commands.RemoteRun" },
                { "remove", "rmsql.Commands.Remove" },
                { "report", "rmsql.Commands.Report" },
                { "repository", "rmsql.Commands.Repository" },
                { "restore", "rmsql.Commands.Restore" },
                { "timeconfig", "rmsql.Commands.Time" },
                { "unmount", "rmsql.Commands.UnMount" },
                { "update", "rmsql.Commands.Update" },
                { "xml", "rmsql.Commands.Xml" }

            };

        // Logging Path
        public string log = null;

        // Command Line Arguments
        private CommandLine cmdLine = new CommandLine();

        // Constructor
        public RmSql() { }

        /// <summary>
        /// Execute RM.NET command
        /// </summary>
        /// <param name="userInput"></param>
        /// <returns></returns>
        private uint ExecuteCommand(string userInput)
        {
            uint status = (uint) ErrorCode.SUCCESS;

            if (!_cmdList.ContainsKey(cmdLine.Cmd))
            {
                // An unknown command word prints the general usage but still returns SUCCESS.
                Logger.Write(log, "Command [" + cmdLine.Cmd + "] not found, please see the usage for supported commands.\n", 1);
                PrintUsage();
                return (uint)ErrorCode.SUCCESS ;
            }

            string cmdString = _cmdList[cmdLine.Cmd];
            
            Logger.Write(log, "Command: " + cmdLine.Cmd + " Class:" + cmdString, (short) Logger.LogMsg.INFO);

            // Use reflection to get the class method, invoke it
            Type classType = Type.GetType(cmdString);

            // A mapped name with no class behind it is reported on the console and in the log, and
            // the exit status is an error.
            if (classType == null)
            {
                // Type.GetType given a name without an assembly searches only this assembly and
                // mscorlib, so a mapped class must be defined here to be found.
                Console.WriteLine("Fatal Error! Class implementation [{0}] not found for command [{1}]", cmdString, cmdLine.Cmd);
                Logger.Write(log, "Fatal Error! Class implementation " + cmdString + " not found for command " + cmdLine.Cmd, (short) Logger.LogMsg.BOLD);
                return RmsCliConsts.CMD_ERROR;
            }
            // Instantiate class to get method
            rmsql.Commands.ICmd classObj = (rmsql.Commands.ICmd)Activator.CreateInstance(classType);

            // Invoke Validate method to check arguments
            status = classObj.Validate(cmdLine.SubCmd, cmdLine.Flags);

            // Invoke Run method of command
            if (status == (uint) ErrorCode.SUCCESS)
            {
                // Execute runs on the same instance that Validate filled, because Validate copies
                // the flag values into fields that Execute reads.
                status = classObj.Execute(cmdLine.SubCmd, cmdLine.Flags, userInput);
            }
            else
            {
                // The failing Validate status is still returned after the command's own usage is
                // printed.
                classObj.Usage();
            }
            return status;
        }

        /// <summary>
        /// High level usage
        /// </summary>
        private void PrintUsage()
        {
            // Lists only some of the words accepted in _cmdList; a command's own usage is printed
            // by that command's Usage when its Validate fails.
            Console.WriteLine("\nUsage:\n");
            Console.WriteLine("      RMSql.exe <command> [options] <arguments>\n");
            Console.WriteLine("\nCommand is one of the following:\n");
            Console.WriteLine("      analyze");
            Console.WriteLine("      backup");
            Console.WriteLine("      create");
            Console.WriteLine("      deletebackup");
            Console.WriteLine("      display");
            Console.WriteLine("      listbackup");
            Console.WriteLine("      mount");
            Console.WriteLine("      policy");
            Console.WriteLine("      portconfig");
            Console.WriteLine("      remove");
            Console.WriteLine("      report");
            Console.WriteLine("      repository");
            Console.WriteLine("      restore");
            Console.WriteLine("      timeconfig");
            Console.WriteLine("      unmount");
            Console.WriteLine("\n");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      Specific for each command");
            Console.WriteLine("\n");
            Console.WriteLine("\narguments:");
            Console.WriteLine("      Specific for each command");
            Console.WriteLine("\n");
            Console.WriteLine("To see usage for each command:");
            Console.WriteLine("      RMSql command ?");
            Console.WriteLine("\n");
        }

    }

    // Status and console-level names the commands share (a level of 1 also prints to the console).
    enum ErrorCode : uint { SUCCESS = 0 }
    /// <summary>
    /// OK and ERR_OK share the value 0.
    /// </summary>
    enum ReturnCode { OK = 0, ERR_OK = 0, ERR_RC = 1 }
    /// <summary>
    /// DEBUG is 0, while ERROR and NOTIFY share the value 1.
    /// </summary>
    enum Verbosity { DEBUG = 0, ERROR = 1, NOTIFY = 1 }
    static class RmcliRetVal { public const uint SUCCESS = 0, FAILURE = 1; }
    static class RmsCliConsts { public const uint SUCCESS = 0, CMD_ERROR = 1; }
    static class LogLevel { public const int INFO = 1, DEBUG = 0; }
}
