/*
 * Bridges a host ActiveX object and a WebSocket client: Start stores the object and its runtime
 * type in static fields, then starts a RequestHandleServer that routes each client message here.
 * Each message is handled on its own thread, deserialized to RequestFromClient and dispatched by
 * method_name: Run writes the IFO lines and invokes the host's run method, Exit and
 * ExitWithDelFile shut down, the two temp-directory names call matching host methods, and any
 * other name goes with its arguments to the host's generic call method. Every host call is
 * late-bound through Type.InvokeMember. Shutdown paths and failures end in Exit, which notifies
 * the host, stops the server and terminates the process.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Linq;
using Newtonsoft.Json;
using SuperWebSocket;
using SuperWebSocket.Protocol;
using SuperSocket.SocketBase;
using System.Runtime.InteropServices;

namespace RENRIVAN.Wellerio.JsonRPC
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
    public class RequestHandler : RequestHandlerBase
    {
        // constructor
        public RequestHandler()
        {
            // These fields are static, so constructing another handler clears the object and the
            // server shared with earlier ones.
            m_prjWellerioActiveXObj = null;
            m_server = null;
        }

        public void Start(object prjWellerioActiveXObj)
        {
            // Start must run once before any request arrives, since the static methods below read
            // the object and type stored here.
            if (prjWellerioActiveXObj == null)
            {
                throw new System.ArgumentNullException("prjWellerioActiveXObj is null");
            }

            // The object is stored before the server starts, so the first request can already
            // reach the host.
            m_prjWellerioActiveXObj = prjWellerioActiveXObj;

            // JSONサーバのインスタンスを作る
            m_server = new RequestHandleServer(this);

            // カスタムActiveXのGUIDを取得
            m_prjWellerioActiveXClassType = prjWellerioActiveXObj.GetType();
            if (m_prjWellerioActiveXClassType == null)
            {
                throw new ApplicationException("fail to GetTypeFromProgID(" + PrjWellerioActiveXName + ")");
            }

		    // JSONサーバを起動する
            m_server.Start();
        }

        /// <summary>
        /// Valid only after Start; before it, m_server is null.
        /// </summary>
        public string GetLocalIP()
        {
            return (m_server.GetLocalIP());
        }

        public int GetLocalPort()
        {
            return (m_server.GetLocalPort());
        }

        public static string normalizePath(string targetPath)
        {
            // Returns an absolute path with forward slashes; for example "tmp/a\b" with current
            // directory C:\work becomes "C:/work/tmp/a/b". Null passes through as null.
            if (targetPath == null)
            {
                return (null);
            }
            else
            {
                return (Path.GetFullPath(targetPath.Replace("/", "\\")).Replace("\\", "/"));
            }
        }

        /// <summary>
        /// Invokes the host's run method with no arguments, then calls Proxy.Terminate; unlike
        /// Exit, it neither stops the server nor ends the process, and it needs Start first because
        /// the stored type is null until then.
        /// </summary>
        public static void Run()
        {
            // 更新機能を起動する
            m_prjWellerioActiveXClassType.InvokeMember(RunMethodName, System.Reflection.BindingFlags.InvokeMethod, null, m_prjWellerioActiveXObj, null);
            // GUI（Extjsコンポーネント）が生きていると、Window.exeがプロセス終了しないため
            // GUI（Extjsコンポーネント）に終了を通知するようにした。
            Proxy.Terminate();
        }

        public static void Exit()
        {
            // 終了通知
            if (m_prjWellerioActiveXObj != null)
            {
                // The host exit method is called only while an object is stored, and clearing it
                // afterwards stops later PrtMessage calls from other threads from reaching the
                // host.
                m_prjWellerioActiveXClassType.InvokeMember(ExitMethodName, System.Reflection.BindingFlags.InvokeMethod, null, m_prjWellerioActiveXObj, null);
            }
            m_prjWellerioActiveXObj = null;
            // GUI（Extjsコンポーネント）に終了を通知するようにした。
            Proxy.Terminate();

            if (m_server != null)
            {
                m_server.Stop();
                m_server = null;
            }

            // Ends the whole process with code 0, so no code after a call to Exit runs, including
            // the rest of the request handler that called it.
            System.Environment.Exit(0);
        }

        public static void DeleteFile(string delFileFullPathName)
        {
            if (delFileFullPathName == null)
            {
                throw new System.ArgumentNullException("delFileFullPathName is null");
            }

            try
            {
                // A path with no file is not an error, and the method returns without doing
                // anything.
                FileInfo fi = new System.IO.FileInfo(delFileFullPathName);
                // A read-only file cannot be deleted, so the attributes are replaced with Normal
                // first, which also drops every other attribute.
                if (fi.Exists == true)
                {
                    // ファイルの読み取り専用属性を探して、削除できるようにする
                    if ((fi.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        // 読み取り専用属性を削除します
                        fi.Attributes = FileAttributes.Normal;
                    }

                    // ファイルを削除する前に変更を適用します
                    fi.Delete();

                    // プロパティの値を更新する
                    fi.Refresh();

                    // The loop polls every 100 ms until the file is gone; it has no timeout and
                    // blocks for as long as the file still exists.
                    while (fi.Exists == true)
                    {
                        // 100msec待つ
                        Thread.Sleep(100);

                        // プロパティの値を更新する
                        fi.Refresh();
                    }
                }
            }
            catch (Exception e)
            {
                // File-system errors reach the caller; inside _HandleRequest they end in the catch
                // block and then Exit.
                throw (e);
            }
        }

        public static void PrtMessage(string message)
        {
            if (message == null)
            {
                throw new System.ArgumentNullException("message is null");
            }

            // Before Start stores a host, the message is dropped silently; a null message still
            // throws before this check.
            if ((m_prjWellerioActiveXClassType != null) && (m_prjWellerioActiveXObj != null))
            {
                object[] prtMessageArg = new object[1];

                prtMessageArg[0] = message;

                m_prjWellerioActiveXClassType.InvokeMember(PrtMessageMethodName, System.Reflection.BindingFlags.InvokeMethod, null, m_prjWellerioActiveXObj, prtMessageArg);
            }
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
            // Packed in the order _HandleRequest casts them back: session first, message second.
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
                // Parse failures are reported to the host and answered with a JSON string, then
                // end the process, so rfc is never null after this block.
                PrtMessage("GUIから要求された処理を実行できませんでした。（" + e.Message + "：" + jsonMessage + "）");

                if (session.Connected)
                {
                    string resp = "fail to parse json message:" + e.Message;
                    session.Send(JsonConvert.SerializeObject(resp));
                }

                // カスタムActiveXのイベントループを終了し、JSONサーバを停止する。
                Exit();
            }

            try
            {
                // For example
                // {"method_name":"Run","ifo_filename":"a.ifo","ifo_contents":["x","y"]} writes two
                // lines to a.ifo, replies true, closes the session and calls Run.
                if (rfc.method_name == "Run")
                {
                    string ifoFileName = rfc.ifo_filename;

                    IList<string> ifoContents = rfc.ifo_contents;

                    // A missing or empty contents list leaves any existing file untouched.
                    if ((ifoContents != null) && (ifoContents.Count > 0))
                    {
                        // データcubeは、UTF8だとおかしくなる。
                        // &quotエンコーダ&#39
                        // 上記はUTF8表記だと文字化けする
                        // それ以外はUTF8表記でも動く
                        // 上記のエカイデルエンコードの中にている不正なウトフ8文字が悪さをする
                        System.Text.Encoding sjisEnc = System.Text.Encoding.GetEncoding(932);

                        // Code page 932 (Shift_JIS) is used instead of UTF-8; the file is
                        // overwritten rather than appended, and a relative name resolves against
                        // the process's current directory.
                        StreamWriter sw = new StreamWriter(ifoFileName, false, sjisEnc);

                        for (int cnt = 0; cnt < ifoContents.Count; cnt++)
                        {
                            sw.WriteLine(ifoContents.ElementAt(cnt));
                        }
                        sw.Close();
                    }

                    // 更新機能にリクエストが来たことを返す
                    session.Send(JsonConvert.SerializeObject(true));
                    // The reply and close come before Run, so the client is answered before the
                    // host's run method starts executing.
                    session.Close();

                    // 広域の更新機能を起動し、カスタムActiveXのイベントループを終了し、JSONサーバを停止する。
                    Run();
                }
                else if (rfc.method_name == "Exit")
                {
                    // GUIに呼び出し先が終了リクエストを返す
                    session.Send(JsonConvert.SerializeObject(true));
                    // Exit terminates the process, so the reply has to be sent and the session
                    // closed first.
                    session.Close();

                    // カスタムActiveXのイベントループを終了し、JSONサーバを停止する。
                    Exit();
                }
                else if (rfc.method_name == "ExitWithDelFile")
                {
                    // GUIに呼び出し先が終了リクエストを返す
                    session.Send(JsonConvert.SerializeObject(true));
                    // After the close, the first method_args element is deleted as a file path; a
                    // missing or empty list throws here and goes to the catch, which also ends in
                    // Exit.
                    session.Close();

                    // IFOファイルを削除する
                    DeleteFile((string)rfc.method_args.ElementAt(0));

                    // カスタムActiveXのイベントループを終了し、JSONサーバを停止する。
                    Exit();
                }
                else if (rfc.method_name == CreateTempDirMethodName)
                {
                    object[] callActiveXMethodArgs = new object[0];

                    // The host method takes no arguments; its string result is sent with forward
                    // slashes, for example C:\Temp\x becomes "C:/Temp/x".
                    string retval = (string)m_prjWellerioActiveXClassType.InvokeMember(CreateTempDirMethodName, System.Reflection.BindingFlags.InvokeMethod, null, m_prjWellerioActiveXObj, callActiveXMethodArgs);

                    retval = normalizePath(retval);

                    session.Send(JsonConvert.SerializeObject(retval));
                }
                else if (rfc.method_name == DeleteTempDirMethodName)
                {
                    // The first argument is cast to string, so a non-string JSON value throws and
                    // ends in the catch below.
                    string delTempDirectoryPath = (string)rfc.method_args.ElementAt(0);

                    object[] callActiveXMethodArgs = new object[1];

                    callActiveXMethodArgs[0] = delTempDirectoryPath;

                    // Unlike the create case, the host's result is sent without path
                    // normalization.
                    string retval = (string)m_prjWellerioActiveXClassType.InvokeMember(DeleteTempDirMethodName, System.Reflection.BindingFlags.InvokeMethod, null, m_prjWellerioActiveXObj, callActiveXMethodArgs);

                    session.Send(JsonConvert.SerializeObject(retval));
                }
                else
                {
                    // ホストメソッドのパラメータを作る
                    object[] callActiveXMethodArgs = new object[2];

                    // ホストメソッドのパラメータに、呼び出し相手のメソッド名を詰める
                    callActiveXMethodArgs[0] = rfc.method_name;

                    // ホストメソッドのパラメータに、呼び出し相手のメソッドの引数を詰める
                    int cnt;
                    // Other names reach the host's generic call method as two arguments, the name
                    // and an array of the client's arguments;
                    // {"method_name":"Foo","method_args":[1,"a"]} calls it with "Foo" and [1L,
                    // "a"].
                    int methodArgCount = (rfc.method_args != null) ? rfc.method_args.Count : 0;
                    object[] methodArgs = new object[methodArgCount];
                    if (methodArgCount > 0)
                    {
                        for (cnt = 0; cnt < methodArgCount; cnt++)
                        {
                            methodArgs[cnt] = rfc.method_args.ElementAt(cnt);
                        }
                    }
                    callActiveXMethodArgs[1] = methodArgs;

                    // Whatever the host returns, including null, is serialized and sent back
                    // unchanged.
                    object retval = m_prjWellerioActiveXClassType.InvokeMember(CallActiveXMethodName, BindingFlags.InvokeMethod, null, m_prjWellerioActiveXObj, callActiveXMethodArgs);

                    session.Send(JsonConvert.SerializeObject(retval));
                }
            }
            catch (Exception e)
            {
                // Handling failures are reported to the host and to the client, and the process
                // then ends through Exit.
                PrtMessage("GUIから要求された処理が失敗しました。（" + e.Message + "：" + jsonMessage + "）");

                if (session.Connected)
                {
                    string resp = "fail to handle message:" + e.Message;
                    session.Send(JsonConvert.SerializeObject(resp));
                }

                // カスタムActiveXのイベントループを終了し、JSONサーバを停止する。
                Exit();
            }
        }
        
        /// <summary>
        /// Names of the host members called through reflection; if the host object lacks a member,
        /// InvokeMember throws.
        /// </summary>
        private static string PrjWellerioActiveXName = "prjWellerioActiveX.clsStart";
        private static string RunMethodName = "WellerioRun";
        private static string ExitMethodName = "WellerioExit";
        private static string PrtMessageMethodName = "PrtMessage";
        private static string CallActiveXMethodName = "CallActiveXMethod";
        private static string CreateTempDirMethodName = "CreateTempDir";
        private static string DeleteTempDirMethodName = "DeleteTempDir";

        // クラス変数
        private static object m_prjWellerioActiveXObj;
        /// <summary>
        /// Static state shared by all instances and request threads: set by Start and read by the
        /// static methods and each handler thread.
        /// </summary>
        private static Type m_prjWellerioActiveXClassType;
        private static RequestHandleServer m_server;
    }
}
