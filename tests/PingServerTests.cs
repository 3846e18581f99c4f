using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
    public class PingServerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a folder and status file
        /// of its own.
        /// </summary>
        readonly string strFolder = Run.TempFolder();

        string StatusFile => Path.Combine(strFolder, "status.txt");

        [Fact]
        public void GetIpWritesOneAddressLine()
        {
            string[] aLines = Run.Mono("PingServer", StatusFile, null, "getip", StatusFile);

            Assert.Single(aLines);
            Assert.StartsWith("IPAddress=", aLines[0]);
        }

        [Fact]
        public void PingServerAtUncPathGivesStatus0()
        {
            string[] aLines;
            using (Process listener = Run.Stub(out int port, "ping"))
            {
                aLines = Run.Mono("PingServer", StatusFile, null, "pingserver", "\\\\127.0.0.1\\RTM", port.ToString(), StatusFile);
                listener.Kill();
            }
            Assert.Equal(new[] { "Status=0" }, aLines);
        }

        [Fact]
        public void MappedDriveLetterReachesListenerAndClosedPortGivesStatus1()
        {
            // HOME is the test's own, so HKEY_CURRENT_USER\Network\Z is in its folder.
            Run.SetRegistryValue(Path.Combine(strFolder, ".mono", "registry", "CurrentUser"), "Network\\Z", "RemotePath", "\\\\127.0.0.1\\RTM");
            Dictionary<string, string> environment = new Dictionary<string, string> { ["HOME"] = strFolder };
            // Binding port 0 and stopping at once yields a free port on which nothing listens, so
            // a ping there finds no server.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();

            string[] aLines;
            using (Process listener = Run.Stub(out int port, "ping"))
            {
                aLines = Run.Mono("PingServer", StatusFile, environment, "pingserver", "Z:", port.ToString(), StatusFile);
                listener.Kill();
            }
            Assert.Equal(new[] { "Status=0" }, aLines);
            // The status file is not deleted between the two runs, so the first run's Status=0
            // line stays and the closed port adds Status=1.
            Assert.Equal(new[] { "Status=0", "Status=1" }, Run.Mono("PingServer", StatusFile, environment, "pingserver", "Z:", closedPort.ToString(), StatusFile));
        }
    }
}
