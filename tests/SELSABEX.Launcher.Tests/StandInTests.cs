/*
 * Exercises BackendClient's token refresh and session transfer, and SignedDelivery.Prepare, over
 * HTTP against a BackendStub from StandIn.Start. The client tests turn off the automatic
 * heartbeat. Where timing matters, the clients share a clock variable that the test advances
 * itself. Transfer hands a payload to a callback and Import loads it into another client, which
 * the refresh test uses to put one token pair into two clients.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using _i.Backend;
using Shared;
using Xunit;

namespace SELSABEX.Launcher.Tests
{
    // Rules of the first commit's code that need a server, run against the in-process stand-in.
    public class StandInTests
    {
        [Fact]
        public async Task ADueRefreshRotatesTheTokensAndARefusedRefreshEndsTheSessionAsExpired()
        {
            // All three clients read this variable through their clock lambdas, so advancing it
            // moves time for each of them at once.
            double clock = 1000;
            using (var stub = StandIn.Start())
            using (var first = new BackendClient(stub.BaseUri, clock: () => clock, automaticHeartbeat: false))
            using (var holder = new BackendClient(stub.BaseUri, clock: () => clock, automaticHeartbeat: false))
            using (var stale = new BackendClient(stub.BaseUri, clock: () => clock, automaticHeartbeat: false))
            {
                string email = await StandIn.Account(first);
                await first.Login(email, StandIn.Password);
                string payload = null;
                // Transfer passes its payload to this callback, which keeps it for the Import
                // calls.
                await first.Transfer(p => { payload = p; return Task.CompletedTask; }, Path.GetTempPath());
                // Two clients now hold the same token pair.
                await holder.Import(payload);
                await stale.Import(payload);

                // Moving the clock from 1000 to 1900 makes the refresh due.
                clock += 900;
                // holder refreshes first and receives a rotated pair; it keeps the account and
                // ends in LicenseExpired rather than losing its session.
                Assert.True(await holder.RefreshLicenseNow());
                Assert.Equal(AuthState.LicenseExpired, holder.State);
                Assert.Equal(email, holder.Email);

                // stale still holds the pair from before the rotation, so its refresh is refused
                // with ApiError, and it drops to SessionExpired with no session.
                await Assert.ThrowsAsync<ApiError>(() => stale.RefreshLicenseNow());
                Assert.Equal(AuthState.SessionExpired, stale.State);
                Assert.False(stale.HasSession);
            }
        }

        [Fact]
        public async Task TransferAndImportHandTheSessionToAnotherClient()
        {
            using (var stub = StandIn.Start())
            using (var launcher = new BackendClient(stub.BaseUri, automaticHeartbeat: false))
            using (var host = new BackendClient(stub.BaseUri, automaticHeartbeat: false))
            {
                string email = await StandIn.Account(launcher);
                await launcher.Login(email, StandIn.Password);
                string payload = null;
                await launcher.Transfer(p => { payload = p; return Task.CompletedTask; }, Path.GetTempPath());
                // After Transfer, the client that gave up the session is logged out.
                Assert.Equal(AuthState.LoggedOut, launcher.State);

                await host.Import(payload);
                Assert.Equal(email, host.Email);
                Assert.Equal("Free", host.DisplayState);
                // A second import of the same payload is refused.
                await Assert.ThrowsAsync<InvalidOperationException>(() => host.Import(payload));
            }
        }

        [Fact]
        public async Task PrepareVerifiesAndExtractsTheReleaseAndRefusesALowerSequence()
        {
            string root = StandIn.Folder();
            // The stub at sequence 5 delivers a release that Prepare verifies with the stub's key
            // and extracts into root.
            using (var stub = StandIn.Start(5))
            using (var delivery = new SignedDelivery(stub.ReleasePublicKey))
            using (VerifiedPackage package = await delivery.Prepare(stub.BaseUri, root, null))
            {
                Assert.Equal(5, package.Manifest.Sequence);
                Assert.Equal(3, Directory.GetFiles(package.Directory).Length);
                Assert.Contains("selsabex-client", File.ReadAllText(Path.Combine(package.Directory, "module-metadata.json")));
            }
            // The older stub offers sequence 4 to the same root that already received 5, and
            // Prepare refuses it as a step back.
            using (var older = StandIn.Start(4))
            using (var delivery = new SignedDelivery(older.ReleasePublicKey))
            {
                var refused = await Assert.ThrowsAsync<InvalidDataException>(() => delivery.Prepare(older.BaseUri, root, null));
                Assert.Contains("quay về", refused.Message);
            }
        }
    }
}
