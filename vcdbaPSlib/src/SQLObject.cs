/*
 * Exposes a remotable object that a caller in another process or AppDomain uses to work with the
 * host: reading and writing values under the product's registry keys, running command-line
 * programs and capturing their output, loading and saving XML files, and returning a generated
 * report file's bytes. Commands run through Execute, PipeExecute or the CreateCLIProcess pair.
 * Execute stores its output and exit code in static fields that getresult and getexit read,
 * PipeExecute stores only the exit code, and close resets both. Remote requests are queued when
 * start writes a REQUEST registry subkey and are cleared when close deletes it. Most methods log
 * to a remote log file whose path the constructor builds from the registry, and TrackingHandler
 * prints to the console when remoting objects are marshaled, unmarshaled or disconnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text;
using System.Diagnostics;
using System.Security.Principal;
using System.Xml;
using System.IO;
using Microsoft.Win32;
using VcdbaUtils;

namespace vcdbaPSlib
{
    /// <summary>
    /// Deriving from MarshalByRefObject means remote callers get a proxy and each call runs in the
    /// process that created the instance, so registry, file and process work happens on that host.
    /// </summary>
    [Serializable]
    public class SQLObject : System.MarshalByRefObject
    {
        /// <summary>
        /// Static, so every instance shares it; -1 means no finished command, a failed start in
        /// Execute, or the state after close. Execute, PipeExecute and GetResultsCLIProcess
        /// overwrite it.
        /// </summary>
        private static int exitcode = -1;
        /// <summary>
        /// Name of the system-wide event that initiateSYNCEvent opens or creates; any process using
        /// the same name shares that event.
        /// </summary>
        private const string ewhName = "CLIReady";
        public string sysdrive = "";
        public VcdbaUtilsWrapper vcdbautil = new VcdbaUtilsWrapper();
        public XmlDocument TestXML;
        public DirectoryInfo basedirectory;
        public bool status;
        /// <summary>
        /// Static output of the last Execute, shared by all instances and returned by getresult;
        /// close resets it to empty.
        /// </summary>
        private static string result;
        /// <summary>
        /// Start and timing data of the last Execute run, read through getstartinfo, getstarttime,
        /// getexittime and getprocesstime; they keep default values until Execute has run.
        /// </summary>
        private ProcessStartInfo startinfo;
        private DateTime starttime;
        private DateTime exittime;
        private TimeSpan processtime;
        /// <summary>
        /// Read only by GetResultsCLIProcess; Execute and the CreateCLIProcess methods declare
        /// their own local Process variables of the same name instead of using this field.
        /// </summary>
        private Process vcdba;
        private String remotelog;
        /// <summary>
        /// Single instance used by both getBinaryFileContent and closeBinaryFileHandle, so the open
        /// and the close act on the same handler.
        /// </summary>
        private ReportFileUtil ReportFileHandler;

        public EventWaitHandle ewh;

        public SQLObject()
        {
            Logger.Write("Initialize the SQLObj");
            //NEW SYSTEM OBJECT - retrieve the system drive
            sysdrive = Environment.GetEnvironmentVariable("SystemDrive");
            Console.WriteLine(  string.IsNullOrEmpty(sysdrive) ? "doesn't exist" : sysdrive);
            string RegKeyPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL";
            // Returns null if the key or value is missing; concatenating null with a string yields
            // just the file name, so the log then goes to rmsql_remote.log relative to the current
            // directory.
            string LogFilePath = (String)Registry.GetValue(RegKeyPath, "LogFilePath", null);
            remotelog = LogFilePath + "rmsql_remote.log";
            Logger.Write("New Log: " + remotelog);
            ReportFileHandler = new ReportFileUtil();
        }

        /**
     * 
    Return binary content from one data file. This invoke the call to 
    read the inportion of the data file and return
    */
        public byte[] getBinaryFileContent(string sPathToRead)
        {
            long iBytesRead = 0;
            // OpenReadDataFile reports through the ref argument how many bytes to read, and that
            // count goes straight to ReadDataStream; if the open fails, null is returned without
            // reading.
            if (ReportFileHandler.OpenReadDataFile(sPathToRead, ref iBytesRead))
            {
                return ReportFileHandler.ReadDataStream(iBytesRead);
            }
            return null;
        }

        /**
         * handle the continue call to read the data file in chuncks
         */
        public void closeBinaryFileHandle()
        {
            // Closes what getBinaryFileContent opened through the same ReportFileHandler; call it
            // after the content has been fetched.
            ReportFileHandler.CloseReadDataFile();
        }
        /// <summary>
        /// Runs the report script and succeeds only when its output folder holds exactly one file,
        /// whose full path and name are then written to the ref arguments; with zero or several
        /// files both arguments keep their incoming values and false is returned.
        /// </summary>
        public bool GenerateRMReport(ref String sOutputFilePath, ref String sOutputFileName)
        {
            string RegKeyPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL";

            string sBaseRmPath = (String)Registry.GetValue(RegKeyPath, "InstallPath", null);
            // Drops the last four characters of the install path; for example C:\Prog\Bin\ becomes
            // C:\Prog\, giving the folder C:\Prog\goodies\temp\ and the argument
            // /path="C:\Prog\goodies\temp".
            sBaseRmPath = sBaseRmPath.Remove(sBaseRmPath.Length - 4);
            string sLogDirPath = sBaseRmPath + @"goodies\temp\";
            string arguments = "/path=\"" + sLogDirPath.TrimEnd('\\') + "\""; // no \" before the closing quote: it escapes it
            // Deleting and recreating the folder empties it, so the file count below sees only
            // what this run of the script produces.
            if (Directory.Exists(sLogDirPath))
            {
                Directory.Delete(sLogDirPath, true);
            }
            Directory.CreateDirectory(sLogDirPath);           
            //Now run report binary and wait till it completes.
            CreateCLIProcess(arguments, sBaseRmPath + @"goodies\RMReport.cmd");
            // A fixed ten-second pause follows the script's exit before the folder is listed.
            System.Threading.Thread.Sleep(10000);
            //Now retrieve report path from a Directory
            DirectoryInfo logdir = new DirectoryInfo(sLogDirPath);
            FileInfo[] logfiles = logdir.GetFiles();
            int FileCount = logfiles.Length;
            if (FileCount == 0)
            {
                return false;
            }
            else if (FileCount != 1)
            {
                return false;
            }
            else
            {
                sOutputFilePath = logfiles[0].FullName;
                sOutputFileName = logfiles[0].Name;
                return true;
            }
        }
        /// <summary>
        /// Fills the ref argument with the PROCESSOR_ARCHITECTURE environment value, such as AMD64
        /// or x86.
        /// </summary>
        public void GetPlatform(ref string platform)
        {
            platform = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE").ToString();
        }

        /// <summary>
        /// Queues a remote request by creating the REQUEST subkey with type, time and arguments.
        /// status is false when a new request was written and true when the subkey already existed,
        /// in which case nothing is changed and the earlier request stays in place until close
        /// deletes it.
        /// </summary>
        public void start(String arguments)
        {
            
            RegistryKey runkey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\REQUEST", true);
            if (runkey == null)
            {
                //write out request details to a registry key
                //the service will call the executeRequest() method to pipe and execute
                runkey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\REQUEST");
                DateTime time = DateTime.Now;
                runkey.SetValue("type", "remote");
                runkey.SetValue("request_time", time.ToString());
                runkey.SetValue("request_arguments", arguments);
                status=false;
            }
            else
                status=true;
        }

        /// <summary>
        /// Resets the shared result and exit code and removes the REQUEST subkey with all its
        /// values, so the next start call can write a fresh request.
        /// </summary>
        public void close()
        {
            Logger.Write(remotelog, "Cleaning up the SQL object", 0);
            result="";
            exitcode = -1;

            RegistryKey runkey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\REQUEST");
            if (runkey != null)
            {
                Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\REQUEST");
            }
        }

        /// <summary>
        /// Runs the command through the wrapper's ExecCmd2 and keeps its return value as the shared
        /// exit code. It logs standard error on a nonzero code or standard output on zero, and
        /// returns standard output in both cases; the shared result field is not touched.
        /// </summary>
        public string PipeExecute(string command)
        {
            Logger.Write(remotelog, "<<PipeExecute>>", 0);
            Logger.Write(remotelog, "command: " + command);

            StringBuilder szStdOut = new StringBuilder();
            StringBuilder szStdErr = new StringBuilder();
            int standardErrSize=0;

            exitcode = vcdbautil.ExecCmd2(0,command, szStdOut, szStdErr, "", "", ref standardErrSize);

            if (exitcode != 0)
                Logger.Write(remotelog, "PipeExecute: [ERR] " + szStdErr);
            else
                Logger.Write(remotelog, "PipeExecute: " + szStdOut);

            return szStdOut.ToString();
        }

        /// <summary>
        /// Returns the SystemDrive value captured in the constructor, which is null or empty if the
        /// variable was unset.
        /// </summary>
        public string getsystemdrive()
        {

            Logger.Write(remotelog, "Call get system drive", 0);
            return sysdrive;
        }

        /// <summary>
        /// Reads the Version value straight from the registry; null if the key or value is absent.
        /// </summary>
        public string getVersion()
        {
            Logger.Write(remotelog, "Retrieving the SQL Recovery Manager data path", 0);
            string RegKeyPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL";
            return (String)Registry.GetValue(RegKeyPath, "Version", null);
        }

        /// <summary>
        /// Returns the configured data folder. When DataFilePath is empty it falls back to
        /// InstallPath plus Data\, writes that back to the registry and creates the folder; for
        /// example InstallPath C:\Prog\ yields and stores C:\Prog\Data\. An exception while reading
        /// the value makes it return an empty string.
        /// </summary>
        public string getDataPath()
        {
            Logger.Write(remotelog, "Retrieving the SQL Recovery Manager data path", 0);
            // CreateSubKey opens the key if it exists or creates it, and opens it writable so the
            // fallback can be stored below.
            RegistryKey runkey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL");
            String DataPath = "";
            if (runkey != null)
            {
                try
                {
                    DataPath = runkey.GetValue("DataFilePath", "").ToString();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    return "";
                }

            }
            Logger.Write(remotelog, "DataFilePath:" + DataPath, 0);
            if (DataPath.Equals(""))
            {
                string installPath = runkey.GetValue("InstallPath", "").ToString();
                DataPath = installPath + "Data\\";
                // Update the backup path location                
                runkey.SetValue("DataFilePath", DataPath);
                if (!Directory.Exists(DataPath))
                {
                    Directory.CreateDirectory(DataPath);
                }
                Logger.Write(remotelog, "new DataFilePath:" + DataPath, 0);
            }
            // Also covers a DataFilePath that was already set but whose folder is missing, so the
            // returned path exists on return.
            if (!Directory.Exists(DataPath))
            {
                Directory.CreateDirectory(DataPath);
            }
            runkey.Close();
            
            return DataPath;
        }

        /// <summary>
        /// Overwrites DataFilePath with InstallPath plus Data\ whatever it held before, without
        /// creating the folder; returns 0 on success and 1 if reading or writing the registry
        /// throws.
        /// </summary>
        public int SetDataPath()
        {
            Logger.Write(remotelog, "Set the SQL Recovery Manager data path", 0);
            RegistryKey runkey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL");
            String DataPath = "";
            String installPath = "";
            if (runkey != null)
            {
                try
                {
                    installPath = runkey.GetValue("InstallPath", "").ToString();
                    DataPath = installPath + "Data\\";
                    // Update the backup path location                
                    runkey.SetValue("DataFilePath", DataPath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    return 1;
                }
                runkey.Close();
            }
            return 0;
        }

        /// <summary>
        /// Reads InstallPath straight from the registry; null if the key or value is absent.
        /// </summary>
        public string getInstallPath()
        {
            Logger.Write(remotelog, "Retrieving the SQL Recovery Manager installation path", 0);
            string RegKeyPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL";
            return (String)Registry.GetValue(RegKeyPath, "InstallPath", null);
        }

        /// <summary>
        /// Reads InstallDir from the separate HWPRV key rather than the VCDBA_SQL key.
        /// </summary>
        public string getPrvDataPath()
        {
            Logger.Write(remotelog, "Retrieving the Provider installation path", 0);
            string RegKeyPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\HWPRV";
            return (String)Registry.GetValue(RegKeyPath, "InstallDir", null);
        }

        /// <summary>
        /// Returns the Install Type string from the CurrentVersion key read here, or null when the
        /// key or value is absent.
        /// </summary>
        public string isNBUinstalled()
        {
            Logger.Write(remotelog, "Checking NBU installation", 0);
            string RegKeyPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\VERITAS\\NetBackup\\CurrentVersion";
            String NBUType = (String)Registry.GetValue(RegKeyPath, "Install Type", null);
            return NBUType;
        }

        /// <summary>
        /// Treats SQL Server as installed when the DefaultDomain value exists under its MSSQLServer
        /// key; the value's content is not checked.
        /// </summary>
        public bool isSQLinstalled()
        {
            Logger.Write(remotelog, "Checking SQL installation", 0);
            string RegKeyPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\MSSQLServer\\MSSQLServer";
            string RegName = "DefaultDomain";
            String DefaultDomain = (String)Registry.GetValue(RegKeyPath, RegName, null);

            // if it is null, it mean it was not found.
            if (DefaultDomain == null)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Any VCTimestamp value other than the string -1 counts as a running job; the content is
        /// not parsed as a time.
        /// </summary>
        public bool IsBackupJobRunning()
        {
            Logger.Write(remotelog, "Checking if the backup job is running", 0);
            string RegKeyPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL\\Backup";
            string RegName = "VCTimestamp";
            string TimeStamp = (String)Registry.GetValue(RegKeyPath, RegName, "-1") ?? "-1"; // null when the key is missing
            //if the timestamp is -1, it mean the registry key doesn't exist so the job is not running
            if (TimeStamp.Equals("-1"))
                return false;
            else
                return true;
        }

        /// <summary>
        /// Picks the folder from the install type: a type containing Client maps to the first
        /// subfolder under INSTALLDIR, anything else to the db\class folder beneath it.
        /// </summary>
        public string getNBUincludesFile()
        {
            Logger.Write(remotelog, "Get the NBU include files", 0);

            //determine if it is client or db install
            string NBUInstallDir = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\VERITAS\\NetBackup\\CurrentVersion", "INSTALLDIR", null);
            string NBUinstallType = isNBUinstalled();
            if (NBUinstallType.Contains("Client"))
            {
                return NBUInstallDir + "NetBackup\\";
            }
            else
            {
                return NBUInstallDir + "NetBackup\\db\\class\\";
            }
        }

        public bool FileExist(string file)
        {
            if (File.Exists(file))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Does nothing when the file is absent, so repeated calls on the same path do not throw
        /// for a missing file.
        /// </summary>
        public void DeleteFile(string file)
        {
            if (File.Exists(file))
                File.Delete(file);
        }

        /// <summary>
        /// Replaces TestXML with a new document first, so after a missing file FetchXML and GetXML
        /// work on an empty document rather than the one loaded before; load errors are logged, not
        /// thrown.
        /// </summary>
        public void Load(string file)
        {
            try
            {
                TestXML = new XmlDocument();
                if (File.Exists(file))
                {
                    TestXML.Load(file);
                    Logger.Write(remotelog, "XMLfile:" + file + " Load executed.", 0);
                }
                else
                {
                    Logger.Write(remotelog, "XMLfile:" + file + " is not exist.", 0);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(remotelog, "failed load w/ :" + ex.Message, 0);
            }
        }
        public void verifyDir(string dir)
        {
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Parsing with LoadXml first means malformed content throws an XmlException before any
        /// file is written; Save then writes the document as XmlDocument re-serializes it.
        /// </summary>
        public void saveXML(string content, string filename)
        {
            XmlDocument TmpXML = new XmlDocument();
            TmpXML.LoadXml(content);
            TmpXML.Save(filename);
        }

        /// <summary>
        /// Writes the text as given with no XML check; FileMode.Create makes a new file or
        /// truncates an existing one. Closing the writer in finally also closes the underlying
        /// stream.
        /// </summary>
        public void saveXMLPlain(string content, string filename)
        {
            FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite);
            //Write to file and Close the file stream            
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
        /// Returns the whole file as text, or null with a log entry when the file does not exist.
        /// </summary>
        public string GetXMLPlain(string filename)
        {
            if (File.Exists(filename))
            {
                string sTmpXMLContent;
                StreamReader sr = new StreamReader(filename);
                sTmpXMLContent = sr.ReadToEnd();
                sr.Close();
                return sTmpXMLContent;
            }
            else
            {
                Logger.Write(remotelog, "XMLfile:" + filename + " is not exist.", 0);
                return null;
            }


        }

        /// <summary>
        /// Evaluates the XPath against the document from Load and returns the value of the match's
        /// first child; for &lt;cfg&gt;&lt;port&gt;1433&lt;/port&gt;&lt;/cfg&gt; and /cfg/port that
        /// is the text node 1433. A first child that is an element has a null value.
        /// </summary>
        public string FetchXML(string find)
        {
            XmlNode xmlNode = TestXML.SelectSingleNode(find);
            return xmlNode.FirstChild.Value;
        }

        /// <summary>
        /// Serializes the whole loaded document; an empty string if Load found no file.
        /// </summary>
        public string GetXML()
        {
            return TestXML.OuterXml;
        }

        public void GetLoggedOnUser(ref string userName, ref string userSid)
        {

            AppDomain myDomain = Thread.GetDomain();
            myDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
            // The identity is rebuilt from the current token only to read its User SID; the name
            // comes from a separate GetCurrent call.
            WindowsIdentity identity =
                new WindowsIdentity(WindowsIdentity.GetCurrent().Token);

            Logger.Write(remotelog, "current user:" + WindowsIdentity.GetCurrent().Name, 0);
            userName = WindowsIdentity.GetCurrent().Name;

            SecurityIdentifier sid = identity.User;
            Logger.Write(remotelog, "security ID:" + sid.Value, 0);
            userSid = sid.Value;

        }

        /// <summary>
        /// Starts the program without a shell or window, captures all of its standard output, waits
        /// for it to end, and stores output, exit code, exit time and CPU time in the fields the
        /// getters read. On any exception the result becomes empty and the exit code -1; standard
        /// error is not redirected.
        /// </summary>
        public string Execute(string command, string args)
        {
          
            try
            {
                Process vcdba = new Process();
                vcdba.StartInfo.UseShellExecute = false;
                vcdba.StartInfo.FileName = command;
                vcdba.StartInfo.Arguments = args;
                vcdba.StartInfo.CreateNoWindow = true;
                vcdba.StartInfo.RedirectStandardOutput = true;
                vcdba.Start();

                // Start time and start info are recorded before the output is read, so they
                // describe this run even if a later step throws.
                starttime = vcdba.StartTime;
                startinfo = vcdba.StartInfo;
               

                result = vcdba.StandardOutput.ReadToEnd();

                //wait for exit only after the output is read to the end: before it, a long output (#rebuild index #update statistics) fills the pipe and hangs
                vcdba.WaitForExit();

                // After WaitForExit with no timeout HasExited is true, so the exit data is copied
                // here; ExitTime and TotalProcessorTime have to be read before Close releases the
                // process.
                if (vcdba.HasExited)
                {
                    exitcode = vcdba.ExitCode;
                    exittime = vcdba.ExitTime;
                    processtime = vcdba.TotalProcessorTime;

                }
                vcdba.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                result = "";
                exitcode = -1;
            }

            Console.WriteLine(exitcode.ToString());
            Logger.Write(result);
            return result;
        }

        /// <summary>
        /// Only builds a DirectoryInfo and the directory need not exist, so false comes only from
        /// an unusable path string such as a null or empty one.
        /// </summary>
        public bool LoadDirectory(string dirpath)
        {
            try
            {
                basedirectory = new DirectoryInfo(dirpath);
                Logger.Write(remotelog, "Loaded directory." + dirpath, 0);
            }
            catch (Exception ex)
            {
                Logger.Write(remotelog, "Could not load directory " + dirpath + " because " + ex.Message, 0);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same steps as saveXML: malformed content throws before the file is written.
        /// </summary>
        public void RemoteSave(string content, string filename)
        {
            XmlDocument TmpXML = new XmlDocument();
            TmpXML.LoadXml(content);
            TmpXML.Save(filename);
        }

        /// <summary>
        /// Runs the program without a window and blocks until it exits, leaving its output on the
        /// inherited streams. Start failures are logged and swallowed, so callers such as
        /// GenerateRMReport carry on.
        /// </summary>
        public void CreateCLIProcess(String args, String executable_name)
        {
            try
            {
                Process vcdba = new Process();
                vcdba.StartInfo.UseShellExecute = false;
                vcdba.StartInfo.FileName = executable_name;
                vcdba.StartInfo.Arguments = args;
                vcdba.StartInfo.CreateNoWindow = true;
                vcdba.Start();
                //THis should not redirect output, because it will deadlock with the wait()
                //which will wait till write() will flush the content the the writing end.
                //it will hold until someone consumes the content in the buffer on reading end.
                vcdba.WaitForExit();
                vcdba.Close();
            }
            catch (Exception e)
            {
                Logger.Write("Create process error:" + e.Message);
            }
        }
        /// <summary>
        /// Like CreateCLIProcess, but it captures standard output and writes it to a fixed file
        /// path that is created or truncated each run. Standard error is read asynchronously and
        /// discarded, since no handler is attached to it.
        /// </summary>
        public void CreateCLIProcess_wmic(string args, string executable_name)
        {
            Logger.Write("Enter wmic CreateCLIProcess: " + executable_name + ", " + args);
            try
            {
                Process vcdba = new Process();
                vcdba.StartInfo.UseShellExecute = false;
                vcdba.StartInfo.FileName = executable_name;
                vcdba.StartInfo.Arguments = args;
                vcdba.StartInfo.CreateNoWindow = true;
                vcdba.StartInfo.RedirectStandardOutput = true;
                vcdba.StartInfo.RedirectStandardError = true;
                vcdba.Start();
                vcdba.BeginErrorReadLine(); // drained while the output is read, so a full error pipe cannot stop the child
                StreamReader reader = vcdba.StandardOutput;
                // ReadToEnd returns once the child closes its standard output, which keeps the
                // output pipe from filling while the child runs.
                string line = reader.ReadToEnd();
                FileStream cmdfs = new FileStream("C:\\Robin.txt", FileMode.Create, FileAccess.ReadWrite);
                //Write to file and Close the file stream            
                StreamWriter sw = new StreamWriter(cmdfs);
                sw.Write(line);
                sw.Close();
                vcdba.WaitForExit(); // the error stream's reader ends too before the close
                vcdba.Close();
                Logger.Write("Exit wmic CreateCLIProcess");
            }
            catch (Exception e)
            {
                Logger.Write("wmic Create process error:" + e.Message);
            }
        }

        /// <summary>
        /// Reads all output of the process held in the vcdba field and copies its exit data into
        /// the shared fields if it has ended; unlike Execute, it does not wait for the exit first.
        /// </summary>
        private void GetResultsCLIProcess()
        {
            result = vcdba.StandardOutput.ReadToEnd();

            if (vcdba.HasExited)
            {
                exitcode = vcdba.ExitCode;
                exittime = vcdba.ExitTime;
                processtime = vcdba.TotalProcessorTime;
            }
        }

        /// <summary>
        /// Returns the shared exit code, which is -1 after close, before any command, or after a
        /// failed Execute.
        /// </summary>
        public int getexit()
        {
            return exitcode;
        }
        /// <summary>
        /// Returns the shared output of the last Execute, which is empty after close or a failed
        /// Execute.
        /// </summary>
        public string getresult()
        {
            return result;
        }
        public ProcessStartInfo getstartinfo()
        {
            return startinfo;
        }
        public DateTime getstarttime()
        {
            return starttime;
        }
        public DateTime getexittime()
        {
            return exittime;
        }
        public TimeSpan getprocesstime()
        {
            return processtime;
        }

        /// <summary>
        /// Opens the named CLIReady event or, when none exists, creates it signaled and auto-reset,
        /// so the first waiter passes at once and each signal releases a single waiter. It returns
        /// false only when creation reports no new event; an access error on open is only logged,
        /// and true is returned.
        /// </summary>
        private bool initiateSYNCEvent()
        {
            bool create_event = false;

            try
            {
                Logger.Write(remotelog, "Opening event...", 0);
                ewh = EventWaitHandle.OpenExisting(ewhName);
                Logger.Write(remotelog, "Opened event.", 0);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Logger.Write(remotelog, "Named event does not exist.", 0);
                create_event = true;
            }
            catch (UnauthorizedAccessException exc)
            {
                Logger.Write(remotelog, "Unauthorized access: " + exc.Message, 0);
            }

            if (create_event)
            {
                bool fEventCreated;
                // fEventCreated is false when another process created the same name between the
                // failed open and this call; the handle then refers to that existing event, and
                // false is returned.
                ewh = new EventWaitHandle(true, EventResetMode.AutoReset, ewhName, out fEventCreated);

                if (fEventCreated)
                    Logger.Write(remotelog, "Created the named event.", 0);
                else
                {
                    Logger.Write(remotelog, "Unable to create the event.", 0);
                    return false;
                }
            }
            return true;
        }
    }
    /// <summary>
    /// Remoting tracking handler that prints a line to the console each time the remoting
    /// infrastructure marshals, unmarshals or disconnects an object; it takes effect only once
    /// registered with TrackingServices.
    /// </summary>
    public class TrackingHandler : System.Runtime.Remoting.Services.ITrackingHandler
    {
        // Called when a proxy is marshaled to another AppDomain.
        public void MarshaledObject(
            Object obj,
            System.Runtime.Remoting.ObjRef or)
        {
            Console.WriteLine(
                "Tracking: An instance of {0} was marshaled. The instance HashCode is: {1}",
                obj.ToString(),
                 obj.GetHashCode().ToString()
                );
            Console.WriteLine("ObjRef dump:");
            // Each ObjRef part is printed only when present, since any of them can be null.
            if (or.ChannelInfo != null)
            {
                Console.WriteLine("  -- ChannelInfo: ");
                DumpChannelInfo(or.ChannelInfo);
            }
            if (or.EnvoyInfo != null)
                Console.WriteLine("  -- EnvoyInfo: " + or.EnvoyInfo.ToString());
            if (or.TypeInfo != null)
            {
                Console.WriteLine("  -- TypeInfo: " + or.TypeInfo.ToString());
                Console.WriteLine("      -- " + or.TypeInfo.TypeName);
            }
            if (or.URI != null)
                Console.WriteLine("  -- URI: " + or.URI.ToString());
        }


        // Extracts the URI from the ObjRef.
        private void DumpChannelInfo(System.Runtime.Remoting.IChannelInfo info)
        {
            // Only ChannelDataStore entries carry channel URIs; other channel data objects are
            // skipped.
            foreach (Object obj in info.ChannelData)
            {
                if (obj is System.Runtime.Remoting.Channels.ChannelDataStore)
                {
                    foreach (String uri in ((System.Runtime.Remoting.Channels.ChannelDataStore)obj).ChannelUris)
                        Console.WriteLine("      -- ChannelUris:" + uri);
                }
            }
        }

        // Called when a proxy is unmarshaled.
        public void UnmarshaledObject(
            Object obj,
            System.Runtime.Remoting.ObjRef or)
        {
            Console.WriteLine(
                "Tracking: An instance of {0} was unmarshaled. The instance HashCode is: {1}",
                obj.ToString(),
                 obj.GetHashCode().ToString()
                );
        }

        public void DisconnectedObject(Object obj)
        {
            Console.WriteLine(
                "Tracking: An instance of {0} was disconnected. The instance HashCode is: {1}",
                obj.ToString(),
                 obj.GetHashCode().ToString()
                );
        }
    }

}
