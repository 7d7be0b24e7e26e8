using System;
using System.Net;
using System.Reflection;
using log4net;
using log4net.Config;
using ObnoTo.SocketLib.Tcp;
using ObnoTo.SocketLib.Utils;

namespace EchoServer
{
    /// <summary>
    /// Echo server: what a client sends comes back to it.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The library logs through log4net; its lines go to the console.
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));

            int port = ConfigUtil.ReadConfig("Port", 9000);
            TcpServer server = new TcpServer();
            server.ServerSessionConnect += (s, e) => Console.WriteLine("connect " + e.SessionID);
            server.ServerRecvData += (s, e) => server.SendDataToSession(e.SessionID, e.RecvData);
            server.ServerSessionDisconnected += (s, e) => Console.WriteLine("disconnect " + e.SessionID);
            server.StartServer(new IPEndPoint(IPAddress.Loopback, port), 100);
            Console.WriteLine("Echo server on 127.0.0.1:" + port + "; Enter stops it.");

            // Runs until Enter, or the end of the input.
            Console.ReadLine();
            server.StopServer();
            server.Dispose();
        }
    }
}
