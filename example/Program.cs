// The start: does the VB6 host's part and no more. It creates the host's class (the stand-in
// prjWellerioActiveX.clsStart), the back end's server and a Proxy, as the host does through COM,
// then makes the Proxy call that its first argument names.
using System;
using System.Linq;
using System.Threading;
using RENRIVAN.Wellerio.JsonRPC;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args[0] == "extdialog")
            {
                var dialog = new EchoDialog(args[1]);
                Console.WriteLine(dialog.ShowDialog(int.Parse(args[2]), int.Parse(args[3])));
                return;
            }

            var host = new prjWellerioActiveX.clsStart();
            var handler = new RequestHandler();
            handler.Start(host);
            var proxy = new Proxy();
            proxy.Init(handler.GetLocalIP(), handler.GetLocalPort());

            switch (args[0])
            {
                case "show":
                case "edit":
                    // For each input file: FILE ARGNAME ROWS COLS NAMES TYPES, handed in as the VB host
                    // does (string[] and short[] inside object[]).
                    int count = (args.Length - 3) / 6;
                    var fileNames = new string[count];
                    var argNames = new string[count];
                    var rowNums = new int[count];
                    var colNums = new int[count];
                    var colNames = new object[count];
                    var colTypes = new object[count];
                    for (int i = 0; i < count; i++)
                    {
                        int at = 3 + i * 6;
                        fileNames[i] = args[at];
                        argNames[i] = args[at + 1];
                        rowNums[i] = int.Parse(args[at + 2]);
                        colNums[i] = int.Parse(args[at + 3]);
                        colNames[i] = args[at + 4].Split(',');
                        colTypes[i] = args[at + 5].Split(',').Select(short.Parse).ToArray();
                    }
                    if (args[0] == "show")
                    {
                        proxy.Show(args[1], args[2], fileNames, argNames, rowNums, colNums, colNames, colTypes);
                    }
                    else
                    {
                        proxy.Edit(args[1], args[2], fileNames, argNames, rowNums, colNums, colNames, colTypes);
                    }
                    break;
                case "datacube":
                    proxy.Datacube(args[1], args[2], int.Parse(args[3]), args[4]);
                    break;
                case "dialog":
                    proxy.ShowDialog(args[1], int.Parse(args[2]), int.Parse(args[3]));
                    break;
                case "call":
                    if (args.Length > 2)
                    {
                        proxy.Call(args[1], args[2]);
                    }
                    else
                    {
                        proxy.Call(args[1]);
                    }
                    break;
            }

            // As the host's event loop: runs until WellerioRun ends it, and every other end is the
            // library's (RequestHandler.Exit ends the process). After Run the host goes on and ends,
            // once the GUI connection that Terminate closes has had time to close: Mono may crash when
            // the process ends in the middle of that.
            host.Ran.WaitOne();
            Thread.Sleep(1000);
        }
    }

    // A C# dialog shown in the GUI: answers each command with what it was given, and closes on "close".
    public class EchoDialog : ExtJSDialog
    {
        private readonly string m_genus;

        public EchoDialog(string genus)
        {
            m_genus = genus;
        }

        public override string GetGenus()
        {
            return m_genus;
        }

        public override bool onRecvCmdFromGui(string methodName, object[] args, out object retval)
        {
            retval = new object[] { methodName, args };
            return methodName != "close";
        }
    }
}
