using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MyUPSMonitor.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void PollsTheAgentHonoursRefreshOnLineAndStopsPausesAndContinues()
        {
            using (PowerChuteStandIn server = new PowerChuteStandIn("On Battery", 0))
            {
                // on battery with RefreshOffLine 0 the poll comes again after runtime x TimeFactor x 4 + 2 s;
                // on line it waits RefreshOnLine minutes, also with no TimeFactor stored
                using (var agent = ServiceRun.NewAgent("ups1", server, 1, 1, 0))
                {
                    // Removes the TimeFactor that NewAgent wrote, then flushes, so the service
                    // finds the agent without that value.
                    agent.DeleteValue("TimeFactor");
                    agent.Flush();
                }
                using (ServiceRun service = new ServiceRun())
                {
                    ServiceRun.WaitFor(() => service.Count("ups1 UPS checked, running on Battery runtime remainig: 0") > 0, 20);
                    server.SetState("On Line", 0);
                    ServiceRun.WaitFor(() => service.Count("ups1 UPS checked, State is On Line, runtime remainig: 0") > 0, 10);
                    // RefreshOnLine is 1 minute, so no second On Line check may be logged within
                    // these 8 s.
                    Thread.Sleep(8000);
                    Assert.Equal(1, service.Count("State is On Line"));

                    service.Signal("USR1"); // pause: the polling thread ends
                    Thread.Sleep(1000);
                    // The entries are counted a second after the pause and again three seconds
                    // later. An unchanged count shows that no polling happened.
                    int entries = service.Log().Length;
                    Thread.Sleep(3000);
                    Assert.Equal(entries, service.Log().Length);

                    service.Signal("USR2"); // continue: a new polling thread checks at once
                    ServiceRun.WaitFor(() => service.Count("State is On Line") == 2, 10);

                    service.Signal("TERM");
                    ServiceRun.WaitFor(() => !service.Running, 10);
                }
            }
        }

        [Fact]
        public void WakesAStoppedHostByWakeOnLanWhenBackOnLine()
        {
            // Port 9 on every address is bound before the service starts, so the packet finds a
            // listener.
            using (UdpClient wakeListener = new UdpClient(new IPEndPoint(IPAddress.Any, 9)))
            using (PowerChuteStandIn server = new PowerChuteStandIn("On Line", 30))
            {
                Task<UdpReceiveResult> packet = wakeListener.ReceiveAsync();
                using (var agent = ServiceRun.NewAgent("ups1", server, 1, 1, 1))
                {
                    ServiceRun.NewAction(agent, "linux1", ("Type", "Unix-Linux"), ("Down", 5), ("Up", 20), ("TimeOut", 30),
                        ("HostName", "localhost"), ("UserID", TestSettings.SshUser), ("Password", TestSettings.SshPassword),
                        ("State", "127.0.0.1/255.0.0.0/52:54:00:AB:CD:EF")); // sent to the broadcast address 127.255.255.255
                }
                using (ServiceRun service = new ServiceRun())
                {
                    Assert.True(packet.Wait(20000), "no Wake-on-LAN packet");
                    byte[] mac = { 0x52, 0x54, 0x00, 0xAB, 0xCD, 0xEF };
                    // A magic packet is six 0xFF bytes followed by the MAC sixteen times, 6 + 16 ×
                    // 6 = 102 bytes, so only the first 102 received bytes are compared.
                    byte[] expected = Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(m => m)).ToArray();
                    Assert.Equal(expected, packet.Result.Buffer.Take(102).ToArray());

                    // An empty State shows the service cleared the stored address after the
                    // wake-up.
                    ServiceRun.WaitFor(() => ServiceRun.StoredValue(@"SOFTWARE\MyUPSMonitor\Agents\ups1\Actions\linux1", "State") == "", 20);
                    Assert.Equal(1, service.Count("linux1: Communication established with target."));
                }
            }
        }
    }
}
