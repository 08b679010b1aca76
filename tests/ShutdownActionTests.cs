using System.IO;
using Microsoft.Win32;
using Xunit;

namespace MyUPSMonitor.Tests
{
    public class ShutdownActionTests
    {
        const string Action = @"SOFTWARE\MyUPSMonitor\Agents\ups1\Actions\";
        static readonly string hostState = "/home/" + TestSettings.SshUser + "/host.state";

        static void NewLinuxHost(string more = "")
        {
            // The more argument adds lines after up=1, as the timeout test does with
            // shutdown=denied.
            File.WriteAllText(hostState, "ip=127.0.0.1\nmask=255.255.255.0\nmac=52:54:00:12:34:56\nup=1\n" + more);
        }

        [Fact]
        public void ShutsDownALinuxHostOverSSHAndKeepsItsAddressForTheWakeUp()
        {
            NewLinuxHost();
            using (PowerChuteStandIn server = new PowerChuteStandIn("On Battery", 4))
            {
                using (var agent = ServiceRun.NewAgent("ups1", server, 1, 1, 1))
                {
                    ServiceRun.NewAction(agent, "linux1", ("Type", "Unix-Linux"), ("Down", 5), ("Up", 20), ("TimeOut", 30),
                        ("HostName", "localhost"), ("UserID", TestSettings.SshUser), ("Password", TestSettings.SshPassword));
                }
                using (ServiceRun service = new ServiceRun())
                {
                    // The expected State joins ip, mask and mac from host.state with '/'.
                    ServiceRun.WaitFor(() => ServiceRun.StoredValue(Action + "linux1", "State") == "127.0.0.1/255.255.255.0/52:54:00:12:34:56", 30);
                    // up=0 in the host file shows that the shutdown reached the host.
                    Assert.Contains("up=0", File.ReadAllText(hostState));
                    Assert.Equal(1, service.Count("linux1: Shutdown conditions met."));
                    Assert.Equal(1, service.Count("linux1: Target stopped."));
                }
            }
            NewLinuxHost();
        }

        [Fact]
        public void AHostThatStaysUpOrDoesNotWakeUpTimesOut()
        {
            // With shutdown=denied and TimeOut 5 the host stays up, so the stop times out, yet
            // linux1 still gets its address saved.
            NewLinuxHost("shutdown=denied\n");
            using (PowerChuteStandIn server = new PowerChuteStandIn("On Battery", 4))
            {
                using (var agent = ServiceRun.NewAgent("ups1", server, 1, 1, 1))
                {
                    ServiceRun.NewAction(agent, "linux1", ("Type", "Unix-Linux"), ("Down", 5), ("Up", 20), ("TimeOut", 5),
                        ("HostName", "localhost"), ("UserID", TestSettings.SshUser), ("Password", TestSettings.SshPassword));
                    // linux2 starts with a State already stored, as after an earlier shutdown, and
                    // with a wrong password.
                    ServiceRun.NewAction(agent, "linux2", ("Type", "Unix-Linux"), ("Down", 0), ("Up", 0), ("TimeOut", 5),
                        ("HostName", "localhost"), ("UserID", TestSettings.SshUser), ("Password", "wrong"),
                        ("State", "127.0.0.1/255.255.255.255/52:54:00:12:34:57"));
                }
                using (ServiceRun service = new ServiceRun())
                {
                    ServiceRun.WaitFor(() => ServiceRun.StoredValue(Action + "linux1", "State") == "127.0.0.1/255.255.255.0/52:54:00:12:34:56", 30);
                    Assert.Equal(1, service.Count("linux1: Target timed out stopping."));
                    Assert.Contains("up=1", File.ReadAllText(hostState));
                }
                // The first service was stopped by its Dispose. A second run on line finds the
                // registry as the first run left it.
                server.SetState("On Line", 30);
                using (ServiceRun service = new ServiceRun())
                {
                    // linux2's host never answers after the wake-up packet
                    ServiceRun.WaitFor(() => ServiceRun.StoredValue(Action + "linux2", "State") == "", 30);
                    Assert.Equal(1, service.Count("linux2: Target timed out starting."));
                }
            }
            NewLinuxHost();
        }

        [Fact]
        public void AWrongSSHPasswordOrHostKeyIsLoggedAndLeavesTheHostUp()
        {
            NewLinuxHost();
            using (PowerChuteStandIn server = new PowerChuteStandIn("On Battery", 4))
            {
                using (var agent = ServiceRun.NewAgent("ups1", server, 1, 1, 1))
                {
                    ServiceRun.NewAction(agent, "linux1", ("Type", "Unix-Linux"), ("Down", 5), ("Up", 20), ("TimeOut", 30),
                        ("HostName", "localhost"), ("UserID", TestSettings.SshUser), ("Password", "wrong"));
                }
                using (ServiceRun service = new ServiceRun())
                {
                    // The failed login is logged once, no address is saved, and the host stays up.
                    ServiceRun.WaitFor(() => service.Count("Error executing SSH command on localhost.") == 1, 30);
                    ServiceRun.WaitFor(() => ServiceRun.StoredValue(Action + "linux1", "State") == "", 30);
                    Assert.Contains("up=1", File.ReadAllText(hostState));
                }

                // the host's key is not the one met at the first connection: the password is not sent to it
                using (var agent = ServiceRun.NewAgent("ups1", server, 1, 1, 1))
                {
                    ServiceRun.NewAction(agent, "linux1", ("Type", "Unix-Linux"), ("Down", 5), ("Up", 20), ("TimeOut", 30),
                        ("HostName", "localhost"), ("UserID", TestSettings.SshUser), ("Password", TestSettings.SshPassword));
                }
                // The mismatching key goes under HKCU, which NewAgent's wipe of HKLM does not
                // reach, so the finally block removes it for later tests.
                using (RegistryKey knownKeys = Registry.CurrentUser.CreateSubKey(@"Software\WinSCP\SshHostKeys"))
                {
                    knownKeys.SetValue("localhost:22", "ssh-ed25519 another-key");
                    knownKeys.Flush();
                    try
                    {
                        using (ServiceRun service = new ServiceRun())
                        {
                            // With a mismatching stored key the connection fails with the same
                            // logged error, and the host is not shut down.
                            ServiceRun.WaitFor(() => service.Count("Error executing SSH command on localhost.") == 1, 30);
                            Assert.Contains("up=1", File.ReadAllText(hostState));
                        }
                    }
                    finally
                    {
                        knownKeys.DeleteValue("localhost:22");
                        knownKeys.Flush();
                    }
                }
            }
        }
    }
}
