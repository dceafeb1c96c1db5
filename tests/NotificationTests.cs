/*
 * Tests that each kind of message sent through a Client reaches the intended other connections.
 * Typically two users join the general notification hub on the shared server, one sends, and the
 * other's event fills a TaskCompletionSource. Arrived waits on it for up to 15 s, and the payload
 * is then compared field by field. Diagnostics reports reach only connections in monitor mode.
 * Chat online state follows another user's connect and disconnect. A direct message is sent from a
 * raw HubConnection.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using valmetra.Standard.Api.Client;
using valmetra.Standard.Base.Enums;
using valmetra.Standard.Global.Chat;
using valmetra.Standard.Global.SignalR;
using Xunit;

#endregion

namespace valmetra.SignalR.Client.Tests
{
    public class NotificationTests : ServerTests
    {
        /// <summary>
        /// Static, so every test in the class uses one object id and compares against the same
        /// value.
        /// </summary>
        private static readonly Guid Id = Guid.NewGuid();

        public NotificationTests(StandInServer server) : base(server)
        {
        }

        private async Task<(Client, Client)> AnnaAndBernd()
        {
            // The first user is fully connected before the second is created.
            return (await Connected(Server, "anna", SignalRHubType.GENERAL_NOTIFICATION), await Connected(Server, "bernd", SignalRHubType.GENERAL_NOTIFICATION));
        }

        [Fact]
        public async Task PublishChangeReachesTheOtherClient()
        {
            var (anna, bernd) = await AnnaAndBernd();
            var arrival = new TaskCompletionSource<List<EntityChangendInfo>>();
            bernd.IncommingEntitiesChangend += (sender, changes) => arrival.TrySetResult(changes);

            // The hub relays this list to every connection except the sender's.
            anna.PublishChange(new List<EntityChangendInfo>
            {
                new EntityChangendInfo { Type = ObjectType.PROJEKT, Code = 7, Id = Id },
                new EntityChangendInfo { Type = ObjectType.AUFGABE, Code = 8, Id = Id }
            });

            var changes = await Arrived(arrival);
            // Both entries must arrive in their order, with type, code and id intact.
            Assert.Equal(new[] { (ObjectType.PROJEKT, 7, Id), (ObjectType.AUFGABE, 8, Id) }, changes.Select(c => (c.Type, c.Code, c.Id)));
        }

        [Fact]
        public async Task PersonalObjectAssignReachesTheAssignedUser()
        {
            var (anna, bernd) = await AnnaAndBernd();
            var arrival = new TaskCompletionSource<PersonalObjectAssignInfo>();
            bernd.IncommingPersonalObjectAssignInfo += (sender, info) => arrival.TrySetResult(info);

            // BenutzerCode 2 addresses the second user. The hub sends to Clients.User("2"), which
            // SignalR matches against the NameIdentifier claim in that user's token.
            anna.PersonalObjectAssign(new PersonalObjectAssignInfo { Type = ObjectType.ADRESSE, Code = 3, Id = Id, BenutzerCode = 2 });

            var info = await Arrived(arrival);
            Assert.Equal((ObjectType.ADRESSE, 3, Id, 2), (info.Type, info.Code, info.Id, info.BenutzerCode));
        }

        [Fact]
        public async Task KommtGehtStatusChangeReachesTheOtherClient()
        {
            var (anna, bernd) = await AnnaAndBernd();
            var arrival = new TaskCompletionSource<int>();
            bernd.IncommingKommtGehtAnwesenheitChangend += (sender, benutzerCode) => arrival.TrySetResult(benutzerCode);

            // The code sent, 1, is expected back unchanged at the other client.
            anna.PublishKommtGehtStatusChange(1);

            Assert.Equal(1, await Arrived(arrival));
        }

        [Fact]
        public async Task ObjectLockAndItsRemovalReachTheOtherClient()
        {
            var (anna, bernd) = await AnnaAndBernd();
            var locked = new TaskCompletionSource<(ObjectType, int, Guid, int)>();
            var removed = new TaskCompletionSource<(ObjectType, int, Guid)>();
            bernd.IncommingObjectLocked += (sender, type, code, id, benutzerCode) => locked.TrySetResult((type, code, id, benutzerCode));
            bernd.IncommingObjectLockRemoved += (sender, type, code, id) => removed.TrySetResult((type, code, id));

            anna.ObjectLocked(ObjectType.PROJEKT, 5, Id, 1);
            // The lock is awaited before the removal is sent, so each event is checked on its own.
            Assert.Equal((ObjectType.PROJEKT, 5, Id, 1), await Arrived(locked));

            anna.ObjectLockRemoved(ObjectType.PROJEKT, 5, Id);
            Assert.Equal((ObjectType.PROJEKT, 5, Id), await Arrived(removed));
        }

        [Fact]
        public async Task DiagnosticReportsReachAMonitorUntilItTurnsClient()
        {
            // Both clients join only the diagnostics hub.
            var monitor = await Connected(Server, "anna", SignalRHubType.DIAGNOSTICS);
            var reporter = await Connected(Server, "bernd", SignalRHubType.DIAGNOSTICS);
            var actions = new TaskCompletionSource<List<DiagnosticAction>>();
            var queries = new TaskCompletionSource<List<DiagnosticQueryReport>>();
            var reports = 0;
            monitor.DiagnosticsIncommingActionReport += (sender, report) => { reports++; actions.TrySetResult(report.ToList()); };
            monitor.DiagnosticsIncommingQueryReport += (sender, report) => { reports++; queries.TrySetResult(report.ToList()); };
            // A fixed UTC value, so the Time that comes back can be compared exactly.
            var time = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);

            // Awaited before any report is sent: a report sent before the monitor joins the group
            // would not reach it.
            await monitor.DiagnosticSetClientMode(DiagnosticClientMode.MONITOR);
            await reporter.DiagnosticReportAction(new[] { new DiagnosticAction { Action = "Öffnen", Time = time }, new DiagnosticAction { Action = "Speichern", Time = time } });
            await reporter.DiagnosticReportQuery(new[] { new DiagnosticQueryReport { Query = "SELECT 1", Milliseconds = 4 }, new DiagnosticQueryReport { Query = "SELECT 2", Milliseconds = 9 } });

            // Both lists must arrive whole and in the order they were sent.
            Assert.Equal(new[] { ("Öffnen", time), ("Speichern", time) }, (await Arrived(actions)).Select(a => (a.Action, a.Time)));
            Assert.Equal(new[] { ("SELECT 1", 4), ("SELECT 2", 9) }, (await Arrived(queries)).Select(q => (q.Query, q.Milliseconds)));

            // CLIENT mode takes the connection out of the monitors group. The next two reports
            // must not arrive, so reports stays at 2 after the wait.
            await monitor.DiagnosticSetClientMode(DiagnosticClientMode.CLIENT);
            await reporter.DiagnosticReportAction(new[] { new DiagnosticAction { Action = "Schließen", Time = time } });
            await reporter.DiagnosticReportQuery(new[] { new DiagnosticQueryReport { Query = "SELECT 3", Milliseconds = 1 } });
            await Task.Delay(500);
            Assert.Equal(2, reports);
        }

        [Fact]
        public async Task ChatOnlineStateFollowsTheOtherUsersConnection()
        {
            // A separate server, so no other test's user can fill online first with a different
            // code.
            await using var server = await OwnServer();
            var anna = await Connected(server, "anna", SignalRHubType.GENERAL_NOTIFICATION);
            var online = new TaskCompletionSource<int>();
            var offline = new TaskCompletionSource<int>();
            anna.ChatMemberOnlineStateChangend += (sender, benutzerCode, state) => (state == ChatOnlineState.ONLINE ? online : offline).TrySetResult(benutzerCode);

            // This connect sends ONLINE with the second user's code, 2, to the other connections,
            // here the first user.
            var bernd = await Connected(server, "bernd", SignalRHubType.GENERAL_NOTIFICATION);
            Assert.Equal(2, await Arrived(online));

            // The disconnect sends OFFLINE with the same code, 2.
            bernd.Disconnect();
            Assert.Equal(2, await Arrived(offline));
        }

        [Fact]
        public async Task DirectMessageReachesTheAddressedUser()
        {
            var bernd = await Connected(Server, "bernd", SignalRHubType.GENERAL_NOTIFICATION);
            var arrival = new TaskCompletionSource<(IChatMessage, int)>();
            bernd.ChatIncommingDirectMessage += (sender, message, benutzerCode) => arrival.TrySetResult((message, benutzerCode));
            // The first user's token is fetched directly, so the message can be sent through a
            // bare HubConnection instead of a Client.
            var token = (await new ApiClient(Server.Url, "anna", "anna-hash", ApiClient.LoginLevel.USER, 1, null, "0").Login()).Token;
            // The token goes in the query string because the server's middleware reads ?token= on
            // /signalr paths and refuses requests without a valid one.
            await using var backend = new HubConnectionBuilder().WithUrl($"{Server.Url}/signalr/generalnotification?token={token}").Build();
            await backend.StartAsync();

            // The hub forwards both the message and the recipient code to Clients.User("2").
            await backend.InvokeAsync("ChatDirectMessage", new ChatMessage { FromBenutzerCode = 1, Text = "Hallo Bernd" }, 2);

            var (message, to) = await Arrived(arrival);
            // The second value is the recipient code echoed back, 2, not the sender.
            Assert.Equal((1, "Hallo Bernd", 2), (message.FromBenutzerCode, message.Text, to));
        }
    }
}
