// Stand-in for the back end server's hubs, not the real ones: each relays what it is sent.
#region

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using valmetra.Standard.Base.Enums;
using valmetra.Standard.Global.Chat;
using valmetra.Standard.Global.SignalR;

#endregion

namespace valmetra.BackendServer
{
    public class BackendHub : Hub
    {
        public override Task OnConnectedAsync()
        {
            return Clients.Caller.SendAsync("SetConnectionId", Context.ConnectionId);
        }
    }

    public class ServicesHub : BackendHub
    {
    }

    public class GeneralNotificationHub : BackendHub
    {
        public override async Task OnConnectedAsync()
        {
            await base.OnConnectedAsync();
            await SendOnlineState(ChatOnlineState.ONLINE);
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            return SendOnlineState(ChatOnlineState.OFFLINE);
        }

        private Task SendOnlineState(ChatOnlineState state)
        {
            // Only users have a BenutzerCode; services are not chat members.
            return int.TryParse(Context.UserIdentifier, out int benutzerCode)
                ? Clients.Others.SendAsync("ChatOnlineStateChangend", benutzerCode, state)
                : Task.CompletedTask;
        }

        public Task PublishChange(List<EntityChangendInfo> changes) => Clients.Others.SendAsync("EntitiesChangend", changes);

        public Task PersonalObjectAssign(PersonalObjectAssignInfo info) => Clients.User(info.BenutzerCode.ToString()).SendAsync("PersonalObjectAssign", info);

        public Task KommtGehtAnwesenheitChangend(int benutzerCode) => Clients.Others.SendAsync("KommtGehtAnwesenheitChangend", benutzerCode);

        public Task ObjectLocked(ObjectType type, int code, Guid id, int benutzerCode) => Clients.Others.SendAsync("ObjectLocked", type, code, id, benutzerCode);

        public Task ObjectLockRemoved(ObjectType type, int code, Guid id) => Clients.Others.SendAsync("ObjectLockRemoved", type, code, id);

        public Task ChatDirectMessage(ChatMessage message, int to) => Clients.User(to.ToString()).SendAsync("ChatDirectMessage", message, to);
    }

    public class DiagnosticsHub : BackendHub
    {
        // A MONITOR receives the reports of every client.
        private const string Monitors = "monitors";

        public Task ClientSetMode(DiagnosticClientMode mode)
        {
            return mode == DiagnosticClientMode.MONITOR
                ? Groups.AddToGroupAsync(Context.ConnectionId, Monitors)
                : Groups.RemoveFromGroupAsync(Context.ConnectionId, Monitors);
        }

        public Task ReportAction(List<DiagnosticAction> actions) => Clients.Group(Monitors).SendAsync("ReportAction", actions);

        public Task ReportQuery(List<DiagnosticQueryReport> queries) => Clients.Group(Monitors).SendAsync("ReportQuery", queries);
    }
}
