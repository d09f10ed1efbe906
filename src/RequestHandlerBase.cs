/*
 * Contract for an object that receives each WebSocket text message together with the session that
 * sent it.
 */
using SuperWebSocket;
using SuperWebSocket.Protocol;
using SuperSocket.SocketBase;

namespace RENRIVAN.Wellerio.JsonRPC
{
    public abstract class RequestHandlerBase
    {
        public abstract void HandleRequest(WebSocketSession session, string jsonMessage);
    }
}
