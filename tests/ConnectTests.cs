/*
 * Tests logging in and starting a connection against the class's shared in-process server. Clients
 * come from NewClient, so each is disconnected after its test. Results are awaited through
 * TaskCompletionSources set from Client events and bounded by Arrived's 15 s timeout. The tests
 * cover a successful start, a start from a thread whose context never runs posted work, a refused
 * login, and token expiry.
 */
#region

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using valmetra.Standard.Api.Client;
using valmetra.Standard.Global.SignalR;
using Xunit;

#endregion

namespace valmetra.SignalR.Client.Tests
{
    public class ConnectTests : ServerTests
    {
        public ConnectTests(StandInServer server) : base(server)
        {
        }

        [Fact]
        public async Task ConnectAsUser()
        {
            var states = new List<bool>();
            var client = NewClient(Server, "anna", "anna-hash", ApiClient.LoginLevel.USER, SignalRHubType.GENERAL_NOTIFICATION);
            var connected = new TaskCompletionSource<bool>();
            // Every state is recorded so the final assert can prove exactly one true arrived, with
            // no false before it.
            client.ConnectionStateChangend += (sender, state) =>
            {
                states.Add(state);
                connected.TrySetResult(state);
            };

            // The state is checked through the awaited event, not read right after Connect.
            await client.Connect();

            Assert.True(await Arrived(connected));
            Assert.True(client.Connected);
            Assert.True(client.Active);
            Assert.Equal(new[] { true }, states);
        }

        [Fact]
        public void ConnectReturnsOnAThreadWithASynchronizationContext()
        {
            var client = NewClient(Server, "anna", "anna-hash", ApiClient.LoginLevel.USER, SignalRHubType.GENERAL_NOTIFICATION);
            // Connect is not awaited, so the thread ends as soon as Connect hands back its task.
            // Join succeeds only if that synchronous part never waits on work posted to this
            // context, which BusyContext drops.
            var caller = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BusyContext());
                client.Connect();
            });

            caller.Start();

            // A false Join after 15 s means Connect held the calling thread.
            Assert.True(caller.Join(TimeSpan.FromSeconds(15)));
        }

        /// <summary>
        /// The context of a UI thread that stays busy: what is posted to it never runs.
        /// </summary>
        private class BusyContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
            }
        }

        [Fact]
        public async Task WrongPasswordRaisesErrorAndThrowsOnlyWithThrowExceptions()
        {
            var client = NewClient(Server, "anna", "wrong", ApiClient.LoginLevel.USER, SignalRHubType.GENERAL_NOTIFICATION);
            var operations = new List<string>();
            client.Error += (sender, operation, message, ex) => operations.Add(operation);

            // With ThrowExceptions still false, the refused login returns normally and shows up
            // only through Error. The test expects GetToken and then Connect, in that order.
            await client.Connect();

            Assert.Equal(new[] { "GetToken", "Connect" }, operations);
            Assert.False(client.Active);
            Assert.False(client.Connected);

            client.ThrowExceptions = true;
            // The server answers 401, and Login's EnsureSuccessStatusCode turns that into
            // HttpRequestException, which now reaches the caller. Active stays false in both
            // cases.
            await Assert.ThrowsAsync<HttpRequestException>(client.Connect);
            Assert.False(client.Active);
        }

        [Fact]
        public async Task TokenIsValidReadsTheExpiry()
        {
            // A second server whose tokens live 60 s. The test expects the shared server's
            // configured lifetime to exceed 120 s.
            await using var shortLived = await OwnServer("--Backend:TokenLifetimeSeconds=60");
            // Mandant, Arbeitsplatz and version are posted, but the server's LoginRequest binds
            // only name, hash and level.
            var longToken = (await new ApiClient(Server.Url, "anna", "anna-hash", ApiClient.LoginLevel.USER, 1, null, "0").Login()).Token;
            var shortToken = (await new ApiClient(shortLived.Url, "anna", "anna-hash", ApiClient.LoginLevel.USER, 1, null, "0").Login()).Token;

            Assert.True(ApiClient.TokenIsValid(longToken, 120));
            // Expiry is about now + 60, which is not later than now + 120, so false.
            Assert.False(ApiClient.TokenIsValid(shortToken, 120));
            // Both this string and null make ReadJwtToken throw, so both come back false.
            Assert.False(ApiClient.TokenIsValid("no.jwt.here", 120));
            Assert.False(ApiClient.TokenIsValid(null, 120));
        }
    }
}
