/*
 * Calls the console's SQL Server and cluster helpers in Smo and RmsShared directly, and the
 * listhost command through TestEnv.Run, against instances laid out as folders under the data root.
 * Instances and databases that a test adds are made as folders holding data and log files and are
 * deleted in finally. The default instance's folder supplies system databases such as master.
 * Results are checked by return value, by printed text or by the XML file the tree generator
 * writes.
 */
using System;
using System.IO;
using System.Xml;
using rmsql.Helper;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The SQL Server and cluster stand-ins as the console's own helpers meet them.
    /// </summary>
    public class SqlServerStandInTests
    {
        /// <summary>
        /// Every helper call here is given this log file path, first for the SMO tree and access
        /// calls and last for ValidateSqlConfig.
        /// </summary>
        static readonly string Log = TestEnv.LogPath + "rmsql.log";

        [Fact]
        public void ListHostNamesEveryInstance()
        {
            // A bare folder under the data root is enough for a named instance to be listed beside
            // the default instance.
            string inst = TestEnv.DataRoot + "INST1";
            Directory.CreateDirectory(inst);
            try
            {
                string output;
                Assert.Equal(0u, TestEnv.Run(out output, "listhost"));
                Assert.Contains("<<" + TestEnv.Host + ">>", output);
                Assert.Contains("<<" + TestEnv.Host + "\\INST1>>", output);
                // The count of two assumes that no other instance folder exists under the data
                // root while this test runs.
                Assert.Contains("2 SQL servers found.", output);
            }
            finally
            {
                Directory.Delete(inst, true);
            }
        }

        [Fact]
        public void GenerateSQLTreeWritesEachInstanceAndKeepsTheOthers()
        {
            string ts = TestEnv.NewTimestamp();
            // Each run writes into its own folder, so the file starts absent and holds only what
            // the two calls below produce.
            string inst = "TREE" + ts, dir = TestEnv.DataPath + "SqlTree_" + ts + "/", file = dir + "SQLServerInfo.xml";
            string dbFolder = TestEnv.DataRoot + inst + "/db1";
            Directory.CreateDirectory(dbFolder);
            // The files are 1 MiB and 0.5 MiB, so the database's Size is expected as 1.5, the two
            // summed in megabytes.
            File.WriteAllBytes(dbFolder + "/db1.mdf", new byte[1048576]);
            File.WriteAllBytes(dbFolder + "/db1_log.ldf", new byte[524288]);
            Directory.CreateDirectory(dir);
            XmlDocument doc = new XmlDocument();
            try
            {
                Assert.True(Smo.SMOGenerateSQLTree(Log, TestEnv.Host, "(local)", false, dir, "", ""));
                // This second call adds the new instance to the same file, and the entries from
                // the first call must still be there afterwards.
                Assert.True(Smo.SMOGenerateSQLTree(Log, TestEnv.Host, inst, false, dir, "", ""));

                doc.Load(file);
                string server = "//Servers/Server[Name='" + TestEnv.Host + "']/Instances/Instance";
                XmlNodeList local = doc.SelectNodes(server + "[Name='(local)']/Databases/Database");
                // The default instance's databases live in the MSSQLSERVER folder, and each folder
                // there must have one Database element.
                Assert.Equal(Directory.GetDirectories(TestEnv.DataRoot + "MSSQLSERVER").Length, local.Count);
                XmlNode master = doc.SelectSingleNode(server + "[Name='(local)']/Databases/Database[Name='master']");
                // master is flagged as a system object, and its PrimaryFilePath is its folder with
                // no trailing slash.
                Assert.Equal("True", master["IsSystemObject"].InnerText);
                Assert.Equal(TestEnv.DataRoot + "MSSQLSERVER/master", master["PrimaryFilePath"].InnerText);

                XmlNodeList own = doc.SelectNodes(server + "[Name='" + inst + "']/Databases/Database");
                Assert.Equal(1, own.Count);
                XmlElement db1 = (XmlElement)own[0];
                // Owner is expected to be the user running the tests, and PrimaryFilePath the
                // folder exactly as it was written.
                Assert.Equal(new[] { "db1", "1.5", "False", dbFolder, Environment.UserName, "Normal" },
                    Array.ConvertAll(new[] { "Name", "Size", "IsSystemObject", "PrimaryFilePath", "Owner", "Status" }, n => db1[n].InnerText));
            }
            finally
            {
                Directory.Delete(TestEnv.DataRoot + inst, true);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ValidateSqlConfigFindsADatabaseNamedInAnotherCase()
        {
            // The server name is lowercased and the database name uppercased, so both matches must
            // ignore case.
            Assert.Equal(RmsShared.OK, Smo.ValidateSqlConfig(TestEnv.Host.ToLower(), "", "MASTER", Log));
        }

        [Fact]
        public void ValidateSqlConfigRejectsAnUnknownDatabase()
        {
            Assert.Equal(RmsShared.NOT_OK, Smo.ValidateSqlConfig(TestEnv.Host, "", "nosuchdb", Log));
        }

        [Fact]
        public void ValidateSqlConfigRejectsAnotherServer()
        {
            // A server name that differs from this host is refused even though the database
            // exists.
            Assert.Equal(RmsShared.NOT_OK, Smo.ValidateSqlConfig("NOT" + TestEnv.Host, "", "master", Log));
        }

        [Fact]
        public void SqlAccessCheckPassesForTheAdministrator()
        {
            Assert.True(Smo.SMOSqlAccessCheck(Log, TestEnv.Host, "", "", "", ""));
        }

        [Fact]
        public void SqlLoginIsUsedInsteadOfTheWindowsAccount()
        {
            // The stand-in has no SQL logins: a given one must be refused, not replaced by the caller's account.
            Assert.False(Smo.SMOSqlAccessCheck(Log, TestEnv.Host, "", "", "sa", "pw"));
            // The tree generator must refuse the same login that the access check refused.
            Assert.False(Smo.SMOGenerateSQLTree(Log, TestEnv.Host, "(local)", false, TestEnv.DataPath, "sa", "pw"));
        }

        [Fact]
        public void SqlAccessCheckFailsForAMissingInstance()
        {
            // An instance with no folder under the data root fails the access check.
            Assert.False(Smo.SMOSqlAccessCheck(Log, TestEnv.Host, "NOSUCHINST", "master", "", ""));
        }

        [Fact]
        public void ResolveClusterHostKeepsTheServerOfNoCluster()
        {
            string target = "";
            bool isCluster = false;
            // target and isCluster are filled by ref; with no cluster the call returns 0, hands
            // back the server name unchanged and leaves isCluster false.
            Assert.Equal(0u, RmsShared.ResolveClusterHost(TestEnv.Host, ref target, ref isCluster));
            Assert.Equal(TestEnv.Host, target);
            Assert.False(isCluster);
            Assert.False(RmsShared.IsClustered(TestEnv.Host));
        }
    }
}
