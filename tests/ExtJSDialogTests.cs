using System.IO;
using Xunit;

namespace RENRIVAN.Wellerio.JsonRPC.Tests
{
    // The example's ExtJSDialog subclass, shown in the GUI stand-in.
    public class ExtJSDialogTests : Session
    {
        [Fact]
        public void TheDialogAnswersCommandsUntilTheClosingOne()
        {
            var request = Start("extdialog MyGenus 640 480");
            Assert.Equal("MyGenus", (string)request["icon_name"]);
            // The sizes 640 and 480 come back as width= and height= lines in the file the request
            // names.
            Assert.Equal("width=640\nheight=480\n", File.ReadAllText((string)request["ifo_filename"]));
            Assert.Equal("[\"hello\",[\"a\",1]]", Ask("{\"method_name\":\"hello\",\"method_args\":[\"a\",1]}"));
            Assert.Equal("[\"again\",[]]", Ask("{\"method_name\":\"again\"}"));
            // EchoDialog returns false for "close", and the reply is then "false" instead of the
            // echoed pair.
            Assert.Equal("false", Ask("{\"method_name\":\"close\"}"));
            Assert.Equal(0, Host.ExitCode());
        }

        [Fact]
        public void AnEmptyGenusReturnsFalseAndSendsNothing()
        {
            StartGui();
            // The quoted empty argument gives EchoDialog an empty genus.
            StartHost("extdialog \"\" 640 480");
            Host.Next("False");
            Assert.Equal(0, Host.ExitCode());
            Gui.EndInput();
            Assert.Equal(0, Gui.ExitCode());
            Assert.DoesNotContain(Gui.Seen, line => line.StartsWith("request: "));
        }

        [Fact]
        public void AMessageThatIsNotJsonEndsTheDialog()
        {
            Start("extdialog MyGenus 0 0");
            Assert.StartsWith("\"fail to parse json message:", Ask("not json"));
            Assert.Equal(0, Host.ExitCode());
        }
    }
}
