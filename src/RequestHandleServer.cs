using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SuperWebSocket;
using SuperWebSocket.Protocol;
using SuperSocket.SocketBase;
using System.Runtime.InteropServices;

namespace RENRIVAN.Wellerio.JsonRPC
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
    public class RequestHandleServer
    {
        private RequestHandlerBase m_requestHandler;
        /// <summary>
        /// Static, so it is shared by every instance; it is null whenever no server has been set up
        /// or after Stop.
        /// </summary>
        private static WebSocketServer server = null;
        private string localIP = "127.0.0.1";
        /// <summary>
        /// -1 means no port has been chosen yet; GetLocalPort fills it on its first call.
        /// </summary>
        private int localPort = -1;

        public RequestHandleServer(RequestHandlerBase requestHandler)
        {
            m_requestHandler = requestHandler;
        }

        /// <summary>
        /// Finalization also calls Stop, which clears the shared static server.
        /// </summary>
        ~RequestHandleServer()
        {
            Stop();
        }

        public string GetLocalIP()
        {
            return (localIP);
        }

        public int GetLocalPort()
        {
            // ポートを取得
            if (localPort < 0)
            {
                // The port is chosen once and cached: if the OS hands out 50123, every later call
                // returns 50123.
                localPort = FindFreePort(GetLocalIP());
            }
            return (localPort);
        }

        private int FindFreePort(string ip)
        {
            // Binding to port 0 makes the OS pick a free port; only the number is kept after the
            // socket closes, so the port was free at that moment but is not reserved.
            int port = -1;

            // ポートを自動割り当てするためのダミーのソケットを作る
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // 使用済みポートの再使用を許可する
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            // ポートを自動割り当てする
            socket.Bind(new IPEndPoint(IPAddress.Parse(ip), 0));

            // 自動割り当てされたポートを取得する
            port = ((IPEndPoint)socket.LocalEndPoint).Port;

            // ソケットを閉じる
            socket.Close();
            socket.Dispose();

            return (port);
        }

        public void Start()
        {
            // Setup and the message subscription happen only when no server exists, so a server
            // reused by a later instance keeps sending messages to the first instance's handler.
            if (server == null)
            {
			    // WebSocketのサーバを起動する
			    server = new WebSocketServer();

			    // WebSocketのサーバをクライアントからの接続を待つように設定する。
			    if (!server.Setup(GetLocalIP(), GetLocalPort()))
			    {
				    // Clearing the field before throwing lets a later Start try again with a new
				    // server.
				    server = null;
				    throw new ApplicationException(string.Format("fail to appServer.Setup({0}, {1})", GetLocalIP(), GetLocalPort()));
			    }

			    //WebSocketでメッセージ受信時に呼び出されるイベントハンドラを登録する。
			    server.NewMessageReceived += new SessionHandler<WebSocketSession, string>(HandleReceivedRequest);

			    // WebSocketのサーバを起動する
			    if (!server.Start())
			    {
				    server = null;
				    throw new ApplicationException("fail to appServer.Start()");
			    }
            }

            // WebSocketの通信が正常に終了した時に呼び出されるイベントハンドラを登録する。
            server.SessionClosed += new SessionHandler<WebSocketSession, CloseReason>(socketServer_SessionClosed);

            // WebSocketのサーバの実行状態を確認する。
            if (server.State != ServerState.Running)
            {
                // This check runs on every call, including when an existing server was reused.
                throw new ApplicationException("fail to be ServerState.Running");
            }
        }

        private void socketServer_SessionClosed(WebSocketSession session, CloseReason reason)
        {
            // Normal closes from either side are ignored; any other reason is reported through the
            // static RequestHandler members and ends the process, whichever handler this server
            // was built with.
            if ((reason != CloseReason.ServerClosing) && (reason != CloseReason.ClientClosing))
            {
                RequestHandler.PrtMessage("GUIとの通信失敗:" + "SessionClosed:" + reason.ToString());
                RequestHandler.Exit();
            }
        }

        public void Stop()
        {
            // Does nothing when no server is running, so calls from Exit and from the finalizer do
            // not fail when both happen.
            if (server != null)
            {
                server.Stop();
                server = null;
            }
        }

        // クライアントから受信した要求を処理する
        private void HandleReceivedRequest(WebSocketSession session, string message)
        {
            try
            {
                // Both HandleRequest implementations in this document only start a thread, so this
                // catch sees failures in starting it, not in processing the request.
                m_requestHandler.HandleRequest(session, message);
            }
            catch (Exception e)
            {
                if (session.Connected)
                {
                    string resp = "fail to call HandleRequest:" + e.Message;
                    // Unlike the handlers' own error replies, this text is sent raw rather than
                    // JSON-serialized.
                    session.Send(resp);
                }
            }
        }
    }
}
