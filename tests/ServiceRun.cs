/*
 * Starts MyUPSMonitor.exe under mono-service and lets tests configure and watch it. Tests first
 * write an agent and its actions with NewAgent and NewAction, which flush to Mono's registry files
 * under RegistryRoot. Then they construct a ServiceRun, whose process gets the same
 * MONO_REGISTRY_PATH. While it runs, tests poll with WaitFor on Count, Log or StoredValue, and
 * they send Unix signals to the pid read from the lock file. Dispose ends the run with TERM. Every
 * test shares the registry root, the WmiHosts folder and agent ups1, so tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyUPSMonitor.Tests
{
    /// <summary>
    /// The service as a user runs it: MyUPSMonitor.exe under mono-service, its registry (Mono's files,
    /// MONO_REGISTRY_PATH) shared with this test process, its event log in a folder of its own.
    /// </summary>
    sealed class ServiceRun : IDisposable
    {
        public static readonly string RegistryRoot = Path.Combine(Path.GetTempPath(), "ups-tests-registry-" + Process.GetCurrentProcess().Id);
        public static readonly string WmiHosts = Path.Combine(Path.GetTempPath(), "ups-tests-wmi-hosts-" + Process.GetCurrentProcess().Id);
        static readonly string binDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";

        static ServiceRun()
        {
            // Mono reads MONO_REGISTRY_PATH on the first registry access of this process.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryRoot);
            Directory.CreateDirectory(WmiHosts);
        }

        /// <summary>
        /// A fresh folder for each run holds its lock file and its event log, so Log sees only this
        /// run's messages.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "ups-service-" + Guid.NewGuid().ToString("N"));
        readonly int pid;

        public ServiceRun()
        {
            Directory.CreateDirectory(Path.Combine(folder, "eventlog"));
            ProcessStartInfo start = new ProcessStartInfo("mono-service", $"-l:\"{folder}/service.lock\" \"{binDir}MyUPSMonitor.exe\"") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryRoot;
            start.EnvironmentVariables["WMI_STANDIN_HOSTS"] = WmiHosts;
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + folder + "/eventlog";
            Process.Start(start).WaitForExit();
            // Waits up to 10 s for a non-empty lock file, since an empty one would make int.Parse
            // throw.
            WaitFor(() => File.Exists(folder + "/service.lock") && File.ReadAllText(folder + "/service.lock").Trim().Length > 0, 10);
            pid = int.Parse(File.ReadAllText(folder + "/service.lock").Trim());
        }

        /// <summary>An empty MyUPSMonitor registry with one agent on the stand-in, as the helper app saves it.</summary>
        public static RegistryKey NewAgent(string agent, PowerChuteStandIn server, int timeFactor, int refreshOnLine, int refreshOffLine)
        {
            // Creating the key first keeps DeleteSubKeyTree from throwing on a missing key. The
            // delete then drops every agent and action left by earlier tests.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\MyUPSMonitor").Close();
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\MyUPSMonitor");
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\MyUPSMonitor\Agents\" + agent);
            key.SetValue("DLLPath", binDir + "AgentPowerChuteWeb.dll", RegistryValueKind.ExpandString);
            key.SetValue("AgentClass", "MyUPSMonitor.MyUPSAgent");
            key.SetValue("GetRemainingFunction", "GetMinutesRemaining");
            key.SetValue("GetStatusFunction", "GetStatus");
            key.SetValue("IsOnBatteryFunction", "IsOnBattery");
            key.SetValue("TimeFactor", timeFactor, RegistryValueKind.DWord);
            key.SetValue("RefreshOnLine", refreshOnLine, RegistryValueKind.DWord);
            key.SetValue("RefreshOffLine", refreshOffLine, RegistryValueKind.DWord);
            key.SetValue("URLBase", server.URLBase);
            key.SetValue("UserName", PowerChuteStandIn.User);
            key.SetValue("Password", EncryptPassword(PowerChuteStandIn.Password));
            key.CreateSubKey("Actions").Flush();
            // Flushing writes the values to Mono's files, where the separately started service
            // process can read them. The key is returned open for NewAction, and the caller
            // disposes it.
            key.Flush();
            return key;
        }

        /// <summary>An action of the agent, its values written and flushed to Mono's registry files.</summary>
        public static void NewAction(RegistryKey agent, string action, params (string Name, object Value)[] values)
        {
            RegistryKey key = agent.CreateSubKey(@"Actions\" + action);
            foreach (var value in values)
            {
                // Only a value named Password is encoded. Other values are stored as given, so an
                // int becomes a DWord and a string a string value.
                key.SetValue(value.Name, value.Name == "Password" ? EncryptPassword((string)value.Value) : value.Value);
            }
            key.Flush();
            key.Close();
        }

        /// <summary>The helper app's own password encoding (Form1.encryptPassword).</summary>
        public static byte[] EncryptPassword(string clearText)
        {
            Type form = typeof(SmartUPSHelperApp.Form1);
            // GetUninitializedObject creates the form without running any of its constructor code,
            // and then the non-public method is invoked on it by reflection.
            object uninitialized = FormatterServices.GetUninitializedObject(form);
            return (byte[])form.GetMethod("encryptPassword", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(uninitialized, new object[] { clearText });
        }

        /// <summary>A value as the service wrote it to Mono's registry files.</summary>
        public static string StoredValue(string keyPath, string name)
        {
            string file = Path.Combine(RegistryRoot, "LocalMachine", keyPath.Replace('\\', '/').ToLowerInvariant(), "values.xml");
            if (!File.Exists(file))
            {
                return null;
            }
            XElement value = XDocument.Load(file).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name);
            return value == null ? null : value.Value;
        }

        /// <summary>The event log's messages, oldest first.</summary>
        public string[] Log()
        {
            string dir = Path.Combine(folder, "eventlog", "Application");
            if (!Directory.Exists(dir))
            {
                return new string[0];
            }
            // Each message is one numbered .log file. Sorting on the number puts 10.log after
            // 9.log. The text kept is every line after the ReplacementStrings line, or empty if
            // there is no such line.
            return Directory.GetFiles(dir, "*.log")
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
                .Select(f => string.Join("\n", File.ReadAllLines(f).SkipWhile(l => !l.StartsWith("ReplacementStrings")).Skip(1)))
                .ToArray();
        }

        /// <summary>
        /// Matches the text anywhere in a message, so a fragment such as State is On Line counts
        /// every full message that contains it.
        /// </summary>
        public int Count(string text) => Log().Count(m => m.Contains(text));

        public void Signal(string signal)
        {
            Process.Start("kill", "-" + signal + " " + pid).WaitForExit();
        }

        /// <summary>
        /// Checks the condition at least once, then every 200 ms. Once the deadline has passed with
        /// the condition still false, the Assert fails the test.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out after " + seconds + " s");
                Thread.Sleep(200);
            }
        }

        /// <summary>Whether the service process is alive (not gone, not a zombie left to init).</summary>
        public bool Running
        {
            get
            {
                string stat = "/proc/" + pid + "/stat";
                // A stat line holds the pid, the command in parentheses, then a state letter. For
                // example, 1234 (mono) S ... splits after ')' into ' S ...', giving S. Z marks a
                // zombie, and a missing file means the process is gone.
                return File.Exists(stat) && File.ReadAllText(stat).Split(')')[1].Trim()[0] != 'Z';
            }
        }

        public void Dispose()
        {
            // A test that already stopped the service skips this step. Otherwise TERM is sent and
            // the stop is awaited for up to 10 s.
            if (Running)
            {
                Signal("TERM");
                WaitFor(() => !Running, 10);
            }
        }
    }
}
