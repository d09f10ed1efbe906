using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit.Sdk;

namespace RENRIVAN.Wellerio.JsonRPC.Tests
{
    // Example.exe or GuiServer.exe run under Mono as a child process, with temp set to the test's own
    // folder; its output is read line by line, and it is ended by its own process id if it outlives
    // the test.
    public sealed class Child : IDisposable
    {
        private const int TimeLimit = 20000;
        private readonly Process m_process;
        private readonly BlockingCollection<string> m_lines = new BlockingCollection<string>();
        public readonly List<string> Seen = new List<string>();

        public Child(string tempDir, string exe, string arguments)
        {
            var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + " " + arguments)
            {
                WorkingDirectory = tempDir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            info.EnvironmentVariables["temp"] = tempDir;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            m_process = Process.Start(info);
            m_process.OutputDataReceived += (sender, e) => { if (e.Data != null) m_lines.Add(e.Data); };
            m_process.ErrorDataReceived += (sender, e) => { if (e.Data != null) m_lines.Add(e.Data); };
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();
        }

        // Waits for the next line that starts with prefix, and returns the rest of it.
        public string Next(string prefix)
        {
            string line;
            while (m_lines.TryTake(out line, TimeLimit))
            {
                Seen.Add(line);
                if (line.StartsWith(prefix)) { return line.Substring(prefix.Length); }
            }
            throw new XunitException("no line '" + prefix + "' came; seen:\n" + string.Join("\n", Seen));
        }

        public void Send(string line)
        {
            m_process.StandardInput.WriteLine(line);
            m_process.StandardInput.Flush();
        }

        public void EndInput()
        {
            m_process.StandardInput.Close();
        }

        public int ExitCode()
        {
            if (!m_process.WaitForExit(TimeLimit))
            {
                throw new XunitException("still running; seen:\n" + string.Join("\n", Seen));
            }
            m_process.WaitForExit();
            string line;
            while (m_lines.TryTake(out line)) { Seen.Add(line); }
            return m_process.ExitCode;
        }

        public void Dispose()
        {
            if (!m_process.HasExited) { m_process.Kill(); }
        }
    }

    // The GUI stand-in and the example, as the README starts them, in a folder of the test's own.
    public abstract class Session : IDisposable
    {
        protected readonly string Temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        protected Child Gui;
        protected Child Host;

        protected void StartGui()
        {
            Gui = new Child(Temp, "GuiServer.exe", "");
            Gui.Next("listening: ");
        }

        protected void StartHost(string arguments)
        {
            Host = new Child(Temp, "Example.exe", arguments);
        }

        // Starts both; returns the first request that reaches the GUI.
        protected JObject Start(string arguments)
        {
            StartGui();
            StartHost(arguments);
            return JObject.Parse(Gui.Next("request: "));
        }

        protected string Ask(string message)
        {
            Gui.Send(message);
            return Gui.Next("reply: ");
        }

        public void Dispose()
        {
            Gui?.Dispose();
            Host?.Dispose();
            Directory.Delete(Temp, true);
        }
    }
}
