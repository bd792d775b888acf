/*
 * Built once by xUnit for the whole test collection and disposed after its last test; Clear
 * empties the profile between tests while the temporary root and the server stay up.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SelraRix.FloatTray.Tests
{
    // Keeps every test out of the real profile (on Mono LocalApplicationData follows XDG_DATA_HOME)
    // and points LicenseClient at the refusing licence-server stand-in on a loopback port.
    public sealed class Profile : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "FloatTray.Tests." + Guid.NewGuid().ToString("N"));
        readonly HttpListener server;

        public Profile()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
            // Binding port 0 lets the OS pick a free port; the probe is stopped so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string prefix = "http://127.0.0.1:" + port + "/api/desktop/";
            server = LicenseServer.Program.Start(prefix);
            // Serve blocks, so it runs on a background thread that cannot keep the test process
            // alive; closing the listener in Dispose makes GetContext throw and the loop return.
            new Thread(() => LicenseServer.Program.Serve(server)) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("FLOATTRAY_LICENSE_API", prefix);
        }

        public static void Clear()
        {
            if (Directory.Exists(AppPaths.LocalRoot)) Directory.Delete(AppPaths.LocalRoot, true);
        }

        public void Dispose()
        {
            server.Close();
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    [CollectionDefinition("Profile")]
    public sealed class ProfileCollection : ICollectionFixture<Profile> { }
}
