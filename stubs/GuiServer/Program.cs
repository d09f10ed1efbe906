// Stand-in for the Ext JS GUI, which is not rebuilt here. It listens where Proxy looks for the GUI
// and prints each request it receives; each line of its standard input, once a request with a
// callback address has come, goes as one message to that address, and the answer is printed.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace GuiServer
{
    public static class Program
    {
        private static string s_callbackUrl;
        private static readonly ManualResetEvent s_callbackKnown = new ManualResetEvent(false);

        public static void Main()
        {
            var freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            int port = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();

            var server = new WebSocketServer(IPAddress.Loopback, port);
            server.AddWebSocketService<GuiBehavior>("/websocket");
            server.Start();

            // Where Proxy.GetStoredRemotePort reads the GUI's port.
            string portDir = Path.Combine(Environment.ExpandEnvironmentVariables("%temp%"), "RENRIVANFramework");
            Directory.CreateDirectory(portDir);
            File.WriteAllText(Path.Combine(portDir, "gv3server.port.txt"), port + Environment.NewLine);
            Console.WriteLine("listening: ws://127.0.0.1:" + port + "/websocket");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                s_callbackKnown.WaitOne();
                using (var client = new WebSocket(s_callbackUrl))
                {
                    var replied = new ManualResetEvent(false);
                    client.OnMessage += (sender, e) => { Console.WriteLine("reply: " + e.Data); replied.Set(); };
                    client.Connect();
                    client.Send(line);
                    replied.WaitOne(5000);
                }
            }
            server.Stop();
        }

        private class GuiBehavior : WebSocketBehavior
        {
            public GuiBehavior()
            {
                // WebSocket4Net, as Proxy sets it up, asks for this subprotocol.
                Protocol = "basic";
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                Console.WriteLine("request: " + e.Data);
                var request = JObject.Parse(e.Data);
                if (request["callback_ip"] != null)
                {
                    s_callbackUrl = string.Format("ws://{0}:{1}/", request["callback_ip"], request["callback_port"]);
                    s_callbackKnown.Set();
                }
            }
        }
    }
}
