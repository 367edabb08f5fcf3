/*
 * Deletes the pending job request key from a server's LocalMachine registry hive, targeting the
 * local host when no server is given. Validate chooses the target and must run first. Execute
 * validates that server, opens its registry remotely and removes the REQUEST key if it is present.
 */
using System;
using System.Collections.Generic;
using System.Net;

using vcdbaPSlib;
using rmsql.Helper;

using Microsoft.Win32;

namespace rmsql.Commands
{
  class JobClean : ICmd
  {
      private static Dictionary<string, OptionProperties> _supportedFlags;

      private string virtualserver = "";
        

      public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
      {
          uint returnValue = RmcliRetVal.SUCCESS;

          // A subcommand of ? returns 1 before any flag is read, leaving virtualserver empty.
          if (subCmd == "?")
              return 1u;

          // ValidateFlags returns 1 for an empty flag set, so it is skipped here to let a bare
          // jobclean fall through to the local host name.
          if (flags.Count != 0)
          {
              returnValue = OptionProperties.ValidateFlags(flags, _supportedFlags);
              if (returnValue != RmcliRetVal.SUCCESS)
                  return returnValue;
          }

          if (flags.ContainsKey("s"))
            virtualserver = flags["s"][0];
          else
            virtualserver = Dns.GetHostName().ToUpper();


          return RmcliRetVal.SUCCESS;
      }

      public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
      {
          uint retValue = RmcliRetVal.SUCCESS;

          retValue = RmsShared.ValidateServer(virtualserver);
          if (retValue != RmcliRetVal.SUCCESS)
            return retValue;

          //check if the key exists
          RegistryKey RemoteServer = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, virtualserver);
          RegistryKey regKey = RemoteServer.OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\REQUEST");
          if (regKey != null)
          {
            // The handle opened for the existence check is closed before the delete. DeleteSubKey
            // throws if the key has subkeys of its own.
            regKey.Close();
            RemoteServer.DeleteSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\REQUEST");

          }
          RemoteServer.Close();
          // This message is logged whether or not the key existed.
          Logger.Write(RmsShared.log, "Removed job request from server " + virtualserver, Logger.HIGHLIGHT);

          return retValue;
      }

      public void Usage()
      {
      }
    


      static JobClean()
      {
          _supportedFlags =
              new Dictionary<string, OptionProperties>()
              {
                    { "s", new OptionProperties() { ArgCount = 1, Required = false } }
              };
      }
  }
}
