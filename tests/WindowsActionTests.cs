/*
 * Tests the Windows and Service actions against host files in ServiceRun.WmiHosts, the folder the
 * service is given as WMI_STANDIN_HOSTS. Each file is named after a host and holds its address,
 * subnet, MAC, Up=1 and one service marked Running. The tests run the service on battery, then
 * read back the file, the action's stored State and the event log.
 */
using System;
using System.IO;
using Xunit;

namespace MyUPSMonitor.Tests
{
    public class WindowsActionTests
    {
        const string Action = @"SOFTWARE\MyUPSMonitor\Agents\ups1\Actions\";

        static string NewWindowsHost(string host, string service)
        {
            // The file is named after the host as an action's HostName gives it, and the path is
            // returned so a test can read the file back.
            string file = Path.Combine(ServiceRun.WmiHosts, host);
            File.WriteAllText(file, "IPAddress=127.0.0.1\nIPSubnet=255.0.0.0\nMACAddress=52:54:00:AA:BB:CC\nUp=1\nService." + service + "=Running\n");
            return file;
        }

        [Fact]
        public void ShutsDownAWindowsHostThroughWMIAndKeepsItsAddressForTheWakeUp()
        {
            string host = NewWindowsHost("localhost", "Spooler");
            using (PowerChuteStandIn server = new PowerChuteStandIn("On Battery", 4))
            {
                using (var agent = ServiceRun.NewAgent("ups1", server, 1, 1, 1))
                {
                    ServiceRun.NewAction(agent, "win1", ("Type", "Windows"), ("Down", 5), ("Up", 20), ("TimeOut", 30),
                        ("HostName", "localhost"), ("UserID", "administrator"), ("Password", "secret"));
                }
                using (ServiceRun service = new ServiceRun())
                {
                    // State is the IPAddress, IPSubnet and MACAddress of the host file joined with
                    // '/'.
                    ServiceRun.WaitFor(() => ServiceRun.StoredValue(Action + "win1", "State") == "127.0.0.1/255.0.0.0/52:54:00:AA:BB:CC", 30);
                    Assert.Contains("Up=0", File.ReadAllText(host));
                    Assert.Equal(1, service.Count("win1: Shutting down target."));
                    Assert.Equal(1, service.Count("win1: Target stopped."));
                }
            }
        }

        [Fact]
        public void StopsALocalServiceOnBatteryAndStartsItAgainBackOnLine()
        {
            string host = NewWindowsHost("localhost", "Spooler");
            using (PowerChuteStandIn server = new PowerChuteStandIn("On Battery", 4))
            {
                // RefreshOnLine and RefreshOffLine are 0 here. The Service action gets no host
                // name or credentials, only the service name.
                using (var agent = ServiceRun.NewAgent("ups1", server, 1, 0, 0))
                {
                    ServiceRun.NewAction(agent, "svc1", ("Type", "Service"), ("Down", 5), ("Up", 20), ("TimeOut", 30), ("Service", "Spooler"));
                }
                using (ServiceRun service = new ServiceRun())
                {
                    // On battery the service is marked Stopped in the host file, and State records
                    // Stopped.
                    ServiceRun.WaitFor(() => ServiceRun.StoredValue(Action + "svc1", "State") == "Stopped", 30);
                    Assert.Contains("Service.Spooler=Stopped", File.ReadAllText(host));

                    // Back on line the service is started again and State is cleared to empty.
                    server.SetState("On Line", 30);
                    ServiceRun.WaitFor(() => ServiceRun.StoredValue(Action + "svc1", "State") == "", 30);
                    Assert.Contains("Service.Spooler=Running", File.ReadAllText(host));
                    Assert.Equal(1, service.Count("svc1: Service Spooler on host localhost is Running."));
                }
            }
        }

        [Fact]
        public void AHostOrServiceThatCannotBeReachedIsLogged()
        {
            NewWindowsHost("localhost", "Spooler");
            using (PowerChuteStandIn server = new PowerChuteStandIn("On Battery", 4))
            {
                using (var agent = ServiceRun.NewAgent("ups1", server, 1, 1, 1))
                {
                    // win1 names this machine, for which the test writes no host file (only
                    // localhost has one). win2 uses a name under .invalid, which never resolves.
                    // svc1 names a service that is missing from the host file.
                    ServiceRun.NewAction(agent, "win1", ("Type", "Windows"), ("Down", 5), ("Up", 20), ("TimeOut", 30),
                        ("HostName", Environment.MachineName), ("UserID", "administrator"), ("Password", "secret"));
                    ServiceRun.NewAction(agent, "win2", ("Type", "Windows"), ("Down", 5), ("Up", 20), ("TimeOut", 30),
                        ("HostName", "no-such-host.invalid"), ("UserID", "administrator"), ("Password", "secret"));
                    ServiceRun.NewAction(agent, "svc1", ("Type", "Service"), ("Down", 5), ("Up", 20), ("TimeOut", 30), ("Service", "NoSuchService"));
                }
                using (ServiceRun service = new ServiceRun())
                {
                    ServiceRun.WaitFor(() => service.Count("win1: Can not communicate with the target.") == 1, 30);
                    ServiceRun.WaitFor(() => service.Count("win2: Can not communicate with the target.") == 1, 30);
                    // svc1's State ends empty after the failed query.
                    ServiceRun.WaitFor(() => ServiceRun.StoredValue(Action + "svc1", "State") == "", 30);
                    Assert.Equal(1, service.Count("svc1: Can not query service NoSuchService on host localhost."));
                    // None of the three failures stops the service process.
                    Assert.True(service.Running);
                }
            }
        }
    }
}
