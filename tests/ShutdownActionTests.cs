using System.IO;
using Xunit;

namespace MyUPSMonitor.Tests
{
    public class ShutdownActionTests
    {
        const string Action = @"SOFTWARE\MyUPSMonitor\Agents\ups1\Actions\";
        static readonly string hostState = "/home/" + TestSettings.SshUser + "/host.state";

        static void NewLinuxHost()
        {
            File.WriteAllText(hostState, "ip=127.0.0.1\nmask=255.255.255.0\nmac=52:54:00:12:34:56\nup=1\n");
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
                    ServiceRun.WaitFor(() => ServiceRun.StoredValue(Action + "linux1", "State") == "127.0.0.1/255.255.255.0/52:54:00:12:34:56", 30);
                    Assert.Contains("up=0", File.ReadAllText(hostState));
                    Assert.Equal(1, service.Count("linux1: Shutdown conditions met."));
                    Assert.Equal(1, service.Count("linux1: Target stopped."));
                }
            }
            NewLinuxHost();
        }

        [Fact]
        public void AWrongSSHPasswordIsLoggedAndLeavesTheStateEmpty()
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
                    ServiceRun.WaitFor(() => service.Count("Error executing SSH command on localhost.") == 1, 30);
                    ServiceRun.WaitFor(() => ServiceRun.StoredValue(Action + "linux1", "State") == "", 30);
                    Assert.Contains("up=1", File.ReadAllText(hostState));
                }
            }
        }
    }
}
