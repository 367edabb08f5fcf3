/*
 * Runs a report on a remote Windows host and saves the resulting file in a local folder. Validate
 * uppercases the host name and accepts only a drive-letter path, adding a trailing backslash, and
 * must run before Execute. Execute checks the host, opens a SQL connection to it and creates the
 * output folder if needed. It then asks the remote side to generate the report, which returns the
 * remote file name and a local file name. Finally it copies the remote file's bytes into a new
 * file in the output folder and closes the remote handle and the local stream.
 */
using System;
using System.Collections.Generic;
using rmsql.Helper;
using vcdbaPSlib;

namespace rmsql.Commands
{
	/// <summary>
	/// Summary description for Report.
	/// </summary>
	internal class Report : ICmd
	{
        private static Dictionary<string, OptionProperties> _supportedFlags;
        private string log;

        static Report()
        {
            _supportedFlags = new Dictionary<string, OptionProperties>();
            _supportedFlags.Add("s", new OptionProperties { ArgCount = 1, Required = true });            
            _supportedFlags.Add("output", new OptionProperties { ArgCount = 1, Required = true });
			
        }


        //
        // ICmd METHODS
        //
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint status = 0;
            log = RmsShared.log;
			
            status = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (status != 0)
            {
                return status;
            }
			
            virtualserver = flags["s"][0].ToUpper();
            outputreport = flags["output"][0];

            bool badPath=false;
			// The path must be at least three characters with a colon second: "c:\x" passes, while
			// "c:" (too short) and "\\host\share" (no colon) are rejected.
			if( outputreport.Length<3 )
				badPath=true;
			else if( outputreport[1]!=':' )
				badPath=true;
			
			if( badPath )
			{
                Logger.Write( log, "ERROR: Full path is required to save the output.", 1);
                return 1;
			}
			
			// Ensures that appending the local file name yields a path inside the folder, e.g.
			// "c:\MyReport" becomes "c:\MyReport\".
			if( outputreport[outputreport.Length-1]!='\\')
				outputreport+='\\';
			

            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            // Main function body
            Logger.Write( log, "<<Report>>\n", 0);
            SQLObject SQLObj = null;
            uint status = 0;
			
			// A nonzero status from the server check ends the command before any connection or
			// folder is created.
			status = RmsShared.ValidateServer(virtualserver);
			if (status != 0)
				return status;

            RmsShared.CreateSQLObject(virtualserver, ref SQLObj);

			if( ! System.IO.Directory.Exists(outputreport) )
			{
				// CreateDirectory also creates any missing parent folders in the path.
				System.IO.Directory.CreateDirectory(outputreport);
			}
			
			Logger.Write(log, "Command to run RMReport on <"+virtualserver+"> and output to <"+outputreport+">\n", 1);
            Logger.Write(log, "This might take a few minutes depending on the amount of information collected..\n", 1);
            Logger.Write(log, "Please wait.....\n", 1);
			
			string reportFileName="";
			string localFileName="";
			
			if( SQLObj.GenerateRMReport(ref reportFileName, ref localFileName) )
			{
				// FileMode.CreateNew throws if a file of that name already exists; this line is
				// outside the try below.
				System.IO.FileStream fs = new System.IO.FileStream( outputreport + localFileName, System.IO.FileMode.CreateNew ); 
				System.IO.BinaryWriter w = new System.IO.BinaryWriter( fs );
				try	{
							Logger.Write( log, "Getting binary file from ["+reportFileName+"]", 0);
							// The whole remote file content is read and written in one call.
							w.Write( SQLObj.getBinaryFileContent( reportFileName ) );
					}
				catch(System.Exception e )
				{
							Logger.Write(log, "ERROR: Failed to open generated report file on remote system.", 1);
							Logger.Write(log, e.ToString(), 0);
							// On failure both the remote handle and the local stream are closed
							// before returning; the partly written local file is left in place.
							SQLObj.closeBinaryFileHandle();
							fs.Close();
							return 1;
				}
				SQLObj.closeBinaryFileHandle();
				fs.Close();
				Logger.Write( log, "Report file is saved to "+outputreport+localFileName+"\n", 1);
				Logger.Write( log, "Report is done.\n", 1);
			}
			else
			{
                // No local file has been created on this path, since generation failed before the
                // copy.
                Logger.Write(log, "ERROR: Unable to generate report file on remote system.", 1);
				return 1;
			}
			
            return 0;
        }

        public void Usage()
        {
            Console.WriteLine("USAGE:");
            Console.WriteLine("      RMSql report -s <WindowsHost> -output <OutputDirectory>");

            Console.WriteLine("Options:");

            Console.WriteLine("      -s     WindowHost      Specify a Recovery Manager installed Windows host to run RMREPORT utility.");
			
			Console.WriteLine("      -output OutputFolder   The full path folder to receive the generated report. ");
			
			Console.WriteLine("");
			Console.WriteLine("");
            Console.WriteLine("Example:");
            Console.WriteLine("      The following command will collect remote information related to RM activities.");
            Console.WriteLine("");
            Console.WriteLine("              RMSql report -s WinHost1 -output c:\\MyReport");
			Console.WriteLine("");
			Console.WriteLine("      Use quotes (\"\") for names that include spaces.");
            Console.WriteLine("Example:");
			Console.WriteLine("              RMSql report -s WinHost1 -output \"c:\\My Daily Report\"");
			Console.WriteLine("");
			Console.WriteLine("");
        }

        // Parsed flags
        private string virtualserver = "";
        private string outputreport = "";
	}
}
