using System.IO;
using System.Linq;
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
            Assert.Equal("true", Ask("{\"method_name\":\"Run\",\"ifo_filename\":\"" + ifo + "\",\"ifo_contents\":[\"a=1\",\"名前=日本語\"]}"));
            Host.Next("WellerioRun");
            Assert.Equal(0, Host.ExitCode());
            Assert.Equal(Encoding.GetEncoding(932).GetBytes("a=1\n名前=日本語\n"), File.ReadAllBytes(ifo));
        }
    }
}
