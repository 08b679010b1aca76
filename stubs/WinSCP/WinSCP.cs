// Replacement for WinSCP's .NET assembly (WinSCPnet.dll), which NuGet does not serve and which drives
// WinSCP.exe, a Windows program. Only the members that MyUPSMonitor's executeSSH uses are here; the
// work is done for real over SSH by NuGet's SSH.NET: password login on port 22, one command per call.
// A host's key is kept in the user's registry (Software\WinSCP\SshHostKeys) when AcceptNew first meets
// it; a key that differs from the kept one is refused.
using System;
using Microsoft.Win32;
using Renci.SshNet;

namespace WinSCP
{
    public enum Protocol
    {
        Sftp,
        Scp
    }

    public enum SshHostKeyPolicy
    {
        Check,
        AcceptNew
    }

    public sealed class SessionOptions
    {
        public Protocol Protocol { get; set; }
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public SshHostKeyPolicy SshHostKeyPolicy { get; set; }
    }

    public sealed class CommandExecutionResult
    {
        public bool IsSuccess { get; internal set; }
        public string Output { get; internal set; }
        public string ErrorOutput { get; internal set; }
    }

    public sealed class Session : IDisposable
    {
        private SshClient client;

        public void Open(SessionOptions sessionOptions)
        {
            client = new SshClient(sessionOptions.HostName, 22, sessionOptions.UserName, sessionOptions.Password);
            client.HostKeyReceived += (sender, e) => e.CanTrust = TrustHostKey(sessionOptions, e.HostKeyName + " " + e.FingerPrintSHA256);
            client.Connect();
        }

        // one key for all sessions of the process: under Mono, closing a key breaks other threads' open
        // objects for the same key
        private static readonly object knownKeysLock = new object();
        private static RegistryKey knownKeys;

        private static bool TrustHostKey(SessionOptions sessionOptions, string hostKey)
        {
            lock (knownKeysLock)
            {
                if (knownKeys == null)
                {
                    knownKeys = Registry.CurrentUser.CreateSubKey(@"Software\WinSCP\SshHostKeys");
                }
                string host = sessionOptions.HostName + ":22";
                string knownKey = (string)knownKeys.GetValue(host);
                if (knownKey == null && sessionOptions.SshHostKeyPolicy == SshHostKeyPolicy.AcceptNew)
                {
                    knownKeys.SetValue(host, hostKey);
                    knownKeys.Flush();
                    return true;
                }
                return hostKey == knownKey;
            }
        }

        public CommandExecutionResult ExecuteCommand(string command)
        {
            if (client == null || !client.IsConnected)
            {
                throw new InvalidOperationException("Session is not opened");
            }
            using (SshCommand sshCommand = client.CreateCommand(command))
            {
                sshCommand.Execute();
                return new CommandExecutionResult
                {
                    IsSuccess = sshCommand.ExitStatus == 0,
                    Output = TrimLastLineBreak(sshCommand.Result),
                    ErrorOutput = TrimLastLineBreak(sshCommand.Error)
                };
            }
        }

        private static string TrimLastLineBreak(string text)
        {
            if (text.EndsWith("\n"))
            {
                text = text.Substring(0, text.Length - 1);
            }
            if (text.EndsWith("\r"))
            {
                text = text.Substring(0, text.Length - 1);
            }
            return text;
        }

        public void Dispose()
        {
            if (client != null)
            {
                client.Dispose();
                client = null;
            }
        }
    }
}
