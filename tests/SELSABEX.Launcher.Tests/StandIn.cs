/*
 * Gives each test its own backend, account and data folder, naming them from new GUIDs so runs do
 * not collide. Every account uses the same Password and Answer, which the tests type back in.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using _i.Backend;
using Stubs;

namespace SELSABEX.Launcher.Tests
{
    // Starts the backend stand-in in-process on a free loopback port, and makes accounts on it.
    internal static class StandIn
    {
        internal const string Password = "mat-khau-123";
        internal const string Answer = "con meo mimi";

        internal static BackendStub Start(long sequence = 1)
        {
            // Listening on port 0 lets the system choose a free port; the number is read and the
            // listener stopped so BackendStub can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // sequence is passed through unchanged; StandInTests starts one stub at 5 and one at 4
            // to get a newer and an older release.
            return new BackendStub(port, null, sequence);
        }

        // Registers a new account through BackendClient.Register and returns its email.
        internal static async Task<string> Account(BackendClient client)
        {
            string name = "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
            await client.Register(name, name + "@example.com", Password, "pet", Answer).ConfigureAwait(false);
            return name + "@example.com";
        }

        internal static string Folder()
        {
            // The GUID in the name makes a new directory for each call, and CreateDirectory makes
            // sure it exists before it is returned.
            string path = Path.Combine(Path.GetTempPath(), "selsabex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
