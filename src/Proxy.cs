using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using WebSocket4Net;
using Newtonsoft.Json;

namespace RENRIVAN.Wellerio.JsonRPC
{
	#region class Proxy

	/// <summary>
	/// AutoDual exposes the public methods to COM through a dual interface, so both late-bound and
	/// early-bound COM callers can reach Init, Show, ShowDialog, Edit, Datacube and Terminate.
	/// </summary>
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
	[System.Runtime.InteropServices.ComVisible(true)]
	public class Proxy
	{
		//======================================================================
		//  定義
		//======================================================================
		private const string RemotePortTempDirName = "RENRIVANFramework";                // ポート番号を記録したファイルのディレクトリ名.
		/// <summary>
		/// Combined with RemotePortTempDirName under the expanded %temp% path in
		/// GetStoredRemotePort.
		/// </summary>
		private const string RemotePortTempFileName = "gv3server.port.txt";         // GUIへのポートの経路情報を記載したファイル名.

		#region 関数

		//======================================================================
		//  静的メンバ.
		//======================================================================
		private static WebSocket m_websocket = null;
		/// <summary>
		/// Set only by Terminate. A request method creates it before sending, so a Terminate that
		/// comes at once still releases the wait.
		/// </summary>
		private static System.Threading.ManualResetEventSlim m_terminatedEvent = null;
		/// <summary>
		/// Recreated on every Open and signalled by the socket's Opened event, so each Open waits
		/// only for its own connection attempt.
		/// </summary>
		private static System.Threading.AutoResetEvent m_openedEvent = null;

		//======================================================================
		//  メンバ変数.
		//======================================================================
		private string m_remoteIP = "127.0.0.1";            // VAP間通信をHTTPで実施する際のIPアドレス.
		/// <summary>
		/// Stays -1 until Init replaces it with the port read from the temp file.
		/// </summary>
		private int m_remotePort = -1;                      // VAP間通信をHTTPで実施する際のリモートPort番号.
		/// <summary>
		/// Given to each request as its first argument; in DataCubeRequest it becomes callback_ip.
		/// </summary>
		private string m_localIP = null;                    // VAP間通信をHTTPで実施する際のローカルIPアドレス.
		/// <summary>
		/// Given to each request as its second argument; in DataCubeRequest it becomes
		/// callback_port.
		/// </summary>
		private int m_localPort = -1;                       // VAP間通信をHTTPで実施する際のローカルPort番号.

		//======================================================================
		//  public メンバ.
		//======================================================================
		public Proxy()
		{
		}

		/// <summary>
		/// Terminate works on static fields, so finalizing any instance closes the shared socket
		/// and releases any pending wait.
		/// </summary>
		~Proxy()
		{
            Terminate();
        }

		/// <summary>初期化を行う．</summary>
		/// <param name="localIP">VAP間通信をHTTPで実施する際のローカルIPアドレス.</param>
		/// <param name="localPort">VAP間通信をHTTPで実施する際のローカルPort番号.</param>
		public void Init(string localIP, int localPort)
		{
            // websocketを閉じる.
			Terminate();

			// ポートを取得する.
			m_remotePort = GetStoredRemotePort();

			// remotePortの不検出は想定しない(可能性が極めて低いため).
			// localPortの不検出は想定する(自ポートの処理系統の不具合を検知できないため).
            if ( m_remotePort <= 0 ) {
                // 0 is what GetStoredRemotePort returns when the file cannot be read or parsed; a
                // zero or negative number written in the file also lands here.
                RequestHandler.PrtMessage("GUIに接続できませんでした。VAPを再起動してください。" +
                                          "（接続先ポート番号 " + m_remotePort + " が不適当です）");
                RequestHandler.Exit();
            }

			// Kept for every later request; Init must run before Show, Edit or Datacube, because
			// Open uses the socket created below.
			m_localIP = localIP;
			m_localPort = localPort;

            // wsのURLを作成する.
			string webSocketURL = string.Format("ws://{0}:{1}/websocket", m_remoteIP, m_remotePort);

			// WebSocket接続用に設定する.
			m_websocket = new WebSocket(
				uri:webSocketURL,
				subProtocol:"basic",
				customHeaderItems:null,
				cookies:null,
				userAgent:"",
				origin:"",
				version:WebSocketVersion.None
			);
		}

		/// <summary>Windowsのシステムのテンポラリディレクトリに一時的に記録された、Port番号を返す</summary>
		public static int GetStoredRemotePort()
		{
            // Stays 0 if opening, reading or parsing fails, which Init then treats as an invalid
            // port.
            int retPort = 0;
            // %temp% is expanded from this process's environment, so the file read is
            // %temp%\RENRIVANFramework\gv3server.port.txt.
            string sysTempDirPath = Environment.ExpandEnvironmentVariables("%temp%");
			string remotePortTempFilePath = Path.Combine(sysTempDirPath, RemotePortTempDirName, RemotePortTempFileName);

			// 通信先が記録されたファイルをオープンし、ポート番号を取得する.
            try
            {
				// FileMode.Open throws when the file does not exist; the catch below reports the
				// exception message.
				using (var fStream = new FileStream(remotePortTempFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					// Read with code page 932, and only the first line is used. A first line of
					// 51234 yields port 51234, while an empty file makes ReadLine return null and
					// int.Parse throw.
					using (var sReader = new System.IO.StreamReader(fStream, System.Text.Encoding.GetEncoding(932)))
					{
						retPort = int.Parse(sReader.ReadLine());
					}
				}
            }
            catch (Exception e)
            {
                RequestHandler.PrtMessage("GUIに接続できませんでした。VAPを再起動してください。" +
                                          "（GUIポート番号が特定できません：" + e.Message + ")");
                RequestHandler.Exit();
            }
			return retPort;
		}

		#region Show

		/// <summary>
		/// マッピングの可視化を行う．
		/// </summary>
		/// <param name="activeAppName">アクティブプロジェクトのアプリケーション名，
		/// もしくはアクティブプロジェクトが存在しなかったときは ""．</param>
		/// <param name="ifoFileName">処理された ifo ファイルへのパス．</param>
		/// <param name="inputFileNames">可視化を行うファイル名の入った配列.</param>
		/// <param name="inputFileArgNames">可視化を行うファイルに割り当てられた引数名の入った配列</param>
		/// <param name="nRowNums">各ファイルの行数.</param>
		/// <param name="nColNums">各ファイルのカラム数.</param>
		/// <param name="ar_colNames">各カラムのカラム名.</param>
		/// <param name="ar_colTypes">各カラムのカラムタイプ.</param>
		public void Show(string activeAppName, string ifoFileName, string[] inputFileNames, string[] inputFileArgNames,
                         int[] nRowNums, int[] nColNums, object[] ar_colNames, object[] ar_colTypes)
		{
            // "¥" を"/"にしたもの.
			ifoFileName = RequestHandler.normalizePath(ifoFileName);

            // Every failure below, including an invalid cast or a too-short array, is reported
            // with the exception message and followed by Exit.
            try
            {
                // Only the count of non-null names is kept, and entries 0 to count-1 are read
                // afterwards, so non-null names must come first. For example, {a.csv, b.csv, null}
                // gives 2 and uses files 0 and 1.
                int inputFileNum = 0;                      // inputFileNames配列にセットされている数.
                for ( int i=0; i<inputFileNames.Length; i++ ) {
                    if ( inputFileNames[i] != null ) {inputFileNum++;}
                }

				// 入力ファイル情報を作る.
				var input_fileinfo_array = new ShowRequestInputFileInfo[inputFileNum];
                for ( int fileNo=0; fileNo<inputFileNum; fileNo++ ) {
                    // カラム名の取得.
                    string[] def_colNames = (string[])ar_colNames[fileNo];
					// Copies only the first nColNums[fileNo] names: with nColNums 3 and five names
					// supplied, the last two are dropped.
					string[] clNames = new string[nColNums[fileNo]];
                    for ( int i=0; i<nColNums[fileNo]; i++ ) {
                        clNames[i] = def_colNames[i];
                    }
                    // カラムタイプの取得.
                    short[] def_colTypes = (short[])ar_colTypes[fileNo];
   	                // Types arrive as short and are widened to int for the request.
   	                int[] clTypes = new int[nColNums[fileNo]];
                    for ( int i=0; i<nColNums[fileNo]; i++ ) {
                        clTypes[i] = def_colTypes[i];
					}
    
					// File paths get the same normalization as the ifo path above.
					input_fileinfo_array[fileNo] = new ShowRequestInputFileInfo( RequestHandler.normalizePath( inputFileNames[fileNo] ),
	                                                                             inputFileArgNames[fileNo], 
	                                                                             nRowNums[fileNo], 
	                                                                             nColNums[fileNo], 
	                                                                             clNames, 
	                                                                             clTypes );
				}

				// WebSocket接続を開始する.
				Open();    // Open() 無しで send() を実行した場合は、WebSocketNotOpenException() アプリケーションビューが発生する.

                // サーバに送信するReqを作る.
				var reqObj = new ShowRequest(m_localIP, m_localPort, activeAppName, ifoFileName, input_fileinfo_array);
				// Formatting.None produces the JSON text on a single line.
				var reqJsonStr = JsonConvert.SerializeObject(reqObj, Newtonsoft.Json.Formatting.None);
			
			    // Handshaked is true only when Open received the Opened event within its timeout.
			    if ( m_websocket.Handshaked ) {
				    var terminatedEvent = m_terminatedEvent = new System.Threading.ManualResetEventSlim(false);
        			// 送信する.
        			m_websocket.Send(reqJsonStr);
				    // After sending, the calling thread blocks here until Terminate sets this
				    // event.
				    terminatedEvent.Wait();
				    m_terminatedEvent = null;
        		} else {
			        RequestHandler.PrtMessage("GUIに接続できませんでした。VAPを再起動してください。");
			        RequestHandler.Exit();
		        }
		    } catch ( Exception e ) {
			    RequestHandler.PrtMessage("GUIに接続できませんでした。VAPを再起動してください。(" + e.Message + ")");
			    RequestHandler.Exit();
		    }
		}

		/// <summary>
		/// マッピング未作成状態でのダイアログ表示を行う．
		/// </summary>
		/// <param name="activeAppName">アクティブプロジェクトのアプリケーション名，
		/// もしくはアクティブプロジェクトが存在しなかったときは ""．</param>
		/// <param name="width">GUIで表示するmapする領域の横サイズ（px）</param>
		/// <param name="height">GUIで表示するmapする領域の縦サイズ（px）</param>
		public void ShowDialog(string activeAppName, int width, int height)
		{
            // 空データの作成.
			var inputFileNames = new string[] { };
			// With all arrays empty, Show counts zero input files and sends an empty file list.
			var inputFileArgNames = new string[] { };
			var nRowNums = new int[] { };
			var nColNums = new int[] { };
			var ar_colNames = new object[] { };
			var ar_colTypes = new object[] { };

            // ifoファイルを作成する.
            string tempIfofile = Path.GetTempFileName();
            // The temp file holds only the optional size lines.
            try {
                using (var spwriter = new StreamWriter(tempIfofile, false)) {
                    // A non-positive size is left out: width 800 and height 0 write just the line
                    // width=800.
                    if ( width > 0 ) {
                        spwriter.WriteLine( string.Format("width={0}", width) );
                    }
                    if ( height > 0 ) {
                        spwriter.WriteLine( string.Format("height={0}", height) );
                    }
                    spwriter.Close();
                }
                // Show blocks until released, so the temp file stays on disk while the request is
                // pending; the finally deletes it afterwards, also when Show throws.
                Show(activeAppName, tempIfofile, inputFileNames, inputFileArgNames, nRowNums, nColNums, ar_colNames, ar_colTypes);
            } finally {
                if (File.Exists(tempIfofile)) { File.Delete(tempIfofile); }
            }
		}

		#endregion

		#region Edit

		/// <summary>
		/// マッピングの編集を行う．
		/// </summary>
		/// <param name="activeAppName">アクティブプロジェクトのアプリケーション名，
		/// もしくはアクティブプロジェクトが存在しなかったときは ""．</param>
		/// <param name="ifoFileName">処理された ifo ファイルへのパス．</param>
		/// <param name="inputFileNames">編集を行うファイル名の入った配列.</param>
		/// <param name="inputFileArgNames">編集を行うファイルに割り当てられた引数名の入った配列</param>
		/// <param name="nRowNums">各ファイルの行数.</param>
		/// <param name="nColNums">各ファイルのカラム数.</param>
		/// <param name="ar_colNames">各カラムのカラム名.</param>
		/// <param name="ar_colTypes">各カラムのカラムタイプ.</param>
		public void Edit(string activeAppName, string ifoFileName, string[] inputFileNames, string[] inputFileArgNames, int[] nRowNums, int[] nColNums, object[] ar_colNames, object[] ar_colTypes)
		{
            // Builds the per-file arrays with the same ordering and size rules as Show, but passes
            // inputFileNames and ifoFileName to the request unchanged.
            try {
				int inputFileNum = 0;                       // inputFileNames配列にセットされている数.
				for ( int i=0; i<inputFileNames.Length; i++ ) {
					if ( inputFileNames[i] != null ) { inputFileNum++; }
				}

				// 入力ファイル情報を作る.
				var input_fileinfo_array = new EditRequestInputFileInfo[inputFileNum];
				for ( int fileNo=0; fileNo<inputFileNum; fileNo++ ) {
					// カラム名を取得する.
					string[] def_colNames = (string[])ar_colNames[fileNo];
					string[] clNames = new string[nColNums[fileNo]];
					for ( int i=0; i<nColNums[fileNo]; i++ ) {
						clNames[i] = def_colNames[i];
					}
					// カラムタイプを取得する.
					short[] def_colTypes = (short[])ar_colTypes[fileNo];
					int[] clTypes = new int[nColNums[fileNo]];
					for ( int i=0; i<nColNums[fileNo]; i++ ) {
						clTypes[i] = def_colTypes[i];
					}
					input_fileinfo_array[fileNo] = new EditRequestInputFileInfo(inputFileNames[fileNo],
					                                                            inputFileArgNames[fileNo], 
					                                                            nRowNums[fileNo], 
					                                                            nColNums[fileNo], 
					                                                            clNames, 
					                                                            clTypes);
				}

				// WebSocket接続を開始する.
				Open();    // Open() 無しで send() を実行した場合は、WebSocketNotOpenException() アプリケーションビューが発生する.

				// サーバに送信するReqを作る.
				var reqObj = new EditRequest(m_localIP, m_localPort, activeAppName, ifoFileName, input_fileinfo_array);
				var reqJsonStr = JsonConvert.SerializeObject(reqObj, Newtonsoft.Json.Formatting.None);
			
				// Same send-and-wait sequence as Show.
				if ( m_websocket.Handshaked ) {
					var terminatedEvent = m_terminatedEvent = new System.Threading.ManualResetEventSlim(false);
					// 送信する.
					m_websocket.Send(reqJsonStr);
					terminatedEvent.Wait();
					m_terminatedEvent = null;
				} else {
					RequestHandler.PrtMessage("GUIに接続できませんでした。VAPを再起動してください。");
					RequestHandler.Exit();
				}
			} catch ( Exception e ) {
				RequestHandler.PrtMessage("GUIに接続できませんでした。VAPを再起動してください。(" + e.Message + ")");
				RequestHandler.Exit();
			}
		}

		#endregion

		#region Datacube

		/// <summary>DataCubeの起動を行う</summary>
		/// <param name="workDirPath">作業ディレクトリのパスを指定する。</param>
		/// <param name="projectName">ナビアプリ等で起動する場合に起動させるプロジェクト名を指定する。</param>
		/// <param name="iconNumber">起動させるアプリアイコンの番号を指定する。</param>
		/// <param name="projectPath">プロジェクトのパスを指定する。</param>
		public void Datacube(string workDirPath, string projectName, int iconNumber, string projectPath)
		{
            try {
                // ICONサーバに送信するReqを作る。
                // VAPのプロジェクト情報を構築
                string projectBaseName = Path.GetFileNameWithoutExtension(projectName);
                workDirPath = RequestHandler.normalizePath(workDirPath);                // Winの "\" を"/"にする。そうしないと、
                projectPath = RequestHandler.normalizePath(projectPath);                // 　GUIが" \" を "\_" と認識してしまう。

                // Both paths are normalized first, so the request carries the forward-slash form.
                DataCubeRequestInfo datacubeRequestInfo = new DataCubeRequestInfo( workDirPath , projectBaseName , iconNumber , projectPath );

				// WebSocket接続を開始する.
				Open();    // Open() 無しで send() を実行した場合は、WebSocketNotOpenException() アプリケーションビューが発生する.

                // The local IP and port become callback_ip and callback_port in the JSON.
                DataCubeRequest req = new DataCubeRequest( m_localIP , m_localPort , datacubeRequestInfo );
                string reqJsonStr = Newtonsoft.Json.JsonConvert.SerializeObject( req , Newtonsoft.Json.Formatting.None );

				// Same send-and-wait sequence as Show and Edit.
				if ( m_websocket.Handshaked ) {
					var terminatedEvent = m_terminatedEvent = new System.Threading.ManualResetEventSlim(false);
					// 送信する.
					m_websocket.Send(reqJsonStr);
					terminatedEvent.Wait();
					m_terminatedEvent = null;
				} else {
					RequestHandler.PrtMessage("GUIに接続できませんでした。VAPを再起動してください。");
					RequestHandler.Exit();
				}
			} catch ( Exception e ) {
				RequestHandler.PrtMessage("GUIに接続できませんでした。VAPを再起動してください。(" + e.Message + ")");
				RequestHandler.Exit();
			}
		}
		#endregion

		#region Call

		/// <summary>GUI共通に再初期化を依頼する。</summary>
		public void Call(string methodName)
		{
			IList<object> args = new List<object>();
			Call(methodName, args);
		}

		public void Call(string methodName, object arg)
		{
			IList<object> args = new List<object>();
			args.Add(arg);
			Call(methodName, args);
		}

		/// <summary>
		/// Asks the GUI to run a method. The request carries no callback address, and there is no
		/// answer or Terminate to wait for.
		/// </summary>
		public void Call(string methodName, IList<object> args)
		{
			try {
				// WebSocket接続を開始する.
				Open();

				var reqJsonStr = JsonConvert.SerializeObject(new { method_name = methodName, method_args = args }, Newtonsoft.Json.Formatting.None);

				if ( m_websocket.Handshaked ) {
					// 送信する.
					m_websocket.Send(reqJsonStr);
				} else {
					RequestHandler.PrtMessage("GUIに接続できませんでした。VAPを再起動してください。");
					RequestHandler.Exit();
				}
			} catch ( Exception e ) {
				RequestHandler.PrtMessage("GUIに接続できませんでした。VAPを再起動してください。(" + e.Message + ")");
				RequestHandler.Exit();
			}
		}

		#endregion

		#endregion

		//======================================================================
		//  private メンバ.
		//======================================================================
		/// <summary>オープン。指定時間内にオープンできない場合タイムアウト表示＋終了する.</summary>
		private static void Open()
		{
			// WebSocketの closed を検知したときに呼ばれるメソッドを結い付ける.
			m_websocket.Closed += (s, e) => {
                // A socket that Terminate has let go, or that Init has replaced, closes as asked.
                if (s != m_websocket) {
                    return;
                }
                RequestHandler.PrtMessage("GUIに接続できませんでした。VAPを再起動してください。（websocket.Closed）");

                // Nulling the shared socket here makes a later Terminate skip the Close call. The
                // socket is closed already: Close() on it would raise Closed again, and again.
                m_websocket = null;

                RequestHandler.Exit();
            };

			// WebSocketの open を検知したときに呼ばれるメソッドを結い付ける.
			m_openedEvent = new System.Threading.AutoResetEvent(false);       // 接続されるまで待機しておく.
			// The handler is attached before Open so that an Opened event that fires quickly still
			// sets the signal.
			m_websocket.Opened += (s,e) => m_openedEvent.Set();

			// 接続する.
			m_websocket.Open();
			// WaitOne(5000) waits at most five seconds and returns false on timeout, which is then
			// reported and followed by Exit.
			if ( !m_openedEvent.WaitOne(5000) ) {
				RequestHandler.PrtMessage("GUIに接続できませんでした。VAPを再起動してください。（fail to connect icon icon server）");
				RequestHandler.Exit();
			}
		}
		/// <summary>Websocketを切る</summary>
		public static void Terminate()
		{
			// The null checks let Terminate run before Init, or more than once, without effect.
			if (m_websocket != null) {
				// Let go of the socket before closing it, so that its Closed handler sees no failure.
				WebSocket websocket = m_websocket;
				m_websocket = null;
				websocket.Close();
			}

			// Setting the event releases a request method blocked in Wait, which then returns to
			// its COM caller.
			if (m_terminatedEvent != null) {
				m_terminatedEvent.Set();
				m_terminatedEvent = null;
			}
		}
	}

	#endregion
	#region class DataCubeRequest
	/// <summary>
	/// Property names are serialized as the JSON keys, so renaming one changes the message the GUI
	/// receives.
	/// </summary>
	public class DataCubeRequest
	{
		public string method_name { get; set; }
		public string callback_ip { get; set; }
		public int callback_port { get; set; }
		public DataCubeRequestInfo req_info { get; set; }

		public DataCubeRequest(string callbackIP, int callbackPort, DataCubeRequestInfo reqInfo)
		{
			// Fixed for this request type; only the callback address and req_info vary.
			this.method_name    = "ViewNavi";
			this.callback_ip    = callbackIP;
			this.callback_port  = callbackPort;
			this.req_info     = reqInfo;
		}
	}
	#endregion
}
