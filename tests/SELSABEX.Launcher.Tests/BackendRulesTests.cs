/*
 * Unit tests that run the launcher's backend helpers without a server. Most facts build their
 * inputs directly: ApiError values, transport exceptions, or dictionaries shaped like a parsed
 * JSON reply. They then assert on how each is classified, worded or parsed. The waiter-queue and
 * pipe facts drive real tasks and a real named pipe with bounded waits. The guard fact first
 * resets the static guard, because its state is shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using _i.Backend;
using Xunit;

namespace SELSABEX.Launcher.Tests
{
    public class BackendRulesTests
    {
        [Fact]
        public void A429IsALockOnlyWhenSaidOrLongAndAlwaysCarriesItsCooldown()
        {
            // The test expects a 61-second cooldown to be worded as "2 phút", so a started minute
            // is shown as a whole one.
            LoginFeedback locked = LoginFeedback.From(new ApiError(429, "LOGIN_LOCKED", "x", 61), false);
            Assert.Equal(LoginIssue.Locked, locked.Issue);
            Assert.Equal(61, locked.CooldownSeconds);
            Assert.Contains("2 phút", locked.Message);

            // The code decides the issue even when the cooldown is long: LOGIN_TOO_FAST with 600
            // seconds is still TooFast and keeps its 600.
            LoginFeedback fast = LoginFeedback.From(new ApiError(429, "LOGIN_TOO_FAST", "x", 600), false);
            Assert.Equal(LoginIssue.TooFast, fast.Issue);
            Assert.Equal(600, fast.CooldownSeconds);

            // With no code, the cooldown picks the kind: 61 seconds reads as Locked and 0 seconds
            // as TooFast. A zero cooldown is reported as 1 second, so the wait is never zero.
            Assert.Equal(LoginIssue.Locked, LoginFeedback.From(new ApiError(429, "", "x", 61), false).Issue);
            LoginFeedback brief = LoginFeedback.From(new ApiError(429, "", "x", 0), false);
            Assert.Equal(LoginIssue.TooFast, brief.Issue);
            Assert.Equal(1, brief.CooldownSeconds);
        }

        [Fact]
        public void A401MeansBadCredentialsBeforeLoginAndAnExpiredSessionAfter()
        {
            // The second argument changes how a 401 is read. Called with false,
            // INVALID_CREDENTIALS gives an error of kind BadCredentials and ACCOUNT_IN_USE gives
            // OtherDevice. Called with true, an uncoded 401 gives SessionExpired.
            LoginFeedback before = LoginFeedback.From(new ApiError(401, "INVALID_CREDENTIALS", "x"), false);
            Assert.Equal(LoginIssue.BadCredentials, before.Issue);
            Assert.True(before.IsError);
            Assert.Equal(LoginIssue.SessionExpired, LoginFeedback.From(new ApiError(401, "", "x"), true).Issue);
            Assert.Equal(LoginIssue.OtherDevice, LoginFeedback.From(new ApiError(401, "ACCOUNT_IN_USE", "x"), false).Issue);
        }

        [Fact]
        public void TransportErrorsAreNetworkIssuesAndUnknownErrorsHaveNoMapping()
        {
            // Transport failures and timeouts both map to Network, and a 503 maps to Server. A 400
            // with an unknown code, or any other exception, yields null, so callers must handle a
            // null result.
            Assert.Equal(LoginIssue.Network, LoginFeedback.From(new HttpRequestException("down"), false).Issue);
            Assert.Equal(LoginIssue.Network, LoginFeedback.From(new TaskCanceledException(), false).Issue);
            Assert.Equal(LoginIssue.Server, LoginFeedback.From(new ApiError(503, "", "x"), false).Issue);
            Assert.Null(LoginFeedback.From(new ApiError(400, "BAD", "x"), false));
            Assert.Null(LoginFeedback.From(new InvalidOperationException("x"), false));
        }

        [Fact]
        public void GiftCodesNeedEightToSixtyFourTrimmedCharactersAndErrorsAreWordedByKind()
        {
            // Length is judged after trimming: seven characters padded with spaces fail and eight
            // pass. The upper bound is 64 inclusive, and null is refused rather than thrown on.
            Assert.False(GiftCode.LooksValid(null));
            Assert.False(GiftCode.LooksValid("  1234567  "));
            Assert.True(GiftCode.LooksValid("  12345678  "));
            Assert.True(GiftCode.LooksValid(new string('A', 64)));
            Assert.False(GiftCode.LooksValid(new string('A', 65)));

            // Transport errors, 429 and 401 get the launcher's own wording instead of the server
            // text. A 404 coded REDEEM_RESPONSE gets a busy-server text, while CODE_INVALID passes
            // the server message through unchanged.
            Assert.Contains("kiểm tra mạng", GiftCode.Describe(new HttpRequestException("down")));
            Assert.Contains("quá nhiều lần", GiftCode.Describe(new ApiError(429, "", "server text")));
            Assert.Contains("hết hạn", GiftCode.Describe(new ApiError(401, "", "server text")));
            Assert.Contains("Máy chủ đang bận", GiftCode.Describe(new ApiError(404, "REDEEM_RESPONSE", "server text")));
            Assert.Equal("Mã không hợp lệ.", GiftCode.Describe(new ApiError(404, "CODE_INVALID", "Mã không hợp lệ.")));
        }

        /// <summary>
        /// Builds a reply shaped like a deserialized redeem response, with days and expires passed
        /// through untouched so the parser's bounds can be probed.
        /// </summary>
        static Dictionary<string, object> Redeemed(object days, object expires)
        {
            return new Dictionary<string, object> { { "redeemed", new Dictionary<string, object> { { "kind", "days" }, { "days", days }, { "expires", expires } } } };
        }

        [Fact]
        public void RedeemResultParseKeepsDaysAndExpiryWithinTheirBounds()
        {
            // Days run from 0 to 3650: 3650 is kept, while 3651 and -1 are refused. Expires of
            // 253402300799 is accepted and one more is refused. A reply without "redeemed" also
            // throws ApiError rather than returning defaults.
            RedeemResult result = RedeemResult.Parse(Redeemed(3650, 253402300799L));
            Assert.Equal(3650, result.Days);
            Assert.Equal(253402300799d, result.Expires);
            Assert.Throws<ApiError>(() => RedeemResult.Parse(Redeemed(3651, 0)));
            Assert.Throws<ApiError>(() => RedeemResult.Parse(Redeemed(-1, 0)));
            Assert.Throws<ApiError>(() => RedeemResult.Parse(Redeemed(1, 253402300800L)));
            Assert.Throws<ApiError>(() => RedeemResult.Parse(new Dictionary<string, object>()));
        }

        [Fact]
        public void TheLaneServesUrgentWaitersFirstThenOrdinaryOnesInOrder()
        {
            // The first wait completes at once because the lane is free. The next three queue
            // behind it. The urgent waiter joined after "first" yet is released first, and the
            // ordinary waiters then follow in arrival order.
            var lane = new SessionRequestLane();
            Assert.True(lane.WaitAsync(CancellationToken.None).IsCompleted);
            Task first = lane.WaitAsync(CancellationToken.None);
            Task urgent = lane.WaitAsync(CancellationToken.None, true);
            Task second = lane.WaitAsync(CancellationToken.None);

            lane.Release();
            Assert.True(urgent.Wait(5000));
            Assert.False(first.IsCompleted);
            lane.Release();
            Assert.True(first.Wait(5000));
            Assert.False(second.IsCompleted);
            lane.Release();
            Assert.True(second.Wait(5000));
            // This release frees the lane. One more release throws SemaphoreFullException, so the
            // lane holds at most one slot.
            lane.Release();
            Assert.Throws<SemaphoreFullException>(() => lane.Release());
        }

        [Fact]
        public void ACancelledWaiterLeavesTheQueue()
        {
            // The lane is taken, then an urgent waiter with a cancellable token queues ahead of an
            // ordinary one. Once cancelled, the urgent task ends as Canceled, and the next release
            // goes to the ordinary waiter instead of being lost on the cancelled one.
            var lane = new SessionRequestLane();
            lane.WaitAsync(CancellationToken.None).Wait();
            var cancel = new CancellationTokenSource();
            Task gone = lane.WaitAsync(cancel.Token, true);
            Task next = lane.WaitAsync(CancellationToken.None);
            cancel.Cancel();
            Assert.Throws<AggregateException>(() => gone.Wait(5000));
            Assert.True(gone.IsCanceled);

            lane.Release();
            Assert.True(next.Wait(5000));
        }

        [Fact]
        public void ReceiveConnectsToAPipeNamedAsSendNamesIt()
        {
            // A fresh GUID in the name keeps runs from meeting another pipe. Receive must connect
            // to a pipe of exactly this name for the server's wait to finish within 15 seconds.
            string name = "SELSABEX-" + Guid.NewGuid().ToString("N");
            using (var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                Task accepted = server.WaitForConnectionAsync();
                SessionPipe.Receive(name, Process.GetCurrentProcess().Id);
                Assert.True(accepted.Wait(15000));
            }
        }

        [Fact]
        public void TheRuntimeGuardRefusesWithoutAPermitAfterExpiryAndAfterItsIssuersRevoke()
        {
            // Reset clears the shared static guard before anything is checked. Grant takes the
            // issuer object, a clock function, an expiry of 160, a lease token and null.
            object issuer = new object(), other = new object();
            double clock = 100;
            RuntimeAuthorizationGuard.Reset();
            Assert.False(RuntimeAuthorizationGuard.GameplayActionAllowed());

            // The clock lambda captures the local, so assigning clock moves the guard's time. At
            // clock 160 both checks fail, so the permit holds only while the clock is below the
            // expiry.
            RuntimeAuthorizationGuard.Grant(issuer, () => clock, 160, "lease-token-0001", null);
            Assert.True(RuntimeAuthorizationGuard.GameplayActionAllowed());
            Assert.True(RuntimeAuthorizationGuard.MemoryWriteAllowed());
            clock = 160;
            Assert.False(RuntimeAuthorizationGuard.GameplayActionAllowed());
            Assert.False(RuntimeAuthorizationGuard.MemoryWriteAllowed());

            clock = 100;
            // Revoking with a different object leaves the permit in place. Only the issuer's own
            // Revoke clears it, which also turns HasPermit false.
            RuntimeAuthorizationGuard.Revoke(other);
            Assert.True(RuntimeAuthorizationGuard.GameplayActionAllowed());
            RuntimeAuthorizationGuard.Revoke(issuer);
            Assert.False(RuntimeAuthorizationGuard.GameplayActionAllowed());
            Assert.False(RuntimeAuthorizationGuard.HasPermit);
        }
    }
}
