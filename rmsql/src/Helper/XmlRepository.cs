/*
 * Reads and writes the XML files behind virtual copy records: a snapshot info file, the per-server
 * repository and per-instance policy files. getbaseVVsROsRWs fills caller lists from snapshot
 * info, while listsnapshot and MountServer load repository text through library objects from
 * RmsShared. Those two navigate the XML largely by element position and report through ref
 * parameters and return values. GetXMLPlain, change and the save methods move raw text between
 * files, and the QueryPolicyNo methods fall back to 10 and "false". Members are static with no
 * shared state, and each takes the log path it writes to.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace rmsql.Helper
{
    class XmlRepository
    {
        /// <summary>
        /// Collects the vvname, svro and svrw values of every Snapshot under SnapshotSet into the
        /// three lists. Returns 0 on success and 1 when the file or the SnapshotSet node is
        /// missing or the SnapshotSet is empty.
        /// </summary>
        public static int getbaseVVsROsRWs(string snapshotinfo, ref ArrayList basevvs, ref ArrayList ROvvs, ref ArrayList RWvvs, string log)
        {
            vcdbaPSlib.Logger.Write(log, "<<getbasevvs>>", 0);

            if (File.Exists(snapshotinfo))
            {
                XmlNode node;
                // Load snapshotinfo
                XmlDocument doc = new XmlDocument();
                doc.Load(snapshotinfo);

                string searchString = "//Snapshotinfo/SnapshotSet";
                vcdbaPSlib.Logger.Write(log, "SearchString: " + searchString, 0);
                XmlNode snapshotRootNode = doc.SelectSingleNode(searchString);
                // A SnapshotSet with no child counts as empty and takes the same return-1 path as
                // a missing node.
                if (snapshotRootNode != null && snapshotRootNode.FirstChild != null)
                {
                    snapshotRootNode = snapshotRootNode.FirstChild;
                    do
                    {
                        // Children other than Snapshot are skipped; inside a Snapshot the text of
                        // each vvname, svro and svrw child is appended in document order, and the
                        // lists are never cleared, so entries already in them stay in front.
                        if (snapshotRootNode.Name.Equals("Snapshot"))
                        {
                            // A Snapshot without svro or svrw adds nothing to that list, so equal
                            // indexes in the three lists refer to the same snapshot only when
                            // every Snapshot has all three.
                            node = snapshotRootNode.FirstChild;
                            do
                            {
                                if (node.Name.Equals("vvname"))
                                {
                                    vcdbaPSlib.Logger.Write(log, "BaseVV found is: " + node.FirstChild.Value, 0);
                                    basevvs.Add(node.FirstChild.Value);
                                }
                                if (node.Name.Equals("svro"))
                                {
                                    vcdbaPSlib.Logger.Write(log, "ROVV found is: " + node.FirstChild.Value, 0);
                                    ROvvs.Add(node.FirstChild.Value);
                                }
                                if (node.Name.Equals("svrw"))
                                {
                                    vcdbaPSlib.Logger.Write(log, "RWVV found is: " + node.FirstChild.Value, 0);
                                    RWvvs.Add(node.FirstChild.Value);
                                }
                                node = node.NextSibling;
                            } while (node != null);
                        }
                        snapshotRootNode = snapshotRootNode.NextSibling;
                    } while (snapshotRootNode != null);
                }
                else
                {
                    vcdbaPSlib.Logger.Write(log, "No Virtual Copies were found in repository\n", 1);
     					return 1;
                }

                return 0;
            }
            else
            {
                vcdbaPSlib.Logger.Write(log, "Snapshotinfo file doesn't exist: " + snapshotinfo, 1);
                return 1;
            }
        }

        /// <summary>
        /// Counts the snapshots recorded for one instance, or for one database of it when database
        /// is non-empty, and returns that count. oldest receives the first timestamp in document
        /// order and mntcount the number of Exposure values. Both ref values are left untouched
        /// when the instance, database or snapshot list is not found; only the missing-repository
        /// path also sets mntcount to 0.
        /// </summary>
        public static int listsnapshot(string server, string instance, string database, string repositoryServer, ref string oldest, string log, ref int mntcount)
        {
            vcdbaPSlib.Logger.Write(log, "<<listsnapshot>>", 0);

            int count = 0;
            int mc = 0;
            string xmlString = "";

            vcdbaPSlib.RCObject RCObj = null;
            string repositoryFile = "";

            List<string> snapshot = new List<string>();

            // create reporstory object
            RmsShared.CreateRCObject(repositoryServer, ref RCObj);

            // Example: server SRV1 reads <data path>SRV1\SRV1_ followed by RmsShared.rcrepository;
            // the server name is used as given, not uppercased.
            repositoryFile = RCObj.getDataPath() + server + "\\" + server + "_" + RmsShared.rcrepository;
		vcdbaPSlib.Logger.Write(log, "reading repository from: "+repositoryFile, 0);

            xmlString = RCObj.GetXMLPlain(repositoryFile);

            // A missing or empty repository means no snapshots: count 0 and mntcount 0.
            if (xmlString == null || xmlString.Equals(""))
            {
                vcdbaPSlib.Logger.Write(log, "Repository does not exist", 0);
                mntcount = mc;
                return 0;
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlString);

            string searchString = "//SQLServerRepository/Server/Instances";
            vcdbaPSlib.Logger.Write(log, "SearchString: " + searchString, 0);
            XmlNode node = doc.SelectSingleNode(searchString);
            if (node != null)
            {

                node = node.FirstChild;
                if (node != null)
                    vcdbaPSlib.Logger.Write(log, "\nFind : " + node.Name, 0);
                // Each Instance element is matched by the text of its first child, and both sides
                // are uppercased first, so the match ignores letter case.
                while (node != null && !node.FirstChild.FirstChild.Value.ToUpper().Equals(instance.ToUpper()))
                {
                    node = node.NextSibling;
                }

                if (node != null)
                {
                    vcdbaPSlib.Logger.Write(log, "\nFind : " + node.Name, 0);
                    node = node.FirstChild;
                }
                else
                {
                    return 0;
                }


                vcdbaPSlib.Logger.Write(log, "\nBefore finding " + node.Name, 0);

                // With a database, the path runs Instance > Databases > the Database whose first
                // child's text matches > the element right after that first child, taken as the
                // snapshot list by position rather than by name.
                if (!database.Equals(""))
                {
                    while (node != null && !node.Name.Equals("Databases"))
                    {
                        vcdbaPSlib.Logger.Write(log, "\nFind : " + node.Name, 0);
                        node = node.NextSibling;
                    }

                    if (node != null)
                    {
                        vcdbaPSlib.Logger.Write(log, "\nFind : " + node.Name, 0);
                        node = node.FirstChild;
                    }
                    else
                    {
                        return 0;
                    }

                    while (node != null && !node.FirstChild.FirstChild.Value.ToUpper().Equals(database.ToUpper()))
                    {
                        vcdbaPSlib.Logger.Write(log, "\nFind : " + node.Name, 0);
                        node = node.NextSibling;
                    }

                    if (node != null)
                    {
                        vcdbaPSlib.Logger.Write(log, "\nFind : " + node.Name, 0);
                        node = node.FirstChild;
                    }
                    else
                    {
                        return 0;
                    }

                    if (node != null)
                    {
                        vcdbaPSlib.Logger.Write(log, "\nFind : " + node.Name, 0);
                        // node is the database's first child here, so its next sibling is the
                        // snapshot container and that sibling's first child is the first snapshot;
                        // a container with no children ends the method at the null check below.
                        node = node.NextSibling.FirstChild;
                    }
                    else
                    {
                        return 0;
                    }
                    if (node == null)
                    {
                        return 0;
                    }
                }
                else
                {
                    // Without a database, the instance's own Snapshots element is used, and an
                    // empty one returns 0.
                    while (node != null && !node.Name.Equals("Snapshots"))
                    {
                        vcdbaPSlib.Logger.Write(log, "\nFind : " + node.Name, 0);
                        node = node.NextSibling;
                    }

                    if (node != null)
                    {
                        vcdbaPSlib.Logger.Write(log, "\nSnapshots Find : " + node.Name, 0);
                        node = node.FirstChild;
                        if (node == null)
                        {
                            return 0;
                        }
                    }
                    else
                    {
                        return 0;
                    }
                }

                // Kept across all Snapshot elements, so timestamps 100, 100, 200 give count 2 and
                // the list [100, 200], while 100, 200, 100 give 3.
                string vctimestamptmp = "";

                do
                {
                    vcdbaPSlib.Logger.Write(log, "\nFind : " + node.Name, 0);
                    if (node.Name.Equals("Snapshot"))
                    {
                        XmlNode node2 = node.FirstChild;
                        // Reset for each Snapshot, so a snapshot whose only Exposure has text adds
                        // exactly one to mc.
                        string exposuretmp = "";
                        do
                        {
                            if (node2.Name.Equals("VCTimestamp"))
                            {
                                vcdbaPSlib.Logger.Write(log, "\ntime Find " + node2.FirstChild.Value, 0);
                                    // Only a value different from the one seen just before is
                                    // counted, so this removes adjacent repeats, not all repeats.
                                    // An Exposure is compared within its own snapshot only.
                                    if (!vctimestamptmp.Equals(node2.FirstChild.Value))
                                    {
                                        vctimestamptmp = node2.FirstChild.Value;
                                        snapshot.Add(vctimestamptmp);
                                        count++;
                                    }
                            }
                            if (node2.Name.Equals("Exposure"))
                            {
                                vcdbaPSlib.Logger.Write(log, "\ntime Find " + node2.FirstChild.Value, 0);
                                if (!exposuretmp.Equals(node2.FirstChild.Value))
                                {
                                    exposuretmp = node2.FirstChild.Value;
                                    mc++;
                                }
                            }
                            node2 = node2.NextSibling;
                        } while (node2 != null);
                    }
                    node = node.NextSibling;
                } while (node != null);
            }
            else
            {
                vcdbaPSlib.Logger.Write(log, "No Virtual Copies were found for database [" + database + "]\n", 1);
                return 0;
            }

            vcdbaPSlib.Logger.Write(log, count + " snapshots found  list length " + snapshot.Count, 0);

            // oldest takes the first entry, which is the first timestamp met in document order.
            oldest = snapshot[0];
            mntcount = mc;
            return count;
        }

        /// <summary>
        /// Finds the Snapshot whose VCTimestamp equals timestamp, checks ownership, and returns its
        /// Exposure text, or "" when it has none. It returns "False" when there is no repository,
        /// no match or an unusable expression, and "Not Authorized" on an ownership mismatch.
        /// Callers must test for these strings before treating the result as an exposure. instance,
        /// and database for a database snapshot, are overwritten from the enclosing elements.
        /// mountcounts is increased, not reset, by the number of sibling snapshots that carry an
        /// Exposure.
        /// </summary>
        public static string MountServer(string timestamp, string server, string repositoryServer, ref string instance, ref string database, string log, ref int mountcounts)
        {
            vcdbaPSlib.Logger.Write(log, "<<MountServer>>", 0);
            string exposure = "";

            string repositoryFile = "";
            vcdbaPSlib.SQLObject SQLObj = null;

            string xmlString = "";

            // create repository object
            RmsShared.CreateSQLObject(repositoryServer, ref SQLObj);
            // Example: server srv1 gives <data path>SRV1\SRV1_RCSQLServerRepository.xml, with both
            // the folder and the file name uppercased.
            repositoryFile = server.ToUpper() + "_RCSQLServerRepository.xml";

            repositoryFile = SQLObj.getDataPath() + server.ToUpper() + "\\" + repositoryFile;

            if (SQLObj.FileExist(repositoryFile))
            {
                string currentSid = "";
                string currentUser = "";
                bool skipchecking = false;

                SQLObj.GetLoggedOnUser(ref currentUser, ref currentSid);

                // When the logged-on user is NT AUTHORITY\SYSTEM the ownership comparison is
                // skipped, so no snapshot is refused for it.
                if (currentUser.Equals("NT AUTHORITY\\SYSTEM"))
                {
                        skipchecking = true;
                }

                xmlString = SQLObj.GetXMLPlain(repositoryFile);
                vcdbaPSlib.Logger.Write(log, "The repository file is existed " + repositoryFile, 0);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlString);

                string searchString = "";
                // The timestamp is placed in the XPath unquoted, so a numeric value such as 12345
                // is compared as a number; text that is not a valid XPath token makes
                // SelectSingleNode throw, which is handled below.
                searchString = "//SQLServerRepository//Snapshot[VCTimestamp="+timestamp+"]";
                vcdbaPSlib.Logger.Write(log, "SearchString: " + searchString, 0);
                XmlNode node;

                try
                {
                    node = doc.SelectSingleNode(searchString);
                }catch (Exception e){
                    vcdbaPSlib.Logger.Write(log, e.ToString(), 0);
                    // Only the invalid-token message tells the user the timestamp was not found;
                    // any other failure is only logged at level 0, and both cases return "False".
                    if (e.ToString().Contains("has an invalid token"))
                    {
                        vcdbaPSlib.Logger.Write(log, timestamp + " is not found\n", 1);
                    }
                    return "False";
                }
		XmlNode nodeh = node;
                if (node != null)
                {
                    node = node.FirstChild;
                    // node starts at the Snapshot's first child, so three ParentNode steps reach
                    // the Snapshot's grandparent. That is either a Database element, whose first
                    // child holds the database name and which sits two levels below its Instance,
                    // or else the Instance itself.
                    if (node.ParentNode.ParentNode.ParentNode.Name.Equals("Database"))
                    {
                        database = node.ParentNode.ParentNode.ParentNode.FirstChild.FirstChild.Value;
                        instance = node.ParentNode.ParentNode.ParentNode.ParentNode.ParentNode.FirstChild.FirstChild.Value;

                    }else{
                        instance = node.ParentNode.ParentNode.ParentNode.FirstChild.FirstChild.Value;

                    }

                    vcdbaPSlib.Logger.Write(log, "database should be: " + database + " instance should be: " + instance, 0);
                    do
                    {
                        if (node.Name.Equals("Exposure"))
                        { 
                            exposure = node.FirstChild.Value;
                        }
                        // Ownership is compared with the current user's SID, ignoring case. A
                        // mismatch returns before the mount count changes, and a match ends the
                        // scan, so an Exposure placed after Ownership is not read.
                        if (node.Name.Equals("Ownership", StringComparison.InvariantCultureIgnoreCase) && !skipchecking)
                        {
                            string curr = node.FirstChild.Value;
                        	if ((String.Compare(curr, currentSid, true) != 0))
                        	{
                                	vcdbaPSlib.Logger.Write(log, "This Virtual Copy is not owned by you ", 1);
                                	vcdbaPSlib.Logger.Write(log, "Record [" + curr + "]", 0);
                                	vcdbaPSlib.Logger.Write(log, "Current [" + currentSid + "]", 0);
                                	return "Not Authorized";
                        	}
                        	vcdbaPSlib.Logger.Write(log, "This Virtual Copy is owned by you ", 0);
                        	break;
                        }
                        node = node.NextSibling;
                    } while (node != null);

                        //mounted or not

                        nodeh= nodeh.ParentNode;

                        // nodeh now points at the container of the matched snapshot, so this walks
                        // every child of it; each Snapshot with at least one Exposure adds one, so
                        // three snapshots of which two have an Exposure add 2.
                        nodeh= nodeh.FirstChild;
                        do
                        {
                                if(nodeh.Name.Equals("Snapshot"))
                                {
                                        XmlNode tmpnode = nodeh.FirstChild;
                                        // tmpflag stops a snapshot with several Exposure children
                                        // from counting more than once.
                                        bool tmpflag = false;
                                        do
                                        {
						if(tmpnode.Name.Equals("Exposure")&&!tmpflag)
                                                {
                                                        mountcounts = mountcounts +1;
                                                        tmpflag = true;
                                                }
                                                tmpnode = tmpnode.NextSibling;

                                        }while(tmpnode!=null);
                                }
                        nodeh = nodeh.NextSibling;
                        }while(nodeh!=null);
                
                }else{
                    vcdbaPSlib.Logger.Write(log, "No Virtual Copy found for [" + timestamp + "]\n", 1);
                    return "False";
                }

            }else{
                vcdbaPSlib.Logger.Write(log, "The repository file does not exist at " + repositoryFile + "\n", 0);
                vcdbaPSlib.Logger.Write(log, "We can't find any virtual copy record under SQL server: " + server + "\n", 1);
                return "False";
            }
            vcdbaPSlib.Logger.Write(log, "Total Mount is "+mountcounts, 0);
            return exposure;
        }

        /// <summary>
        /// Returns the whole file as one string, or null with a logged message when the file does
        /// not exist.
        /// </summary>
        public static string GetXMLPlain(string filename, string log)
        {
            vcdbaPSlib.Logger.Write(log, "<<GetXMLPlain>>", 0);

            if (File.Exists(filename))
            {
                StreamReader sr = new StreamReader(filename);

                string rootstr = sr.ReadToEnd();
                sr.Close();

                return rootstr;
            }
            else
            {
                vcdbaPSlib.Logger.Write(log, "XMLfile:" + filename + " is not exist.\n", 1);
                return null;
            }
        }

        public static void change(string filename, string newfile, string oldstr, string newstr, string log)
        {
            vcdbaPSlib.Logger.Write(log, "<<change>>", 0);

            // InstallPath is joined to both file names with no separator added, so it has to end
            // with one for the paths to land inside the install folder.
            string fromdir = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL", "InstallPath", null);

            string rootstr = XmlRepository.GetXMLPlain(fromdir + filename, log);

            // String.Replace swaps every occurrence of oldstr as plain text with no XML parsing,
            // and the result overwrites newfile.
            rootstr = rootstr.Replace(oldstr, newstr);

            XmlRepository.saveXMLPlain(rootstr, fromdir + newfile, log);
        }

        /// <summary>
        /// LoadXml first makes sure content parses as XML, so malformed text throws before the file
        /// is touched.
        /// </summary>
        public static void saveXML(string content, string filename)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(content);
            doc.Save(filename);

        }

        public static void saveXMLPlain(string content, string filename, string log)
        {
            vcdbaPSlib.Logger.Write(log, "<<saveXMLPlain>>", 0);

            // FileMode.Create replaces any existing file, and the text is written as is, without
            // the XML check that saveXML makes.
            FileStream strm = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite);
            StreamWriter tw = new StreamWriter(strm);
            tw.Write(content);
            tw.Close();
            return;
        }

        /// <summary>
        /// Reads the policy number and retention text from &lt;data
        /// path&gt;SERVER\SERVER_INSTANCE_Policy.INST.xml, with server and instance uppercased. The
        /// first child of CVcdbaPolicyData is parsed as the number and the second gives the
        /// retention, by position and not by name. Without the file, policyno becomes 10 and
        /// "false" is returned.
        /// </summary>
        public static string QueryPolicyNo_INST(ref int policyno, string server, string instance, string log)
        {
            vcdbaPSlib.Logger.Write(log, "<<QueryPolicyNo_INST>>", 0);

            // The third argument supplies the folder when DataFilePath is not set.
            string fromdir = (string)Registry.GetValue("HKEY_LOCAL_Machine\\SOFTWARE\\ZENTETRA\\VCDBA_SQL", "DataFilePath", @"C:\Program Files\ZENTETRA\VCDBA\SQL\Data\");
	    string filename = server.ToUpper()+ "_" +instance.ToUpper()+"_Policy.INST.xml";
	    filename = fromdir+ server.ToUpper() +@"\"+filename;
            vcdbaPSlib.Logger.Write(log, "Reading from :" + filename, 0);
            string retention="";
            if (File.Exists(filename))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(filename);

                XmlNode node = doc.SelectSingleNode("//CVcdbaPolicyData");
                vcdbaPSlib.Logger.Write(log, "\nFind : " + node.Name, 0);

                node = node.FirstChild;
                vcdbaPSlib.Logger.Write(log, "\nFind : " + node.Name, 0);
                policyno = int.Parse(node.FirstChild.Value);
                node = node.NextSibling;
                vcdbaPSlib.Logger.Write(log, "\nFind : " + node.Name, 0);
                retention = node.FirstChild.Value;


                vcdbaPSlib.Logger.Write(log, "\nFind Policy no : " + policyno + " retain : " + retention, 0);

                return retention;
            }
            else
            {
                vcdbaPSlib.Logger.Write(log, "\nNo policy xml file...use default policy number 10\n", 0);
                policyno = 10;
                retention = "false";

                return retention;
            }
        }

        /// <summary>
        /// Reads the same way as QueryPolicyNo_INST but from SERVER_INSTANCE_Policy.xml, and falls
        /// back to 10 and "false" without a log message.
        /// </summary>
        public static string QueryPolicyNo(ref int policyno, string server, string instance, string log)
        {
            vcdbaPSlib.Logger.Write(log, "<<QueryPolicyNo>>", 0);

            string fromdir = (string)Registry.GetValue("HKEY_LOCAL_Machine\\SOFTWARE\\ZENTETRA\\VCDBA_SQL", "DataFilePath", @"C:\Program Files\ZENTETRA\VCDBA\SQL\Data\");
            string filename = server.ToUpper() + "_"+instance.ToUpper()+"_Policy.xml";
	    filename = fromdir+ server.ToUpper() +@"\"+filename;
            vcdbaPSlib.Logger.Write(log, "Reading from :" + filename, 0);
            string retention="";
            if (File.Exists(filename))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(filename);

                XmlNode node = doc.SelectSingleNode("//CVcdbaPolicyData");
                vcdbaPSlib.Logger.Write(log, "\nFind : " + node.Name, 0);

                node = node.FirstChild;
                vcdbaPSlib.Logger.Write(log, "\nFind : " + node.Name, 0);
                policyno = int.Parse(node.FirstChild.Value);
                node = node.NextSibling;
                vcdbaPSlib.Logger.Write(log, "\nFind : " + node.Name, 0);
                retention = node.FirstChild.Value;


                vcdbaPSlib.Logger.Write(log, "\nFind Policy no : " + policyno + " retain : " + retention, 0);

                return retention;
            }
            else
            {
                policyno = 10;
                retention = "false";

                return retention;
            }
        }
    }
}
