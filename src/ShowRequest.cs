/*
 * Carries a show request with the same fields as an edit request: a callback IP and port, an icon
 * name, an IFO file name and per-file input descriptions, with method_name set by the constructor.
 * The snake_case names serve directly as JSON keys under default Newtonsoft.Json settings.
 */
using System.Collections.Concurrent;

namespace RENRIVAN.Wellerio.JsonRPC
{
    public class ShowRequest
    {
        public string method_name { get; set; }
        // 画像の箇所
        public string callback_ip { get; set; }
        public int callback_port { get; set; }
        public string icon_name { get; set; }
        
        // 処理に必要な箇所
        // IFOファイル名
        public string ifo_filename{ get; set; }
        // 入力ファイル情報
        public ShowRequestInputFileInfo[] input_files { get; set; }

        public ShowRequest(string callbackIP, int callbackPort, string iconName, string ifoFilename, ShowRequestInputFileInfo[] inputFiles)
        {
            // The method name is fixed here rather than passed in, so each ShowRequest built this
            // way starts out as "Show".
            this.method_name = "Show";
            this.callback_ip = callbackIP;
            this.callback_port = callbackPort;
            this.icon_name = iconName;
            this.ifo_filename = ifoFilename;
            this.input_files = inputFiles;
        }
    }
}
