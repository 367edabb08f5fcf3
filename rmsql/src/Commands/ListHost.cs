/*
 * Lists the SQL Server instances that SMO can discover and prints each name wrapped in "<<" and
 * ">>", also logging each one, then prints how many were found. Validate accepts any flags, and
 * Usage prints nothing.
 */
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Management.Smo;
using System.Data;
using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
	/// <summary>
	/// Summary description for ListHost.
	/// </summary>
	internal class ListHost : ICmd
	{

        //
        // ICmd METHODS
        //
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
			Logger.Write(RmsShared.log, "<<Listhost>>", 0);
			
			int count=0;
			DataTable results;
			
			// Passing false means the search is not limited to local servers, so this can take a
			// while on a large network.
			results = SmoApplication.EnumAvailableSqlServers(false);
			
			if(results.Rows.Count>0)
			{
				string name;
				foreach(DataRow row in results.Rows)
				{
					name=(string)row["Name"];
					Console.WriteLine("<<"+name+">>");
					Logger.Write(RmsShared.log, "Found: "+name, 0 );
					count++;
				}
			}
			// The count line is printed even when no servers were found, giving "0 SQL servers
			// found.".
			Console.WriteLine(count+" SQL servers found.");
			
            return 0;
        }

        public void Usage()
        {
		}
	}
}
