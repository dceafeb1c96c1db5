#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using valmetra.Standard.Api.Client;
using valmetra.Standard.Global.SignalR;
using Xunit;

#endregion

namespace valmetra.SignalR.Client.Tests
{
    /// <summary>
    /// The stand-in back end server, in-process on 127.0.0.1. Started again it keeps its address.
    /// </summary>
    public class StandInServer : IAsyncLifetime
    {
        private readonly string[] _settings;
        private WebApplication _app;

        public StandInServer() : this(new string[0])
        {
        }

        internal StandInServer(string[] settings)
        {
            _settings = settings;
        }

        public string Url { get; private set; } = "http://127.0.0.1:0";

        public async Task InitializeAsync()
        {
            _app = BackendServer.BackendServer.Create(_settings.Concat(new[] { "--urls", Url }).ToArray());
            await _app.StartAsync();
            Url = _app.Urls.First();
        }

        public async Task DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }

    /// <summary>
    /// Real Client objects against the stand-in server; each test's clients disconnect after it.
    /// </summary>
    public abstract class ServerTests : IClassFixture<StandInServer>, IDisposable
    {
        protected readonly StandInServer Server;
        private readonly List<Client> _clients = new List<Client>();

        static ServerTests()
        {
            // Each active Client holds a pool thread in its reconnect loop. Without spare threads the
            // server's SetConnectionId can come later than the loop's first 100 ms check, and the
            // loop then reconnects a client that is about to be connected.
            ThreadPool.SetMinThreads(64, 64);
        }

        protected ServerTests(StandInServer server)
        {
            Server = server;
        }

        protected static async Task<StandInServer> OwnServer(params string[] settings)
        {
            var server = new StandInServer(settings);
            await server.InitializeAsync();
            return server;
        }

        protected Client NewClient(StandInServer server, string name, string secret, ApiClient.LoginLevel level, params SignalRHubType[] hubs)
        {
            var client = new Client(server.Url, name, secret, level, hubs.ToList());
            _clients.Add(client);
            return client;
        }

        /// <summary>
        /// A user's client (password hash: name + "-hash"), once Connected is true.
        /// </summary>
        protected async Task<Client> Connected(StandInServer server, string user, params SignalRHubType[] hubs)
        {
            var client = NewClient(server, user, user + "-hash", ApiClient.LoginLevel.USER, hubs);
            var connected = new TaskCompletionSource<bool>();
            client.ConnectionStateChangend += (sender, state) =>
            {
                if (state)
                    connected.TrySetResult(true);
            };
            await client.Connect();
            await Arrived(connected);
            return client;
        }

        protected static Task<T> Arrived<T>(TaskCompletionSource<T> arrival)
        {
            return arrival.Task.WaitAsync(TimeSpan.FromSeconds(15));
        }

        public void Dispose()
        {
            _clients.ForEach(client => client.Disconnect());
        }
    }
}
