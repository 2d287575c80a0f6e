using System;
using System.Runtime.InteropServices;

// The tests share one set of test servers (tests/servers/start) and the process environment that
// OpenSSL reads, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class TestServers
{
    // OpenSSL reads SSL_CERT_FILE from the C library's environment, which Environment.SetEnvironmentVariable does not reach.
    [DllImport("libc")] internal static extern int setenv(string name, string value, int overwrite);
    internal static readonly string Servers = Environment.GetEnvironmentVariable("MAILLIB_SRV") ?? "/tmp/maillib-servers";
    internal static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N")[..8];
}
