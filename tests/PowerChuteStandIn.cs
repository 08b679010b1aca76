/*
 * Runs the PowerChuteWeb stub under mono as a child process on an OS-chosen loopback port. It is
 * given the fixed user, password and a temporary state file, whose status and runtime lines tests
 * rewrite through SetState while it runs. Dispose stops the process and deletes the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace MyUPSMonitor.Tests
{
    /// <summary>Runs stubs/PowerChuteWeb on a free loopback port with its own state file.</summary>
    sealed class PowerChuteStandIn : IDisposable
    {
        public const string User = "apc";
        public const string Password = "apc-secret";
        readonly Process process;
        readonly string stateFile = Path.GetTempFileName();

        public string URLBase { get; }

        public PowerChuteStandIn(string status, int runtime)
        {
            // The state file holds both lines before the stub is ever given its path.
            SetState(status, runtime);
            // Port 0 lets the OS pick a free port, and the probe is stopped so the stub can bind
            // that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            URLBase = "http://127.0.0.1:" + port;
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PowerChuteWeb.exe");
            process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port} {User} {Password} \"{stateFile}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the stub prints its first line, so a test starts only after the stub
            // has reported in.
            process.StandardOutput.ReadLine(); // "... listening on ..."
        }

        public void SetState(string status, int runtime)
        {
            File.WriteAllText(stateFile, "status=" + status + "\nruntime=" + runtime + "\n");
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
            File.Delete(stateFile);
        }
    }
}
