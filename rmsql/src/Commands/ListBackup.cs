/*
 Name: ListBackup.cs
 Description: This command will search and list out all backup for specific sql server,
            If database is mentioned, only detail database info will be listed
            If timestamp is mentioned, only detail timestamp info will be listed.
 */
using System;
using System.IO;
using System.Xml;
using vcdbaPSlib;
using System.Xml.XPath;
using rmsql.Helper;
using System.Collections.Generic;

namespace rmsql.Commands
{
    /// <summary>
    /// Implements the listbackup command, which reports the backups recorded for one SQL server.
    /// Validate checks the parsed command-line flags against a static table of the four supported
    /// flags and copies their values into fields. Execute then uses those fields to find the
    /// server's repository XML file, reads its text and passes it to NBU_display. NBU_display walks
    /// the Instance elements, filters them by instance, database and timestamp, and writes one
    /// table row per matching Snapshots element through Logger. Validate must run before Execute,
    /// because it sets the log path and server name that Execute reads.
    /// </summary>
    class ListBackup: ICmd
    {
        /// <summary>
        /// Set from the required -s flag in Validate, and used both to build the repository file
        /// path and as the SQL Server column of every row.
        /// </summary>
        string virtualserver = "";
        /// <summary>
        /// "(local)" is the default. NBU_display treats it, like an empty string, as "match every
        /// instance", so without -i the rows of all instances are listed.
        /// </summary>
        string instance = "(local)";
        /// <summary>
        /// Empty means no database filter; a value limits output to that database, compared
        /// case-insensitively, and hides the instance-level snapshots.
        /// </summary>
        string database = "";
        /// <summary>
        /// Empty lists every snapshot in summary form; a value switches NBU_display to the detailed
        /// view of the snapshot whose first child text equals it exactly.
        /// </summary>
        string timestamp = "";
        /// <summary>
        /// Built once by the static constructor and shared by all instances; it maps each flag
        /// letter to its argument count and whether it is required.
        /// </summary>
        static Dictionary<string, OptionProperties> _supportedFlags;
        /// <summary>
        /// Log target taken from RmsShared.log in Validate and passed to every Logger.Write call,
        /// so Execute depends on Validate having run first.
        /// </summary>
        string log;
        #region ICmd interface
        /// <summary>
        /// Returns 0 on success, or the nonzero status from OptionProperties.ValidateFlags, in
        /// which case no field is changed except log.
        /// </summary>
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint retStatus = 0;
            log = RmsShared.log;
            // The flags are checked before any are read, so an unknown or missing flag stops here
            // instead of throwing later on a dictionary lookup.
            retStatus = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (retStatus != 0) return retStatus;
            
            // Indexing "s" without ContainsKey relies on ValidateFlags having rejected input
            // without it, since -s is marked Required.
            virtualserver = flags["s"][0];
            // Optional flags leave their field defaults in place when absent: "(local)" for the
            // instance and empty strings for the database and timestamp.
            if (flags.ContainsKey("i")) instance = flags["i"][0];
            if (flags.ContainsKey("d")) database = flags["d"][0];
            if (flags.ContainsKey("t")) timestamp = flags["t"][0];


            return 0;
        }

        /// <summary>
        /// Returns 1 when the repository file is missing or any exception is thrown, and 0
        /// otherwise, including when the file exists but is empty.
        /// </summary>
        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            //write it to the log
            Logger.Write(log, "<< " + "Listbackup" + " function >>", 0);

            
            try
            {
                //Obtaining the locations of the NBUxml and the directory path to the xmlfiles
                string NBUxmlfilepath = "";
                // The path is DataFilePath, then a folder named after the server, then a file
                // named server + "_" + NBUrepository. For server1 this gives DataFilePath +
                // "server1\server1_" + NBUrepository; DataFilePath must end with a separator for
                // this to form a valid path.
                NBUxmlfilepath = RmsShared.DataFilePath + virtualserver + @"\" + virtualserver + "_" + RmsShared.NBUrepository;
                string NBUxml = "";
                Logger.Write(log, "Reading NBU repository from: " + NBUxmlfilepath, 0);
                // A server with no repository file counts as a failure (return 1), unlike an empty
                // file, which returns 0.
                if (!File.Exists(NBUxmlfilepath))
                {
                    Logger.Write(log, "\n- No backup record.", 1);
                    return 1;
                }
                else
                {
                    //pull XML into an string
                    NBUxml = XmlRepository.GetXMLPlain(NBUxmlfilepath, log);
                    // The whole XML text is written to the log before parsing, so the log holds
                    // the exact input even when parsing fails.
                    Logger.Write(log, "NBUxml content: " + NBUxml + "\n", 0);

                    //if it's an empty XML file (contains no snapshot info)
                    if (!NBUxml.Equals(""))
                    { NBU_display(NBUxml, virtualserver, database, instance, timestamp, log); }
                    else
                    { Logger.Write(log, "\n- Your backup record is currently empty.", 1); }
                }
            }

            catch (Exception e)
            {
                // Any failure here, including malformed XML or an unexpected node layout in
                // NBU_display, is caught, and the full exception text is logged.
                Logger.Write(log, "\nListBackup ERROR.\n", 1);
                Logger.Write(log, e.ToString(), 1);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Writes help text straight to the console instead of through Logger, listing the same
        /// four flags that the static constructor registers.
        /// </summary>
        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql listbackup -s <SQL Server> [-i <SQL instance>] [-d <database>] [-t <timestamp>]");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -i SQL instance     SQL instance for which database belongs.");
            Console.WriteLine("                          Optional: if not specified, default instance MSSQLSERVER will be used");
            Console.WriteLine("      -d database         Optional: The database to virtual copy backup.");
            Console.WriteLine("      -t timestamp        Optional: Detail information about the virtual copy");
            Console.WriteLine("");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will listback of server1 ");
            Console.WriteLine("");
            Console.WriteLine("             RMSql listbackup -s server1 ");
            Console.WriteLine("");
            Console.WriteLine("      Use quotes (\"\") where spaces are included.");
            Console.WriteLine("");
        }
        #endregion

        /// <summary>
        /// Runs once before the class is first used, so _supportedFlags is ready before any
        /// Validate call.
        /// </summary>
        static ListBackup()
        {
            Dictionary<string, OptionProperties> sf = new Dictionary<string, OptionProperties>();
            // Only -s is required. Each flag takes exactly one argument, which is why Validate
            // reads only index 0 of each list.
            sf.Add("s", new OptionProperties { ArgCount = 1, Required = true });
            sf.Add("i", new OptionProperties { ArgCount = 1, Required = false });
            sf.Add("d", new OptionProperties { ArgCount = 1, Required = false });
            sf.Add("t", new OptionProperties { ArgCount = 1, Required = false });

            _supportedFlags = sf;
           
        }

        //mostly for displaying the NBU backups
        void NBU_display(string xmlcontent, string server, string dbname, string inst, string timestamp_orig, string log)
        {
            // Detail and tracing lines go to the log, while the table, the per-snapshot details
            // and the final count are written with the other level passed to Logger.Write.
            Logger.Write(log, "<<NBU display>>", 0); 

            //XML document fully loaded from a string.
            XmlDocument XD = new XmlDocument();
            // Throws XmlException on malformed text; Execute catches it and returns 1.
            XD.LoadXml(xmlcontent);

            //first generation nodes
            string instance = "";
            string dbname_tmp = "";
            // Shown in the Database column for instance-level snapshots, which belong to no single
            // database.
            string dbname_display = "ALL";
            string timestamp = "";
            string backup_date = "";
            string masterSvr = "";
            string keyword = "";
            // Counts the rows written, in both summary and detailed mode, for the total reported
            // at the end.
            int backupcount = 0;
            string output = "";

            bool localinst = false;
            // With no -i the field holds "(local)", so this is true by default and the
            // instance-name check below is skipped for every Instance.
            if (inst.Equals("") || inst.Equals("(local)"))
                localinst = true;

            //Write the header for the output
            string format_display = "{0,-14}{1,-24}{2,-16}{3,-18}{4,-17}\n";
            // The header and every data row share this format string. Each column is left-aligned
            // and padded to 14, 24, 16, 18 and 17 characters, so a 10-character timestamp is
            // followed by 4 spaces.
            output = string.Format(format_display, 
                "Timestamp", "   Backup Date/Time", "  SQL Server", "SQL Instance", "Database");
            Logger.Write(log, output, 1);
            string format_displaybar = "{0,-14}{1,-24}{2,-16}{3,-18}{4,-17}\n";
            output = string.Format(format_displaybar, 
                "------------", "----------------------", "--------------", "----------------", "--------");
            Logger.Write(log, output, 1);

            //loop through all of the instances
            XmlNodeList nodes = XD.GetElementsByTagName("Instance");
            Logger.Write(log, "the instances no is:" + nodes.Count, 0);
            for (int i = 0; i < nodes.Count; i++)
            {
                var c_node = nodes.Item(i);
                // The first child of an Instance is taken as its name element, and the text inside
                // it as the instance name. The loop below starts from this node and visits only
                // the siblings after it.
                var node = c_node.FirstChild;
                Logger.Write(log, node.Name, 0);
                instance = node.FirstChild.Value;
                Logger.Write(log, "instance is " + instance, 0);

                // Instance names are compared without regard to case.
                if (localinst || instance.Equals(inst, StringComparison.OrdinalIgnoreCase))
                {
                    //RMSql instance has been found!
                    while ((node = node.NextSibling) != null)
                    {
                        // Two layouts are handled: a Databases list holding per-database
                        // Snapshots, and Snapshots placed directly under the Instance.
                        if(node.Name.Equals("Databases"))
                        {
                        //POST 2.0.1 way of searching through the sub-nodes
                        var c_node1 = node.FirstChild;
                        if (c_node1 != null)
                        {
                            do
                            {
                                Logger.Write(log, "starting at database level search", 0);
                                /*
                                 * Added POST 2.0.1 when databases entered NBU-xml as a list
                                 */
                                if (c_node1.Name.Equals("Database"))
                                {
                                    // The database name is the text inside the Database element's
                                    // first child, compared case-insensitively with the -d value
                                    // through ToLower.
                                    dbname_tmp = c_node1.FirstChild.FirstChild.Value;
                                    Logger.Write(log, "database is :" + dbname_tmp, 0);

                                    //if the user is looking for a specific database & this is not it, then skip
                                    if (!dbname.Equals("") && !dbname.ToLower().Equals(dbname_tmp.ToLower()))
                                    {
                                        // In a do-while, continue jumps to the loop condition.
                                        // Advancing first is required, or the same node would be
                                        // tested again forever; the advance at the loop's end is
                                        // skipped.
                                        c_node1 = c_node1.NextSibling;
                                        continue;
                                    }

                                    else
                                    {
                                            // Scanning starts after the name element, so the name
                                            // is never mistaken for a Snapshots node.
                                            XmlNode sibling = c_node1.FirstChild.NextSibling;
                                        if (sibling != null)
                                        {
                                            Logger.Write(log, "node is :" + sibling.Name, 0);
                                            do
                                            {
                                                if (sibling.Name.Equals("Snapshots"))
                                                {
                                                    // Only the first child of each Snapshots element is
                                                    // read. A database with several Snapshots elements
                                                    // yields one row per element.
                                                    var c_node2 = sibling.FirstChild;
                                                    if (c_node2 != null)
                                                    {
                                                        Logger.Write(log, "c_node is: " + c_node2.Name, 0);
                                                        // An empty -t gives summary mode: one row per
                                                        // Snapshots element, with no master, keyword or
                                                        // include details.
                                                        if (timestamp_orig.Equals(""))    //to list all
                                                        {
                                                            timestamp = c_node2.FirstChild.Value;
                                                            // The backup date is read from the node two siblings
                                                            // after the first child, so this depends on that
                                                            // fixed child order.
                                                            backup_date = c_node2.NextSibling.NextSibling.FirstChild.Value;
                                                            output = string.Format(format_display, timestamp, backup_date, server, instance, dbname_tmp);
                                                            Logger.Write(log, output, 1);
                                                            backupcount += 1;
                                                        }
                                                        else    //to list it in details
                                                        {
                                                            // The timestamp is matched with exact,
                                                            // case-sensitive string equality, unlike the
                                                            // database and instance filters.
                                                            if (timestamp_orig.Equals(c_node2.FirstChild.Value))
                                                            {

                                                                // Detailed mode scans the first child and all of its
                                                                // following siblings, reacting to each known element
                                                                // name and ignoring the rest.
                                                                XmlNode child = c_node2;
                                                                do
                                                                {
                                                                    if (child.Name.Equals("VCTimestamp"))
                                                                    {
                                                                        timestamp = child.FirstChild.Value;
                                                                    }
                                                                    else if (child.Name.Equals("BackupTimestamp"))
                                                                    {
                                                                        backup_date = child.FirstChild.Value;
                                                                        // The row is written when BackupTimestamp is reached
                                                                        // and uses the timestamp from the most recent
                                                                        // VCTimestamp seen, which depends on that element
                                                                        // coming first.
                                                                        output = string.Format(format_display, timestamp, backup_date, server, instance, dbname_tmp);
                                                                        Logger.Write(log, output, 1);
                                                                        backupcount += 1;
                                                                    }
                                                                    else if (child.Name.Equals("Master"))
                                                                    {
                                                                        masterSvr = child.FirstChild.Value;
                                                                        Logger.Write(log, "\n\n  Backup Master Server: [" + masterSvr + "]\n", 1);
                                                                        // The keyword printed is whatever the last
                                                                        // BackupKeyword node set. It is empty unless such a
                                                                        // node, in this or an earlier snapshot, came before
                                                                        // Master.
                                                                        Logger.Write(log, "  Keyword: [" + keyword + "]\n", 1);
                                                                        Logger.Write(log, "  Include List:\n\n", 1);
                                                                    }
                                                                    else if (child.Name.Equals("BackupKeyword"))
                                                                    {
                                                                        keyword = child.FirstChild.Value;
                                                                    }
                                                                    else if (child.Name.Equals("IncludePath"))
                                                                    {
                                                                        // Each IncludePath element contributes the text of
                                                                        // its Dir attribute as one line of the include list.
                                                                        Logger.Write(log, "  " + child.Attributes["Dir"].InnerText + "\n\n", 1);
                                                                    }
                                                                    child = child.NextSibling;
                                                                }
                                                                while (child != null);
                                                            }
                                                        }
                                                    }
                                                }
                                                sibling = sibling.NextSibling;
                                            }
                                            while (sibling != null);
                                        }
                                    }
                                }
                                // Moves to the next child of Databases; nodes not named Database
                                // are passed over without output.
                                c_node1 = c_node1.NextSibling;
                            }
                            while (c_node1 != null);
                        }
                        }
                        else if (node.Name.Equals("Snapshots"))
                        {
                        // Instance-level snapshots are shown only when no database filter is
                        // given, since they are not tied to one database.
                        if (dbname.Equals(""))  //to list instance level VC
                            {
                            /*
                             * Added POST 2.0.1 when databases entered NBU-xml as a list
                             */
                            XmlNode c_node1 = node.FirstChild;
                            if (c_node1 != null)
                                {
                                    if (timestamp_orig.Equals(""))    //to list all
                                    {
                                        // Same layout as the database-level summary row: the
                                        // timestamp from the first child and the date from the
                                        // node two siblings later.
                                        timestamp = c_node1.FirstChild.Value;
                                        backup_date = c_node1.NextSibling.NextSibling.FirstChild.Value;
                                        output = string.Format(format_display, timestamp, backup_date, server, instance, dbname_display);
                                        Logger.Write(log, output, 1);
                                        backupcount += 1;
                                    }
                                    else    //to list it in details
                                    {
                                        // Same detailed scan as the database-level case, but the
                                        // Database column shows "ALL".
                                        if (timestamp_orig.Equals(c_node1.FirstChild.Value))
                                        {
                                            XmlNode child = c_node1;
                                            do
                                            {
                                                if (child.Name.Equals("VCTimestamp"))
                                                {
                                                    timestamp = child.FirstChild.Value;
                                                }
                                                else if (child.Name.Equals("BackupTimestamp"))
                                                {
                                                    backup_date = child.FirstChild.Value;
                                                    output = string.Format(format_display, timestamp, backup_date, server, instance, dbname_display);
                                                    Logger.Write(log, output, 1);
                                                    backupcount += 1;
                                                }
                                                else if (child.Name.Equals("Master"))
                                                {
                                                    masterSvr = child.FirstChild.Value;
                                                    Logger.Write(log, "\n\n  Backup Master Server: [" + masterSvr + "]\n", 1);
                                                    Logger.Write(log, "  Keyword: [" + keyword + "]\n", 1);
                                                    Logger.Write(log, "  Include List:\n\n", 1);
                                                }
                                                else if (child.Name.Equals("BackupKeyword"))
                                                {
                                                    keyword = child.FirstChild.Value;
                                                }
                                                else if (child.Name.Equals("IncludePath"))
                                                {
                                                    Logger.Write(log, "  " + child.Attributes["Dir"].InnerText + "\n\n", 1);
                                                }

                                                child = child.NextSibling;
                                            }
                                            while (child != null);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Written even when nothing matched; in that case only the header, the separator and a
            // count of 0 appear.
            Logger.Write(log, "There are " + backupcount + " backups found.\n\n", 1);
        }
    }
}
