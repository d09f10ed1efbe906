/*
 * Runs a dialog backed by a local WebSocket server: ShowDialog starts a RequestHandleServer bound
 * to this object, then asks a Proxy to show the dialog named by GetGenus at the server's IP and
 * port. Each incoming message is handled on its own thread, deserialized into RequestFromClient,
 * and its method name and arguments are passed to the overridable onRecvCmdFromGui, whose return
 * value is sent back as JSON. A parse failure, a handling exception or a false result from
 * onRecvCmdFromGui ends the process through Exit. Start must run before GetLocalIP or
 * GetLocalPort, because both read m_server.
 */
using System;
using System.Threading;
using System.Linq;
using SuperWebSocket;
using SuperWebSocket.Protocol;
using SuperSocket.SocketBase;
using Newtonsoft.Json;

namespace RENRIVAN.Wellerio.JsonRPC
{
    public class ExtJSDialog : RequestHandlerBase
    {
        // sockets
        private RequestHandleServer m_server;

        // コンストラクタ
        public ExtJSDialog()
        {
            m_server = null;
        }

        /// <summary>
        /// Subclasses override this to name the dialog; the base returns an empty string, which
        /// makes ShowDialog return false before anything starts.
        /// </summary>
        public virtual string GetGenus()
        {
            return ("");
        }

        // ダイアログを表示する
        public bool ShowDialog(int width = -1, int height = -1)
        {
            // Width and height default to -1 and are forwarded unchanged to Proxy.ShowDialog;
            // Start runs before the proxy is set up because the proxy needs the server's IP and
            // port.
            string grp = GetGenus();
            if (string.IsNullOrEmpty(grp))
            {
                return false;
            }
            try
            {
                this.Start();

                Proxy proxy = new Proxy();

                // initialize proxy
                proxy.Init(GetLocalIP(), GetLocalPort());

                proxy.ShowDialog(grp, width, height);
            }
            catch (Exception)
            {
                // A failure while starting the server or showing the dialog is reported only as
                // false, and the exception itself is discarded.
                return false;
            }

            return true;
        }

        public void Start()
        {
            // Repeated calls do nothing, so each instance creates and starts at most one server
            // until Exit clears the field.
            if (m_server != null)
            {
                return;
            }

            // JSONサーバのインスタンスを作る
            m_server = new RequestHandleServer(this);

		    // JSONサーバを起動する
            m_server.Start();
        }

        /// <summary>
        /// Valid only after Start; before it, m_server is null and the call throws
        /// NullReferenceException.
        /// </summary>
        public string GetLocalIP()
        {
            return (m_server.GetLocalIP());
        }

        public int GetLocalPort()
        {
            return (m_server.GetLocalPort());
        }

        // 終了する
        public void Exit()
        {
            // Stops the proxy and the server, then ends the whole process with code 0, so no code
            // after a call to Exit runs.
            Proxy.Terminate();

            if (m_server != null)
            {
                m_server.Stop();
                m_server = null;
            }

            System.Environment.Exit(0);
        }

        //
        // クライアントからのリクエストをホスト操作に変換する
        //
        public override void HandleRequest(WebSocketSession session, string jsonMessage)
        {
            // 新規スレッドで処理するのは、以下のようなケースにも対応するため
            //
            // ホスト側で遅い処理を呼び出している最中に、別のクライアントからの URLを処理で呼び出しがあった場合
            // VBScript 等の処理系では同期となるため、GUI側がフリーズする
            //

            Thread t = new Thread(_HandleRequest);
            // ParameterizedThreadStart takes a single object, so the session and the message
            // travel packed in an array that _HandleRequest unpacks in the same order.
            object[] callargs = new object[2] { session, jsonMessage };
            t.Start(callargs);
        }

        public void _HandleRequest(object callargs)
        {
            // クライアントから要求のパラメータを取る
            object[] args = (object[])callargs;
            WebSocketSession session = (WebSocketSession)args[0];
            string jsonMessage = (string)args[1];

            // 引数の確認
            if (session == null)
            {
                throw new System.ArgumentNullException("session is null");
            }
            if (jsonMessage == null)
            {
                throw new System.ArgumentNullException("jsonMessage is null");
            }

            // クライアントからの要求を処理する
            RequestFromClient rfc = null;

            try
            {
                // クライアントから要求のjsonデータを取り出す
                rfc = JsonConvert.DeserializeObject<RequestFromClient>(jsonMessage);

                // 引数の校正
                if (rfc == null)
                {
                    throw new System.ArgumentNullException("request is null");
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("GUIから要求された処理を実行できませんでした。（" + e.Message + "：" + jsonMessage + "）");

                if (session.Connected)
                {
                    // The error text is itself JSON-serialized, so the client receives a quoted
                    // JSON string rather than raw text.
                    string resp = "fail to parse json message:" + e.Message;
                    session.Send(JsonConvert.SerializeObject(resp));
                }

                // ダイアログを終了する
                Exit();
            }

            try
            {
                // rfc is not null here, because the parse-failure path above ends in Exit, which
                // terminates the process.
                string methodName = rfc.method_name;

                // ホストメソッドの引数リストを作る
                int methodArgCount = (rfc.method_args != null) ? rfc.method_args.Count : 0;

                // A missing method_args becomes zero arguments; for example {"method_name":"X"}
                // calls onRecvCmdFromGui("X", an empty array).
                object[] methodArgs = new object[methodArgCount];

                if (methodArgCount > 0)
                {
                    for (int cnt = 0; cnt < methodArgCount; cnt++)
                    {
                        // Json.NET delivers JSON numbers as long or double and nested values as
                        // JToken objects, so overrides must expect those types.
                        methodArgs[cnt] = rfc.method_args.ElementAt(cnt);
                    }
                }

                object retval = null;

                // A false result sends false, closes the session and exits the process; otherwise
                // retval, which may be null, is serialized and sent.
                if (!onRecvCmdFromGui(methodName, methodArgs, out retval))
                {
                    session.Send(JsonConvert.SerializeObject(false));
                    session.Close();

                    Exit();
                }

                session.Send(JsonConvert.SerializeObject(retval));
            }
            catch (Exception e)
            {
                System.Console.WriteLine("GUIから要求された処理が失敗しました。（" + e.Message + "：" + jsonMessage + "）");

                if (session.Connected)
                {
                    string resp = "fail to handle message:" + e.Message;
                    session.Send(JsonConvert.SerializeObject(resp));
                }

                // ダイアログを終了する
                Exit();
            }
        }

        /// <summary>
        /// The default accepts every command and returns null, so the client gets a JSON null
        /// unless a subclass overrides this.
        /// </summary>
        public virtual bool onRecvCmdFromGui(string methodName, object[] args, out object retval)
        {
            retval = null;

            return (true);
        }
    }
}
