using WinSCP;
using Xunit;

namespace MyUPSMonitor.Tests
{
    public class WinSCPTests
    {
        [Fact]
        public void ExecuteCommandReturnsOutputAndErrorOfTheRemoteCommand()
        {
            SessionOptions options = new SessionOptions
            {
                Protocol = Protocol.Scp,
                HostName = "localhost",
                UserName = TestSettings.SshUser,
                Password = TestSettings.SshPassword,
                GiveUpSecurityAndAcceptAnySshHostKey = true
            };
            using (Session session = new Session())
            {
                session.Open(options);

                CommandExecutionResult ok = session.ExecuteCommand("echo first; echo second");
                Assert.True(ok.IsSuccess);
                Assert.Equal("first\nsecond", ok.Output);

                CommandExecutionResult failed = session.ExecuteCommand("echo broken >&2; exit 3");
                Assert.False(failed.IsSuccess);
                Assert.Equal("broken", failed.ErrorOutput);
            }
        }
    }
}
