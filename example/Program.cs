/*
 * Connects one user, taken from the command line, to the general notification hub and prints each
 * notification it subscribes to, plus errors. It also publishes a single PROJEKT change. The
 * change list is built once and reused. It goes out when the connection comes up and again
 * whenever a chat member goes online. Connect is waited on synchronously, then the program blocks
 * until Enter is pressed and disconnects.
 */
#region

using System;
using System.Collections.Generic;
using valmetra.Standard.Api.Client;
using valmetra.Standard.Base.Enums;
using valmetra.Standard.Global.Chat;
using valmetra.Standard.Global.SignalR;

#endregion

namespace valmetra.SignalR.Client.Example
{
    /// <summary>
    /// dotnet run --project example -- &lt;url&gt; &lt;user&gt; &lt;passwordHash&gt;
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The three arguments are URL, user name and password hash. Fewer than three throw
            // IndexOutOfRangeException here, before anything connects.
            var client = new Client(args[0], args[1], args[2], ApiClient.LoginLevel.USER, new List<SignalRHubType> { SignalRHubType.GENERAL_NOTIFICATION });

            // Code carries the process id, so a receiver can tell apart the changes of two running
            // copies. The Guid is new on each run.
            var changes = new List<EntityChangendInfo> { new EntityChangendInfo { Type = ObjectType.PROJEKT, Code = Environment.ProcessId, Id = Guid.NewGuid() } };

            // ex can be null here, hence ex?.Message.
            client.Error += (sender, operation, message, ex) => Console.WriteLine($"Error @ {operation}: {message} {ex?.Message}");
            // The change is published once connected, and again for each user that comes online later.
            client.ConnectionStateChangend += (sender, connected) =>
            {
                Console.WriteLine($"Connected: {connected}");
                if (connected)
                    client.PublishChange(changes);
            };
            client.IncommingEntitiesChangend += (sender, incomming) => incomming.ForEach(c => Console.WriteLine($"EntitiesChangend: {c.Type} {c.Code} {c.Id}"));
            client.IncommingPersonalObjectAssignInfo += (sender, info) => Console.WriteLine($"PersonalObjectAssign: {info.Type} {info.Code} {info.Id}");
            client.IncommingKommtGehtAnwesenheitChangend += (sender, benutzerCode) => Console.WriteLine($"KommtGehtAnwesenheitChangend: {benutzerCode}");
            client.IncommingObjectLocked += (sender, type, code, id, benutzerCode) => Console.WriteLine($"ObjectLocked: {type} {code} {id} by {benutzerCode}");
            client.IncommingObjectLockRemoved += (sender, type, code, id) => Console.WriteLine($"ObjectLockRemoved: {type} {code} {id}");
            client.ChatMemberOnlineStateChangend += (sender, benutzerCode, state) =>
            {
                Console.WriteLine($"ChatOnlineState: {benutzerCode} {state}");
                if (state == ChatOnlineState.ONLINE)
                    client.PublishChange(changes);
            };
            client.ChatIncommingDirectMessage += (sender, message, benutzerCode) => Console.WriteLine($"Chat from {message.FromBenutzerCode}: {message.Text}");

            // Blocking on the task is workable here because a console Main has no synchronization
            // context for the continuation to need.
            client.Connect().GetAwaiter().GetResult();
            Console.WriteLine("Press Enter to disconnect.");
            Console.ReadLine();
            client.Disconnect();
        }
    }
}
