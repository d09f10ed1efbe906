// Stand-in for the SuperWebSocket / SuperSocket server library, which the package registry does not
// serve. It holds only what the back end calls, and hands the real work on to websocket-sharp
// (WebSocketSharp-netstandard). It serves the path "/".
using System.Net;
using WebSocketSharp;
using WebSocketSharp.Server;
using SuperSocket.SocketBase;

namespace SuperSocket.SocketBase
{
    public delegate void SessionHandler<TSession, TParam>(TSession session, TParam value);

    /// <summary>
    /// This stub keeps only three values. SuperSocket's CloseReason has more, such as
    /// ServerShutdown and TimeOut, and a server stop here is reported as ServerClosing, not
    /// ServerShutdown.
    /// </summary>
    public enum CloseReason { ServerClosing, ClientClosing, SocketError }

    /// <summary>
    /// SuperSocket's ServerState also has states such as Starting and Stopping. This stub reports
    /// only whether it is listening.
    /// </summary>
    public enum ServerState { NotStarted, Running }
}

namespace SuperWebSocket
{
    public class WebSocketSession
    {
        private readonly WebSocket m_socket;

        internal WebSocketSession(WebSocket socket)
        {
            m_socket = socket;
        }

        // Set when this side closes the session, so that the close is reported as ServerClosing.
        internal bool ClosedByServer { get; set; }

        public bool Connected
        {
            get { return m_socket.ReadyState == WebSocketState.Open; }
        }

        public void Send(string message)
        {
            m_socket.Send(message);
        }

        public void Close()
        {
            ClosedByServer = true;
            m_socket.Close();
        }
    }

    public class WebSocketServer
    {
        private WebSocketSharp.Server.WebSocketServer m_server;
        private bool m_stopping;

        public event SessionHandler<WebSocketSession, string> NewMessageReceived;
        public event SessionHandler<WebSocketSession, CloseReason> SessionClosed;

        public ServerState State
        {
            get { return (m_server != null && m_server.IsListening) ? ServerState.Running : ServerState.NotStarted; }
        }

        public bool Setup(string ip, int port)
        {
            m_server = new WebSocketSharp.Server.WebSocketServer(IPAddress.Parse(ip), port);
            m_server.AddWebSocketService<Protocol.SessionBehavior>("/", behavior => behavior.Server = this);
            return true;
        }

        public bool Start()
        {
            m_server.Start();
            return m_server.IsListening;
        }

        public void Stop()
        {
            m_stopping = true;
            m_server.Stop();
        }

        internal void OnMessage(WebSocketSession session, string message)
        {
            NewMessageReceived?.Invoke(session, message);
        }

        internal void OnClose(WebSocketSession session, bool wasClean)
        {
            CloseReason reason = (m_stopping || session.ClosedByServer) ? CloseReason.ServerClosing
                               : wasClean ? CloseReason.ClientClosing : CloseReason.SocketError;
            SessionClosed?.Invoke(session, reason);
        }
    }
}

namespace SuperWebSocket.Protocol
{
    // One connection of the server: turns websocket-sharp's callbacks into the server's events.
    internal class SessionBehavior : WebSocketBehavior
    {
        private WebSocketSession m_session;

        internal SuperWebSocket.WebSocketServer Server { get; set; }

        protected override void OnOpen()
        {
            m_session = new WebSocketSession(Context.WebSocket);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            Server.OnMessage(m_session, e.Data);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            Server.OnClose(m_session, e.WasClean);
        }
    }
}
