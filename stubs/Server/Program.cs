// Stand-ins for the servers that PingServer.exe talks to and that cannot be had here:
//   ping <port>                                           the server's ping listener
//   sql <port> <login> <password> <datafolder> <version>  SQL Server, handing the SQL on to SQLite (TdsServer.cs)
// Both listen on 127.0.0.1; port 0 takes a free one. The port is printed once listening.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    class Program
    {
        static void Main(string[] args)
        {
            TdsServer tdsServer = null;
            if (args[0] == "sql")
                tdsServer = new TdsServer(args[2], args[3], args[4], args[5]);

            TcpListener listener = new TcpListener(IPAddress.Loopback, Convert.ToInt32(args[1]));
            listener.Start();
            Console.WriteLine("listening on " + ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                TcpClient tcpClient = listener.AcceptTcpClient();
                if (tdsServer == null)
                    ServePing(tcpClient);
                else
                    new Thread(() => tdsServer.Serve(tcpClient)).Start();
            }
        }

        /// <summary>
        /// Reads the request lines up to the line "."; answers 0 to &lt;Test&gt;PING&lt;/TEST&gt;, else 1.
        /// </summary>
        static void ServePing(TcpClient tcpClient)
        {
            using (tcpClient)
            using (StreamReader streamReader = new StreamReader(tcpClient.GetStream()))
            using (StreamWriter streamWriter = new StreamWriter(tcpClient.GetStream()))
            {
                StringBuilder sbRequest = new StringBuilder();
                string str;
                while ((str = streamReader.ReadLine()) != null && str != ".")
                    sbRequest.Append(str);
                streamWriter.WriteLine(sbRequest.ToString() == "<Test>PING</TEST>" ? "0" : "1");
            }
        }
    }
}
