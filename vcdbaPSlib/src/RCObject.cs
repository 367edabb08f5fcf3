/*
 * Carries out operations on the machine where it runs, for callers that may reach it through a
 * proxy since it derives from MarshalByRefObject: running the CLI executable and other commands,
 * reading and writing text files, and reading paths from the product's registry key. The
 * constructor sets remotelog, which most methods log to, so it must run first. Execute is the
 * central helper: getInserve, createvv and remoteVC build CLI arguments, call it and parse the
 * output it returns, and createvv returns the static exitcode it sets. PipeExecute captures output
 * through the utils wrapper instead, and backExecute starts a command without waiting.
 */
using RcUtilWrap;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace vcdbaPSlib
{
    /// <summary>
    /// Object for remote operations.
    /// </summary>
    [Serializable]
    public class RCObject : MarshalByRefObject
    {
        public RcUtilWrapper remotercwrapper = new RcUtilWrapper((int)TraceLogging.DISABLE, "", "");
        //import vcdbautil dll
        public VcdbaUtils.VcdbaUtilsWrapper vcdbautil = new VcdbaUtils.VcdbaUtilsWrapper();
        /// <summary>
        /// system drive 
        /// usually on C:\
        /// </summary>
        public string sysdrive = "";
        /// <summary>
        /// Static, so shared by all instances: it holds the status of the most recent Execute or
        /// PipeExecute call in the process, and -1 before any run or after Execute fails.
        /// </summary>
        private static int exitcode = -1;
        private ProcessStartInfo startinfo;
        private DateTime starttime;
        private DateTime exittime;
        private TimeSpan processtime;
        private string remotelog;
        /// <summary>
        /// Per instance, unlike exitcode; Execute overwrites it on each call.
        /// </summary>
        public string result = "";

        /// <summary>
        /// Constructor for setting up log and remote RCWrapper
        /// </summary>
        public RCObject()
        {
            Logger.Write("Initialize the rcwrapper");
            //to keep group information be a latest one
            remotercwrapper.ReloadRCGroupInformation();
            
            sysdrive = System.Environment.GetEnvironmentVariable("SystemDrive"); ;
            Console.WriteLine(string.IsNullOrEmpty(sysdrive) ? "doesn't exist" : sysdrive);
            string OurKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\ZENTETRA\VCDBA_SQL";
            // A missing registry value gives null, and remotelog then becomes the bare file name,
            // relative to the current directory.
            string LogFilePath = (string)Registry.GetValue(OurKey, "LogFilePath", null);
            remotelog = LogFilePath + "rmsql_remote.log";
            Logger.Write("New Log: " + remotelog);
        }

        /// <summary>
        /// verify directory on remote machine
        /// </summary>
        /// <param name="dir"></param>
        public void verifyDir(String dir)
        {
            // CreateDirectory also creates missing parent folders; an invalid path or denied
            // access throws to the caller.
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// get inserver string from CLI
        /// </summary>
        /// <returns></returns>
        public String getInserve()
        {
            Logger.Write(remotelog, "<<getInserve>>");

            String result = Execute("cli.exe", "showsys");

            // Carriage returns aren't separators, so a token can keep a trailing one; Trim ignores
            // it for the blank test, but the returned token is untrimmed.
            char[] charSeparators = new char[] {' ', '\t', '\n'};

            string[] tokens = result.Split(charSeparators);
            Int32 index = 0;
            // Only non-blank tokens are counted and the 13th is returned, so the result depends on
            // the layout of the showsys output. Fewer than 13 tokens, including the empty output
            // Execute gives on failure, yields null.
            for (int i = 0; i < tokens.Length; i++)
            {
                if(!tokens[i].Trim().Equals("") )
                {
                    Logger.Write(remotelog, tokens[i]+ "\n");
                    index++;
                    if(index == 13)//Special requirements for fit showsys output
                    {
                        return tokens[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// create vv on remote machine via CLI
        /// </summary>
        /// <param name="vvname"></param>
        /// <param name="snapsize"></param>
        /// <param name="vvsize"></param>
        /// <returns></returns>
        public Int32 createvv(String vvname, String snapsize, String vvsize)
        {
            Logger.Write(remotelog, "<<createvv>>");
            Logger.Write(remotelog, "createaldvv -szs " + snapsize + " " + vvname + " " + vvsize);
            // exitcode read afterwards is the one this Execute call set, or -1 if starting the
            // process threw.
            Logger.Write(remotelog, Execute(@"cli.exe", "createaldvv -szs " + snapsize + " " + vvname + " " + vvsize));
            Logger.Write(remotelog, "return code: "+exitcode);
            return exitcode;
        }

        /// <summary>
        /// pipe stdin and stdout of programs 
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public string PipeExecute(String command)
        {
            Logger.Write(remotelog, "<<PipeExecute>>");
            Logger.Write(remotelog, "command: "+command);
            StringBuilder standardOut = new StringBuilder();
            StringBuilder standardErr = new StringBuilder();
            Int32 standardErrSize = 0;
            // The wrapper's return value becomes the shared exit code; a non-zero code logs
            // standard error, but standard output is returned in both cases.
            exitcode = vcdbautil.ExecCmd2((int)TraceLogging.DISABLE, command, standardOut, standardErr, "", "", ref standardErrSize);
            if (exitcode != 0)
            {
                Logger.Write(remotelog, "PipeExecute: [ERR] "+standardErr.ToString());
            }
            else
            {
                Logger.Write(remotelog, "PipeExecute: "+standardOut.ToString());
            }
            return standardOut.ToString();
        }

        /// <summary>
        /// backgroud execute some command, used for VSS creation
        /// </summary>
        /// <param name="command"></param>
        /// <param name="args"></param>
        public void backExecute(String command, String args)
        {
            try
            {
                Process myProcess = new Process();
                myProcess.StartInfo.UseShellExecute = false;
                myProcess.StartInfo.FileName = command;
                myProcess.StartInfo.Arguments = args;

                myProcess.StartInfo.CreateNoWindow = true;
                // Nothing is redirected or awaited, so the call returns once the process starts,
                // its exit status is never read and exitcode is left unchanged.
                myProcess.StartInfo.RedirectStandardOutput = false;
                myProcess.Start();
                myProcess.Close(); // the handle only: the command runs on
            }
            catch (Exception exception)
            {
                // A start failure is printed to the console only; the caller gets no signal.
                Console.WriteLine(exception.ToString());
            }
        }

        /// <summary>
        /// save xml file from outside exe
        /// </summary>
        /// <param name="content"></param>
        /// <param name="filename"></param>
        public void saveXMLPlain(String content, String filename)
        {
            // FileMode.Create replaces an existing file; closing the writer in finally also closes
            // fs, so the handle is released even if Write throws.
            FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite);
            StreamWriter sw = new StreamWriter(fs);
            try
            {
                sw.Write(content);
            }
            finally
            {
                sw.Close();
            }
        }

        /// <summary>
        /// redirect standout from outside exe
        /// </summary>
        /// <param name="command"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public String Execute(String command, String args)
        {
            try
            {
                Logger.Write(remotelog, "<<Execute>>", 0);
                Logger.Write(remotelog, "arguments:"+args);
                Process myProcess = new Process();

                myProcess.StartInfo.UseShellExecute = false;
                myProcess.StartInfo.FileName = command;
                myProcess.StartInfo.Arguments = args;

                myProcess.StartInfo.CreateNoWindow = true;
                // Redirection needs UseShellExecute false; without it StandardOutput could not be
                // read.
                myProcess.StartInfo.RedirectStandardOutput = true;
                myProcess.Start();
                starttime = myProcess.StartTime;
                startinfo = myProcess.StartInfo;

                // All output is read before WaitForExit, so a child producing more than the pipe
                // buffer holds can't block while this thread waits.
                result = myProcess.StandardOutput.ReadToEnd();
                Logger.Write(remotelog, "result:"+result);
                myProcess.WaitForExit();

                // True after WaitForExit, so a completed run records its exit code and times.
                if(myProcess.HasExited == true)
                {
                    exitcode = myProcess.ExitCode;
                    exittime = myProcess.ExitTime;
                    processtime = myProcess.TotalProcessorTime;
                }
                myProcess.Close();


            }
            catch (Exception exception)
            {
                // Any exception, such as the executable not being found, leaves an empty result
                // and exitcode -1 for callers such as createvv to see.
                Console.WriteLine(exception.ToString());
                result = "";
                exitcode = -1;
            }
            // The output is logged again, to the default agent log rather than remotelog.
            Logger.Write(result);

            return result;
        }

        /// <summary>
        /// get the version from registry
        /// </summary>
        /// <returns></returns>
        public String getVersion()
        {
            Logger.Write(remotelog, "Retrieving the SQL Recovery Manager data path");
            // Returns null when the key or the value is missing.
            return (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ZENTETRA\VCDBA_SQL", "Version", null);
        }

        /// <summary>
        /// get the data path from registry
        /// </summary>
        /// <returns></returns>
        public String getDataPath()
        {
            Logger.Write(remotelog, "Retrieving the SQL Recovery Manager data path");
            // GetValue gives null when the key is absent and the default when only the value is,
            // so the ?? turns both cases into an empty string.
            string DataPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ZENTETRA\VCDBA_SQL", "DataFilePath", "") ?? "";
            if (DataPath.Equals(""))
            {
                string InstallPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ZENTETRA\VCDBA_SQL", "InstallPath", "") ?? "";
                if (!InstallPath.Equals(""))
                {
                    // Falls back to InstallPath plus Data\, so X\ becomes X\Data\, stores that in
                    // the registry so later calls read it directly, and creates the folder.
                    DataPath = InstallPath + "Data\\";
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ZENTETRA\VCDBA_SQL", "DataFilePath", DataPath);
                    if (!Directory.Exists(DataPath))
                    {
                        Directory.CreateDirectory(DataPath);
                    }
                }
                else
                {
                    // With neither value set, an empty string is returned.
                    Logger.Write(remotelog, "Failed to locate installation path.");
                }
            }
            return DataPath;
        }

        /// <summary>
        /// get the installation path from registry
        /// </summary>
        /// <returns></returns>
        public String getInstallPath()
        {
            Logger.Write(remotelog, "Retrieving the SQL Recovery Manager installation path");
            // Null when the key or the value is missing.
            return (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ZENTETRA\VCDBA_SQL", "InstallPath", null);
        }
        
        /// <summary>
        /// get the xml file content with single string type
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public String GetXMLPlain(String filename)
        {
            // A missing file is logged and gives null; an existing file is returned whole as one
            // string.
            if(File.Exists(filename)==false)
            {
                Logger.Write(remotelog, "XMLfile:"+filename+" is not exist.");
                return null;
            }
            
            StreamReader sr = new StreamReader(filename);
            String content = sr.ReadToEnd();
            sr.Close();
            return content;
        }

        /// <summary>
        /// get timestamp from vv name
        /// vvname has a unique name
        /// </summary>
        /// <param name="RCgroup"></param>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        public Boolean remoteVC(String RCgroup, String timestamp)
        {
            // The new names are only logged; the result is true once every source vv is processed
            // and false on any exception.
            ArrayList sourcevvlist = new ArrayList();
            ArrayList targetvvlist = new ArrayList();
            String[] result1=new String[32];
            ArrayList newvvnamelist = new ArrayList();

            try
            {
                //1. query vv list
                remotercwrapper.QuerySourceVvListByRCGroup(RCgroup, ref sourcevvlist);

                //2.retrieve vv create time by using 'showvv -d <vvname>'
                for (int i = 0; i < sourcevvlist.Count; i++)
                {
                    string showvvCmd = "";
                    string command = "";

                    // Each source vv of the group is queried with showvv -d, and the output is
                    // split into tokens with empty entries dropped.
                    showvvCmd = "showvv -d " + (String)sourcevvlist[i];
                    command = Execute("cli.exe", showvvCmd);
                    result1 = command.Split(new char[] { ',', ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                   
                    // Logs the token after each CreationTime label; if CreationTime is the last
                    // token, the skip indexes past the end and throws, which the catch turns into
                    // false.
                    for (int vvindex = 0; vvindex < result1.Length; vvindex++)
                    {
                        if (result1[vvindex].Contains("CreationTime"))
                        {
                            vvindex++;
                            Logger.Write(remotelog, "found:" + result1[vvindex]);
                        }
                    }
                    //vvname
                    command = result1[11] + "_ro_" + timestamp + "_rc";
                    // The name is token 11 plus _ro_, the timestamp and _rc: token abc with
                    // timestamp T gives abc_ro_T_rc. Output with 11 tokens or fewer throws and
                    // returns false.
                    Logger.Write(remotelog, command);
                    newvvnamelist.Add(command);
                }
                for(int i=0; i<newvvnamelist.Count; i++)
                {
                    Logger.Write(remotelog, "New VV will be named." + (string)newvvnamelist[i]);
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged, to remotelog.
                Logger.Write(remotelog, e.Message);
                return false;
            }
            return true;
        }

    }
}
