/*
 * Tests how a Client's connections end and come back: Disconnect, a server that stops and
 * restarts, a second Connect on a connected client, and a service login. Most tests use the
 * class's shared server. The reconnect test stops and restarts its own server so no other test
 * loses its connection. Counters and TaskCompletionSources set from Client events record what
 * arrived. Fixed 500 ms delays give a stray message time to land before an absence is asserted.
 */
#region

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using valmetra.Standard.Api.Client;
using valmetra.Standard.Base.Enums;
using valmetra.Standard.Global.SignalR;
using Xunit;

#endregion

namespace valmetra.SignalR.Client.Tests
{
    public class LifeCycleTests : ServerTests
    {
        public LifeCycleTests(StandInServer server) : base(server)
        {
        }

        [Fact]
        public async Task DisconnectReleasesEveryHub()
        {
            // Both clients join two hubs, so Disconnect has two connections to release.
            var anna = await Connected(Server, "anna", SignalRHubType.GENERAL_NOTIFICATION, SignalRHubType.DIAGNOSTICS);
            var bernd = await Connected(Server, "bernd", SignalRHubType.GENERAL_NOTIFICATION, SignalRHubType.DIAGNOSTICS);
            // As a monitor, this client would receive the other client's action reports as long as
            // its diagnostics connection stayed open.
            await anna.DiagnosticSetClientMode(DiagnosticClientMode.MONITOR);
            var arrivals = 0;
            var errors = 0;
            var diagnosticsClosed = new TaskCompletionSource<bool>();
            anna.IncommingEntitiesChangend += (sender, changes) => arrivals++;
            anna.DiagnosticsIncommingActionReport += (sender, actions) => arrivals++;
            anna.Error += (sender, operation, message, ex) => errors++;
            anna.OnHubConnectionClosed += (sender, hub, ex) =>
            {
                if (hub == SignalRHubType.DIAGNOSTICS)
                    diagnosticsClosed.TrySetResult(true);
            };

            // Disconnect is not awaited; the test waits only for the diagnostics hub's close
            // event.
            anna.Disconnect();
            await Arrived(diagnosticsClosed);

            Assert.False(anna.Connected);
            // The hubs relay this change to the other notification connections and the action
            // report below to the monitors group. Any hub of the first client still open would
            // raise arrivals.
            bernd.PublishChange(new List<EntityChangendInfo> { new EntityChangendInfo { Type = ObjectType.PROJEKT, Code = 1, Id = Guid.NewGuid() } });
            await bernd.DiagnosticReportAction(new[] { new DiagnosticAction { Action = "Öffnen", Time = DateTime.UtcNow } });
            await Task.Delay(500);
            // Errors must stay at zero too: a deliberate disconnect is expected to raise no Error.
            Assert.Equal((0, 0), (arrivals, errors));
        }

        [Fact]
        public async Task ReconnectsWhenTheServerComesBack()
        {
            // A separate server, because this test stops and restarts it.
            await using var server = await OwnServer();
            var anna = await Connected(server, "anna", SignalRHubType.GENERAL_NOTIFICATION);
            var closed = new TaskCompletionSource<SignalRHubType>();
            var error = new TaskCompletionSource<string>();
            var connectErrors = 0;
            var states = new List<bool>();
            var connectedAgain = new TaskCompletionSource<bool>();
            anna.OnHubConnectionClosed += (sender, hub, ex) => closed.TrySetResult(hub);
            anna.Error += (sender, operation, message, ex) =>
            {
                error.TrySetResult(message);
                if (operation == "Connect")
                    connectErrors++;
            };
            anna.ConnectionStateChangend += (sender, connected) =>
            {
                states.Add(connected);
                if (connected)
                    connectedAgain.TrySetResult(true);
            };

            // Stopping the server drops the hub connection. The test expects a closed event for
            // GENERAL_NOTIFICATION and an Error carrying "Connection has Closed".
            await server.DisposeAsync();
            Assert.Equal(SignalRHubType.GENERAL_NOTIFICATION, await Arrived(closed));
            Assert.Equal("Connection has Closed", await Arrived(error));
            Assert.False(anna.Connected);
            // A failed reconnect waits 5 s before the next one.
            await Task.Delay(2000);
            // After 2 s at most one attempt can have failed: 0 if the first retry has not run yet,
            // 1 if it failed. Two would mean retries less than 5 s apart.
            Assert.InRange(connectErrors, 0, 1);

            // StandInServer passes its bound Url back as --urls, so it restarts on the address the
            // client still uses.
            await server.InitializeAsync();
            await Arrived(connectedAgain);
            // One false at the drop and one true on return. The test expects failed attempts to
            // add no state.
            Assert.Equal(new[] { false, true }, states);
        }

        [Fact]
        public async Task ConnectAgainReplacesTheOldConnection()
        {
            var anna = await Connected(Server, "anna", SignalRHubType.GENERAL_NOTIFICATION);
            var bernd = await Connected(Server, "bernd", SignalRHubType.GENERAL_NOTIFICATION);
            var arrivals = 0;
            var states = new List<bool>();
            anna.IncommingEntitiesChangend += (sender, changes) => arrivals++;
            anna.ConnectionStateChangend += (sender, connected) => states.Add(connected);

            // Connect on an already connected client. One publish must then give exactly one
            // arrival, so no old connection is left receiving alongside the new one.
            await anna.Connect();
            await Task.Delay(500);
            bernd.PublishChange(new List<EntityChangendInfo> { new EntityChangendInfo { Type = ObjectType.PROJEKT, Code = 2, Id = Guid.NewGuid() } });
            await Task.Delay(500);

            Assert.Equal(1, arrivals);
            // The replacement is expected to raise no state change, neither false nor true.
            Assert.Empty(states);
        }

        [Fact]
        public async Task ServiceLogsInWithItsApiToken()
        {
            // At SERVICE level the server matches the name under Services and takes the secret as
            // that service's ApiToken.
            var service = NewClient(Server, "importer", "importer-token", ApiClient.LoginLevel.SERVICE, SignalRHubType.SERVICE);
            var connected = new TaskCompletionSource<bool>();
            service.ConnectionStateChangend += (sender, state) => connected.TrySetResult(state);
            var refused = NewClient(Server, "importer", "wrong-token", ApiClient.LoginLevel.SERVICE, SignalRHubType.SERVICE);

            await service.Connect();
            // With ThrowExceptions false, the refused service's Connect returns without throwing.
            await refused.Connect();

            Assert.True(await Arrived(connected));
            Assert.False(refused.Active);
            Assert.False(refused.Connected);
        }
    }
}
