/*
 * Prints backup records kept as registry subkeys, writing each one to the log as
 * server->instance->database->timestamp. Validate copies the -s, -i, -d and -t values into fields
 * and picks up the shared log path, so it must run before Execute. With no -d, Execute walks every
 * server key, then each server's instance@@database keys, then their timestamp subkeys. With -d it
 * opens only the key built from the uppercased server, instance and database. Timestamp subkeys
 * named REMOTE are skipped, and Execute returns 0 on every path.
 */
using System;
using System.Collections.Generic;
using vcdbaPSlib;
using rmsql.Helper;
using Microsoft.Win32;

namespace rmsql.Commands
{
    /// <summary>
    /// Lists backup entries from the registry under HKLM\SOFTWARE\ZENTETRA\VCDBA_SQL\BACKUP, either
    /// for every server and instance or for one database.
    /// </summary>
    class BackupStatus : ICmd
    {
        /// <summary>
        /// Declares -s, -i, -d and -t, each taking one argument and none of them required.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>()
        {
            {"s", new OptionProperties{
                ArgCount = 1,
                Required = false
                }
            },
            {"i", new OptionProperties{
                ArgCount = 1,
                Required = false
                }
            },
            {"d", new OptionProperties{
                ArgCount = 1,
                Required = false
                }
            },
            {"t", new OptionProperties{
                ArgCount = 1,
                Required = false
                }
            }
        };

        private string virtualserver = "";
        /// <summary>
        /// Default when -i is absent; with only -d given, the server part stays empty and the key
        /// name ends in (LOCAL)@@ plus the uppercased database.
        /// </summary>
        private string instance = "(local)";
        private string database = "";
        private string timestamp = "";
        private string log;

        #region ICmd Members

        /// <summary>
        /// Only the first value of each flag is kept; a flag that is absent leaves its field at the
        /// default.
        /// </summary>
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            log = RmsShared.log;

            // -s
            if (flags.ContainsKey("s"))
                virtualserver = flags["s"][0];
            // -i
            if (flags.ContainsKey("i"))
                instance = flags["i"][0];
            // -d
            if (flags.ContainsKey("d"))
                database= flags["d"][0];
            // -t
            if (flags.ContainsKey("t"))
                timestamp = flags["t"][0];

            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
	
		Logger.Write(log, "TimeStamp: ",1);

		int i=0,j=0,k=0;

	if (database.Equals(""))
	{

		RegistryKey virtualserverkey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP");

        	if(virtualserverkey!=null){
			string[] virtualserverskey = virtualserverkey.GetSubKeyNames();

			for(i=0;i< virtualserverskey.Length; i++)
			{
        

				RegistryKey instancekey = Registry.LocalMachine.OpenSubKey(
						"SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\"+virtualserverskey[i]);

				string[] instancekeys = instancekey.GetSubKeyNames();
				for(j=0;j<instancekeys.Length;j++)
				{
					string keyname = "";
					string tmp_instance = "";
					string tmp_database = "";
					keyname = instancekeys[j];
					// Instance keys are named instance@@database; for example INST1@@SALES splits
					// at index 5 into INST1 and SALES, while INST1@@ leaves the database part
					// empty because index+2 equals the length.
					int index = keyname.IndexOf("@@");
	
					tmp_instance = keyname.Substring(0,index);
					if(index+2 < keyname.Length)
					tmp_database = keyname.Substring(index+2);
				// A name that starts with @@ gives an empty instance; this is only logged and the
				// key is still listed.
				if(tmp_instance.Equals(""))
                        	{
                                	Logger.Write(log, " Missing Instance name in backup registry", 1);
                        	}	
				
					RegistryKey databasekey = Registry.LocalMachine.OpenSubKey(
						"SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\"+virtualserverskey[i]+"\\"+instancekeys[j]);
				
					string[] databasekeys = databasekey.GetSubKeyNames();
					for(k=0;k<databasekeys.Length;k++)
					{
						// Every subkey except REMOTE is treated as a timestamp and printed.
						if(!databasekeys[k].Equals("REMOTE"))
						{
                                                Logger.Write(log, virtualserverskey[i]+"->"+tmp_instance+"->"+tmp_database+"->"+ databasekeys[k]+"\n",1);
						}
					}
					databasekey.Close();
				}
                        instancekey.Close();			
			}
			virtualserverkey.Close();
        	}
        	else 
		{
               		// A missing backup root prints just an empty line rather than an error, and
               		// the method still returns 0.
               		Logger.Write(log, "\n" ,1);
        	}

	}
	else
	{ 
		// Example: -s srv1 -i inst -d sales opens SRV1\INST@@SALES below the backup root, since
		// all three parts are uppercased before the key name is built.
		RegistryKey timestampkey = Registry.LocalMachine.OpenSubKey(
		   "SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\"+virtualserver.ToUpper()+"\\"+instance.ToUpper()+"@@"+database.ToUpper());

		if(timestampkey!=null)
		{
			string[] timestampkeys= timestampkey.GetSubKeyNames();
			for(i=0;i<timestampkeys.Length;i++)
			{
                        	if(!timestampkeys[i].Equals("REMOTE"))
                        	{
       	         		Logger.Write(log, virtualserver.ToUpper()+"->"+instance.ToUpper()+"->"+database.ToUpper()+"->"+ timestampkeys[i]+"\n",1);

                        	}
			} 
			timestampkey.Close();
		}
		else
		{
			Logger.Write(log, "\n" ,1);
		}
	}

            return 0;
        }

        public void Usage()
        {
        }

        #endregion

    }
}
