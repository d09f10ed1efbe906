using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RENRIVAN.Wellerio.JsonRPC.Tests
{
    // Host -> GUI: the requests that Proxy sends.
    public class ProxyTests : Session
    {
        private void GuiCloses()
        {
            Gui.EndInput();
            Assert.Equal(0, Host.ExitCode());
        }

        [Fact]
        public void EditSendsTheFileNamesAsGivenWithColumnsCut()
        {
            // COLS is 2 with three names x,y,z and types 1,2,3, so only x,y and 1,2 are expected.
            // The expected names stay relative, unlike Show's, and have single backslashes.
            var request = Start("edit App sub\\\\a.ifo data\\\\in1.csv IN1 10 2 x,y,z 1,2,3");
            Assert.Equal("Edit", (string)request["method_name"]);
            Assert.Equal("sub\\a.ifo", (string)request["ifo_filename"]);
            var file = request["input_files"].Single();
            Assert.Equal("data\\in1.csv", (string)file["filename"]);
            Assert.Equal(new[] { "x", "y" }, file["colnames"].Values<string>());
            Assert.Equal(new[] { 1, 2 }, file["coltypes"].Values<int>());
            GuiCloses();
        }

        [Fact]
        public void DatacubeSendsViewNaviWithBothPathsNormalized()
        {
            // The arguments are work/dir, sub/MyProject.vap, 12 and proj. The expected request
            // resolves work/dir and proj against Temp, the child's working folder, and takes the
            // project name MyProject from the .vap file name without its folder or extension.
            var request = Start("datacube work/dir sub/MyProject.vap 12 proj");
            Assert.Equal("ViewNavi", (string)request["method_name"]);
            Assert.True((int)request["callback_port"] > 0);
            Assert.Equal(JObject.FromObject(new { workdirpath = Temp + "/work/dir", projectname = "MyProject", iconnumber = 12, projectpath = Temp + "/proj" }),
                         request["req_info"]);
            GuiCloses();
        }

        [Fact]
        public void ShowDialogNamesAFileWithThePositiveSizesWhileItIsPending()
        {
            // Height 0 is expected to be left out of the file, which holds only width=800.
            var request = Start("dialog App 800 0");
            Assert.Empty(request["input_files"]);
            string ifo = (string)request["ifo_filename"];
            Assert.Equal("width=800\n", File.ReadAllText(ifo));
            GuiCloses();
            // The file exists while the GUI is connected and is gone once the host has ended.
            Assert.False(File.Exists(ifo));
        }

        [Theory]
        [InlineData("call Reload データ", "{\"method_name\":\"Reload\",\"method_args\":[\"データ\"]}")]
        [InlineData("call Reinit", "{\"method_name\":\"Reinit\",\"method_args\":[]}")]
        public void CallSendsTheMethodAndItsArguments(string arguments, string expected)
        {
            // The non-ASCII argument must arrive unchanged, and a Call with no argument must send
            // an empty method_args array.
            StartGui();
            StartHost(arguments);
            Assert.Equal(expected, Gui.Next("request: "));
            GuiCloses();
        }

        [Theory]
        [InlineData(null, "GUIポート番号が特定できません")]
        [InlineData("0", "接続先ポート番号 0 が不適当です")]
        [InlineData("nothing listens", "websocket.Closed")]
        public void InitTellsTheHostOnceAndEndsWhenTheGuiCannotBeReached(string storedPort, string told)
        {
            // With a null storedPort no port file is written, so Proxy finds no stored GUI port.
            if (storedPort != null)
            {
                if (storedPort == "nothing listens")
                {
                    // Binding to port 0 and releasing it yields a port that very likely has
                    // nothing listening on it.
                    var unused = new TcpListener(IPAddress.Loopback, 0);
                    unused.Start();
                    storedPort = ((IPEndPoint)unused.LocalEndpoint).Port.ToString();
                    unused.Stop();
                }
                // Temp is the child's temp variable, so this is the port file GuiServer would
                // write.
                Directory.CreateDirectory(Path.Combine(Temp, "RENRIVANFramework"));
                File.WriteAllText(Path.Combine(Temp, "RENRIVANFramework", "gv3server.port.txt"), storedPort + "\n");
            }
            // No GUI is started here: the host must report one message, call WellerioExit and exit
            // with 0.
            StartHost("show App a.ifo");
            Assert.Equal(0, Host.ExitCode());
            Assert.Single(Host.Seen, line => line.StartsWith("PrtMessage: "));
            Assert.Contains(told, Host.Seen.Single(line => line.StartsWith("PrtMessage: ")));
            Assert.Contains("WellerioExit", Host.Seen);
        }
    }
}
