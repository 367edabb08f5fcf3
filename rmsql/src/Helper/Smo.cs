/*
 * Uses SQL Server Management Objects (SMO) to check a login's rights, to validate a server,
 * instance and database, and to record each instance's databases in an XML file. The methods that
 * connect build their server name the same way: the host alone when the instance is empty or
 * "(local)", otherwise host\instance. SMOGenerateSQLTree loads the existing SQLServerInfo.xml or
 * starts a new document, removes any earlier entry for the instance, appends fresh Instance and
 * Database elements, and saves. CreateInfoNode and CreateOutputFileHeader build the elements it
 * uses. ValidateSqlConfig and SMOSqlAccessCheck only return a status.
 */
using System;
using System.IO;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System.Xml;
using System.Xml.XPath;
using System.Net;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Security.Principal;
using vcdbaPSlib;
using rmsql;

namespace rmsql.Helper
{
    /// <summary>
    /// Static helpers only: no state is kept between calls, and each call that connects creates its
    /// own Server object.
    /// </summary>
    class Smo
    {

        /// <summary>
        ///      Check if use has write permission to the SQL server by checking if he is member of sysadmin role.
        /// </summary>

        public static bool SMOSqlAccessCheck(string log, string virtualserver, string instance, string database, string uid, string pwd)
        {
            // Returns true when the login is in the sysadmin role, or, when a database is named,
            // when the login owns that database. Errors raised while querying the server are
            // logged and turned into false.
            Logger.Write(log, "<<SMOSqlAccessCheck function called>>", (int)Logger.Level.Debug);

            string SQLServerName;

            // Example: virtualserver "SQLHOST" with instance "INST1" gives "SQLHOST\INST1"; with
            // "" or "(local)" the name stays "SQLHOST".
            if (!instance.Equals("") && !instance.Equals("(local)"))
            {
                SQLServerName = virtualserver + "\\" + instance;
            }
            else
            {
                SQLServerName = virtualserver;
            }

            ServerConnection conn = new ServerConnection(SQLServerName);

            // An empty uid keeps the connection's default login (Windows authentication). When uid
            // is given, the SQL login uid with its password is used instead.
            if (!uid.Equals(""))
            {
                conn.LoginSecure = false;
                conn.Login = uid;
                conn.Password = pwd;
            }

            try
            {
                // Reading svr.Information below queries the server, so connection and login
                // failures are raised inside this try and handled by the catches.
                Server svr = new Server(conn);
                Logger.Write(log, "Version string: " + svr.Information.VersionString, (int)Logger.Level.Debug);
                string sqlVerString = svr.Information.Product + " " + svr.Information.Edition + " " + svr.Information.ProductLevel + " (" + svr.Information.VersionString + ")";

                Logger.Write(log, "Instance name: " + svr.InstanceName + "\n", (int)Logger.Level.Debug);
                Logger.Write(log, "\nIs cluster: " + svr.Information.IsClustered.ToString(), (int)Logger.Level.Debug);
                Logger.Write(log, "\nProduct name: " + svr.Information.Product, (int)Logger.Level.Debug);
                Logger.Write(log, "\nEdition name: " + svr.Information.Edition, (int)Logger.Level.Debug);
                Logger.Write(log, "\nProduct level: " + svr.Information.ProductLevel, (int)Logger.Level.Debug);
                Logger.Write(log, "\nState: " + svr.Information.State.ToString(), (int)Logger.Level.Debug);
                Logger.Write(log, "\nVersion: " + svr.Information.Version, (int)Logger.Level.Debug);

                if (!svr.InstanceName.Equals(""))
                    Logger.Write(log, "\nInstance : " + svr.InstanceName, (int)Logger.Level.Debug);

                // The T-SQL returns 1 or 0 for the current login's sysadmin membership, and
                // Convert.ToBoolean maps that to true or false.
                bool isSysAdmin = Convert.ToBoolean(svr.ConnectionContext.ExecuteScalar("IF (IS_SRVROLEMEMBER ('sysadmin') = 1 ) BEGIN SELECT 1 END ELSE BEGIN SELECT 0 END"));

                if (!isSysAdmin)
                {
                    // Without sysadmin, an empty database means an instance-level operation, and
                    // that is refused outright.
                    if (database.Equals(""))
                    {
                        Logger.Write(log, "\nERROR: User has to be a member of the sysadmin role to perform instance level operation.\n", (int)Logger.Level.Error);
                        return false;
                    }

                    // The collection indexer gives null for an unknown name; that case is reported
                    // here before IsDbOwner is read.
                    Database db = svr.Databases[database];
                    if (db == null)
                    {
                        Logger.Write(log, "\nERROR: Unable to identify the database [" + database + "] in the targeted SQL server.\n", (int)Logger.Level.Error);
                        return false;
                    }

                    // Owning the named database is the only way a non-sysadmin login gets true.
                    if (!db.IsDbOwner)
                    {
                        Logger.Write(log, "\nERROR: User has to be a member of sysadmin role or the owner of the database to perform this operation.\n", (int)Logger.Level.Error);
                        return false;
                    }
                }

            }
            catch (SmoException e)
            {
                // SMO failures log the full exception at Debug and the message at Error, then add
                // a hint worded by whether a database was named.
                Logger.Write(log, "SMO:" + e, (int)Logger.Level.Debug);
                Logger.Write(log, "\nERROR: " + e.Message + "\n", (int)Logger.Level.Error);
                if (database.Equals(""))
                    Logger.Write(log, "Make sure you have login permission to the SQL server and you are a member of sysadmin role to perform this operation.\n", (int)Logger.Level.Error);
                else
                    Logger.Write(log, "Make sure you have login permission to the SQL server and you are a member of sysadmin role or the owner of the database to perform this operation.\n", (int)Logger.Level.Error);
                return false;
            }
            catch (Exception e)
            {
                // Any other exception gets the same Error messages, without the Debug dump.
                Logger.Write(log, "\nERROR: " + e.Message + "\n", (int)Logger.Level.Error);
                if (database.Equals(""))
                    Logger.Write(log, "\nMake sure you have login permission to the SQL server and you are a member of sysadmin role to perform this operation.\n", (int)Logger.Level.Error);
                else
                    Logger.Write(log, "\nMake sure you have login permission to the SQL server and you are a member of sysadmin role or the owner of the database to perform this operation.\n", (int)Logger.Level.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        ///      Generate XML file of SQL information.
        /// </summary>
        
        public static bool SMOGenerateSQLTree(string log, string virtualserver, string instance, bool local, string DataFilePath, string uid, string pwd)
        {
            // Returns false when querying the server fails; otherwise it saves to DataFilePath +
            // "SQLServerInfo.xml" and returns true. DataFilePath is joined without a separator, so
            // "C:\Data\" gives "C:\Data\SQLServerInfo.xml". When local is true, no server is
            // queried.
            Logger.Write(log, "<<SMOGenerateSQLTree function called>>", (int)Logger.Level.Debug);
            Logger.Write(log, "Current thread is run by: " + WindowsIdentity.GetCurrent().Name, (int)Logger.Level.Debug);
            // These flags record what the loaded file already holds. SQLServerExist decides below
            // whether a new Server element is needed.
            bool SQLServerExist = false;
            bool InstanceExist = false;
            XmlDocument SQLXML = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities that the file
            // refers to.
            SQLXML.XmlResolver = null;
            // Exactly one of Node_Servers or Node_Instances is set before the query. A new Server
            // element goes under Node_Servers, and the new Instance element goes under
            // Node_Instances.
            XmlElement Node_SQLServer = null;
            XmlElement Node_Databases = null;
            XmlElement Node_Instances = null;
            XmlElement Node_Servers = null;
            XmlElement Node_Database = null;
            
            XmlNode temp_Node;
            XmlNode temp_childNode;
            XmlNode temp_SQLServer;

            string SQLconstr;

            string fileName = DataFilePath + "SQLServerInfo.xml";
            string XMLString;
            string XPathS;

            if (!local)
            {

                // Check if file exists
                if(File.Exists(fileName))
                {
                    XMLString = XmlRepository.GetXMLPlain(fileName, log);

                    Logger.Write(log, fileName + " found", (int)Logger.Level.Debug);

                    SQLXML.LoadXml(XMLString);

                    // check if node exists
                    XPathS = "//SQLServerInfo/Servers/Server[Name=\"" + virtualserver.ToUpper() + "\"]";

                    // Names are stored uppercased (see the Name written for a new Server), so the
                    // host is uppercased to match; "sqlhost" looks up Server[Name="SQLHOST"].
                    temp_Node = SQLXML.SelectSingleNode(XPathS);
                    if (temp_Node != null)
                    {
                        SQLServerExist = true;

                        // The walk visits each child of the matching Server; temp_SQLServer ends
                        // as the element that will receive the new Instance.
                        temp_childNode = temp_Node;
                        temp_SQLServer = temp_Node;
                        temp_childNode = temp_childNode.FirstChild;

                        // Clean previous information.
                        do
                        {
                            Logger.Write(log, "Nodename " + temp_childNode.Name, (int)Logger.Level.Debug);
                            if (temp_childNode.Name.Equals("Instances"))
                            {
                                // Each Instance's first child element holds its name text, reached
                                // through FirstChild.FirstChild; the comparison ignores case, so
                                // "inst1" matches a stored "INST1".
                                temp_Node = temp_childNode.FirstChild;
                                do
                                {
                                    Logger.Write(log, "NodeValue " + temp_Node.FirstChild.FirstChild.Value, (int)Logger.Level.Debug);
                                    if (temp_Node.FirstChild.FirstChild.Value.Equals(instance, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        Logger.Write(log, "Found instance " + temp_Node.FirstChild.FirstChild.Value, (int)Logger.Level.Debug);

                                        // The old entry for this instance is dropped so that the
                                        // fresh one appended later replaces it, and its parent
                                        // Instances element becomes the target.
                                        temp_SQLServer = temp_Node.ParentNode;
                                        temp_SQLServer.RemoveChild(temp_Node); 
                                        Logger.Write(log, "Current Node Name " + temp_SQLServer.Name, (int)Logger.Level.Debug);
                                        InstanceExist = true;
                                    }

                                    temp_Node = temp_Node.NextSibling;

                                } while (temp_Node != null);

                                // With no match, the Instances element itself is the target. If
                                // the Server has no Instances child at all, temp_SQLServer stays
                                // the Server element.
                                if (!InstanceExist)
                                {
                                    temp_SQLServer = temp_childNode;
                                    Logger.Write(log, "Current Node Name " + temp_SQLServer.Name, (int)Logger.Level.Debug);
                                }

                            }

                            temp_childNode = temp_childNode.NextSibling;
                        } while (temp_childNode != null);

                        Node_Instances = (XmlElement)temp_SQLServer;

                    }
                    else
                    {
                        // Servers is reached by position: the declaration, then the SQLServerInfo
                        // root, whose children are the comment, OutputFileHeader and Servers, as
                        // written when a file is created below. A file laid out differently puts a
                        // different node here.
                        temp_Node = SQLXML.FirstChild;
                        temp_Node = temp_Node.NextSibling.FirstChild.NextSibling.NextSibling;

                        Logger.Write(log, "Current Node Name " + temp_Node.Name + " and Current Value " + temp_Node.Value, (int)Logger.Level.Debug);

                        Node_Servers = (XmlElement)temp_Node;
                    }



                }
                else
                {

                    // A new document gets an xml declaration and a SQLServerInfo root. The root
                    // holds a comment, an OutputFileHeader and an empty Servers element.
                    Logger.Write(log, fileName + " not found. Create new file.", (int)Logger.Level.Debug);

                    try
                    {

                        // Create the new XML file
                        XmlProcessingInstruction headerNode = null;
                        headerNode = SQLXML.CreateProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");

                        Logger.Write(log, "Create xml header attributes.", (int)Logger.Level.Debug);

                        XmlNode nullNode = null;
                        // InsertBefore with a null reference node appends, so on the empty
                        // document the declaration becomes the first child.
                        SQLXML.InsertBefore(headerNode, nullNode);

                        Logger.Write(log, "Create null element.", (int)Logger.Level.Debug);

                        SQLXML.AppendChild(SQLXML.CreateElement("SQLServerInfo"));

                        Logger.Write(log, "Create SQLServerInfo element.", (int)Logger.Level.Debug);

                        XmlComment description = SQLXML.CreateComment("SQL Server Info file created by RMSQL");

                        Logger.Write(log, "Create description element.", (int)Logger.Level.Debug);

                        SQLXML.DocumentElement.AppendChild(description);

                        Logger.Write(log, "Add commentary.", (int)Logger.Level.Debug);

                        // Empty host, user and date make CreateOutputFileHeader fill in the local
                        // host name, the current user's SID and the current time.
                        SQLXML.DocumentElement.AppendChild(CreateOutputFileHeader(log, SQLXML, RmsShared.recovery_manager_version, "", "", ""));

                        Logger.Write(log, "Add Recovery Manager version number", (int)Logger.Level.Debug);

                        // create Servers element
                        Node_Servers = SQLXML.CreateElement("Servers");

                        Logger.Write(log, "Create Servers element", (int)Logger.Level.Debug);

                        // append the element to SQLinfo, so its in the XML tree
                        SQLXML.DocumentElement.AppendChild(Node_Servers);
                    }
                    catch (Exception e)
                    {
                        // Errors while building the new document are logged at Debug only, and the
                        // method carries on.
                        Logger.Write(log, "Exception: " + e.Message, (int)Logger.Level.Debug);
                    }
                }

            }
            else
            {

                // Local mode always starts from a new document, so Save below replaces any
                // existing file with just the header and an empty Servers element.
                try
                {

                    // Create the new XML file
                    XmlProcessingInstruction headerNode = null;
                    headerNode = SQLXML.CreateProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");

                    Logger.Write(log, "create Processing isntruction", (int)Logger.Level.Debug);

                    XmlNode nullNode = null;
                    SQLXML.InsertBefore(headerNode, nullNode);

                    Logger.Write(log, "create Processing isntruction", (int)Logger.Level.Debug);

                    SQLXML.AppendChild(SQLXML.CreateElement("SQLServerInfo"));

                    Logger.Write(log, "create Processing isntruction", (int)Logger.Level.Debug);

                    XmlComment description = SQLXML.CreateComment("SQL Server Info file created by RMSQL");

                    Logger.Write(log, "create Processing isntruction", (int)Logger.Level.Debug);

                    SQLXML.DocumentElement.AppendChild(description);

                    Logger.Write(log, "create Processing isntruction", (int)Logger.Level.Debug);

                    SQLXML.DocumentElement.AppendChild(CreateOutputFileHeader(log, SQLXML, RmsShared.recovery_manager_version, "", "", ""));

                    Logger.Write(log, "create Processing isntruction", (int)Logger.Level.Debug);

                    // create Servers element
                    Node_Servers = SQLXML.CreateElement("Servers");

                    Logger.Write(log, "create Processing isntruction", (int)Logger.Level.Debug);

                    // append the element to SQLinfo, so its in the XML tree
                    SQLXML.DocumentElement.AppendChild(Node_Servers);
                }
                catch (Exception e)
                {
                    Logger.Write(log, "Exception: " + e.Message, (int)Logger.Level.Debug);
                }

            }
            // **************
            // Get SQL server
            // **************
            if (!local)
            {
                // The server name is built the same way as in SMOSqlAccessCheck.
                if (!instance.Equals("") && !instance.Equals("(local)"))
                {
                    SQLconstr = virtualserver + "\\" + instance;
                }
                else
                {
                    SQLconstr = virtualserver;
                }

                ServerConnection conn = new ServerConnection(SQLconstr);

                // An empty uid keeps the default Windows login; otherwise the SQL login uid with
                // pwd is used.
                if (!uid.Equals(""))
                {
                    conn.LoginSecure = false;
                    conn.Login = uid;
                    conn.Password = pwd;
                }

                try
                {
                    Server svr = new Server(conn);

                    // For example Product, Edition and ProductLevel, then the VersionString in
                    // parentheses, all joined by spaces; this is stored as the Server's Version.
                    string sqlVerString = svr.Information.Product + " " + svr.Information.Edition + " " + svr.Information.ProductLevel + " (" + svr.Information.VersionString + ")";

                    // A Server element is created only when the loaded file had none for this
                    // host. It holds the uppercased Name, IsCluster and Version, plus an empty
                    // Instances element that becomes Node_Instances.
                    if (!SQLServerExist)
                    {

                        Logger.Write(log, "Adding Server properties to XML...", (int)Logger.Level.Debug);

                        Logger.Write(log, "Adding Server " + virtualserver + " and instance " + instance, (int)Logger.Level.Debug);

                        Node_SQLServer = SQLXML.CreateElement("Server");
                        Node_SQLServer.AppendChild(CreateInfoNode(log, SQLXML, "Name", virtualserver.ToUpper()));
                        Node_SQLServer.AppendChild(CreateInfoNode(log, SQLXML, "IsCluster", svr.Information.IsClustered.ToString()));
                        Node_SQLServer.AppendChild(CreateInfoNode(log, SQLXML, "Version", sqlVerString));

                        Node_Instances = SQLXML.CreateElement("Instances");
                        Node_SQLServer.AppendChild(Node_Instances);

                        // Set back to the value for SQLServer element and add SQLServer to SQLXML
                        Node_Servers.AppendChild(Node_SQLServer);
                    }

                    // Node_Database is reused, first for the Instance element and then for each
                    // Database. The Instance name is stored as passed in, so a default instance is
                    // recorded as "" or "(local)".
                    Node_Database = SQLXML.CreateElement("Instance");
                    Node_Database.AppendChild(CreateInfoNode(log, SQLXML, "Name", instance));
                    Node_Instances.AppendChild(Node_Database);

                    Node_Databases = SQLXML.CreateElement("Databases");
                    Node_Database.AppendChild(Node_Databases);

                    DatabaseCollection dbColl = svr.Databases;

                    Logger.Write(log, "\nIs cluster: " + svr.Information.IsClustered.ToString(), (int)Logger.Level.Verbose);
                    Logger.Write(log, "\nProduct name: " + svr.Information.Product, (int)Logger.Level.Verbose);
                    Logger.Write(log, "\nEdition name: " + svr.Information.Edition, (int) Logger.Level.Verbose);
                    Logger.Write(log, "\nProduct level: " + svr.Information.ProductLevel, (int) Logger.Level.Verbose);
                    Logger.Write(log, "\nState: " + svr.Information.State.ToString(), (int) Logger.Level.Verbose);
                    Logger.Write(log, "\nVersion: " + svr.Information.Version, (int) Logger.Level.Verbose);

                    if (!svr.InstanceName.Equals(""))
                        Logger.Write(log, "\nInstance : " + svr.InstanceName, (int) Logger.Level.Verbose);

                    for (int j = 0; j < dbColl.Count; j++)
                    {
                        Database db = dbColl[j];

                        string DBName = "";
                        string DBSize = "";
                        string DBIsSysObj = "";
                        string DBPrimFilePath = "";
                        string DBOwner = "";
                        string DBStatus = "";
                        // If a property read throws or comes back empty, that database is skipped
                        // with a Debug message and the loop goes on. For example, a database whose
                        // Owner cannot be read is left out of the XML.
                        try
                        {
                            DBName = db.Name;
                            if (DBName == null || DBName == "") throw new ArgumentException("Fail to get database name.");
                            Logger.Write(log, "database name:" + DBName + "\n", (int)Logger.Level.Debug);
                            DBSize = db.Size.ToString();
                            if (DBSize == null || DBSize == "") throw new ArgumentException("Fail to get database size.");
                            Logger.Write(log, "database size:" + DBSize + "\n", (int)Logger.Level.Debug);
                            DBIsSysObj = db.IsSystemObject.ToString();
                            if (DBIsSysObj == null || DBIsSysObj == "") throw new ArgumentException("Fail to check if database is a system object.");
                            Logger.Write(log, "database is a system object:" + DBIsSysObj + "\n", (int)Logger.Level.Debug);
                            DBPrimFilePath = db.PrimaryFilePath;
                            if (DBPrimFilePath == null || DBPrimFilePath == "") throw new ArgumentException("Fail to get database primary file path.");
                            Logger.Write(log, "database primary file path:" + DBPrimFilePath + "\n", (int)Logger.Level.Debug);
                            DBOwner = db.Owner;
                            if (DBOwner == null || DBOwner == "") throw new ArgumentException("Fail to get database owner.");
                            Logger.Write(log, "database owner:" + DBOwner + "\n", (int)Logger.Level.Debug);
                            DBStatus = db.Status.ToString();
                            if (DBStatus == null || DBStatus == "") throw new ArgumentException("Fail to get database status.");
                            Logger.Write(log, "database status:" + DBStatus + "\n", (int)Logger.Level.Debug);
                        }
                        catch (Exception e)
                        {
                            Logger.Write(log, "SQL DB access error: " + j + ") " + e.Message, (int)Logger.Level.Debug);
                            continue;
                        }
                        
                        // Only databases with all six values get here, so every Database element
                        // has the same six children in the same order.
                        Node_Database = SQLXML.CreateElement("Database");

                        // Create Element information
                        Node_Database.AppendChild(CreateInfoNode(log, SQLXML, "Name", DBName));
                        Node_Database.AppendChild(CreateInfoNode(log, SQLXML, "Size", DBSize));
                        Node_Database.AppendChild(CreateInfoNode(log, SQLXML, "IsSystemObject", DBIsSysObj));
                        Node_Database.AppendChild(CreateInfoNode(log, SQLXML, "PrimaryFilePath", DBPrimFilePath));
                        Node_Database.AppendChild(CreateInfoNode(log, SQLXML, "Owner", DBOwner));
                        Node_Database.AppendChild(CreateInfoNode(log, SQLXML, "Status", DBStatus));

                        // append the element to SQLinfo, so its in the XML tree
                        Node_Databases.AppendChild(Node_Database);
                    }
                }
                catch (SmoException e)
                {
                    // Returning here skips Save, so the file on disk is unchanged, including any
                    // instance entry removed above in memory.
                    Logger.Write(log, "SMO:" + e, (int)Logger.Level.Debug);
                    Logger.Write(log, "\nERROR: " + e.Message + "\n", (int)Logger.Level.Error);
                    return false;
                }
                catch (Exception e)
                {
                    Logger.Write(log, "Exception: " + e.ToString(), (int)Logger.Level.Debug);
                    Logger.Write(log, "\nERROR: " + e.Message + "\n", (int)Logger.Level.Error);

                    return false;
                }

            }

            // Save writes the whole document and replaces any earlier file.
            SQLXML.Save(fileName);

            return true;
        }


        // Create XML node element
        public static XmlElement CreateInfoNode(string log, XmlDocument SQLXML, string NodeName, string NodeValue)
        {
            // The value goes in as a text node, so characters such as "<" are escaped as text and
            // not read as markup.
            XmlText TextNode = SQLXML.CreateTextNode(NodeValue);
            XmlElement XMLHeader = SQLXML.CreateElement(NodeName);
            XMLHeader.AppendChild(TextNode);
            return XMLHeader;
        }


        // Create Generic Infromation like By Whom, On Whom, When
        public static XmlElement CreateOutputFileHeader(string log, XmlDocument SQLXML, string Version, string HostName, string UserName, string DateTime)
        {
            // Each empty argument except Version falls back to a live value: the DNS host name,
            // the current Windows user's SID string, or DateTime.Now. The DateTime parameter hides
            // the type, so System.DateTime.Now is written out in full. GeneratedOn and UpdatedOn
            // come from two separate Now calls.
            XmlElement XMLHeader = SQLXML.CreateElement("OutputFileHeader");
            XMLHeader.AppendChild(CreateInfoNode(log, SQLXML, "Version", Version));
            XMLHeader.AppendChild(CreateInfoNode(log, SQLXML, "GeneratedOnHost", HostName.Equals("") ? Dns.GetHostName() : HostName));
            XMLHeader.AppendChild(CreateInfoNode(log, SQLXML, "GeneratedByUser", UserName.Equals("") ? WindowsIdentity.GetCurrent().User.ToString() : UserName));
            XMLHeader.AppendChild(CreateInfoNode(log, SQLXML, "GeneratedOn", DateTime.Equals("") ? System.DateTime.Now.ToString() : DateTime));
            XMLHeader.AppendChild(CreateInfoNode(log, SQLXML, "UpdatedOn", DateTime.Equals("") ? System.DateTime.Now.ToString() : DateTime));

            return XMLHeader;
        }

        public static uint ValidateSqlConfig(string serverName, string instance, string database, string log)
        {
            // Returns OK when the server answers and, if a database is named, a database of that
            // name exists, ignoring case; otherwise it returns NOT_OK with an Error message. i is
            // declared here so the not-found check after the loop can read where the search
            // stopped.
            int i = 0;

            if (!instance.Equals("") && !instance.Equals("(local)"))
                serverName = serverName + "\\" + instance;

            Logger.Write(log, "Validating SQL Server [" + serverName + "] configuration...\n", (int)Logger.Level.Normal);
            // No uid or password is applied to this Server, unlike in the two methods above.
            Server srv = new Server(serverName);
            Logger.Write(log, "Returned server: " + srv.Name + "\n", (int)Logger.Level.Debug);

            // Reference the database.
            DatabaseCollection dbColl;
            int collCount;
            Database db;
            try
            {
                // Reading the collection and its first entry reaches the server, so a wrong name
                // or a stopped service is caught here.
                dbColl = srv.Databases;
                collCount = dbColl.Count;

                //test connection
                db = dbColl[0];
            }
            catch (Exception e)
            {
                Logger.Write(log, "Failed to connect SQL Server [" + serverName + "]. Either the server and instance names are incorrect or the SQL Server service is not started.\n", (int)Logger.Level.Error);
                Logger.Write(log, "Exception: \n" + e.ToString(), (int) Logger.Level.Debug);
                return RmsShared.NOT_OK;
            }

            Logger.Write(log, "Connected to SQL server + instance\n", (int)Logger.Level.Debug);
            Logger.Write(log, "Performing -d validation...\n", (int)Logger.Level.Debug);

            if (database.Equals(""))
            {
                Logger.Write(log, "No -d is entered.\n", (int)Logger.Level.Debug);
            }
            else
            {

                string DBUpperName = database.ToUpper();

                try
                {
                    // Go through the collection.
                    for (i = 0; i < dbColl.Count; i++)
                    {
                        db = dbColl[i];
                        Logger.Write(log, i + ") db name: " + db.Name + "\n", (int) Logger.Level.Debug);
                        if (DBUpperName.Equals(db.Name.ToUpper()))
                        {
                            Logger.Write(log, "Database validated\n", (int)Logger.Level.Debug);
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Write(log, "Database validation failed.\n", (int)Logger.Level.Debug);
                    Logger.Write(log, "Exception: " + e.ToString(), (int)Logger.Level.Debug);
                    Logger.Write(log, "We are NOT able to access database [" + database + "]\n", (int)Logger.Level.Error);
                    Logger.Write(log, "Please check your SQL server for privilege setting of that database.\n", (int)Logger.Level.Error);
                    return RmsShared.NOT_OK;
                }

                // i equals Count only when the loop ended without finding a match.
                if (i == dbColl.Count)
                {
                    Logger.Write(log, "Database [" + database + "] is not found. Please check your input parameters.\n", (int)Logger.Level.Error);
                    return RmsShared.NOT_OK;

                }
            }


            return RmsShared.OK;
        }
    }
}
