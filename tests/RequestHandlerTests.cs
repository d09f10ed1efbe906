using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RENRIVAN.Wellerio.JsonRPC.Tests
{
    // GUI -> host: the messages that RequestHandler turns into host operations.
    public class RequestHandlerTests : Session
    {
        [Fact]
        public void ShowReachesTheGuiAndRunWritesTheIfoFileInShiftJis()
        {
            // The first input file, in1.csv, is relative and is expected as Temp/in1.csv. The
            // second, /tmp/in2.csv, is absolute. Only the first two names and types of x,y,z are
            // kept, since COLS is 2.
            var request = Start("show App sub/a.ifo in1.csv IN1 10 2 x,y,z 1,2,3 /tmp/in2.csv IN2 5 1 p 7");
            Assert.Equal("Show", (string)request["method_name"]);
            Assert.Equal(Temp + "/sub/a.ifo", (string)request["ifo_filename"]);
            var files = (JArray)request["input_files"];
            Assert.Equal(2, files.Count);
            Assert.Equal(Temp + "/in1.csv", (string)files[0]["filename"]);
            Assert.Equal(new[] { "x", "y" }, files[0]["colnames"].Values<string>());
            Assert.Equal(new[] { 1, 2 }, files[0]["coltypes"].Values<int>());
            Assert.Equal("IN2", (string)files[1]["fileargname"]);

            string ifo = Path.Combine(Temp, "out.ifo");
            // Run is expected to answer true, call WellerioRun and write each ifo_contents entry
            // as one line ending in "\n", encoded in code page 932.
            Assert.Equal("true", Ask("{\"method_name\":\"Run\",\"ifo_filename\":\"" + ifo + "\",\"ifo_contents\":[\"a=1\",\"名前=日本語\"]}"));
            Host.Next("WellerioRun");
            Assert.Equal(0, Host.ExitCode());
            // A Run ends the host through WellerioRun only, with no message and no WellerioExit.
            Assert.DoesNotContain(Host.Seen, line => line.StartsWith("PrtMessage: ") || line == "WellerioExit");
            Assert.Equal(Encoding.GetEncoding(932).GetBytes("a=1\n名前=日本語\n"), File.ReadAllBytes(ifo));
        }

        [Fact]
        public void TempFoldersAndHostMethodsAnswerWhileTheSessionGoesOnUntilExit()
        {
            Start("show App a.ifo");
            // Each CreateTempDir answers with a JSON string naming a new, existing folder, written
            // without backslashes.
            string first = JToken.Parse(Ask("{\"method_name\":\"CreateTempDir\"}")).Value<string>();
            string second = JToken.Parse(Ask("{\"method_name\":\"CreateTempDir\"}")).Value<string>();
            Assert.NotEqual(first, second);
            Assert.True(Directory.Exists(first) && Directory.Exists(second));
            Assert.DoesNotContain("\\", first);

            // DeleteTempDir answers with the path it was given.
            Assert.Equal("\"" + first + "\"", Ask("{\"method_name\":\"DeleteTempDir\",\"method_args\":[\"" + first + "\"]}"));
            Assert.False(Directory.Exists(first));
            Assert.Equal("null", Ask("{\"method_name\":\"PrtMessage\",\"method_args\":[\"こんにちは\"]}"));
            Host.Next("PrtMessage: こんにちは");
            Ask("{\"method_name\":\"DeleteTempDir\",\"method_args\":[\"" + second + "\"]}");
            Assert.False(Directory.Exists(second));

            // The session stays open through all the calls above until Exit answers true and calls
            // WellerioExit.
            Assert.Equal("true", Ask("{\"method_name\":\"Exit\"}"));
            Host.Next("WellerioExit");
            Assert.Equal(0, Host.ExitCode());
        }

        [Fact]
        public void ExitWithDelFileDeletesTheReadOnlyFileAndEnds()
        {
            Start("show App a.ifo");
            string ifo = Path.Combine(Temp, "del.ifo");
            File.WriteAllText(ifo, "x");
            // The read-only attribute checks that ExitWithDelFile still deletes the file.
            File.SetAttributes(ifo, FileAttributes.ReadOnly);
            Assert.Equal("true", Ask("{\"method_name\":\"ExitWithDelFile\",\"method_args\":[\"" + ifo + "\"]}"));
            Host.Next("WellerioExit");
            Assert.Equal(0, Host.ExitCode());
            Assert.False(File.Exists(ifo));
        }

        [Fact]
        public void AMessageThatIsNotJsonIsReportedAndEndsTheHost()
        {
            Start("show App a.ifo");
            // The reply quotes the parse failure, and the host gets one message ending with the
            // raw text "not json" before it exits with 0.
            Assert.StartsWith("\"fail to parse json message:", Ask("not json"));
            Assert.EndsWith("：not json）", Host.Next("PrtMessage: GUIから要求された処理を実行できませんでした。"));
            Assert.Equal(0, Host.ExitCode());
        }

        [Fact]
        public void AConnectionThatDropsWithoutACloseEndsTheHost()
        {
            int port = (int)Start("show App a.ifo")["callback_port"];
            // A raw TCP connection completes the websocket upgrade to "/" by hand and expects 101
            // in the status line.
            using (var tcp = new TcpClient("127.0.0.1", port))
            {
                byte[] upgrade = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                                                         "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
                tcp.GetStream().Write(upgrade, 0, upgrade.Length);
                Assert.Contains("101", new StreamReader(tcp.GetStream()).ReadLine());
            }
            // The host is expected to report the dropped session as SessionClosed and then exit
            // with 0.
            Host.Next("PrtMessage: GUIとの通信失敗:SessionClosed:");
            Assert.Equal(0, Host.ExitCode());
        }
    }
}
