/*
 * Implements the repository command, which reports where the repository lives and can relocate it.
 * Validate records the optional -a destination and the -r switch. Execute creates an RmSqlObject
 * for the local host and reads and prints the current repository path. Only when a destination was
 * given does it create that folder if missing and call MoveRepository, keeping the original data
 * when -r was set. A failed path read stops the command before any move is tried.
 */
using System;
using System.Collections.Generic;
using vcdbaPSlib;
using System.IO;
using System.Net;
using rmsql.Helper;

namespace rmsql.Commands
{
    class Repository : ICmd
    {
        /// <summary>
        /// An empty string means no move was requested. Execute tests for exactly that value.
        /// </summary>
        String alterLocation = "";
        /// <summary>
        /// Passed straight to MoveRepository as its keep-original argument.
        /// </summary>
        bool retainOriginal = false;
        private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>
        {
            {"a",new OptionProperties{ArgCount = 1, Required = false}},
            { "r", new OptionProperties { ArgCount = 0, Required = false } }
        };
        private string log;
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint l_ret = 0;
            log = RmsShared.log;

            // A subcommand of "?" returns non-zero before any flag is examined.
            if (subCmd == "?")
                return 1;

            //check for invalid argument counts & required flags
            if (flags.Count != 0)
            {
                l_ret = OptionProperties.ValidateFlags(flags, _supportedFlags);
                if (l_ret != 0)
                    return l_ret;
            }


            if (flags.ContainsKey("a"))
                alterLocation = flags["a"][0];



            // -r takes no value, so its presence alone decides.
            retainOriginal = (flags.ContainsKey("r"));

            return 0;
        }


        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            RmSqlObject rmsqlObjRemote = null;
            uint l_ret = 0;
            string repPath = "";

            RmsShared.CreateRmSqlObject(Dns.GetHostName().ToUpper(), ref rmsqlObjRemote);

            //Display repository details

            l_ret = rmsqlObjRemote.GetRepositoryPath("", "", "", ref repPath);
            if (l_ret == 0)
            {
                Logger.Write(log, "\nRepository of Recovery Manager for SQL is located at: \n", 1);
                Logger.Write(log, repPath + "\n", 1);
            }
            else
            {
                Logger.Write(log, "Error while reading the repository path\n", 1);
                return 1;
            }

            //if an alternate location is specified
            //move the folder to there
            if (alterLocation != "")
            {

                //Create new folder if it does not exist
                if (!Directory.Exists(alterLocation))
                {
                    Directory.CreateDirectory(alterLocation);
                }

                // A non-zero result from MoveRepository is returned unchanged, and the success
                // message is skipped.
                l_ret = rmsqlObjRemote.MoveRepository("", "", "", alterLocation, retainOriginal);
                if (l_ret != 0)
                {
                    Logger.Write(log, "Error while copying repository\n", 1);

                    return l_ret;
                }
                Logger.Write(log, "Moved repository from " + repPath + " to " + alterLocation, 1);
            }


            return 0;


        }

        public void Usage()
        {
            Console.WriteLine("USAGE:");
            Console.WriteLine("      RMSql repository [-a <alter destination>] [-r]");

            Console.WriteLine("Options:");
            Console.WriteLine("      -a alter destination         Optional: Move the repository to an alternate location");
            Console.WriteLine("      -r Retain                    Optional: Retains the current data, but changes the " +
                "repository location to an alternate path");

            Console.WriteLine("");
        }


    }
}
