// Stand-in for the VB6 host's ActiveX class prjWellerioActiveX.clsStart, which is not rebuilt here:
// only the members that RequestHandler invokes, each printing or doing what it is asked.
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace prjWellerioActiveX
{
    public class clsStart
    {
        // Set by WellerioRun, where the host's event loop ends and the host goes on to its update.
        public readonly ManualResetEvent Ran = new ManualResetEvent(false);

        public void WellerioRun()
        {
            Console.WriteLine("WellerioRun");
            Ran.Set();
        }

        public void WellerioExit()
        {
            Console.WriteLine("WellerioExit");
        }

        public void PrtMessage(string message)
        {
            Console.WriteLine("PrtMessage: " + message);
        }

        public string CreateTempDir()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }

        public string DeleteTempDir(string path)
        {
            Directory.Delete(path, true);
            return path;
        }

        // As VB's CallByName: calls this object's own public method of that name.
        public object CallActiveXMethod(string methodName, object[] args)
        {
            return GetType().InvokeMember(methodName, BindingFlags.InvokeMethod, null, this, args);
        }
    }
}
