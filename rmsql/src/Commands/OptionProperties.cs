/*
 * Holds the rules for one flag: how many values it needs and whether it is required. Each command
 * keeps a static table of these, and the static methods check parsed command-line flags and
 * subcommands against such tables. ValidateFlags returns SUCCESS only when every given flag is
 * known and has enough values, and every required flag is present; otherwise it returns 1 at the
 * first problem found.
 */
using System;
using System.Collections.Generic;
using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
    class OptionProperties
    {
        private uint _argCount;
        private bool _required;

        public uint ArgCount
        {
            get { return _argCount; }
            set { _argCount = value; }
        }

        public bool Required
        {
            get { return _required; }
            set { _required = value; }
        }

        /// <summary>
        /// Linear, case-sensitive search; on a miss the error goes to the console rather than to
        /// the log.
        /// </summary>
        public static bool ValidateSubCmd(string subCmd, string[] supportedSubCmds)
        {
            bool found = false;
            foreach (string supportedCmd in supportedSubCmds)
            {
                if (supportedCmd == subCmd)
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                Console.WriteLine("Error: '{0}' is not a valid subcommand.", subCmd);
            }
            return found;
        }

        public static uint ValidateFlags(Dictionary<string, List<string>> flags, Dictionary<string, OptionProperties> supportedFlags)
        {
            // An empty flag set or -? returns 1 without logging anything.
            if (flags.Count == 0 || flags.ContainsKey("?"))
            {
                return 1u;
            }

            foreach (string flag in flags.Keys)
            {
                if (!supportedFlags.ContainsKey(flag))
                {
                    Logger.Write(RmsShared.log, "Error: Invalid option [-" + flag + "] specified.\n\n", Logger.ERROR);
                    return 1u;
                }
                else
                {
                    // Only a lower bound is checked, so extra values are accepted. For example, -t
                    // with no value gives Count 0 < ArgCount 1 and fails, while -sync given a
                    // value passes because its ArgCount is 0.
                    if (flags[flag].Count < supportedFlags[flag].ArgCount)
                    {
                        Logger.Write(RmsShared.log, "Error: Value for option [-" + flag + "] is missing.\n\n", Logger.ERROR);
                        return 1u;
                    }
                }
            }
            // This second pass finds required flags that were left out. Checking stops at the
            // first error, so at most one message is logged per call.
            foreach (string supportedFlag in supportedFlags.Keys)
            {
                bool required = supportedFlags[supportedFlag].Required;
                if (!required)
                {
                    continue;
                }
                else
                {
                    if (!flags.ContainsKey(supportedFlag))
                    {
                        Logger.Write(RmsShared.log, "Error: Required option [-" + supportedFlag + "] is missing.\n\n", Logger.ERROR);
                        return 1u;
                    }
                }
            }
            return RmcliRetVal.SUCCESS;
        }
    }
}
