/*
 * Starts AppWire with dotnet as a child process and acts as the UI end of its connection. Requests
 * go in as JSON lines on standard input. Answers come back as JSON lines on standard output and
 * are queued for Receive. Standard error is gathered as the log. Dispose closes the input, which
 * ends AppWire's request loop, and kills the process if it lingers.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Torritix.SupportAssist.Client.AppWire.Tests
{
    /// <summary>
    /// AppWire started as the UI starts it, with the test as the UI end of the connection.
    /// </summary>
    internal sealed class AppWireProcess : IDisposable
    {
        private readonly Process process = new Process();

        private readonly BlockingCollection<string> answers = new BlockingCollection<string>();

        private readonly StringBuilder log = new StringBuilder();

        public AppWireProcess(string launchValues, string uiName = AppServiceConstants.SupportAssistUIName, params (string Name, string Value)[] environment)
        {
            process.StartInfo = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // OfType drops a null UI name, so AppWire then gets only the DLL, the launch values
            // and the version.
            foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "AppWire.dll"), launchValues, "5.0.0.0", uiName }.OfType<string>())
            {
                process.StartInfo.ArgumentList.Add(argument);
            }

            // Package.Current throws without this variable, so every run gets a package identity.
            process.StartInfo.Environment["PACKAGE_FAMILY_NAME"] = AppServiceConstants.AppxPackageFamilyName;
            foreach (var (name, value) in environment)
            {
                process.StartInfo.Environment[name] = value;
            }

            process.OutputDataReceived += (sender, e) =>
            {
                // Null data marks the end of AppWire's output; completing the queue makes a
                // waiting TryTake return false at once instead of after its timeout.
                if (e.Data == null)
                {
                    answers.CompleteAdding();
                }
                else
                {
                    answers.Add(e.Data);
                }
            };
            // The handler runs on a different thread from the one that calls WaitForExit, hence
            // the lock.
            process.ErrorDataReceived += (sender, e) => { lock (log) log.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public void Send(string key, string value)
        {
            process.StandardInput.WriteLine(JsonSerializer.Serialize(new Dictionary<string, string> { { key, value } }));
        }

        public KeyValuePair<string, string> Receive()
        {
            Assert.True(answers.TryTake(out var line, TimeSpan.FromSeconds(60)), "AppWire gave no answer");
            // Each message AppWire sends holds one key, so Single is expected to pass.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(line).Single();
        }

        /// <summary>
        /// Waits for AppWire to end by itself and gives what it logged.
        /// </summary>
        public string WaitForExit()
        {
            Assert.True(process.WaitForExit(60000), "AppWire did not end");
            // The timed wait does not wait for redirected output to drain; this untimed call does,
            // so the log is complete.
            process.WaitForExit();
            lock (log)
            {
                return log.ToString();
            }
        }

        public void Dispose()
        {
            // End of input ends AppWire's request-reading thread, which lets it exit.
            process.StandardInput.Close();
            if (!process.WaitForExit(10000))
            {
                process.Kill();
            }

            process.Dispose();
        }

        /// <summary>
        /// An HTTP address on this machine where nothing listens yet.
        /// </summary>
        public static string FreeLoopbackUrl()
        {
            // Port 0 lets the system pick an unused port; the probe is stopped so HttpListener can
            // bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            return url;
        }

        public static HttpListener Listen(string url)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            return listener;
        }
    }
}
