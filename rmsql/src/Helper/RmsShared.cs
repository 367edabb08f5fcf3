/*
 * Shared static helpers for a command-line tool that manages snapshot-based virtual copies of SQL
 * Server instances and databases. The tool validates servers and the environment, resolves
 * clustered SQL servers to their owning node, and creates, mounts, unmounts and removes copies
 * through agent objects reached over .NET Remoting. ReadRegistryValues has to run first, because
 * it fills the static DataFilePath, Port, Version and log fields that the other methods use for
 * paths, URIs, version checks and logging. Mount, RemoveClean and ApplyPolicy all ask
 * XmlRepository.MountServer where a copy is mounted and branch on its text result. UnMount,
 * RemoveClean and ApplyPolicy feed backupcleanup and ApplyPolicyAndRemoveVCs. The uint methods
 * return 0 for success and a nonzero code for failure, and log the reason through Logger.Write.
 */
using System;

using System.Collections;
using System.Text;

using vcdbaPSlib;
using RcUtilWrap;
using VcdbaUtils;

using System.Runtime.InteropServices;

using Microsoft.Win32;
using System.Security.Principal;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Threading;
using System.Reflection;


namespace rmsql.Helper
{
    /// <summary>
    /// All state is static and process-wide, so every caller in the process shares the same
    /// settings, log path, port and exitcode value.
    /// </summary>
    class RmsShared
    {
        /// <summary>
        /// Success and failure values matching the 0 and 1 convention of the uint-returning methods
        /// below.
        /// </summary>
        public const uint OK = 0, NOT_OK = 1;
        /// <summary>
        /// Last exit code recorded by exec and read back through getexit. It is -1 until exec
        /// stores one, and exec sets it to 1 when a command times out.
        /// </summary>
        public static int exitcode = -1;
        /// <summary>
        /// File name suffixes of the two repository files. ValidateTimestamp appends one of them to
        /// SERVER_ inside that server's data folder to choose which repository to read.
        /// </summary>
        public static string rcrepository = "RCSQLServerRepository.xml";
        public static string NBUrepository = "SQLNBUBackupRepository.xml";

        // RC
        private static String m_strDataFilePath;
        /// <summary>
        /// Local data folder holding one subfolder per server, with its repository files and XMLDoc
        /// folder. Callers concatenate names straight onto it, so it has to end with a path
        /// separator, as the default built by ReadRegistryValues does.
        /// </summary>
        public static String DataFilePath
        {
            get { return m_strDataFilePath; }
            set
            {
                m_strDataFilePath = value;
            }

        }
        private static String m_InstallPath;
        /// <summary>
        /// Read from the InstallPath registry value. ReadRegistryValues uses it to build the
        /// default DataFilePath, so it also has to end with a separator.
        /// </summary>
        public static String InstallPath
        {
            get { return m_InstallPath; }
            set { m_InstallPath = value; }

        }
        private static String m_logPath;
        /// <summary>
        /// Folder for the log file. ReadRegistryValues appends rmsql.log to it to form log.
        /// </summary>
        public static String logPath
        {
            get { return m_logPath; }
            set { m_logPath = value; }

        }
        private static String m_strVersion;
        /// <summary>
        /// Local package version from the registry. CheckRemoteVersion requires the remote server's
        /// Version value to equal this text exactly.
        /// </summary>
        public static String Version
        {
            get { return m_strVersion; }
            set { m_strVersion = value; }

        }
        private static String m_recovery_manager_version;
        /// <summary>
        /// Version and Build joined with a dot. For example, Version 4.1 and Build 12 give 4.1.12.
        /// </summary>
        public static String recovery_manager_version
        {
            get { return m_recovery_manager_version; }
            set { m_recovery_manager_version = value; }

        }
        private static String m_strlog;
        /// <summary>
        /// Full path of the log file passed to every Logger.Write call in this class. It stays
        /// unset until ReadRegistryValues reaches its last step.
        /// </summary>
        public static String log
        {
            get { return m_strlog; }
            set { m_strlog = value; }
        }
        private static int m_port;
        /// <summary>
        /// TCP port placed in every remote-object URI built below. ReadRegistryValues sets it from
        /// PortNo, defaulting to 9932.
        /// </summary>
        public static int Port
        {
            get { return m_port; }
            set { m_port = value; }
        }
        private static String m_strTraceHistory;
        /// <summary>
        /// TraceHistory and TraceLevel are filled from registry values of the same names by
        /// ReadRegistryValues, and hold empty text when a value is absent.
        /// </summary>
        public static String TraceHistory
        {
            get { return m_strTraceHistory; }
            set { m_strTraceHistory = value; }
        }
        private static String m_strTraceLevel;
        public static String TraceLevel
        {
            get { return m_strTraceLevel; }
            set { m_strTraceLevel = value; }
        }


        /// <summary>
        /// Returns the code stored by the most recent exec call, or -1 if exec has never recorded
        /// one.
        /// </summary>
        public static int getexit()
        {
            return exitcode;
        }

        /// <summary>
        /// resolve the IP for the given hostname
        /// </summary>
        /// <param hostName="server"></param>
        ///
        /// <returns>uint</returns>
        public static uint ResolveDnsEntry(string hostName)
        {
            // Only the success of the lookup matters, and the resolved addresses are discarded.
            // Any failure, including an unknown host name, is logged and returns 1.
            try
            {
                IPHostEntry remoteHostEntry = Dns.GetHostEntry(hostName);
            }
            catch (Exception ex)
            {
                Logger.Write(log, ex.ToString());
                // The console hint is printed only when the exception text mentions a protocol
                // violation or a SocketException. Other failures still return 1, with only the log
                // entry.
                if (ex.ToString().Contains("protocol violation") || ex.ToString().Contains("System.Net.Sockets.SocketException"))
                {
                    Console.WriteLine("-You have invalid protocol setting or the agent is not started. \n" +
                      "Make sure all the hosts using the same port and protocol. Then restart the service to resolve this issue.");
                }
                return 1;
            }// catch
            return 0;
        }// ResolveDnsEntry



        /// <summary>
        /// ping the given Server name
        /// if can not reach, return a failure
        /// </summary>
        /// <param name="server"></param>
        ///
        /// <returns>uint</returns>
        public static uint PingServer(string serverName)
        {
            // Sends a single ICMP echo. A reply arriving after the 120 ms timeout counts as
            // unreachable, just like no reply at all.
            Logger.Write(log, "Let's validate user entered -s parameter " + serverName + "\n");
            Ping pingSender = new Ping();
            PingOptions options = new PingOptions();
            // Use the default Ttl value which is 128,
            // but change the fragmentation behavior.
            options.DontFragment = true;
            // Create a buffer of 32 bytes of data to be transmitted.
            string data = "PatPatPatPatPatPatPatPatPatPatPa";
            byte[] buffer = Encoding.ASCII.GetBytes(data);
            // Timeout is in milliseconds, so a slow but reachable host can fail this check.
            int timeout = 120;
            PingReply reply;
            try
            {
                // Send throws for problems such as a name that cannot be resolved; that is caught
                // and reported as unreachable. A timeout does not throw and instead comes back as
                // a non-Success status.
                reply = pingSender.Send(serverName, timeout, buffer, options);
            }
            catch (Exception ex)
            {
                Logger.Write(log, "Validate server...FAILED\n", 1);
                Logger.Write(log, "Host [" + serverName + "] can NOT be reached.\n", 1);
                Logger.Write(log, "Exception: " + ex.ToString() + "\n");
                return 1;
            }
            // Only IPStatus.Success passes. Every other status, such as TimedOut or
            // DestinationHostUnreachable, returns 1.
            if (reply.Status == IPStatus.Success)
            {
                Logger.Write(log, "Validate SQL server...PASS\n");
            }
            else
            {
                Logger.Write(log, "\nDestination server can NOT be reached\n\n", 1);
                return 1;
            }
            return 0;
        }


        /// <summary>
        /// Validate if the selected Server is online
        ///  then check if it also has Recovery Manager for MSSQL installed
        /// </summary>
        /// <param name="virtualserver"></param>(e)
        /// <returns></returns>
        public static uint ValidateServer(string virtualserver)
        {

            // The steps run in a fixed order and stop at the first nonzero code: ping, DNS lookup,
            // remote version check, then platform comparison. Each helper has already logged its
            // own reason before returning.
            uint exit_code = 0;
            SQLObject remoteSQLObj = null;
            Logger.Write(log, "Validating server [" + virtualserver + "] connection...\n");


            // 1.Ping the server
            exit_code = PingServer(virtualserver);
            if (exit_code != 0)
                return exit_code;

            // 2.resolve Dns
            exit_code = ResolveDnsEntry(virtualserver);
            if (exit_code != 0)
                return exit_code;

            // 3.Check if Recovery Manager package is installed and it is same version
            exit_code = CheckRemoteVersion(virtualserver);
            if (exit_code != 0)
                return exit_code;

            String win32arch = null;
            try
            {
                // The proxy is created without contacting the agent. A missing or stopped agent
                // shows up as an exception from GetPlatform, which is caught below and reported as
                // not installed or not running.
                CreateSQLObject(virtualserver, ref remoteSQLObj);
                // The PROCESSOR_ARCHITECTURE of this process is compared with the platform
                // reported by the remote agent, ignoring case. For example, AMD64 against amd64
                // passes.
                win32arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE").ToString();
                Logger.Write(log, "Local platform: " + win32arch);
                String platform = null;

                remoteSQLObj.GetPlatform(ref platform);
                Logger.Write(log, "Remote platform: " + platform);

                if (!(String.Compare(win32arch, platform, true) == 0))
                {
                    // The rewrite is used only for the message: x86 becomes 32-bit and any other
                    // value 64-bit. Local AMD64 against remote x86 is therefore reported as Backup
                    // Server 64-bit and Production Server 32-bit.
                    win32arch = win32arch == "x86" ? "32-bit" : "64-bit";
                    platform = platform == "x86" ? "32-bit" : "64-bit";
                    Logger.Write(RmsShared.log,
                     "ERROR: OS mis-match. The Backup Server is [" + win32arch +
                     "] and the Production Server is [" + platform + "].\n", 1);
                    // A mismatch does not return at once. The 1 is returned after the try block,
                    // once the message is logged.
                    exit_code = 1;
                }
            }
            catch (Exception e)
            {
                Logger.Write(log, "Error accessing server: " + virtualserver);
                Logger.Write(log, e.ToString());
                Logger.Write(log, "ERROR: Recovery Manager for SQL is either not installed or the service is currently not running on server [" + virtualserver + "]\n", 1);
                return 1;
            }
            return exit_code;
        }// ValidateServer

        /// <summary>
        /// Checks that the copy named by timestamp exists in the server's repository and that its
        /// kind fits the request. A non-empty database needs a database-level copy, and an empty
        /// database needs an instance-level copy.
        /// </summary>
        public static uint ValidateTimestamp(string virtualserver, string database, string timestamp, bool useRCRepository)
        {
            string RCdocResult = "";

            string RCvcType = "";
            string RCdocHome = "";

            //Find XML Doc
            RCdocResult = RmsShared.DataFilePath + virtualserver + "\\" + virtualserver;
            // For example, DataFilePath C:\RM\Data\ and server SRV1 give
            // C:\RM\Data\SRV1\SRV1_RCSQLServerRepository.xml, or the NBUrepository name when
            // useRCRepository is false.
            if (useRCRepository)
                RCdocResult += "_" + rcrepository;
            else
                RCdocResult += "_" + NBUrepository;
            Logger.Write(log, "Reading repository from: " + RCdocResult);

            if (!(System.IO.File.Exists(RCdocResult)))
            {
                Logger.Write(log, "Repository is missing...", 1);
                return 1;
            }
            RCdocHome = XmlRepository.GetXMLPlain(RCdocResult, log);
            // The two repository formats are searched differently. GetVCType walks the Instance
            // tree positionally, while GetNBUType returns the grandparent element name of the
            // matching VCTimestamp. Both return nothing when no timestamp matches.
            if (useRCRepository)
                RCvcType = GetVCType(RCdocHome, virtualserver, timestamp);
            else
                RCvcType = GetNBUType(RCdocHome, virtualserver, timestamp);
            // All three comparisons ignore case, so a GetNBUType result of Database or Instance is
            // handled like database or instance. Any other found type name passes the check and
            // returns 0.
            if (String.Compare(RCvcType, "nothing", true) == 0)
            {
                Logger.Write(log, "No record is found for the given timestamp.\n", 1);
                return 1;
            }
            else if (String.Compare(RCvcType, "instance", true) == 0 &&
                !database.Equals(""))
            {
                Logger.Write(log, "You are trying to perform a DATABASE restore with an INSTANCE VC.\n", 1);
                Logger.Write(log, "Please double check your parameters.\n", 1);
                return 1;
            }
            else if (String.Compare(RCvcType, "database", true) == 0 &&
                     database.Equals(""))
            {
                Logger.Write(log, "You are trying to perform an INSTANCE restore with a DATABASE VC.\n", 1);
                Logger.Write(log, "Please double check your parameters.\n", 1);
                return 1;
            }
            else
            {
                Logger.Write(log, "Record Type is: " + RCvcType);
                Logger.Write(log, "PASS Instance-Database -t check...");
            }

            return 0;


        }// ValidateTimestamp


        /// <summary>
        /// resolve a virtual SQL server to the SQL Active node and
        /// pass back the ActiveNode as targetserver
        /// </summary>
        /// <param name="virtualserver"></param>
        /// <param name="targetserver"></param>
        /// <param name="bIsCluster"></param>
        /// <returns>uint</returns>
        /// <COM>MSClusterLib</COM>


        public static uint ResolveClusterHost(string virtualserver, ref string targetserver, ref bool bIsCluster)
        {

            // SearchNode has three outcomes. Null means no clustered match: the virtual name
            // itself becomes the target and bIsCluster keeps the value the caller passed in. The
            // text normal means access was denied, and the call fails. Any other text is the
            // owning node, which becomes the target, with bIsCluster set to true.
            try
            {
                targetserver = SearchNode(virtualserver);
                // Because bIsCluster is only ever set to true here, the caller must initialise it
                // to false.
                if (targetserver == null)
                {
                    targetserver = virtualserver;
                }
                else
                {
                    if (targetserver.Equals("normal"))
                    {
                        return 1;
                    }
                    bIsCluster = true;
                }
            }
            catch (Exception e)
            {
                Logger.Write(log, e.ToString());
                // Same console hint as in ResolveDnsEntry, keyed on the exception text. Any
                // exception returns 1.
                if (e.ToString().Contains("protocol violation") || e.ToString().Contains("System.Net.Sockets.SocketException"))
                {
                    Console.WriteLine("-You have invalid protocol setting or the agent is not started. \n" +
                    "Make sure all the hosts using the same port and protocol. Then restart the service to resolve this issue.");
                }
                return 1;
            }
            return 0;
        }// ResolveClusterHost

        /// <summary>
        /// search if the SQL Service is on a Cluster node
        /// </summary>
        /// <param name="virtualserver"></param>
        /// <returns>String</returns>
        public static String SearchNode(string virtualserver)
        {
            // Walks the cluster's resources to find the SQL Server resource whose Network Name
            // dependency carries this virtual name, and returns the node that currently owns that
            // resource.
            Logger.Write(log, "<<SearchNode>>");
            Logger.Write(log, "Looking for right node");

            try
            {            MSClusterLib.ClusterClass cluster =
                        new MSClusterLib.ClusterClass();
            // Open the cluster.
            cluster.Open(virtualserver);

            MSClusterLib.ClusResourcesClass collection =
                (MSClusterLib.ClusResourcesClass)cluster.Resources;

            // The cluster automation collections are indexed from 1, hence i + 1, j + 1 and k + 1
            // in the lookups below.
            for (int i = 0; i < collection.Count; i++)
            {
                MSClusterLib.ClusResourceClass tempResource =
                   (MSClusterLib.ClusResourceClass)collection[i + 1];

                // Type names are compared exactly and case-sensitively, and only resources of type
                // SQL Server are examined further.
                if (tempResource.TypeName.CompareTo("SQL Server") == 0)
                {
                    for (int j = 0; j < tempResource.Dependencies.Count; j++)
                    {
                        Logger.Write(log, "Resource dependencies: " + tempResource.Dependencies[(j + 1)].TypeName);
                        if (tempResource.Dependencies[(j + 1)].TypeName.CompareTo("Network Name") == 0)
                        {
                            for (int k = 0; k < tempResource.Dependencies[(j + 1)].PrivateProperties.Count; k++)
                            {


                                MSClusterLib.ClusPropertyClass myProperty =
                                (MSClusterLib.ClusPropertyClass)tempResource.Dependencies[(j + 1)].PrivateProperties[(k + 1)];
                                if (myProperty.Name.CompareTo("Name") == 0)
                                {
                                    String hostName = (String)myProperty.Value;
                                    Logger.Write(log, "Network Name property " + hostName);
                                    Logger.Write(log, "Virtual Server name " + virtualserver);

                                    // The Name property and the argument are compared after
                                    // ToUpper, so sqlvs1 matches SQLVS1. The first match wins and
                                    // its owner node is returned.
                                    if (hostName.ToUpper() == virtualserver.ToUpper())
                                    {
                                        Logger.Write(log, "Owner is: " + tempResource.OwnerNode.Name);
                                        return tempResource.OwnerNode.Name;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                // A COM error, such as a name that is not a cluster, gives null, which
                // ResolveClusterHost treats as a standalone server.
                Logger.Write(log, "Cluster Exception: " + e.ToString());
                Logger.Write(log, "Could not contact Virtual SQL Server, or it does not exist.");
                return null;
            }
            catch (System.UnauthorizedAccessException e)
            {
                // Access denial is signalled by the marker text normal rather than null, so
                // ResolveClusterHost can fail instead of falling back to the virtual name.
                Logger.Write(log, "You need to have cluster administrative privileges to run against this Virtual Server.", 1);
                Logger.Write(log, "Exception: " + e.ToString(), 1);
                return "normal";
            }
            catch (Exception e)
            {
                Logger.Write(log, e.ToString());
                return null;
            }
            // Reached when the cluster opens but no SQL Server resource carries this network name.
            // This is handled like the non-cluster case.
            return null;
        }// SearchNode

        /// <summary>
        /// check if the SQL service is clustered
        /// </summary>
        /// <param name="virtualserver"></param>
        /// <returns>Boolean</returns>
        /// <COM>MSClusterLib</COM>
        public static Boolean IsClustered(string virtualserver)
        {
            // The only test is whether the cluster can be opened by this name. Any exception,
            // including denied access, leaves the result false.
            bool bIsCluster = false;
            Logger.Write(log, "<<IsClustered>>");
            Logger.Write(log, "Checking if " + virtualserver + " is clustered...");

            try
            {
                MSClusterLib.ClusterClass cluster =
                new MSClusterLib.ClusterClass();
                // Open the cluster.
                cluster.Open(virtualserver);
                // Set only after Open returns, so any exception thrown by Open leaves it false.
                bIsCluster = true;
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                Logger.Write(log, "Cluster Exception: " + e.ToString());
                Logger.Write(log, virtualserver + " is not clustered.", 1);
            }
            catch (System.UnauthorizedAccessException e)
            {
                Logger.Write(log, "Cluster administrative privileges is required in order to run against this Virtual Server.", 1);
                Logger.Write(log, "Exception: " + e.ToString());
            }
            catch (Exception e)
            {
                Logger.Write(log, e.ToString());
            }
            return bIsCluster;
        }// IsClustered

        /// <summary>
        /// check if the production server has same rmsql version as backup server
        /// </summary>
        /// <param name="serverName"></param>
        /// <returns>uint</returns>
        public static uint CheckRemoteVersion(string serverName)
        {
            // Reads Version from the program key in the remote machine's registry and requires
            // exact, case-sensitive equality with the local Version. It therefore has to run after
            // ReadRegistryValues.
            try
            {
                RegistryKey rk = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, serverName);
                RegistryKey remote_key = rk.OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL");
                // A missing key makes OpenSubKey return null and a missing value makes GetValue
                // return null. Either ends in an exception, reported below as a missing or broken
                // install.
                String result = remote_key.GetValue("Version").ToString();
                remote_key.Close();
                rk.Close();
                if (!result.Equals(Version))
                {
                    Logger.Write(log, "The package version is not consistent. Please upgrade to the same version", 1);
                    return 1;
                }
            }
            catch (Exception ex)
            {
                // The exception text decides the message. An unreachable network path is reported
                // as such, and anything else, such as access denial, is reported as a missing or
                // broken install. Both return 1.
                if (ex.ToString().Contains("network path was not found"))
                {
                    Logger.Write(log, "\nDestination server can NOT be reached\n\n", 1);
                }
                else
                {
                    Logger.Write(log, "Recovery Manager for SQL is either missing or not installed properly on " + serverName, 1);
                }
                Logger.Write(log, "Exception: " + ex.ToString());
                return 1;
            }
            return 0;
        }//checkremote

        /// <summary>
        /// check if the user has administrative privileges to run this command
        /// </summary>
        /// <returns>uint</returns>
        public static uint IsAuthorized()
        {
            // Sets the app domain's principal policy and tests the current Windows identity for
            // the Administrator or Power Users built-in role. Membership in either one is enough.
            AppDomain myDomain = Thread.GetDomain();
            myDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
            WindowsIdentity myIdentity = WindowsIdentity.GetCurrent();
            WindowsPrincipal myPrincipal = new WindowsPrincipal(myIdentity);

            if (!(myPrincipal.IsInRole(WindowsBuiltInRole.Administrator) || myPrincipal.IsInRole(WindowsBuiltInRole.PowerUser)))
            {
                Logger.Write(log, "You need Administrative privileges to run this application.\n", 1);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// read some common registry entries
        /// </summary>
        /// <returns>uint</returns>
        public static uint ReadRegistryValues()
        {
            // Fills every static setting from the local program key. It has to run before the
            // other methods, which build paths, URIs, version checks and log entries from these
            // fields.
            String rel = "";
            try
                {
                // The key is opened writable because a default DataFilePath may be written back to
                // it. If the key is missing, rk is null, the next line throws, and the catch
                // reports missing configuration.
                RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL", true);
                DataFilePath = rk.GetValue("DataFilePath", "").ToString();
                InstallPath = rk.GetValue("InstallPath", "").ToString();
                logPath = rk.GetValue("LogFilePath", "").ToString();
                TraceHistory = rk.GetValue("TraceHistory", "").ToString();
                TraceLevel = rk.GetValue("TraceLevel", "").ToString();

                Version = rk.GetValue("Version", "").ToString();
                rel = rk.GetValue("Build", "").ToString();
                recovery_manager_version = Version + "." + rel;

                // PortNo defaults to 9932. A non-numeric value throws FormatException, and the
                // whole read then fails with 1.
                Port = Int32.Parse(rk.GetValue("PortNo", 9932).ToString());

                // Both DataFilePath and logPath will exist, if configured otherwise, not
                if (DataFilePath.Equals(""))
                {
                    // The default is built by plain concatenation, so InstallPath C:\RM\ gives
                    // C:\RM\Data\. It is stored back so that later runs read it directly.
                    DataFilePath = InstallPath + "Data\\";
                    rk.SetValue("DataFilePath", DataFilePath);
                }
                if (!Directory.Exists(DataFilePath))
                {
                    // CreateDirectory also creates any missing parent folders of the data path.
                    Directory.CreateDirectory(DataFilePath);
                }

                // Set last, so a failure at any earlier step leaves log unset for later
                // Logger.Write calls.
                log = logPath + "rmsql.log";
            }
            catch (Exception)
            {
                Console.WriteLine("Missing configuration parameters in the registry");
                return 1;
            }
            return 0;
        }
        public static String checkversion(String server)
        {
            Logger.Write(log, "<<checkversion>>");
            // Reads the local Version. Registry.GetValue returns the empty default when the value
            // is missing, and null when the key itself is missing.
            return (string)Registry.GetValue(@"HKEY_LOCAL_Machine\SOFTWARE\ZENTETRA\VCDBA_SQL", "Version", "");
        }

        /// <summary>
        /// Unmount a Virtual Copy
        /// </summary>
        /// <param name="timestamp"></param>
        /// <param name="virtualserver"></param>
        /// <returns>uint</returns>
        public static uint UnMount(SQLObject SQLObj, string timestamp, string virtualserver, string targetserver, string database, string instance, Boolean no_notify)
        {
            // Unmounts on the target host's agent first, then records the unmount in the
            // repository through the local host's agent. The repository is updated only when the
            // unmount itself succeeded.
            RmSqlObject rmSQLObj = null;
            RmSqlObject localSQLObj = null;
            uint ret = 0;

            Logger.Write(log, "<<UnMount>>");

            Logger.Write(log, "\nUnMount Virtual Copy [" + timestamp + "] ...\n", 1);
            CreateRmSqlObject(targetserver, ref rmSQLObj);
            // Proxy creation does not connect, so an unreachable target throws on this call rather
            // than returning a code.
            ret = rmSQLObj.UnmountVirtualCopy(virtualserver, instance, database, targetserver, timestamp);
            if (ret == 0)
            {
                CreateRmSqlObject(Dns.GetHostName().ToUpper(), ref localSQLObj);
                ret = localSQLObj.UpdateMountUnmount(virtualserver, instance, database, timestamp, targetserver, "", true, no_notify);
                if (ret != 0)
                {
                    Logger.Write(log, "Error during updating the Repository\n", 1);
                }
                else
                    Logger.Write(log, "Virtual Copy [" + timestamp + "] unmounted successfully\n", 1);
            }
            else
            {
                Logger.Write(log, "Failed to UnMount Virtual Copy [" + timestamp + "]\n", 1);
            }
            // The snapshot-info and backup XML files that Mount copied into the SQL host's XMLDoc
            // folder are deleted whatever the outcome. The code returned is that of the unmount
            // or, if it succeeded, that of the repository update.
            DeleteSnapshotInfoXml(timestamp, virtualserver, SQLObj);
            DeleteBackupXml(timestamp, virtualserver, SQLObj);
            return ret;
        }// UnMount

        /// <summary>
        /// mount a virtual copy
        /// </summary>
        /// <param name="timestamp"></param>
        /// <param name="virtualserver"></param>
        /// <param name="targetserver"></param>
        /// <returns>uint</returns>
        public static uint Mount(SQLObject SQLObj, string timestamp, string virtualserver, string targetserver, string mountpoint, 
            string database, string instance, string DataFilePath, Boolean no_notify, ref Boolean mounted)
        {
            // Returns 0 when the copy is newly mounted, or when it is already on targetserver and
            // any requested instance and database match the repository. Returns 88 when the
            // repository answers Not Authorized. mounted becomes true only for a new mount.
            RmSqlObject rmSQLObj = null;
            RmSqlObject localSQLObj = null;
            uint ret = 0;
            String server;
            String repInstance = "";
            String repDatabase = "";
            String inFormVersion = "";
            int mountCount = 0;

            // Default RW snapshots limit.  New model is 128 for Inserv 2.x
            // 2.3.1 VV and above is 256.
            int max_rw_snaps = 128;
            
            // Cleared first, so every early return reports not mounted.
            mounted = false;

            Logger.Write(log, "<<Mount>>");

            // mountCount is filled with the number of copies already mounted, and is checked against
            // the read/write snapshot limit below. An empty result means the copy is known but not
            // mounted anywhere.
            server = XmlRepository.MountServer(timestamp, virtualserver, Dns.GetHostName().ToUpper(), ref repInstance, ref repDatabase, log, ref mountCount);

            // For a copy not mounted anywhere, the read-write limit is first raised to 256 when
            // inFormVersion, compared as text, is 2.3.1 or later. For example, 2.3.1 and 2.4.0
            // give 256, while 2.2.4 keeps 128, as does a failed version lookup.
            if (server.Equals(""))
            {
                //get InServ support level
                if (InServ.InserveLevelcheck(SQLObj, ref inFormVersion))
                {
                    // 2.3.1 InServ supports 256 snapshots max.
                    if (inFormVersion.CompareTo("2.3.1") >= 0)
                        max_rw_snaps = 256;
                    Logger.Write(log, "InForm Version: " + inFormVersion + " RW snapshot limit: " + max_rw_snaps + "\n");
                }

                // With a limit of 128, 128 existing mounts already block the next one, since 128
                // >= 128.
                if (mountCount >= max_rw_snaps)
                {
                    Logger.Write(log, "Can not mount more than " + max_rw_snaps+" Virtual copies on a database\n\nFailed to mount Virtual Copy ["+timestamp+"]\n", 1);
                    return 1;
                }

                Logger.Write(log, "\nMounting Virtual Copy [" + timestamp + "] ...\n", 1);
                // The reserved snapshot-info and backup XML are copied from the local reserve
                // folder to the SQL host before the target's agent is asked to mount. The failure
                // paths below delete them again.
                CopySnapshotInfoXml(timestamp, virtualserver, SQLObj);
                CopyBackupXml(timestamp, virtualserver, SQLObj);
                CreateRmSqlObject(targetserver, ref rmSQLObj);
                // The final false is passed straight to the agent's MountVirtualCopy.
                ret = rmSQLObj.MountVirtualCopy(virtualserver, instance, database, targetserver, timestamp, mountpoint, false);
                if (ret == 0)
                {
                    CreateRmSqlObject(Dns.GetHostName().ToUpper(), ref localSQLObj);
                    ret = localSQLObj.UpdateMountUnmount(virtualserver, instance, database, timestamp, targetserver, mountpoint, false, no_notify);
                    if (ret != 0)
                    {
                        Logger.Write(log, "Error during updating the Repository\n", 1);
                        // If the repository cannot record the mount, the copy is unmounted again
                        // so that repository and host agree. ret keeps the update's nonzero code
                        // and mounted stays false.
                        UnMount(SQLObj, timestamp, virtualserver, targetserver, database, instance, no_notify);
                    }
                    else
                    {
                        Logger.Write(log, "Virtual Copy [" + timestamp + "] mounted successfully\n", 1);
                        mounted = true;
                    }

                }// if mount success
                else
                {
                    Logger.Write(log, "Failed to mount Virtual Copy [" + timestamp + "]\n", 1);
                    Logger.Write(log, "Performing Cleanup...\n", 1);
                    // A failed mount is cleaned on the target's agent, and the XML files copied to
                    // the SQL host are removed.
                    rmSQLObj.CleanVirtualCopy(virtualserver, instance, database, timestamp);
                    DeleteSnapshotInfoXml(timestamp, virtualserver, SQLObj);
                    DeleteBackupXml(timestamp, virtualserver, SQLObj);
                    Logger.Write(log, "Cleanup done.\n", 1);
                }
            }
            else if (server.Equals("False"))
            {
                Logger.Write(log, "Virtual Copy [" + timestamp + "] not found in repository.\n", 1);
                ret = 1;
            }
            else if (server.Equals("Not Authorized"))
            {
                // 88 is a distinct code, so the caller can tell an authorization refusal from
                // other failures.
                ret = 88;
            }
            else
            {
                // Compared exactly, so the host name in the repository has to match targetserver
                // including case.
                if (!server.Equals(targetserver))
                {
                    Logger.Write(log, "The Virtual Copy [" + timestamp + "] is already mounted on server [" + server + "]\n", 1);
                    Logger.Write(log, "Please unmount from [" + server + "] in order to mount on server [" + targetserver + "]\n", 1);
                    ret = 1;
                }
                else
                {
                    // For a database request, instance and database are each checked ignoring
                    // case. Both mismatches are logged before returning 1.
                    if (!(database.Equals("")))
                    {
                        if (String.Compare(instance, repInstance, true) != 0)
                        {
                            Logger.Write(log, "The requested instance [" + instance + "] is different from from the one in repository [" + repInstance + "]\n", 1);
                            ret = 1;
                        }
                        if (String.Compare(database, repDatabase, true) != 0)
                        {
                            Logger.Write(log, "The requested database [" + database + "] is different from the one in repository [" + repDatabase + "]\n", 1);
                            ret = 1;
                        }
                    }
                    else
                    {
                        // An instance request for a copy already on this host is not an error. The
                        // existing mount is reported and 0 returned, with mounted left false.
                        Logger.Write(log, "The Virtual Copy [" + timestamp + "] is mounted on server [" + server + "]\n", 1);
                        ret = 0;
                    }
                }
            }
            return ret;
        }// Mount

        /// <summary>
        ///  VERY important to make sure clean up is not defeated
        /// </summary>
        /// <param name="virtualserver"></param>
        /// <param name="database"></param>
        /// <param name="timestamp"></param>
        /// <returns>uint</returns>
        public static uint RemoveClean(string timestamp, string virtualserver, string database, string instance, Boolean no_notify)
        {
            // Removes a copy only when the repository shows it unmounted. For a database request,
            // the repository's instance and database have to match before anything else happens.
            RmSqlObject rmSQLObj = null;
            uint ret = 0;

            Logger.Write(log, "<<RemoveClean>>");
            Logger.Write(log, "\nRemoving Virtual Copy [" + timestamp + "]...\n", 1);

            String server;
            string repInstance = "";
            string repDatabase = "";

            int mountCount = 0;

            // mountCount is filled but not consulted here. Only the host name and the repository's
            // instance and database matter.
            server = XmlRepository.MountServer(timestamp, virtualserver, Dns.GetHostName().ToUpper(), ref repInstance, ref repDatabase, log, ref mountCount);

            // Only a non-empty database triggers the name check, so instance requests skip it, and
            // the comparison ignores case.
            if (!(database.Equals("")))
            {
                if (String.Compare(instance, repInstance, true) != 0)
                {
                    Logger.Write(log, "The instance name: " + instance + " is different from what we found :" + repInstance + "\n", 1);
                    return 1;
                }
                if (String.Compare(database, repDatabase, true) != 0)
                {
                    Logger.Write(log, "The database name: " + database + " is different from what we found :" + repDatabase + "\n", 1);
                    return 1;
                }
            }

            if (server.Equals(""))
            {
                // Removal runs on the local host's agent, not on the SQL host, and its code is
                // returned unchanged.
                CreateRmSqlObject(Dns.GetHostName().ToUpper(), ref rmSQLObj);
                ret = rmSQLObj.RemoveVirtualCopy(virtualserver, instance, database, timestamp, no_notify);
                if (ret == 0)
                {
                    Logger.Write(log, "Virtual Copy [" + timestamp + "] removed successfully\n", 1);
                }
                else
                {
                    Logger.Write(log, "Failed to remove Virtual Copy [" + timestamp + "].\n", 1);
                    Logger.Write(log, "Error Code:" + ret);
                }
                return ret;
            }
            else if (server.Equals("Exception_error") && repInstance.Equals(""))
            {
                // An Exception_error answer with no instance filled in stops the removal with 1.
                Logger.Write(log, "\n- Error was detected; remove aborts.\n\n", 1);
                return 1;
            }
            // False means the timestamp is not in the repository. It is reported as removed and
            // returns 0, so the loops in backupcleanup and ApplyPolicyAndRemoveVCs can carry on.
            if (server.Equals("False"))
            {
                Logger.Write(log, "Virtual Copy [" + timestamp + "] removed successfully\n", 1);
                return 0;
            }
            else
            {
                // Any other text is the host holding the mount, and removal is refused until the
                // copy is unmounted there.
                Logger.Write(log, "The Virtual Copy is already mounted at [" + server + "]. Unmount the Virtual Copy before removing it\n", 1);
                return 1;
            }
        }// RemoveClean

        public static String GetVCType(String xmlcontent, String server, String timestamp)
        {
            // Searches the repository XML by position. Under each Instance element, the first
            // child holds the instance name, and later siblings are either Databases, holding
            // Database elements, or Snapshots, holding instance-level Snapshot elements. Returns
            // database or instance for the first Snapshot whose first child's text equals
            // timestamp, otherwise nothing.
            Logger.Write(log, "<<GetVCType>>");
            XmlDocument result = new XmlDocument();
            result.LoadXml(xmlcontent);
            String respondTimestamp = "";
            String respondDB = "";
            String respondInstance = "";
            String docType = "nothing";

            //Instance-Database search
            XmlNodeList searchNodeList = result.GetElementsByTagName("Instance");
            Logger.Write(log, "Currently we have: " + searchNodeList.Count + " instance record");
            for (int i = 0; i < searchNodeList.Count; i++)
            {
                //for each instance, traverse the whole tree
                XmlNode sn = searchNodeList.Item(i).FirstChild;
                Logger.Write(log, sn.Name);
                // Positional reads take the text node inside the first child element. An element
                // without children makes FirstChild null, and the resulting NullReferenceException
                // reaches the caller.
                respondInstance = sn.FirstChild.Value;
                Logger.Write(log, "instance is " + respondInstance);


                while ((sn = sn.NextSibling) != null)
                {
                    if (sn.Name.Equals("Databases"))
                    {
                        XmlNode sn2;
                        if ((sn2 = sn.FirstChild) != null)
                        {
                            do
                            {
                                Logger.Write(log, "starting at database level search");
                                if (sn2.Name.Equals("Database"))
                                {
                                    // In a Database element, the first child holds the name and
                                    // only the very next sibling is checked for Snapshots. A
                                    // Snapshots element placed anywhere else is not searched.
                                    respondDB = sn2.FirstChild.FirstChild.Value; //the database is next node's value
                                    Logger.Write(log, "database is :" + respondDB);

                                    XmlNode childNode;
                                    if ((childNode = sn2.FirstChild.NextSibling) != null)
                                    {
                                        Logger.Write(log, "node is :" + childNode.Name);
                                        if (childNode.Name.Equals("Snapshots"))
                                        {
                                            XmlNode cs;
                                            if ((cs = childNode.FirstChild) != null) //for each database,
                                            {
                                                do
                                                {
                                                    if (cs.Name.Equals("Snapshot"))
                                                    {
                                                        //for each snapshot
                                                        //look for the matched one and return as
                                                        respondTimestamp = cs.FirstChild.FirstChild.Value;
                                                        Logger.Write(log, "timestamp is :" + respondTimestamp);
                                                        // Timestamps are compared as exact text, so case and
                                                        // formatting must match the stored value.
                                                        if (respondTimestamp.Equals(timestamp))
                                                        {//found a record
                                                            Logger.Write(log, "VC type is found to be: DATABASE");
                                                            docType = "database";
                                                            return docType;
                                                        }

                                                    }
                                                } while ((cs = cs.NextSibling) != null);
                                            }
                                        }
                                    }
                                }
                            } while ((sn2 = sn2.NextSibling) != null);
                        }
                    }//if instance
                    else if (sn.Name.Equals("Snapshots"))
                    {
                        // Instance-level copies sit in a Snapshots element that is a sibling after
                        // the instance name, directly under Instance.
                        XmlNode cs;
                        if ((cs = sn.FirstChild) != null) //for each database,
                        {
                            Logger.Write(log, "starting Instance level search");
                            do
                            {
                                if (cs.Name.Equals("Snapshot"))
                                {
                                    //for each snapshot
                                    //look for the matched one and return as
                                    respondTimestamp = cs.FirstChild.FirstChild.Value;
                                    Logger.Write(log, "timestamp is :" + respondTimestamp);
                                    if (respondTimestamp.Equals(timestamp))
                                    {//found a record
                                        Logger.Write(log, "VC type is found to be: INSTANCE");
                                        docType = "instance";
                                        return docType;
                                    }
                                }
                            } while ((cs = cs.NextSibling) != null);
                        }
                    }
                }// while sn
            }// for i
            Logger.Write(log, "Can not find this VC's record...");
            return docType;
        }// GetVCType

        public static String GetNBUType(String xmlcontent, String server, String timestamp)
        {
            // Finds every VCTimestamp element and returns the name of the grandparent of the first
            // one whose text equals timestamp. For example, Instance/Snapshot/VCTimestamp yields
            // Instance. Returns nothing when no match is found.
            Logger.Write(log, "<<GetNBUType>>");
            XmlDocument result = new XmlDocument();
            result.LoadXml(xmlcontent);
            String respondTimestamp = "";
            String docType = "nothing";

            //Instance-Database search
            XmlNodeList searchNodeList = result.GetElementsByTagName("VCTimestamp");

            Logger.Write(log, "Currently we have: " + searchNodeList.Count + " timestamp records");
            Logger.Write(log, "Timestamp to match: " + timestamp);
            for (int i = 0; i < searchNodeList.Count; i++)
            {
                XmlNode sn = searchNodeList.Item(i);

                Logger.Write(log, "Node: " + sn.Name);

                // FirstChild is the text node, so an empty VCTimestamp gives null and throws on
                // the comparison below.
                respondTimestamp = sn.FirstChild.Value;
                Logger.Write(log, "timestamp is " + respondTimestamp);

                if (respondTimestamp.Equals(timestamp))
                {//found a record
                    // The element two levels up names the copy's kind, which ValidateTimestamp
                    // compares ignoring case.
                    docType = sn.ParentNode.ParentNode.Name;
                    Logger.Write(log, "Type: " + docType);
                    break;
                }
            }// for i
            return docType;
        }// GetNBUType

        public static Boolean SetRCOn(String server, String instance, String database, String timestamp)
        {
            Logger.Write(log, "<<Set RC On>>");

            String rcServer = "";

            // The key name joins the upper-cased server, instance and database with underscores,
            // with (LOCAL) standing in for an empty instance. For example, srv1, an empty instance
            // and db1 give SRV1_(LOCAL)_DB1.
            if (instance.Equals(""))
            {
                rcServer = server.ToUpper() + "_(LOCAL)_" + database.ToUpper();
            }
            else
            {
                rcServer = server.ToUpper() + "_" + instance.ToUpper() + "_" + database.ToUpper();
            }

            RegistryKey rc = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\" + rcServer);
            // When no key exists, the parent and one timestamp subkey with Status In Process are
            // created. Registry errors are not caught here.
            if (rc == null)
            {
                Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\" + rcServer);
                rc = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\" + rcServer + "\\" + timestamp);
                rc.SetValue("Status", "In Process");
                rc.Close();
            }
            else
            {
                //opened rc key exits, normally it should be deleted after last VC operation, from Set OFF
                Logger.Write(log, "RC information didn't cleanup properly last time");
                Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\" + rcServer);
                Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\" + rcServer);
                rc = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\" + rcServer + "\\" + timestamp);
                rc.SetValue("Status", "In Process");
                rc.Close();
            }
            Logger.Write(log, "Set RC On done");
            // Returns true whenever it reaches the end. Failures surface only as exceptions.
            return true;

        }// SetRCOn

        public static Boolean SetRCOff(String server, String instance, String database, String timestamp, String status)
        {
            Logger.Write(log, "<<Set RC Off>>");

            String rcServer = "";

            // Builds the same key name as SetRCOn, so both calls must receive the same server,
            // instance and database.
            if (instance.Equals(""))
            {
                rcServer = server.ToUpper() + "_(LOCAL)_" + database.ToUpper();
            }
            else
            {
                rcServer = server.ToUpper() + "_" + instance.ToUpper() + "_" + database.ToUpper();
            }

            Logger.Write(log, "key : " + rcServer);

            // Returns false when the timestamp subkey is absent, for example when the timestamp
            // differs from the one SetRCOn was given.
            RegistryKey rc = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\" + rcServer + "\\" + timestamp);
            if (rc == null)
            {
                Logger.Write(log, "RC information can not be located");
                return false;
            }
            else
            {
                rc.Close();
                Registry.LocalMachine.DeleteSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\" + rcServer + "\\" + timestamp);
                // DeleteSubKey throws if the parent still has other subkeys. After SetRCOn it
                // holds only the one timestamp subkey, so the parent is empty by now.
                Registry.LocalMachine.DeleteSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\" + rcServer);
                Logger.Write(log, "Set RC Off done");
                return true;

            }
        }// SetRcOFF

        public static Boolean PreRunCheck(LocalObject LocalObj, string targetserver, string virtualserver, string instance, string database, Boolean securitycheck)
        {
            uint ret;
            String message;
            //connecting the server)
            RmSqlObject remoteSQLObj = null;

            // Runs its checks in order and returns false at the first failure: agent service on
            // the target, license, matching ports, no running job on a remote target, and, when
            // securitycheck is set, SQL access.
            Logger.Write(log, "<<PreRunCheck>>");
            Logger.Write(log, "\nPerforming environment check. Please wait...\n\n", 1);
            Logger.Write(log, "Agent Running Checking...");

            CreateRmSqlObject(targetserver, ref remoteSQLObj);
            // Asked through the target's own agent, so an unreachable agent throws here rather
            // than returning nonzero, and this method does not catch it.
            ret = remoteSQLObj.CheckServiceState(targetserver, "", "", "RMSQLAgent");
            if (ret != 0)
            {
                Logger.Write(log, "Agent Running Checking...FAILED\n", 1);
                Logger.Write(log, "The Recovery Manager for SQL service is not running on server [" + targetserver + "]", 1);
                return false;
            }
            Logger.Write(log, "PASSED!!\n");


            message = "Recovery Manager for SQL";
            Logger.Write(log, "Recovery Manager license Checking...");
            // The message text is passed to InServ.checklicense together with the local agent
            // object.
            if (!InServ.checklicense(LocalObj, message))
            {
                Logger.Write(log, "Recovery Manager license Checking...FAILED!!\n", 1);
                Logger.Write(log, "Couldn't determine the license requirement for Recovery Manager SQL from ZENTETRA InServ Storage.\n", 1);
                return false;
            }
            Logger.Write(log, "PASSED!!\n");


            //check ports*********************************************************
            Logger.Write(log, "Ports Checking...");
            // A port mismatch fails the check, because every agent URI here is built from the
            // local Port.
            if (!checkport(targetserver))
            {
                Logger.Write(log, "Ports Checking...FAILED!!\n", 1);
                Logger.Write(log, "The local port and remote port are not the same ", 1);
                return false;
            }
            Logger.Write(log, "PASSED!!\n");


            //check job flag***************************************************************
            Logger.Write(log, "Job Running Checking...");
            // Skipped when the target is this machine, with names compared ignoring case.
            // Otherwise, the presence of a REQUEST subkey in the target's registry means another
            // job is in progress there.
            if (String.Compare(targetserver, Dns.GetHostName(), true) != 0)
            {
                RegistryKey rk = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, targetserver);
                RegistryKey remote_key = rk.OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\REQUEST");
                rk.Close();
                if (remote_key != null)
                {
                    remote_key.Close();
                    Logger.Write(log, "Job Running Checking...FAILED!!\n", 1);
                    Logger.Write(log, "Another RM job(s) is currently running at " + targetserver, 1);
                    return false;

                }
            }
            Logger.Write(log, "PASSED!!\n");


            //checking user rights********************************
            if (securitycheck)
            {
                 Logger.Write(log, "SQL Server Security Checking...");
                WindowsIdentity MyUser = WindowsIdentity.GetCurrent();
                string testserver = virtualserver;

                // Access is tested for virtualserver, instance and database under the current
                // Windows identity, whose name is used in the failure message.
                if (!Smo.SMOSqlAccessCheck(log, virtualserver, instance, database, "", ""))
                {
                    Logger.Write(log, "SQL Server Security Checking...FAILED!!\n", 1);
                    Logger.Write(log, MyUser.Name + " doesn't have access to SQL Server [" + testserver + "]\n", 1);
                    Logger.Write(log, "\nUnable to access instance [" + instance + "] under server [" + virtualserver + "]\n", 1);
                    return false;
                }
                Logger.Write(log, "PASSED!!\n");
            }
            return true;            
        }// PreRunCheck


        public static Boolean checkport(string virtualserver)
        {
            Logger.Write(log, "<<checkport>>");
            Logger.Write(log, "Checking Ports ");
            string localvalue;
            string remotevalue;
            RegistryKey rkLocal;

            // A missing local key or PortNo value falls back to 9932, matching ReadRegistryValues.
            rkLocal = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL");
            if (rkLocal == null)
                localvalue = "9932";
            else
                localvalue = rkLocal.GetValue("PortNo", "9932").ToString();
            if (rkLocal != null)
                rkLocal.Close();
            Logger.Write(log, "Local Port " + localvalue + " found...");

            // An unreachable host makes OpenRemoteBaseKey throw, and the exception reaches the
            // caller, PreRunCheck.
            RegistryKey rk = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, virtualserver);
            RegistryKey remote_key = rk.OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL");
            if (remote_key == null)
                remotevalue = "9932";
            else
            {
                remotevalue = remote_key.GetValue("PortNo", "9932").ToString();
            }
            if (remote_key != null)
                remote_key.Close();
            Logger.Write(log, "Remote Port " + remotevalue + " found...");

            // This is a string comparison, so both sides must be stored in the same form. If the
            // key or its PortNo value is missing on one side, 9932 is assumed.
            if (localvalue.Equals(remotevalue))
                return true;

            return false;
        }//checkport 

        /// <summary>
        /// Create a RmSqlObject on the specified host
        /// </summary>
        /// <param name="serverName"></param>
        /// <param name="rmsObj"></param>
        public static void CreateRmSqlObject(string serverName, ref RmSqlObject rmsObj)
        {
            UriBuilder uri = new UriBuilder("tcp", serverName, Port, "RmSqlObject");

            rmsObj = (RmSqlObject)Activator.GetObject(typeof(RmSqlObject), uri.Uri.AbsoluteUri);

            Logger.Write(log, "RmSql Object URI:" + uri.Uri.AbsoluteUri);
        }

        public static void CreateLocalObject(ref LocalObject localObj)
        {
            // Always targets this machine by its upper-cased host name, on the same Port.
            UriBuilder uri = new UriBuilder("tcp", Dns.GetHostName().ToUpper(), Port, "LocalObject");

            localObj = (LocalObject)Activator.GetObject(typeof(LocalObject), uri.Uri.AbsoluteUri);

            Logger.Write(log, "Local Object URI:" + uri.Uri.AbsoluteUri);
        }

        public static void CreateSQLObject(string serverName, ref SQLObject sqlObj)
        {
            // Same scheme with the SQLObject endpoint name. The log label reads RmSql Object for
            // this proxy too.
            UriBuilder uri = new UriBuilder("tcp", serverName, Port, "SQLObject");

            sqlObj = (SQLObject)Activator.GetObject(typeof(SQLObject), uri.Uri.AbsoluteUri);

            Logger.Write(log, "RmSql Object URI:" + uri.Uri.AbsoluteUri);
        }

        public static void CreateRCObject(string serverName, ref RCObject rcObj)
        {
            // Same scheme with the RCObject endpoint name on the given server.
            UriBuilder uri = new UriBuilder("tcp", serverName, Port, "RCObject");

            rcObj = (RCObject)Activator.GetObject(typeof(RCObject), uri.Uri.AbsoluteUri);

            Logger.Write(log, "RC Object URI:" + uri.Uri.AbsoluteUri);
        }

        /// <summary>
        ///
        /// Check if policy is reached
        /// </summary>
        /// <param name="virtualserver"></param>
        /// <param name="instance"></param>
        /// <param name="database"></param>
        /// <param name="repositoryServer"></param>
        /// <param name="oldest"></param>
        /// <returns>uint</returns>
        public static uint ApplyPolicy(String virtualserver, String instance, String database, String repositoryServer, ref String oldest, ref Boolean shouldRemoveVC)
        {
            // Decides whether the policy limit forces removal of the oldest copy. It returns 1
            // when the limit is reached but removal is not allowed or the oldest copy is mounted.
            // Otherwise it returns 0 and sets shouldRemoveVC only when a removal is due. The
            // removal itself is left to the caller.
            uint noVC = 0;
            uint CurrentVCno = 0;
            int noMount = 0;
            uint result = 0;
            uint dbLimit = 0;
            bool removable = false;
            RmSqlObject rmSQLObj = null;
            string mount = "";
            string repInstance = "";
            string repDatabase = "";
            int mountCount = 0;

            shouldRemoveVC = false;

            Logger.Write(log, "Server: " + virtualserver + " instance: " + instance + " database: " + database);

            //get list of snapshots
            CurrentVCno = (uint)XmlRepository.listsnapshot(virtualserver, instance, database, repositoryServer, ref oldest, log, ref noMount);
            // listsnapshot has returned the copy count and filled oldest with the timestamp a
            // removal would target.
            Logger.Write(log, "CurrentVCno :" + CurrentVCno + " noVC: " + noVC + " noMount: " + noMount);

            // The policy is read from repositoryServer's agent. A nonzero answer is returned
            // unchanged.
            CreateRmSqlObject(repositoryServer, ref rmSQLObj);
            result = rmSQLObj.QueryVirtualCopyPolicy(virtualserver, instance, "", ref dbLimit, ref noVC, ref removable);
            if (result != 0)
            {
                Logger.Write(log, "Failed to read the Virtual Copy policy on server [" + repositoryServer + "]\n", 1);
                return result;
            }

            // A non-empty database selects the database-level limit in dbLimit. Otherwise the
            // instance-level limit already in noVC is kept.
            noVC = (!database.Equals("")) ? dbLimit : noVC;
            
            Logger.Write(log, "\nCurrentVCno :" + CurrentVCno + " noVC: " + noVC + " removable " + (removable ? "true" : "false"));
            // Reaching the limit counts. A limit of 5 with 5 copies asks for a removal, while 4
            // copies return 0 with shouldRemoveVC still false.
            if (CurrentVCno >= noVC)
            {
                Logger.Write(log, "Max limit reached.");
                if (!removable)
                {
                    Logger.Write(log, "\nThe number of virtual copies on your server [" + repositoryServer + "] has reached its policy limit.", 1);
                    Logger.Write(log, "\nAnd your option for removing the oldest virtual copy is NOT selected.\n\n", 1);

                    Logger.Write(log, "In order to continue create virtual copy, you will need to log onto your server [" + repositoryServer + "] and either: ", 1);
                    Logger.Write(log, "\n1) Set your policy option to remove the oldest virtual copy.", 1);
                    Logger.Write(log, "\n2) Or, increase the policy limit.\n", 1);

                    return 1;
                }
                else
                {
                    //oldest will be removed in the wrapper
                    mount = XmlRepository.MountServer(oldest, virtualserver, repositoryServer, ref repInstance, ref repDatabase, log, ref mountCount);
                    // The oldest copy qualifies only when MountServer reports it unmounted with
                    // empty text. A missing record or any host name stops with 1.
                    if (mount.Equals("False"))
                    {
                        Logger.Write(log, "Virtual Copy [" + oldest + "] not found in repository.\n", 1);
                        return 1;
                    }

                    // Any host name here means the oldest copy is mounted, so it cannot be removed
                    // and the request fails.
                    if (!mount.Equals(""))
                    {
                        Logger.Write(log, "The Virtual Copy [" + oldest + "] is mounted at [" + mount + "].\n", 1);
                        Logger.Write(log, "\nThe number of virtual copies on your server [" + repositoryServer + "] has reached its policy limit.", 1);
                        Logger.Write(log, "\nOn the server, your option for removing the oldest virtual copy is selected.", 1);
                        Logger.Write(log, "\nHowever, because the server's oldest virtual copy was mounted, we were NOT able to remove it.\n\n", 1);
                        Logger.Write(log, "In order to continue create virtual copy, you will need to log onto your server [" + repositoryServer + "] and either: ", 1);
                        Logger.Write(log, "\n1) Unmount the oldest virtual copy.", 1);
                        Logger.Write(log, "\n2) Or, increase the policy limit.\n", 1);
                        return 1;
                    }
                    // backupcleanup acts on this flag by calling RemoveClean with oldest.
                    shouldRemoveVC = true;
                }
                return 0;
            }
            return 0;
        }// ApplyPolicy

        public static uint ApplyPolicyAndRemoveVCs(String virtualserver, String instance, String database, Boolean no_notify)
        {
            RmSqlObject rmSQLObj = null;
            uint noVC = 0;
            uint CurrentVCno = 0;
            int noMount = 0;
            uint dbLimit = 0;
            uint instanceLimit = 0;
            bool removable = false;
            string oldest = "";
            uint ret = 0;

            // Both the policy and the copy count come from the local host's agent and repository.
            String localServerName = Dns.GetHostName().ToUpper();
            CreateRmSqlObject(localServerName, ref rmSQLObj);

            ret = rmSQLObj.QueryVirtualCopyPolicy(virtualserver, instance, "", ref dbLimit, ref instanceLimit, ref removable);
            if (ret != 0)
            {
                Logger.Write(log, "Failed to read the Virtual Copy policy on server [" + localServerName + "]\n", 1);
                return ret;
            }

            // The choice is written the other way round from ApplyPolicy's: an empty database
            // selects the instance-level limit, any other the database-level one.
            noVC = (database.Equals("")) ? instanceLimit : dbLimit;

            // oldest is refreshed by each listsnapshot call, so every pass removes the copy that
            // is currently oldest.
            CurrentVCno = (uint)XmlRepository.listsnapshot(virtualserver, instance, database, localServerName, ref oldest, log, ref noMount);
            Logger.Write(log, "CurrentVCno :" + CurrentVCno + " noVC: " + noVC + " noMount: " + noMount);

            // Strictly greater. A limit of 3 with 5 copies removes two, recounting after each
            // removal, while exactly 3 copies remove none and return 0. The first failed removal
            // returns its code.
            while (CurrentVCno > noVC)
            {
                ret = RemoveClean(oldest, virtualserver, database, instance, no_notify);
                if (ret != 0)
                {
                    Logger.Write(log, "Failed to remove the Virtual Copy [" + oldest + "]\n", 1);
                    return ret;
                }
                CurrentVCno = (uint)XmlRepository.listsnapshot(virtualserver, instance, database, localServerName, ref oldest, log, ref noMount);
                Logger.Write(log, "CurrentVCno :" + CurrentVCno + " noVC: " + noVC + " noMount: " + noMount);
            }
            return ret;
        }


        /// <summary>
        /// Create Virtual Copy
        /// </summary>
        /// <param name="virtualserver"></param>
        /// <param name="database"></param>
        /// <param name="instance"></param>
        /// <param name="clusterHostName"></param>
        /// <param name="copyBackup"></param>
        /// <param name="DisasterRecovery"></param>
        /// <param name="timestamp"></param>
        public static uint CreateVC(string virtualserver, string database, string instance, string clusterHostName, Boolean copyBackup, Boolean DisasterRecovery, Boolean no_notify, ref string timestamp)
        {
            // Asks the SQL host's agent to create the copy, then keeps local copies of its XML
            // files in the reserve folder. It removes the read-write volumes listed there, deletes
            // the originals on the SQL host, records the copy in the local repository, and stamps
            // the repository entry with the creator's SID and account name.
            Logger.Write(log, "<<Create>>");

            string snapinfoXml = "";          // snapshotinfo.xml
            string backupdocHome = "";        // this is our backupDocHome location
            string backupXml = "";            // this is the existing backup.xml under backupdoc under the CSWriter_store
            string reserveBackupXml = "";     // this is our backup xml
            string XMLoutput = "";            // part of the raw xml gained by walking through the snapshotinfo.xml
            string xmlname = "";
            string writerXml = "";             // writer xml is the raw xml at the writerDocHome under the CSWriter_store
            string reserveWriterDoc = "";      // this is the copy of the original writerDocHome.
            string writerdocHome = "";         // this is our writerDocHome location
            string datapath = "";
            string reserveXmlRoot = "";
            string reserveDir = "";
            string backupdocHomexpath = "//Snapshotinfo/SnapshotSet/BackupDocHome";
            string writerdocHomexpath = "//Snapshotinfo/SnapshotSet/WriterDocHome";

            RmSqlObject rmSQLObj = null;
            SQLObject SQLObj = null;
            RmSqlObject localSQLObj = null;

            uint ret = 0;
            if (!database.Equals(""))
            {
                Logger.Write(log, "\nCreating Virtual Copy for database [" + database + "] ...\n", 1);
            }
            else
            {
                if (instance.Equals("") || instance.Equals("(local)"))
                {
                    Logger.Write(log, "\nCreating Virtual Copy for all databases under instance [Default] ...\n", 1);
                }
                else
                {
                    Logger.Write(log, "\nCreating Virtual Copy for all databases under instance [" + instance + "] ...\n", 1);
                }
            }
            // Folder of this server's local repository. For example, DataFilePath C:\RM\Data\ and
            // srv1 give C:\RM\Data\SRV1.
            string RCdocHome = DataFilePath + virtualserver.ToUpper();
            try
            {
                CreateRmSqlObject(clusterHostName, ref rmSQLObj);
                // The agent fills timestamp, and that value names every XML file that follows.
                ret = rmSQLObj.CreateVirtualCopy(virtualserver, instance, database, DisasterRecovery, copyBackup, ref timestamp);
                if (ret == 0)
                {
                    CreateSQLObject(clusterHostName, ref SQLObj);

                    // Get the backup xml location
                    // --- look for this file .XMLDoc/timestamp_snapshotinfo.xml
                    // - open this file, and perform search for backupdocHome
                    // - save this new file under XMLDoc/reserve/timestamp_snapshotinfo.xml
                    String DataPath = SQLObj.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\";
                    // For timestamp T and server srv1, the names are T_snapshotinfo.xml,
                    // SRV1_T.xml and SRV1_writer_T.xml. The Copy* methods later look for these
                    // names in the reserve folder.
                    xmlname = timestamp + "_snapshotinfo.xml";
                    snapinfoXml = DataPath + xmlname;
                    reserveWriterDoc = virtualserver.ToUpper() + "_writer_" + timestamp + ".xml";
                    reserveBackupXml = virtualserver.ToUpper() + "_" + timestamp + ".xml";

                    Logger.Write(log, "timestamp from create: " + timestamp + " snapinfoXmlPath " + snapinfoXml + "\n");

                    SQLObj.Load(snapinfoXml);

                    Logger.Write(log, "xml loaded successfully\n");

                    // The two XPaths read, from the loaded snapshot info, the locations on the SQL
                    // host of the backup and writer documents.
                    backupdocHome = SQLObj.FetchXML(backupdocHomexpath);
                    Logger.Write(log, "backupdocxml:" + backupdocHome + "\n");
                    writerdocHome = SQLObj.FetchXML(writerdocHomexpath);
                    Logger.Write(log, "writer xml:" + writerdocHome + "\n");

                    XMLoutput = SQLObj.GetXML();

                    // The reserve copies live under DataFilePath\SERVER\XMLDoc\reserve\, and both
                    // folder levels are created on demand.
                    reserveXmlRoot = DataFilePath + virtualserver.ToUpper() + "\\XMLDoc\\";

                    if (!Directory.Exists(reserveXmlRoot))
                    {
                        Directory.CreateDirectory(reserveXmlRoot);
                    }
                    reserveDir = reserveXmlRoot + "reserve\\";
                    if (!Directory.Exists(reserveDir))
                    {
                        Directory.CreateDirectory(reserveDir);
                    }

                    Logger.Write(log, "New location will save at " + reserveDir + xmlname + "\n");

                    // save new xml cut out to new XMLDoc/reserve location
                    XmlRepository.saveXML(XMLoutput, reserveDir + xmlname);

                    // Delete the vvols from new XML
                    ArrayList baseVVs, vvcopyROs, vvcopyRWs;
                    baseVVs = new ArrayList();
                    vvcopyROs = new ArrayList();
                    vvcopyRWs = new ArrayList();

                    // Volumes are removed only when the reserved XML parses into the three lists
                    // with a 0 result. Otherwise no volume is removed.
                    if (XmlRepository.getbaseVVsROsRWs(reserveDir + xmlname, ref baseVVs, ref vvcopyROs, ref vvcopyRWs, log) == 0)
                    {
                        // The read-write snapshots listed in the reserved snapshot XML are
                        // removed from storage one by one. The first failure closes SQLObj and
                        // returns the storage command's exit code.
                        for (int i = 0; i < vvcopyRWs.Count; i++)
                        {
                            string cmd = "Tpd::rtpd {removevv " + (String)vvcopyRWs[i] + "}";
                            Logger.Write(log, "exec: " + cmd + "\n");
                            Logger.Write(log, SQLObj.PipeExecute(cmd) + "\n");
                            // The exit code comes from the agent's record of the last PipeExecute,
                            // not from the output text logged above.
                            ret = (uint)SQLObj.getexit();
                            if (ret != 0)
                            {
                                Logger.Write(log, "Error during remove [" + (String)vvcopyRWs[i] + "]\n", 1);
                                SQLObj.close();
                                return ret;
                            }// non-exist
                        }// for each base RO
                    }// clean succeeded

                    // Backup and writer XML are read from the SQL host and saved under the reserve
                    // folder with the names set above.
                    backupXml = SQLObj.GetXMLPlain(backupdocHome);
                    XmlRepository.saveXMLPlain(backupXml, reserveDir + reserveBackupXml, log);

                    //Copy the writerDocHome.xml over to xmldoc/reserve/server_writer_ts.xml but not needed for cleanup
                    writerXml = SQLObj.GetXMLPlain(writerdocHome);
                    XmlRepository.saveXMLPlain(writerXml, reserveDir + reserveWriterDoc, log);

                    Logger.Write(log, "Copying done. creating rmsqlobj");
                    // The originals on the SQL host are deleted only after all three reserve
                    // copies are saved, so any earlier return or exception leaves them in place.
                    SQLObj.DeleteFile(snapinfoXml);
                    SQLObj.DeleteFile(backupdocHome);
                    SQLObj.DeleteFile(writerdocHome);

                    CreateRmSqlObject(Dns.GetHostName().ToUpper(), ref localSQLObj);

                    // If the repository update fails, its code is returned and no ownership is
                    // written.
                    ret = localSQLObj.UpdateCreate(virtualserver, instance, database, timestamp, "", no_notify);
                    if (ret != 0)
                    {
                        Logger.Write(log, "Error during updating the Repository\n", 1);
                        return ret;
                    }

                    // Ownership is stored as the current user's SID string and account name on the
                    // repository entry for this timestamp.
                    WindowsIdentity MyUser = new WindowsIdentity(WindowsIdentity.GetCurrent().Token);
                    AppDomain myDomain = Thread.GetDomain();
                    myDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
                    Logger.Write(log, "current user:" + WindowsIdentity.GetCurrent().Name);

                    string path = "";
                    SecurityIdentifier userSID = MyUser.User;
                    Logger.Write(log, "security id:" + userSID.AccountDomainSid);   // null for a well-known account
                    string userIDvalue = userSID.Value;

                    // Same file name pattern as rcrepository, prefixed with the upper-cased server
                    // name.
                    path = virtualserver.ToUpper() + "_RCSQLServerRepository.xml";
                    path = RCdocHome + "\\" + path;
                    Logger.Write(log, "The repository file is " + path);

                    /*
                           *Let's have a way to identify who made whose virtual copy
                           */
                    if (File.Exists(path))
                    {
                        Logger.Write(log, "The repository file is existed " + path);
                        XmlDocument xmldoc = new XmlDocument();
                        xmldoc.Load(path);
                        string SearchString = "";

                        // The timestamp is quoted in the XPath, so it is compared as a literal string.
                        SearchString = "//SQLServerRepository//Snapshot[VCTimestamp='" + timestamp + "']";
                        Logger.Write(log, "SearchString: " + SearchString);
                        XmlNode findNode = xmldoc.SelectSingleNode(SearchString);
                        // With no matching Snapshot entry, no ownership nodes are added, though
                        // the file is still saved.
                        if (findNode != null)
                        {
                            findNode.AppendChild(Smo.CreateInfoNode(log, xmldoc, "Ownership", userIDvalue));
                            findNode.AppendChild(Smo.CreateInfoNode(log, xmldoc, "owner", WindowsIdentity.GetCurrent().Name));
                        }
                        // The file is rewritten in place. An error here falls to the catch below
                        // and turns a created copy into the 99 result.
                        xmldoc.Save(path);
                    }
                    Logger.Write(log, "Virtual copy [" + timestamp + "] created successfully\n", 1);
                    return ret;
                }
                else
                {
                    // Two specific agent codes get a user message. Any other failure code is
                    // returned without one.
                    if (ret == 3271693524)
                    {
                        Logger.Write(log, "One or more of your volumes is on a dynamic disk. Dynamic Disks are not supported.\n", 1);
                    }
                    else if (ret == 3271693525)
                    {
                        Logger.Write(log, "One or more of your databases are on the system volume. Virtual copy of a system volume cannot be taken.\n", 1);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, such as a lost connection to an agent, returns 99 after advising
                // the jobclean command.
                Logger.Write(log, "Exception: " + e.ToString());
                Logger.Write(log, "\n\nAn unexpected error had occurred; we lost the handle for Recovery Manager Agent.\n\n", 1);
                Logger.Write(log, "If your production server went down, please bring it back up and online.\n", 1);
                Logger.Write(log, "As a side effect of this error, your next subsequent create request might get blocked.\n", 1);
                Logger.Write(log, "If you see this message: [Another RM job(s) is currently running on your Production Server], you will need to issue a [RMSql jobclean -s ProductionServerName] command to clear the blocker.\n\n", 1);
                return 99;
            }
            return ret;
        }// Create

        /// <summary>
        /// Copy Repository Xml from backup server
        /// </summary>
        /// <param name="server"></param>
        /// <param name="p"></param>
        /// <param name="sqlhost"></param>
        public static uint CopyRepositoryXml(string virtualserver, SQLObject SQLObj)
        {
            // Copies SERVER_RCSQLServerRepository.xml from the local data folder to the same
            // relative place under the SQL host's data path, creating that folder first.
            String srcdir = RmsShared.DataFilePath + virtualserver.ToUpper();
            String destdir = SQLObj.getDataPath() + virtualserver.ToUpper();
            String xml = virtualserver.ToUpper() + "_RCSQLServerRepository.xml";

            String srcFile = srcdir + "\\" + xml;
            String destFile = destdir + "\\" + xml;

            SQLObj.verifyDir(destdir);
            return CopyTimestampXml(srcFile, destFile, SQLObj);
        } // CopyRepositoryXml

        /// <summary>
        /// Copy snapshotinfo Xml from backup server
        /// </summary>
        /// <param name="server"></param>
        /// <param name="p"></param>
        /// <param name="sqlhost"></param>
        public static uint CopySnapshotInfoXml(String timestamp, String virtualserver, SQLObject SQLObj)
        {
            // The source is the local reserve folder that CreateVC filled. The destination is the
            // host's XMLDoc folder without reserve, which is where DeleteSnapshotInfoXml looks.
            String srcdir = RmsShared.DataFilePath + virtualserver.ToUpper() + "\\XMLDoc\\";
            String destdir = SQLObj.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\";
            String xml = timestamp + "_snapshotinfo.xml";

            String srcFile = srcdir + "reserve\\" + xml;
            String destFile = destdir + xml;

            SQLObj.verifyDir(destdir);
            return CopyTimestampXml(srcFile, destFile, SQLObj);
        } // CopySnapshotInfoXml

        /// <summary>
        /// Copy backup Xml from backup server
        /// ZENTETRA_(local)_server1_2007-10-19_08_42_01.xml
        /// </summary>
        /// <param name="server"></param>
        /// <param name="p"></param>
        /// <param name="sqlhost"></param>
        public static uint CopyBackupXml(String timestamp, String virtualserver, SQLObject SQLObj)
        {
            // Builds the backup XML name from the server name as passed, while the folders use the
            // upper-cased name.
            String srcdir = RmsShared.DataFilePath + virtualserver.ToUpper() + "\\XMLDoc\\";
            String destdir = SQLObj.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\";
            String xml = virtualserver + "_" + timestamp + ".xml";

            String srcFile = srcdir + "reserve\\" + xml;
            String destFile = destdir + xml;

            SQLObj.verifyDir(destdir);
            return CopyTimestampXml(srcFile, destFile, SQLObj);
        } // CopyBackupXml

        /// <summary>
        /// Copy writer Xml from backup server
        /// </summary>
        /// <param name="server"></param>
        /// <param name="p"></param>
        /// <param name="sqlhost"></param>
        public static uint CopyWriterXml(String timestamp, String virtualserver, SQLObject SQLObj)
        {
            String srcdir = RmsShared.DataFilePath + virtualserver.ToUpper() + "\\XMLDoc\\";
            String destdir = SQLObj.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\";
            String xml = virtualserver.ToUpper() + "_writer_" + timestamp + ".xml";

            String srcFile = srcdir + "reserve\\" + xml;
            String destFile = destdir + xml;

            SQLObj.verifyDir(destdir);
            return CopyTimestampXml(srcFile, destFile, SQLObj);
        } // CopyWriterXml

        /// <summary>
        /// Perform the actual file copying of the xml files....
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dest"></param>
        /// <param name="SQLObj"></param>
        public static uint CopyTimestampXml(String source, String dest, SQLObject SQLObj)
        {
            // Reads the local file as text and has the remote SQLObj write it, so the copy reaches
            // the SQL host through the agent. Returns 1 only when the source file does not exist.
            String xmlPlain = "";
            // verify the existance of the source file...
            if (!(System.IO.File.Exists(source)))
            {
                Logger.Write(log, "File cannot be found: " + source + "\n", 1);
                return 1;
            }

            xmlPlain = XmlRepository.GetXMLPlain(source, log);

            Logger.Write(log, "source xml @" + source);
            Logger.Write(log, "destination xml @" + dest);

            // Returns 0 once the source exists and the remote save call returns without throwing.
            SQLObj.saveXMLPlain(xmlPlain, dest);
            return 0;
        }

        public static void DeleteBackupXml(String timestamp, String virtualserver, SQLObject SQLObj)
        {
            // Each Delete* method rebuilds the destination path of the matching Copy* method under
            // the host's XMLDoc folder and deletes that file through SQLObj.
            string datapath = SQLObj.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\";
            string xmlname = virtualserver + "_" + timestamp + ".xml";
            string backupxml = datapath + xmlname;

            SQLObj.DeleteFile(backupxml);
        }

        public static void DeleteSnapshotInfoXml(String timestamp, String virtualserver, SQLObject SQLObj)
        {
            string datapath = SQLObj.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\";
            string xmlname = timestamp + "_snapshotinfo.xml";
            string path = datapath + xmlname;

            SQLObj.DeleteFile(path);
        }

        public static void DeleteWriterXml(String timestamp, String virtualserver, SQLObject SQLObj)
        {
            string datapath = SQLObj.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\";
            string xmlname = virtualserver.ToUpper() + "_writer_" + timestamp + ".xml";
            string path = datapath + xmlname;

            SQLObj.DeleteFile(path);
        }

        /// <summary>
        /// clean the back up information, if commit is false
        /// remove the timestamped virtual copy, else apply the NBU policy
        /// </summary>
        /// <param name="SQLObj"></param>
        /// <param name="timestamp"></param>
        /// <param name="virtualserver"></param>
        /// <param name="targetserver"></param>
        /// <param name="database"></param>
        /// <param name="commit"></param>
        /// <returns>uint</returns>
        public static uint backupcleanup(SQLObject SQLObj, string timestamp, string virtualserver, string targetserver, string database, string instance, Boolean successful, Boolean no_notify)
        {
            // Finishes a backup using the settings stored in the registry for this server,
            // instance, database and timestamp. It unmounts if mount is True, then removes the
            // copy or applies the retention policy, records a successful backup, and finally
            // deletes the registry settings and the writer XML.
            Logger.Write(log, "<<backupcleanup>>");
            string createVC;
            string retainVC;
            string mount;
            string policy;
            string nbuserver;
            string nbuschedule;
            RmSqlObject rmSQLObj = null;
            uint ret = 0;

            Logger.Write(log, "Looking at backup information at: SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() + "\\" + timestamp, 0);

            // For srv1, inst1, db1 and timestamp T, this opens the BACKUP subkey SRV1\INST1@@DB1\T
            // of the program key. An empty database gives INST1@@.
            RegistryKey BackupKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() + "\\" + timestamp);
            if (BackupKey != null)
            {
                try
                {
                    createVC = BackupKey.GetValue("createVC").ToString();
                    Logger.Write(log, "create Virtual Copy : " + createVC);
                    retainVC = BackupKey.GetValue("retain").ToString();
                    Logger.Write(log, "retain Virtual Copy : " + retainVC);
                    mount = BackupKey.GetValue("mount").ToString();
                    Logger.Write(log, "mount Virtual Copy : " + mount);
                    policy = BackupKey.GetValue("policy").ToString();
                    Logger.Write(log, "NBU policy  : " + policy);
                    nbuserver = BackupKey.GetValue("nbuserver").ToString();
                    Logger.Write(log, "NBU server : " + nbuserver);
                    nbuschedule = BackupKey.GetValue("nbuschedule").ToString();
                    Logger.Write(log, "NBU schedule : " + nbuschedule);
                }
                catch (NullReferenceException)
                {
                    // A missing value makes GetValue return null and ToString throw. That is taken
                    // as incomplete settings: the whole instance@@database tree is deleted and 0
                    // returned, with no unmount, removal or repository update.
                    BackupKey.Close();
                    Logger.Write(log, "deleting...SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper(), 0);
                    Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper());
                    return 0;
                }
            }
            else
            {
                Logger.Write(log, "Can not find the backup information.\n", 1);
                return 1;
            }

            // Settings are compared with the exact text True or False, so any other spelling
            // counts as neither.
            if (mount.Equals("True"))
            {
                if (UnMount(SQLObj, timestamp, virtualserver, targetserver, database, instance, no_notify) != 0)
                {
                    Logger.Write(log, "Error at unmount the Vritual Copy " + timestamp + "\n", 1);
                    return 1;
                }
            }

            if (createVC.Equals("True"))
            {
                // When createVC is True, a failed backup always removes its copy. A successful one
                // removes it only when retain is False, and otherwise keeps it and lets
                // ApplyPolicy decide whether the oldest copy must go.
                if (!successful || (successful && retainVC.Equals("False")))
                {
                    if (RemoveClean(timestamp, virtualserver, database, instance, no_notify) != 0)
                    {
                        Logger.Write(log, "Error at cleanup the Virtual Copy\n", 1);
                        return 1;
                    }//RemoveClean
                }
                else
                {
                    String localServerName = Dns.GetHostName().ToUpper();
                    Boolean shouldRemoveVC = false;
                    String oldest = "";
                    Logger.Write(log, "Applying policy on server " + localServerName);
                    // Only shouldRemoveVC drives the next step. A refusal by ApplyPolicy has
                    // already been logged there.
                    uint result = ApplyPolicy(virtualserver, instance, database, localServerName, ref oldest, ref shouldRemoveVC);
                    //the policy limit is reached and we need to remove oldest
                    if (shouldRemoveVC)
                    {
                        if (RemoveClean(oldest, virtualserver, database, instance, no_notify) != 0)
                        {
                            Logger.Write(log, "Failed to remove the Virtual Copy [" + oldest + "]", 1);
                            return 1;
                        }//RemoveClean
                    }//if removable

                }// else policy apply
            }//if createVC
            // Only successful backups are recorded, with the nbuserver and policy values read from
            // the registry above.
            if (successful)
            {
                //save the backup information in local repository
                CreateRmSqlObject(Dns.GetHostName().ToUpper(), ref rmSQLObj);
                ret = rmSQLObj.UpdateBackup(virtualserver, instance, database, timestamp, nbuserver, policy, no_notify);
                if (ret != 0)
                {
                    Logger.Write(log, "Error during updating the Repository\n", 1);
                    return ret;
                }
            }
            // The parent instance@@database key is deleted, which removes every timestamp stored
            // under it, not only this one.
            BackupKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper());
            if (BackupKey != null)
            {
                BackupKey.Close();
                Logger.Write(log, "deleting...SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper(), 0);
                Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper());
            }//if backup key
            // The writer XML on the SQL host is deleted last, on every path that gets this far.
            DeleteWriterXml(timestamp, virtualserver, SQLObj);

            return 0;
        }// backupcleanup

        public static string exec(string command, string args, int timeout)
        {
            // Runs command with args and captures standard output. timeout is in milliseconds, and
            // 0 or less means waiting until the output ends. Returns the output, or empty text on
            // timeout, and leaves the exit code in the static exitcode for getexit.
            Logger.Write(log, "<<exec>>");
            string result = "";
            bool hasExited = true;

            Process p = new Process();

            Logger.Write(log, "Command: " + command + " Args: " + args + " \n");

            p.StartInfo.FileName = command;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.Arguments = args;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.RedirectStandardOutput = true;

            p.Start();
            // The output is read while the process runs, so a long output cannot fill the pipe
            // and keep the process from exiting.
            System.Threading.Tasks.Task<string> output = p.StandardOutput.ReadToEndAsync();

            // With a positive timeout, WaitForExit returns false when the process is still running
            // at the deadline.
            if (timeout > 0)
                hasExited = p.WaitForExit(timeout);

            // On timeout, exitcode becomes 1 and the process is killed. The partial output is
            // discarded and empty text returned.
            if (!hasExited)
            {
                Logger.Write(log, "The command " + command + " timed out after timeout value:" + timeout + "\n");
                exitcode = 1;
                p.Kill();
            }
            else
            {
                result = output.Result;

                // After a timed WaitForExit the process has exited. With no timeout it may still
                // be running, and then exitcode keeps its earlier value. Its output has ended, so it
                // is exiting: under Mono HasExited can lag behind that, hence the short wait.
                if (p.HasExited || p.WaitForExit(5000))
                {
                    exitcode = p.ExitCode;
                    Logger.Write(log, "Exit Code: " + exitcode + " Result: " + result + " \n");
                }
            }
            // Close releases the Process resources after the result has been read.
            p.Close();
            return result;
        } // exec
    } // class RmsShared
} // namespace
