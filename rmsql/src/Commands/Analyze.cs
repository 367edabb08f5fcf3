/*
 * Compares the Virtual Copies recorded in a server's repository file with those on the InServ and
 * reports mismatches in both directions. With -sync it can also delete the repository entries that
 * the InServ lacks. Validate must run before Execute, because it copies the flags into the
 * instance fields and picks up the shared log, and Execute relies on both. Execute asks the user
 * to confirm unless -f was given, checks that the repository file exists, then has an RmSqlObject
 * build the two difference lists and walks them.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net;

using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
    class Analyze : ICmd
    {
        /// <summary>
        /// Flag table built once by the static constructor and checked by
        /// OptionProperties.ValidateFlags; -s is mandatory, while -f and -sync take no value.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags;

        private string virtualserver = "";
        private string instance = "(local)";
        private string database = "";
        private bool force = false;
        private bool sync = false;
        /// <summary>
        /// Copied from RmsShared.log in Validate, so it stays null until Validate has run.
        /// </summary>
        private string log;

        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint returnValue = RmcliRetVal.SUCCESS;
            log = RmsShared.log;
            returnValue = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (returnValue != RmcliRetVal.SUCCESS)
                return returnValue;

            // Indexing [0] cannot miss here, because ValidateFlags has already rejected an absent
            // -s or an -s with no value; any values after the first are ignored.
            virtualserver = flags["s"][0];
            
            if (flags.ContainsKey("i"))
                instance = flags["i"][0];
            if (flags.ContainsKey("d"))
                database = flags["d"][0];

            sync = flags.ContainsKey("sync");
            force = flags.ContainsKey("f");
            // -f only skips the confirmation prompt in Execute, so on its own it is refused:
            // 'analyze -s SQL1 -f' fails here, while '-s SQL1 -sync -f' passes.
            if (force)
            {
                if (!sync)
                {
                  Logger.Write(log, "[-sync] option is needed in order to forcefully remove the virtual copies", Logger.ERROR);
                  return RmcliRetVal.FAILURE;
                }
            } 

            return RmcliRetVal.SUCCESS;

        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            uint retValue = RmcliRetVal.SUCCESS;
            RmSqlObject rmSqlObj = null;
            ArrayList arrRepToInServ = null;
            ArrayList arrInServToRep = null;

            Logger.Write(log, "Analyzing repository and InServ for any Out-Of-Sync Virtual Copies...\n", Logger.ERROR);
            Logger.Write(log, "<<Analyze>>\n");

            // Only -sync without -f asks for confirmation; a plain analysis deletes nothing, so it
            // never prompts.
            if (!force && sync)
            {
              Logger.Write(log, "\nWe will remove all the Out-Of-Sync Virtual Copies from the repository\n", Logger.ERROR);
              Logger.Write(log, "Are you sure you want to continue? (yes/no)-->",Logger.ERROR);
              string strAns = Console.ReadLine();
              // The answer must be exactly lower-case yes. Yes, y or an empty line abort with
              // FAILURE before the repository is touched.
              if ( String.Compare(strAns,"yes") == 0 )
              {
                  Logger.Write(log,"Confirmed. User actually wants analyze to remove");
              }
              else
              {
                  Logger.Write(log,"User aborted analyze -f.");
                  return RmcliRetVal.FAILURE;
              }
            }

            // The path is DataFilePath, then the server name, a backslash, the server name again,
            // an underscore and rcrepository; no separator is inserted after DataFilePath.
            string repositoryFile = RmsShared.DataFilePath + virtualserver + "\\" + 
                                virtualserver + "_" + RmsShared.rcrepository;
            if (!System.IO.File.Exists(repositoryFile))
            {
              Logger.Write(log, "Failed to analyze because repository for server " + virtualserver +
                                " does not exist.\n", Logger.ERROR);
              return RmcliRetVal.FAILURE;
            }

            // The RmSqlObject is created for the local host name in upper case. AnalyzeRepository
            // fills both lists by reference, and a null list means nothing differs in that
            // direction.
            RmsShared.CreateRmSqlObject(Dns.GetHostName().ToUpper(), ref rmSqlObj);
            retValue = rmSqlObj.AnalyzeRepository(virtualserver,"(local)","",ref arrRepToInServ,ref arrInServToRep);
            string lastTimeStamp = "000000000000";

            if (retValue != RmcliRetVal.SUCCESS)
            {
              Logger.Write(log, "\nFailed to analyze the repository, please try this operation again later.\n", Logger.ERROR);
              return retValue;
            }

            if (arrRepToInServ != null)
            {
              Logger.Write(log,"\nVirtual Copies found in the repository but not in the InServ:\n", Logger.ERROR);
              foreach (String item in arrRepToInServ)
              {
                Logger.Write(log, "[" + item + "]\n", Logger.ERROR);
                if (sync)
                {
                  // The timestamp is the text after the last underscore, so db1_020405162103 gives
                  // 020405162103. With no underscore, LastIndexOf returns -1 and the whole item is
                  // used.
                  string newTimeStamp = item.Substring(item.LastIndexOf("_") + 1);
                  // RemoveClean works per timestamp, so adjacent items that share one timestamp
                  // trigger a single call. The same timestamp appearing again after a different
                  // one is removed again.
                  if (!newTimeStamp.Equals(lastTimeStamp))
                  {
                    RmsShared.RemoveClean(newTimeStamp,virtualserver,"","", false);
                    lastTimeStamp = newTimeStamp;
                  }
                }
              }
            }

            // Copies that exist only on the InServ are never deleted by this command, even with
            // -sync; they are only listed.
            if (arrInServToRep != null)
            {
              Logger.Write(log,"\nVirtual Copies found in the InServ but not in the repository:\n", Logger.ERROR);
              foreach (String item in arrInServToRep)
              {
                Logger.Write(log, "[" + item + "]\n", Logger.ERROR);
              }
              if (sync)
              {
                Logger.Write(log,"\nThe above list is for information only.\n", Logger.ERROR);
                Logger.Write(log,"Please remove the virtual copies from the InServ if you no longer need it.\n", Logger.ERROR);

              }
            }

            // Only when both lists come back null is the pair reported as in sync; an empty but
            // non-null list does not count.
            if (arrInServToRep == null && arrRepToInServ == null)
              Logger.Write(log,"\nThe Virtual Copies in the repository and the InServ are In-Sync.\n", Logger.ERROR);

            Logger.Write(log,"\nAnalysis done.\n", Logger.ERROR);
            // retValue is still the SUCCESS from AnalyzeRepository; the results of the RemoveClean
            // calls are not folded into it.
            return retValue;
           
        }

        public void Usage()
        {
          Console.WriteLine("\nUSAGE:");
          Console.WriteLine("      RMSql analyze -s <SQL Server> [-sync] [-f]");
          Console.WriteLine("\nOptions:");
          Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
          Console.WriteLine("      -sync               Optional: remove Virtual Copy entries from the repository that are not in the InServ.");
          Console.WriteLine("      -f                  Optional: used in conjunction with -sync option to forcefully remove ");
          Console.WriteLine("                          Virtual Copy entries from the repository that are not in the InServ.");
          Console.WriteLine("");
          Console.WriteLine("\nExample:");
          Console.WriteLine("      The following command will analyze virtual copies for SQL server (SQLServer)");
          Console.WriteLine("");
          Console.WriteLine("              RMSql analyze -s SQLServer ");
          Console.WriteLine("");
          
        }

        static Analyze()
        {
            _supportedFlags =
                new Dictionary<string, OptionProperties>()
                {
                    { "s", new OptionProperties() { ArgCount = 1, Required = true } },
                    { "f",  new OptionProperties() { ArgCount = 0, Required = false } },
                    { "sync", new OptionProperties() { ArgCount = 0, Required = false } }
                };
        }
    }
}
