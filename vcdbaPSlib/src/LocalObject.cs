/*
 * Runs commands on the local machine and returns their output, reads files as text and builds XML
 * header elements, logging through Logger. The constructor must run first because it sets
 * remotelog, which PipeExecute and GetXMLPlain log to. Both command paths store their status in
 * the static exitcode, so getExitcode reports the most recent run by any instance. Deriving from
 * MarshalByRefObject lets callers in another application domain use an instance through a proxy.
 */
using RcUtilWrap;
using System;
using System.Diagnostics;
using System.Text;
using System.Security.Principal;
using System.IO;//TextReader
using System.Xml;
using System.Threading;
using System.Xml.Serialization;


namespace vcdbaPSlib
{

    [Serializable]
    public class LocalObject : MarshalByRefObject 
    {
        public XmlDocument TestXML;
        public RcUtilWrapper localrcwrapper = new RcUtilWrapper((int)TraceLogging.DISABLE, "", "");
        public VcdbaUtils.VcdbaUtilsWrapper vcdbautil = new VcdbaUtils.VcdbaUtilsWrapper();
        public DirectoryInfo basedirectory;
        public Boolean status;

        /// <summary>
        /// Static like exitcode, so it is shared by every instance and holds the output of the last
        /// Execute call.
        /// </summary>
        private static String result;
        public string sysdrive = "";
        private ProcessStartInfo startinfo;
        private DateTime starttime;
        private DateTime exittime;
        private TimeSpan processtime;
        private string remotelog;
        private const string ewhName = "CLIReady";
        private static int exitcode = -1;
        public EventWaitHandle ewh;

        public LocalObject()
        {
            Logger.Write("Initialize the LocalObj");
            sysdrive = System.Environment.GetEnvironmentVariable("SystemDrive"); ;
            Console.WriteLine(string.IsNullOrEmpty(sysdrive) ? "doesn't exist" : sysdrive);
            string OurKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\ZENTETRA\VCDBA_SQL";
            // GetValue returns null when the key or value is missing, and concatenating null
            // leaves only the file name, a path relative to the current directory.
            string LogFilePath = (string)Microsoft.Win32.Registry.GetValue(OurKey, "LogFilePath", null);
            remotelog = LogFilePath + "rmsql_remote.log";
            localrcwrapper.ReloadRCGroupInformation();
            Logger.Write("New Log: "+remotelog);
        }

        public int getExitcode()
        {
            return exitcode;
        }

        public String GetXMLPlain(String filename)
        {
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
        /// backgroud execute some command, 
        /// return value will be set later.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public String Execute(String command, String args)
        {
            try
            {
                Process myProcess = new Process();

                // Shell execution must be off for standard output to be redirected and read below.
                myProcess.StartInfo.UseShellExecute = false;
                myProcess.StartInfo.FileName = command;
                myProcess.StartInfo.Arguments = args;

                myProcess.StartInfo.CreateNoWindow = true;
                myProcess.StartInfo.RedirectStandardOutput = true;
                myProcess.Start();
                starttime = myProcess.StartTime;
                startinfo = myProcess.StartInfo;

                // Reading all output before WaitForExit keeps a child that fills the pipe buffer
                // from blocking while this thread waits for it.
                result = myProcess.StandardOutput.ReadToEnd();
                myProcess.WaitForExit();

                // True after WaitForExit, so each run that reaches here records its exit code,
                // exit time and processor time.
                if (myProcess.HasExited == true)
                {
                    exitcode = myProcess.ExitCode;
                    exittime = myProcess.ExitTime;
                    processtime = myProcess.TotalProcessorTime;
                }
                myProcess.Close();

            }
            catch (Exception exception)
            {
                // A failure such as a missing executable is printed, not rethrown, and the call
                // returns an empty string with exit code -1.
                Console.WriteLine(exception.ToString());
                result = "";
                exitcode = -1;
            }
            Console.WriteLine(LocalObject.exitcode.ToString());
            
            return result;
        }

        /// <summary>
        /// The element belongs to SQLXML but stays detached until a caller appends it.
        /// </summary>
        private XmlElement CreateInfoNode(string log, XmlDocument SQLXML, string NodeName, string NodeValue)
        {
            XmlText info = SQLXML.CreateTextNode(NodeValue);
            XmlElement InfoNode = SQLXML.CreateElement(NodeName);
            InfoNode.AppendChild(info);
            return InfoNode;
        }
        private XmlElement CreateOutputFileHeader(string log,
                                                  XmlDocument SQLXML,
                                                  string Version,
                                                  string HostName,
                                                  string UserName,
                                                  string DateTime)
        {

            XmlElement InfoNode = SQLXML.CreateElement("OutputFileHeader");
            InfoNode.AppendChild(CreateInfoNode(log, SQLXML, "Version", Version));
            // Empty arguments are replaced by live values: the DNS host name, the current Windows
            // account name or the local time. Arguments can't be null, since Equals is called on
            // each.
            InfoNode.AppendChild(CreateInfoNode(log, SQLXML, "GeneratedOnHost", HostName.Equals("") ?System.Net.Dns.GetHostName() : HostName));
            InfoNode.AppendChild(CreateInfoNode(log, SQLXML, "GeneratedByUser", UserName.Equals("") ?WindowsIdentity.GetCurrent().Name : UserName));
            // With an empty DateTime, GeneratedOn and UpdatedOn read the clock separately and can
            // differ slightly; a supplied value is used for both.
            InfoNode.AppendChild(CreateInfoNode(log, SQLXML, "GeneratedOn", DateTime.Equals("") ?System.DateTime.Now.ToString() : DateTime));
            InfoNode.AppendChild(CreateInfoNode(log, SQLXML, "UpdatedOn", DateTime.Equals("") ?System.DateTime.Now.ToString() : DateTime));
            return InfoNode;
        }

    }
}
