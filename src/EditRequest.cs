/*
 * Carries an edit request: a callback IP and port, an icon name, an IFO file name and an array of
 * input file descriptions, with method_name set by the constructor. The snake_case property names
 * become the JSON keys exactly as written when Newtonsoft.Json serializes with default settings.
 */
using System.Collections.Concurrent;

namespace RENRIVAN.Wellerio.JsonRPC
{
    public class EditRequest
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
        public EditRequestInputFileInfo[] input_files { get; set; }

        public EditRequest(string callbackIP, int callbackPort, string iconName, string ifoFilename, EditRequestInputFileInfo[] inputFiles)
        {
            // The method name is not a constructor parameter, so each EditRequest built here
            // starts out as "Edit".
            this.method_name = "Edit";
            this.callback_ip = callbackIP;
            this.callback_port = callbackPort;
            this.icon_name = iconName;
            this.ifo_filename = ifoFilename;
            this.input_files = inputFiles;
        }
    }
}
