/*
 * Prints the virtual copies recorded in a repository XML file for one SQL server, either as a
 * table or, when a timestamp is given, as the details of that single copy. Validate fills fields
 * from the flags and rejects -rc combined with -t. Execute then picks the target host (the -rc
 * server or this machine), checks it, builds an RC object, reads the repository text through it,
 * and passes the XML to rcdisplay or rcdisplay_t. Both walkers scan every Instance element, filter
 * by instance and database, and visit snapshots kept either under a Database or directly under the
 * instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using rmsql.Helper;
using vcdbaPSlib;

namespace rmsql.Commands
{
    class Display : ICmd
    {
        /// <summary>
        /// Only -s is marked required; -i, -d, -t and -rc are optional and each takes one argument.
        /// </summary>
        static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>
        {
            { "s", new OptionProperties { ArgCount = 1, Required = true } },
            { "i", new OptionProperties { ArgCount = 1, Required = false } },
            { "d", new OptionProperties { ArgCount = 1, Required = false } },
            { "t", new OptionProperties { ArgCount = 1, Required = false } },
            { "rc", new OptionProperties { ArgCount = 1, Required = false } }
        };
        string virtualserver ="";
        /// <summary>
        /// Left as "(local)" when -i is absent, which makes both display walkers match every
        /// instance in the repository.
        /// </summary>
        string instance = "(local)";
        string database = "";
        string secondaryserver;
        /// <summary>
        /// Set only when -rc is given; it switches the host the repository is read from and forbids
        /// combining with -t.
        /// </summary>
        bool DisasterRecovery = false;
        string timestamp = "";
        string log =null;

        /// <summary>
        /// Validate(string subCmd, Dictionary<string, List<string>> flags)
        /// </summary>
        /// <param name="subCmd"></param>
        /// <param name="flags"></param>
        /// <returns></returns>
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint status = (uint)ErrorCode.SUCCESS;
            log = RmsShared.log;

            status = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (status != 0)
                return status;

            // Upper-cased here because the value becomes both a folder name and a file-name prefix
            // in the repository path built in Execute.
            virtualserver = flags["s"][0].ToUpper();

            if (flags.ContainsKey("i"))
                instance = flags["i"][0];

            if (flags.ContainsKey("d"))
                database = flags["d"][0];

            if (flags.ContainsKey("t"))
                timestamp = flags["t"][0];

            if (flags.ContainsKey("rc"))
            {
                DisasterRecovery = true;
                secondaryserver = flags["rc"][0];
            }

            // A single copy's details are only shown from the local target, so -rc plus -t returns
            // 1 before Execute runs. RmSql.ExecuteCommand then prints this command's Usage instead
            // of executing.
            if (DisasterRecovery && !timestamp.Equals(""))
            {
                Logger.Write(log, "The combination of -rc and -t arguments is not supported.\r\n", 1);
                return 1;
            }
 
            return (uint)ErrorCode.SUCCESS;
        }

        /// <summary>
        /// --------------------------------------
        /// Execute(Dictionary<string, List<string>> flags, string arguments)
        /// 
        /// </summary>
        /// <param name="subCmd"></param>
        /// <param name="flags"></param>
        /// <param name="arguments"></param>
        /// <returns></returns>
        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            RCObject rc_obj = null;
            string rc_path = "";
            string xmlcontent = "";
            string RcServer = "";
            uint status = (uint) ErrorCode.SUCCESS;

            Logger.Write(log, "<<display function called>>", (short)Logger.LogMsg.INFO);

            // Without -rc the repository is read from this machine, identified by its DNS host
            // name in upper case.
            if (DisasterRecovery)
                RcServer = secondaryserver;
            else
                RcServer = Dns.GetHostName().ToUpper();

            Logger.Write(log, "Target Server " + RcServer , (short) Logger.LogMsg.INFO);

            // A nonzero result stops the command with that status before any RC object is created.
            status = RmsShared.ValidateServer(RcServer);
            if (status != 0)
                return status;

            RmsShared.CreateRCObject(RcServer, ref rc_obj);
            // The data path is concatenated with no separator added, so it is expected to end in
            // one. With data path P, server SRV and repository name R, the result is P +
            // "SRV\SRV_" + R.
            rc_path = rc_obj.getDataPath() + virtualserver + @"\" + virtualserver + "_" + RmsShared.rcrepository;
            Logger.Write(log, "reading repository from: " + rc_path, (short) Logger.LogMsg.INFO);

            xmlcontent = rc_obj.GetXMLPlain(rc_path);

            // A missing or empty repository is not treated as an error: a message is logged and
            // SUCCESS is returned.
            if (xmlcontent == null || xmlcontent.Equals(""))
            {
                Logger.Write(log, "No Virtual Copies found.", 1);
                return (uint)ErrorCode.SUCCESS;
            }

            Logger.Write(log, "content: " + xmlcontent + "\r\n", (short) Logger.LogMsg.INFO);

            // A -t value selects the single-copy detail view; otherwise the table of all matching
            // copies is printed.
            if (!timestamp.Equals(""))
            {
                rcdisplay_t(xmlcontent, virtualserver, database, instance, timestamp, log);
            }
            else
            {
                rcdisplay(xmlcontent, virtualserver, database, instance, log);
            }

            return (uint)ErrorCode.SUCCESS;
        }

        /// <summary>
        /// Rcdisplay
        /// </summary>
        /// <param name="xmlcontent"></param>
        /// <param name="server"></param>
        /// <param name="dbname"></param>
        /// <param name="inst"></param>
        /// <param name="log"></param>
        static private void rcdisplay(string xmlcontent, string server, string dbname, string inst, string log)
        {
            // Walks the repository layout as follows. Each Instance element's first child holds
            // the instance name as text. Its later siblings are either a Databases element or a
            // Snapshots element held directly under the instance. Databases contains Database
            // elements, each with a name element first, optionally followed by Snapshots. Each
            // Snapshot's first child carries the timestamp text, and an Exposure child, if
            // present, supplies the mounted status.
            Logger.Write(log, "<<Rcdisplay>>", (short) Logger.LogMsg.INFO);
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xmlcontent);
            string instance = "";
            string database = "";
            string timestamp = "";
            // Shown in the status column when a snapshot has no Exposure child. It is reset after
            // every row so one snapshot's exposure never carries over to the next.
            string status = "Available";
            // Counts every printed row across all instances and databases, in both the Databases
            // and the instance-level Snapshots branches.
            int found = 0;
            ArrayList vc_order = new ArrayList();
            ArrayList store_at_db = new ArrayList();

            string string_to_log = "";
            bool inst_all = false;

            // An empty instance or the default "(local)" turns off instance filtering. Any other
            // value must equal the instance name, ignoring case.
            if (inst.Equals("") || inst.Equals("(local)"))
                inst_all = true;

            //Print header
            string base_string = "\r\n{0,-14}{1,-16}{2,-16}{3,-16}{4,-17}\r\n";

            // Columns are left-aligned with widths 14, 16, 16, 16 and 17. For example, "Timestamp"
            // is padded to 14 characters before "SQL Server" begins.
            string_to_log = string.Format(base_string,
                                      "Timestamp",
                                      "SQL Server",
                                      "SQL Instance",
                                      "Database",
                                      "Mounted Status");

            Logger.Write(log, string_to_log, (short) Logger.LogMsg.BOLD);

            // Uses the same widths as the header so rows line up. Composite-format padding never
            // truncates, so a value longer than its column shifts the remaining columns to the
            // right.
            string row = "{0,-14}{1,-16}{2,-16}{3,-16}{4,-17}\r\n";

            string_to_log = String.Format(row,
                                       "------------",
                                       "--------------",
                                       "------------",
                                       "---------",
                                       "--------------");
            Logger.Write(log, string_to_log, (short) Logger.LogMsg.BOLD);

            
            // Matches Instance elements at any depth, in document order.
            XmlNodeList list = xmlDocument.GetElementsByTagName("Instance");

            Logger.Write(log, "the instances no is:" + list.Count, (short)Logger.LogMsg.INFO);

            for (int i = 0; i < list.Count; ++i)
            {
                // The first child of Instance is taken as the name element, and its text node as
                // the name; if either is missing, the dereference throws.
                XmlNode node = list.Item(i).FirstChild;

                Logger.Write(log, node.Name, (short) Logger.LogMsg.INFO);

                instance = node.FirstChild.Value;

                Logger.Write(log, "instance is " + instance, (short) Logger.LogMsg.INFO );

                if (inst_all || instance.Equals(inst, StringComparison.OrdinalIgnoreCase))
                {
                    // node starts at the name element, so this loop visits each later sibling in
                    // turn, looking for Databases or Snapshots.
                    while ((node = node.NextSibling) != null)
                    {
                        if (node.Name.Equals("Databases"))
                        {
                            XmlNode node1;
                            XmlNode node2;
                            if ((node1 = node.FirstChild) != null)
                            {
                                do
                                {
                                    Logger.Write(log, "starting at database level search", (short) Logger.LogMsg.INFO);

                                    if (node1.Name.Equals("Database"))
                                    {
                                        // The Database's first child is expected to hold the
                                        // database name in its text node.
                                        database = node1.FirstChild.FirstChild.Value;

                                        Logger.Write(log, "database is :" + database , (short) Logger.LogMsg.INFO);

                                        // The comparison ignores case by lower-casing both sides,
                                        // and an empty -d accepts every database. On a mismatch,
                                        // the goto jumps to the empty label at the end of the do
                                        // body, so the NextSibling step in the loop condition
                                        // still moves on to the next database.
                                        if (!dbname.Equals("") && (!dbname.ToLower().Equals(database.ToLower())))
                                        {
                                            goto endwhile;
                                        }

                                        // Snapshots are only looked for as the sibling immediately
                                        // after the database name element.
                                        if ((node2 = node1.FirstChild.NextSibling) != null)
                                        {
                                            Logger.Write(log, "node is :" + node2.Name, (short) Logger.LogMsg.INFO);

                                            if (node2.Name.Equals("Snapshots"))
                                            {
                                                
                                                XmlNode node3;
                                                XmlNode node4;

                                                if ((node3 = node2.FirstChild) != null)
                                                {
                                                    do
                                                    {
                                                        if (node3.Name.Equals("Snapshot"))
                                                        {
                                                            // The Snapshot's first child holds the timestamp as
                                                            // the text of its own first child.
                                                            timestamp = node3.FirstChild.FirstChild.Value;

                                                            Logger.Write(log, "timestamp is :" + timestamp, (short) Logger.LogMsg.INFO);

                                                            vc_order.Add(timestamp);
                                                            found++;

                                                            // Every child of the snapshot is scanned. If several
                                                            // Exposure children exist, the last one's text is
                                                            // what appears in the row.
                                                            node4 = node3.FirstChild;
                                                            do
                                                            {
                                                                if (node4.Name.Equals("Exposure"))
                                                                {
                                                                    status = node4.FirstChild.Value;
                                                                }
                                                                node4 = node4.NextSibling;
                                                            } while (node4 != null);

                                                            //Use timestamp, serverName, instance, database and status in order to print
                                                            string_to_log = String.Format(row,
                                                                            timestamp,
                                                                            server,
                                                                            instance,
                                                                            database,
                                                                            status);
                                                            
                                                            Logger.Write(log, string_to_log, (short) Logger.LogMsg.BOLD);

                                                            // Restores the default so a following snapshot
                                                            // without an Exposure child shows "Available".
                                                            status = "Available";
                                                        }
                                                    } while ((node3 = node3.NextSibling) != null);
                                                    vc_order.Sort();
                                                } // snapshot exists
                                            }
                                        }
                                    } // node is Database
                                    // An empty statement gives the label a target at the end of
                                    // the loop body, so skipping a database still runs the loop's
                                    // NextSibling test.
                                    endwhile: ;
                                } while ((node1 = node1.NextSibling) != null);
                            }
                        }
                        else if (node.Name.Equals("Snapshots"))
                        {
                            // Snapshots held directly under an instance are not tied to a
                            // database. They are listed only when no -d was given, and "All"
                            // appears in the Database column.
                            if (dbname.Equals(""))
                            {
                                XmlNode node1;
                                XmlNode node2;
                                if ((node1 = node.FirstChild) != null)
                                {
                                    do
                                    {
                                        
                                        if (node1.Name.Equals("Snapshot"))
                                        {
                                            timestamp = node1.FirstChild.FirstChild.Value;

                                            Logger.Write(log, "timestamp is :" + timestamp, (short) Logger.LogMsg.INFO);

                                            vc_order.Add(timestamp);
                                            found++;

                                            // Same exposure scan as in the database branch: the
                                            // last Exposure child wins, and otherwise "Available"
                                            // stays.
                                            node2 = node1.FirstChild;
                                            do
                                            {
                                                if (node2.Name.Equals("Exposure"))
                                                {
                                                    status = node2.FirstChild.Value;
                                                }
                                                node2 = node2.NextSibling;
                                            } while (node2 != null);

                                            string_to_log = String.Format(row,
                                                                           timestamp,
                                                                           server,
                                                                           instance,
                                                                           "All",
                                                                           status);
                                            Logger.Write(log, string_to_log, (short) Logger.LogMsg.BOLD);
                                            status = "Available";
                                        }
                                    } while ((node1 = node1.NextSibling) != null);
                                }
                            }
                        }
                    }
                }

            }
            // The total includes both branches. For example, two database snapshots plus one
            // instance-level snapshot reports 3.
            Logger.Write(log, "There are " + found + " virtual copies found\r\n\r\n", (short) Logger.LogMsg.BOLD);
        }


        static private void rcdisplay_t(string xmlcontent, string server, string dbname, string inst, string timestamp_orig, string log)
        {
            // Walks the same layout as rcdisplay but prints details only for snapshots whose
            // timestamp equals timestamp_orig exactly (case-sensitive), in every instance and
            // database that passes the filters.
            Logger.Write(log, "<<Display_t>>", 0);                                    
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xmlcontent);

            string instance = "";
            string database = "";
            string timestamp = "";
            string timestamp_to_search = timestamp_orig;
            string RCVV = "";
            string RCSnapshotVV = "";
            string VCTimestamp = "";
            // number_of_exposure and j_index work with store_at_db. Exposures of a matching
            // snapshot are collected first, then handed out one at a time in collection order.
            int number_of_exposure = 0;
            int j_index = 0;
            // Set to 1 by any match in either branch; if it is still 0 after the walk, the
            // not-found message is printed.
            int timestamp_found = 0;
            ArrayList vc_order = new ArrayList();
            ArrayList store_at_db = new ArrayList();

            bool inst_all = false;

            // Same rule as in rcdisplay: an empty instance or "(local)" matches every instance,
            // and otherwise the comparison ignores case.
            if (inst.Equals("") || inst.Equals("(local)"))
                inst_all = true;

            Logger.Write(log, "\n\n- Virtual Copy [" + timestamp_to_search + "] information\r\n", (short) Logger.LogMsg.BOLD);
            Logger.Write(log, "    ------------------------------------------------------------\r\n", (short) Logger.LogMsg.BOLD);

            XmlNodeList list = xmlDocument.GetElementsByTagName("Instance");

            Logger.Write(log, "the instances no is:" + list.Count, (short) Logger.LogMsg.INFO);

            for (int i = 0; i < list.Count; ++i)
            {
                XmlNode node = list.Item(i).FirstChild;

                Logger.Write(log, node.Name, (short) Logger.LogMsg.INFO);

                instance = node.FirstChild.Value;

                Logger.Write(log, "instance is " + instance, (short) Logger.LogMsg.INFO);

                if (inst_all || instance.Equals(inst, StringComparison.OrdinalIgnoreCase))
                {
                    while ((node = node.NextSibling) != null)
                    {
                        if (node.Name.Equals("Databases"))
                        {
                            XmlNode node1;
                            XmlNode node2;
                            if ((node1 = node.FirstChild) != null)
                            {
                                do
                                {
                                    Logger.Write(log, "starting at database level search", (short) Logger.LogMsg.INFO);

                                    if (node1.Name.Equals("Database"))
                                    {
                                        database = node1.FirstChild.FirstChild.Value;

                                        Logger.Write(log, "database is :" + database, (short) Logger.LogMsg.INFO);

                                        // An empty -d accepts every database. A mismatch jumps to
                                        // the label at the end of the do body, moving on to the
                                        // next Database element.
                                        if (!dbname.Equals("") && (!dbname.ToLower().Equals(database.ToLower())))
                                        {
                                            goto endwhile;
                                        }

                                        if ((node2 = node1.FirstChild.NextSibling) != null)
                                        {
                                            Logger.Write(log, "node is :" + node2.Name, (short) Logger.LogMsg.INFO);

                                            if (node2.Name.Equals("Snapshots"))
                                            {
                                                XmlNode node3;
                                                XmlNode node4;
                                                XmlNode node5;

                                                if ((node3 = node2.FirstChild) != null)
                                                {
                                                    do
                                                    {
                                                        if (node3.Name.Equals("Snapshot"))
                                                        {

                                                            timestamp = node3.FirstChild.FirstChild.Value;

                                                            Logger.Write(log, "timestamp is :" + timestamp, (short) Logger.LogMsg.INFO);

                                                            // Reset for every snapshot, matching or not, so
                                                            // exposures collected for one snapshot are never
                                                            // printed under another.
                                                            number_of_exposure = 0;
                                                            j_index = 0;
                                                            store_at_db.Clear();

                                                            // An exact, case-sensitive string match against the
                                                            // -t value; no date parsing is done.
                                                            if (timestamp.Equals(timestamp_to_search))
                                                            {
                                                                timestamp_found = 1;
                                                                node4 = node3.FirstChild;
                                                                // Two cursors start at the same first child. node5
                                                                // first collects all Exposure entries, then node4
                                                                // walks the children again for the volume fields.
                                                                node5 = node3.FirstChild;  //need to obtain MountPoint
                                                                do
                                                                {
                                                                    if (node5.Name.Equals("Exposure"))
                                                                    {
                                                                        // Each entry is the exposure text followed by its
                                                                        // MountPoint attribute in brackets, so text "H1"
                                                                        // with MountPoint "E:" becomes "H1 [E:]". An
                                                                        // Exposure without that attribute makes InnerText be
                                                                        // read from null, which throws.
                                                                        store_at_db.Add(node5.FirstChild.Value + " [" + node5.Attributes["MountPoint"].InnerText + "]");
                                                                        number_of_exposure++;
                                                                    }
                                                                    node5 = node5.NextSibling;
                                                                } while (node5 != null);

                                                                Logger.Write(log, "\nCount: " + number_of_exposure, (short) Logger.LogMsg.INFO);

                                                                
                                                                // Children are read in document order. VCTimestamp
                                                                // and RCvv values are held until an RCsnapshotvv
                                                                // child appears, and that child triggers one printed
                                                                // block using the latest values of all three.
                                                                do
                                                                {
                                                                    if (node4.Name.Equals("VCTimestamp"))
                                                                    {
                                                                        VCTimestamp = node4.FirstChild.Value;
                                                                    }
                                                                    else if (node4.Name.Equals("RCvv"))
                                                                    {
                                                                        RCVV = node4.FirstChild.Value;
                                                                    }
                                                                    else if (node4.Name.Equals("RCsnapshotvv"))
                                                                    {
                                                                        RCSnapshotVV = node4.FirstChild.Value;
                                                                        Logger.Write(log, "\n    - OriginalVolumeName: " + RCVV, (short) Logger.LogMsg.BOLD);
                                                                        Logger.Write(log, "\n    - Snapshot: " + RCSnapshotVV, (short) Logger.LogMsg.BOLD);
                                                                        Logger.Write(log, "\n    - VCTimestamp: " + VCTimestamp, (short) Logger.LogMsg.BOLD);

                                                                        Logger.Write(log, "\nCount: " + number_of_exposure, (short) Logger.LogMsg.INFO);
                                                                        Logger.Write(log, "\njindex: " + j_index, (short) Logger.LogMsg.INFO);

                                                                        // Each printed block consumes the next collected
                                                                        // exposure. With 2 exposures and 3 RCsnapshotvv
                                                                        // children, the first two blocks show entries 0 and
                                                                        // 1 and the third shows none.
                                                                        if (number_of_exposure > 0)
                                                                        {
                                                                            Logger.Write(log, "\n    - Exposure: " + (String)store_at_db[j_index], (short) Logger.LogMsg.BOLD);
                                                                            number_of_exposure--;
                                                                            j_index++;
                                                                        }
                                                                        Logger.Write(log, "\n    ------------------------------------------------------------", (short) Logger.LogMsg.BOLD);
                                                                    }
                                                                    node4 = node4.NextSibling;
                                                                } while (node4 != null);
                                                            }
                                                        }
                                                    } while ((node3 = node3.NextSibling) != null);
                                                } // snapshot exists
                                            }
                                        }
                                    } // node is Database
                                    // Label target for the database-mismatch goto, placed so the
                                    // loop's NextSibling step still runs.
                                    endwhile: ;
                                } while ((node1 = node1.NextSibling) != null);
                            }
                        }
                        else if (node.Name.Equals("Snapshots"))
                        {
                            // Instance-level snapshots are searched only when no -d was given, as
                            // in rcdisplay.
                            if (dbname.Equals(""))
                            {
                                XmlNode node2;
                                XmlNode node3;
                                XmlNode node4;
                                if ((node2 = node.FirstChild) != null)
                                {
                                    do
                                    {

                                        if (node2.Name.Equals("Snapshot"))
                                        {
                                            timestamp = node2.FirstChild.FirstChild.Value;

                                            Logger.Write(log, "timestamp is :" + timestamp, (short) Logger.LogMsg.INFO);

                                            number_of_exposure = 0;
                                            j_index = 0;
                                            store_at_db.Clear();

                                            if (timestamp.Equals(timestamp_to_search))
                                            {
                                                timestamp_found = 1;
                                                // Same two-cursor pattern as the database branch:
                                                // node4 collects exposures first, then node3 walks
                                                // the children again for the volume fields.
                                                node3 = node2.FirstChild;
                                                node4 = node2.FirstChild;  //need to obtain MountPoint
                                                do
                                                {
                                                    if (node4.Name.Equals("Exposure"))
                                                    {
                                                        store_at_db.Add(node4.FirstChild.Value + " [" + node4.Attributes["MountPoint"].InnerText + "]");
                                                        number_of_exposure++;
                                                    }
                                                    node4 = node4.NextSibling;
                                                } while (node4 != null);

                                                Logger.Write(log, "\nCount: " + number_of_exposure, (short) Logger.LogMsg.INFO);
                                                Logger.Write(log, "\njindex: " + j_index, (short) Logger.LogMsg.INFO);

                                                do
                                                {
                                                    if (node3.Name.Equals("VCTimestamp"))
                                                    {
                                                        VCTimestamp = node3.FirstChild.Value;
                                                    }
                                                    else if (node3.Name.Equals("RCvv"))
                                                    {
                                                        RCVV = node3.FirstChild.Value;
                                                    }
                                                    else if (node3.Name.Equals("RCsnapshotvv"))
                                                    {
                                                        RCSnapshotVV = node3.FirstChild.Value;
                                                        Logger.Write(log, "\n    - OriginalVolumeName: " + RCVV, (short) Logger.LogMsg.BOLD);
                                                        Logger.Write(log, "\n    - Snapshot: " + RCSnapshotVV, (short) Logger.LogMsg.BOLD);
                                                        Logger.Write(log, "\n    - VCTimestamp: " + VCTimestamp, (short) Logger.LogMsg.BOLD);


                                                        Logger.Write(log, "\nCount: " + number_of_exposure, (short) Logger.LogMsg.INFO);
                                                        Logger.Write(log, "\njindex: " + j_index, (short) Logger.LogMsg.INFO);
                                                        
                                                        //print out exposures here
                                                        if (number_of_exposure > 0)
                                                        {
                                                            // Pairs this RCsnapshotvv block with the next unused
                                                            // exposure, in the order the exposures were
                                                            // collected.
                                                            Logger.Write(log, "\n    - Exposure: " + (String)store_at_db[j_index], (short) Logger.LogMsg.BOLD);
                                                            number_of_exposure--;
                                                            j_index++;
                                                        }
                                                        Logger.Write(log, "\n    ------------------------------------------------------------", (short) Logger.LogMsg.BOLD);
                                                    }
                                                    node3 = node3.NextSibling;
                                                } while (node3 != null);
                                            }
                                        }
                                    } while ((node2 = node2.NextSibling) != null);
                                }
                            }
                        }
                    }
                }
            }
            // Reached after every instance has been walked. Matches across several instances or
            // databases all print, and this message appears only when none matched.
            if (timestamp_found == 0)
            {
                Logger.Write(log, "\n\n[" + timestamp_orig + "] is NOT found in the repository\r\n\r\n", (short) Logger.LogMsg.BOLD);
            }
            Logger.Write(log, "\nDevUser: display -t completes\r\n", (short) Logger.LogMsg.INFO);
        }

        /// <summary>
        /// Printed by RmSql.ExecuteCommand when Validate returns nonzero, for example when -rc and
        /// -t are combined.
        /// </summary>
        public void Usage()
        {
            Console.WriteLine("\nUsage:");
            Console.WriteLine("      RMSql display -s <SQL Server> [-i <SQL instance>] [-d <database>] [-t <timestamp>] [-rc <target server>]");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -i SQL instance     SQL instance for which database belongs.");
            Console.WriteLine("                          Optional: Use MSSQLSERVER as default if not specified");
            Console.WriteLine("      -d database         Optional: The database of the virtual copy record.");
            Console.WriteLine("      -t timestamp        Optional: The detail information of individual virtual copy existed on local InServ.");
            Console.WriteLine("                          Display individual virtual copy from secondary site is not supported.");
            Console.WriteLine("      -rc target server   Optional: For the Remote Copy Service, a server located at the secondary site");
            Console.WriteLine("                          with Recovery Manager SQL installed must be provided. ");
            
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will display the virtual copies of server1 ");
            Console.WriteLine("              RMSql display -s server1 ");
            Console.WriteLine("\n      Use quotes (\"\") where spaces are included.");
        }
    }
}
