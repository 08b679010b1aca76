using System;

namespace MyUPSMonitor.Tests
{
    /// <summary>The tests' own settings: the SSH test account that stubs/linuxhost/setup.sh creates.</summary>
    static class TestSettings
    {
        public static string SshUser => Environment.GetEnvironmentVariable("UPS_TEST_SSH_USER") ?? "upstest";
        public static string SshPassword => Environment.GetEnvironmentVariable("UPS_TEST_SSH_PASSWORD") ?? "upstest-pw";
    }
}
