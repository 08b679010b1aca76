/*
 * Checks MyUPSAgent's three readings against a PowerChuteStandIn server set to a given status and
 * runtime. It also checks that a rejected login or a stopped server ends in AgentException and no
 * other exception type, and that the certificate callback's answer follows the SslPolicyErrors it
 * is given.
 */
using System.Net.Security;
using Xunit;

namespace MyUPSMonitor.Tests
{
    public class AgentPowerChuteWebTests
    {
        [Theory]
        [InlineData("On Line", 42, false)]
        [InlineData("On Battery", 7, true)]
        public void ReadsStatusRuntimeAndBatteryFromTheWebServer(string status, int runtime, bool onBattery)
        {
            using (PowerChuteStandIn server = new PowerChuteStandIn(status, runtime))
            {
                Assert.Equal(status, MyUPSAgent.GetStatus(server.URLBase, PowerChuteStandIn.User, PowerChuteStandIn.Password));
                Assert.Equal(runtime, MyUPSAgent.GetMinutesRemaining(server.URLBase, PowerChuteStandIn.User, PowerChuteStandIn.Password));
                Assert.Equal(onBattery, MyUPSAgent.IsOnBattery(server.URLBase, PowerChuteStandIn.User, PowerChuteStandIn.Password));
            }
        }

        [Fact]
        public void AWrongPasswordOrAMissingServerEndInAgentException()
        {
            string missingServer;
            using (PowerChuteStandIn server = new PowerChuteStandIn("On Line", 42))
            {
                AgentException wrongLogin = Assert.Throws<AgentException>(() => MyUPSAgent.GetStatus(server.URLBase, PowerChuteStandIn.User, "wrong"));
                Assert.Contains("Invalid Username or password", wrongLogin.Message);
                // The URL is kept past the using block, so the last call goes to a port whose
                // server has been disposed and must fail to connect.
                missingServer = server.URLBase;
            }
            Assert.Throws<AgentException>(() => MyUPSAgent.GetMinutesRemaining(missingServer, PowerChuteStandIn.User, PowerChuteStandIn.Password));
        }

        [Fact]
        public void AnHttpsServerIsTrustedOnlyWhenItsCertificateChecksOut()
        {
            // Sender, certificate and chain are all null, so each expected result rests on the
            // SslPolicyErrors argument alone.
            Assert.True(MyUPSAgent.ValidateServerCertificate(null, null, null, SslPolicyErrors.None));
            Assert.False(MyUPSAgent.ValidateServerCertificate(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
        }
    }
}
