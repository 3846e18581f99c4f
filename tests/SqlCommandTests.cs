using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The SQL Server stand-in of stubs/, started once for the tests of the database commands.</summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        public readonly string strDataFolder = Path.Combine(Run.TempFolder(), "data");
        readonly Process process;
        public readonly string strServer;

        public SqlServerStandIn()
        {
            // The login is sa with password secret, and the version is 15.0.2000.5, whose major
            // part GetDbFileLocationGivesMastersFolderAndVersion expects as version=15.
            process = Run.Stub(out int port, "sql", "sa", "secret", strDataFolder, "15.0.2000.5");
            // The "host,port" form is how a SqlClient server name carries a port.
            strServer = "127.0.0.1," + port;
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    public class SqlCommandTests : IClassFixture<SqlServerStandIn>
    {
        readonly SqlServerStandIn server;
        readonly string strFolder = Run.TempFolder();

        public SqlCommandTests(SqlServerStandIn server)
        {
            this.server = server;
        }

        string StatusFile => Path.Combine(strFolder, "status.txt");

        /// <summary>
        /// Deletes the status file first, so the lines returned come from this run only. Passes the
        /// command, server, login and password ahead of the command's own arguments.
        /// </summary>
        string[] PingServer(string strCommand, params string[] args)
        {
            File.Delete(StatusFile);
            return Run.Mono("PingServer", StatusFile, null, new[] { strCommand, server.strServer, "sa", "secret" }.Concat(args).ToArray());
        }

        string Script(string strName, string strText)
        {
            string strFile = Path.Combine(strFolder, strName);
            Directory.CreateDirectory(Path.GetDirectoryName(strFile));
            File.WriteAllText(strFile, strText);
            return strFile;
        }

        /// <summary>A versions folder with 9.0, which makes InstallSettings with a row, and a view.</summary>
        string VersionsFolder()
        {
            Script("versions/9.0/Tables/InstallSettings.sql", "CREATE TABLE InstallSettings (sServerVersion nvarchar(20))\nGO\nINSERT INTO InstallSettings VALUES ('9.0')\nGO\n");
            Script("versions/9.0/sp_RTM/vSettings.sql", "CREATE VIEW vSettings AS SELECT sServerVersion FROM InstallSettings\nGO\n");
            return Path.Combine(strFolder, "versions");
        }

        [Fact]
        public void TestConnectionChecksLoginAndPassword()
        {
            Assert.Equal(new[] { "connstatus=true" }, PingServer("testconnection", StatusFile));
            File.Delete(StatusFile);
            // Written out in full because the helper always passes the right password; the status
            // file is deleted just above for the same reason as in the helper.
            Assert.Equal(new[] { "connstatus=false" }, Run.Mono("PingServer", StatusFile, null, "testconnection", server.strServer, "sa", "wrong", StatusFile));

            string[] aLines;
            using (Process noPassword = Run.Stub(out int port, "sql", "installer", "", Path.Combine(strFolder, "data"), "15.0.2000.5"))
            {
                File.Delete(StatusFile);
                aLines = Run.Mono("PingServer", StatusFile, null, "testconnection", "127.0.0.1," + port, "installer", StatusFile);
                noPassword.Kill();
            }
            Assert.Equal(new[] { "connstatus=true" }, aLines);
        }

        [Fact]
        public void CreateDatabaseRunsEveryVersionFolderAndGoesOnAfterAFailingBatch()
        {
            string strVersions = VersionsFolder();
            // 10.0 runs after 9.0, whose table it updates.
            Directory.CreateDirectory(Path.Combine(strVersions, "10.0", "sp_RTM"));
            Script("versions/10.0/Tables/Users.sql", "CREATE TABLE Users (sName nvarchar(20))\nGO\nno such statement\nGO\nUPDATE InstallSettings SET sServerVersion = '10.0'\nGO\n");
            string[] aLines = PingServer("createdatabase", Script("create.sql", "CREATE DATABASE created\nGO\n"), strVersions, StatusFile, "created");

            // Folders 9.0 and 10.0 each log one databasecreated=true. The batch "no such
            // statement" logs the one Exception: line, yet the UPDATE after it still runs, which
            // getversion shows as 10.0.
            Assert.Equal(2, aLines.Count(s => s == "databasecreated=true"));
            Assert.Single(aLines, s => s.StartsWith("Exception:"));
            Assert.Equal(new[] { "DbExist=true", "Installed Version=10.0" }, PingServer("getversion", StatusFile, "created"));
            // Both SELECTs succeed only if the 9.0 view and the 10.0 table were both created.
            Assert.Equal(new[] { "scriptexecuted=true" }, PingServer("runscript", "created", Script("check.sql", "SELECT * FROM vSettings\nGO\nSELECT * FROM Users\nGO\n"), StatusFile));
        }

        [Fact]
        public void UpgradeDatabaseRunsOnlyNewerFoldersInVersionOrder()
        {
            string strVersions = VersionsFolder();
            PingServer("createdatabase", Script("create.sql", "CREATE DATABASE upgraded\nGO\n"), strVersions, StatusFile, "upgraded");
            Directory.CreateDirectory(Path.Combine(strVersions, "9.9", "sp_RTM"));
            Script("versions/9.9/Tables/Update.sql", "UPDATE InstallSettings SET sServerVersion = '9.9'\nGO\n");
            Script("versions/9.10/Tables/Update.sql", "UPDATE InstallSettings SET sServerVersion = '9.10'\nGO\n");

            // 9.0 run again would fail on its CREATE TABLE and log an Exception: line; 9.10 has no
            // sp_RTM folder, which is logged after its tables ran.
            string[] aLines = PingServer("upgradedatabase", "", strVersions, StatusFile, "upgraded", "9.0", "9.10");
            Assert.Equal(2, aLines.Length);
            Assert.Equal("databasecreated=true", aLines[0]);
            Assert.StartsWith("Exception in UpdateDatabaseMethod: ", aLines[1]);
            // 9.10 ending up as the installed version shows the folders ran in numeric order:
            // compared as text, 9.10 would sort before 9.9, and 9.9's UPDATE would win.
            Assert.Equal(new[] { "DbExist=true", "Installed Version=9.10" }, PingServer("getversion", StatusFile, "upgraded"));
        }

        [Fact]
        public void GetDbFileLocationGivesMastersFolderAndVersion()
        {
            string[] aLines = PingServer("getdbfilelocation", StatusFile);

            Assert.Equal("dbfilepath=" + server.strDataFolder, aLines[0]);
            Assert.Equal("version=15", aLines[1]);
        }

        [Fact]
        public void GetVersionOfMissingDatabaseGivesDbExistFalse()
        {
            Assert.Equal(new[] { "DbExist=false" }, PingServer("getversion", StatusFile, "missing"));
        }

        [Fact]
        public void RunScriptRunsEachBatchAndStopsAtAFailingOne()
        {
            PingServer("runscript", "master", Script("create.sql", "CREATE DATABASE scripted\nGO\n"), StatusFile);

            // The first batch opens with a comment line; the INSERT needing its CREATE TABLE, and
            // getversion reading 2.0, show the whole batch ran.
            Assert.Equal(new[] { "scriptexecuted=true" }, PingServer("runscript", "scripted", Script("run.sql", "-- a comment line does not hide the rest of its batch\nCREATE TABLE InstallSettings (sServerVersion nvarchar(20))\nGO\nINSERT INTO InstallSettings VALUES ('2.0')\nGO\n"), StatusFile));
            Assert.Equal(new[] { "DbExist=true", "Installed Version=2.0" }, PingServer("getversion", StatusFile, "scripted"));
            // A single failing batch turns the result to false.
            Assert.Equal(new[] { "scriptexecuted=false" }, PingServer("runscript", "scripted", Script("fail.sql", "no such statement\nGO\n"), StatusFile));
        }
    }
}
