/*
 * Keeps up to three SignalR hub connections to one server, chosen by the hub list given at
 * construction, turns server calls into .NET events, and sends a few calls back. Connect gets a
 * login token through ApiClient when the cached one is missing or fails its validity check. It
 * then builds each chosen hub with that token in the URL query, attaches handlers and starts the
 * hubs in a fixed order. The client counts as connected only once a hub receives a non-blank
 * SetConnectionId, and a Closed event on any hub clears that flag. A background loop started by
 * Connect polls the flag and calls Connect again, waiting longer after each failure, until
 * Disconnect clears Active.
 */
#region

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using valmetra.Standard.Api.Client;
using valmetra.Standard.Base.Enums;
using valmetra.Standard.Global.Chat;
using valmetra.Standard.Global.SignalR;

#endregion

namespace valmetra.SignalR.Client
{
    /// <summary>
    /// State here is read and written from the caller's thread, from SignalR callbacks and from the
    /// reconnect loop's pool task, so events can be raised on any of these threads.
    /// </summary>
    public class Client
    {
        /// <summary>
        /// Rebuilt by CreateApiClient before every login, so each login uses the current URL and
        /// credentials.
        /// </summary>
        private ApiClient _apiClient;
        private HubConnection _hubConnectionGeneral;

        private HubConnection _hubConnectionServices;
        private HubConnection _hubConnectionDiagnostics;
        /// <summary>
        /// Reassigned by each InitHubConnection call, after KillHubConnection has removed the
        /// previous lambda from the old connection.
        /// </summary>
        private Func<Exception, Task> _hubConnectionGeneralClosed;
        private Func<Exception, Task> _hubConnectionServicesClosed;
        private Func<Exception, Task> _hubConnectionDiagnosticsClosed;
        /// <summary>
        /// Set by the SetConnectionId handlers below; a non-blank value is what marks the client
        /// connected.
        /// </summary>
        private string _connectionIdGeneralNotification;
        private string _connectionIdServices;
        private string _connectionIdDiagnostics;
        private string _url;
        private string _username;
        private string _passwordHash;
        private ApiClient.LoginLevel _applicationMode;
        /// <summary>
        /// Cached login token, written only by a successful GetToken and read through Token.
        /// </summary>
        private string _token;
        private string Token
        {
            get
            {
                // A missing token, or one that fails ApiClient.TokenIsValid with 120 as its
                // argument, triggers a fresh login. The wait is synchronous and blocks the calling
                // thread until the login finishes; the login runs on the thread pool, so it does not
                // wait for the caller's synchronization context. If the login fails, _token keeps
                // its old value, which may be null.
                if(_token == null || !ApiClient.TokenIsValid(_token, 120))
                    Task.Run(GetToken).GetAwaiter().GetResult();

                return _token;
            }
        }

        /// <summary>
        /// The constructor replaces this empty default with its argument. Connect calls Contains on
        /// it, so a null list makes Connect fail into its catch and raise Error.
        /// </summary>
        private List<SignalRHubType> Hubs { get; } = new List<SignalRHubType>();

        /// <summary>
        /// When true, failures caught by Connect, Disconnect and the general-hub senders are
        /// rethrown after Error is raised; GetToken never rethrows.
        /// </summary>
        public bool ThrowExceptions { get; set; } = false;
        /// <summary>
        /// This flag adds console logging only to the general-notification hub; the other two hubs
        /// are built the same way either way.
        /// </summary>
        public bool EnableHubConnectionConsoleOutput { get; set; } = true;

        // ReSharper disable ConvertPropertyToExpressionBody
        public delegate void ConnectionStateChangendHandler(object sender, bool connected);

        public delegate void PersonalObjectAssignInfoHandler(object sender, PersonalObjectAssignInfo info);

        public delegate void EntitiesChangendHandler(object sender, List<EntityChangendInfo> enteties);

        public delegate void ObjectLockedHandler(object sender, ObjectType type, int code, Guid id, int benutzerCode);

        public delegate void ObjectLockRemovedHandler(object sender, ObjectType type, int code, Guid id);

        public event ConnectionStateChangendHandler ConnectionStateChangend;
        public event PersonalObjectAssignInfoHandler IncommingPersonalObjectAssignInfo;
        public event EntitiesChangendHandler IncommingEntitiesChangend;
        public event ObjectLockedHandler IncommingObjectLocked;
        public event ObjectLockRemovedHandler IncommingObjectLockRemoved;
        private bool _active = false;

        public delegate void HubConnectionClosedEventHandler(object sender, SignalRHubType hub, Exception ex);
        public event HubConnectionClosedEventHandler OnHubConnectionClosed;

        public delegate void ErrorHandler(object sender, string operation, string message, Exception ex);
        public event ErrorHandler Error;
        public delegate void ChatIncommingDirectMessageHandle(object sender, IChatMessage message, int benutzerCode);
        public event ChatIncommingDirectMessageHandle ChatIncommingDirectMessage;
        public delegate void ChatMemberOnlineStateChangendHandle(object sender, int benutzerCode, ChatOnlineState state);
        public event ChatMemberOnlineStateChangendHandle ChatMemberOnlineStateChangend;
        public delegate void IncommingDiagnosticActionHandler(object sender, IEnumerable<DiagnosticAction> actions);
        public event IncommingDiagnosticActionHandler DiagnosticsIncommingActionReport;
        public delegate void IncommingDiagnosticQueryReportHandler(object sender, IEnumerable<DiagnosticQueryReport> queries);
        public event IncommingDiagnosticQueryReportHandler DiagnosticsIncommingQueryReport;
        public delegate void IncommingKommtGehtAnwesenheitChangedHandler(object sender, int benutzerCode);
        public event IncommingKommtGehtAnwesenheitChangedHandler IncommingKommtGehtAnwesenheitChangend;
        
        /// <summary>
        /// Milliseconds the reconnect loop sleeps between checks. It starts at 100 and grows by
        /// 5000 after each failed Reconnect while below 60000 (100, 5100, … 55100, 60100, then
        /// fixed). It returns to 100 on any non-blank SetConnectionId or on Disconnect.
        /// </summary>
        private int _reconnectWaitTime = 100;
        private bool _connected = false;
        /// <summary>
        /// True only while Reconnect runs Connect, so Connect rethrows and the failure reaches
        /// Reconnect's catch.
        /// </summary>
        private bool _reconnecting = false;
        /// <summary>
        /// The polling loop. ConnectionCheck starts a new one only when this is null or finished,
        /// so a Connect called from inside the loop never starts a second loop.
        /// </summary>
        private Task _reconnectTask;

        /// <summary>
        /// Stores settings and builds the ApiClient but opens nothing until Connect is called.
        /// TrimEnd removes every trailing slash, so "base//" becomes "base" and the hub paths added
        /// later don't produce a double slash.
        /// </summary>
        public Client(string url, string usernameOrServiceName, string passwordHashOrApiToken, ApiClient.LoginLevel mode, List<SignalRHubType> hubs)
        {
            if (!String.IsNullOrWhiteSpace(url) && url.EndsWith("/")) url = url.TrimEnd('/');
            _url = url;
            _username = usernameOrServiceName;
            _passwordHash = passwordHashOrApiToken;
            _applicationMode = mode;
            Hubs = hubs;
            CreateApiClient();
        }

        /// <summary>
        /// ConnectionStateChangend fires only on a real change. True comes from a SignalR
        /// SetConnectionId callback and false from the thread-pool task in HubConnectionClosed.
        /// </summary>
        public bool Connected
        {
            get => _connected;
            private set
            {
                bool valueChanged = _connected != value;

                _connected = value;

                if (valueChanged)
                    ConnectionStateChangend?.Invoke(this, _connected);
            }
        }

        /// <summary>
        /// True from a successful Connect until Disconnect. It keeps the reconnect loop alive and
        /// decides whether a hub close is reported through Error.
        /// </summary>
        public bool Active
        {
            get
            {
                return _active;
            }
            private set
            {
                _active = value;
            }
        }

        /// <summary>
        /// Builds fresh connections on every call, so the same path serves both the first connect
        /// and each reconnect. It never sets Connected; that waits for the server's
        /// SetConnectionId. If a first call throws before Active is set, no loop starts and nothing
        /// retries.
        /// </summary>
        public async Task Connect()
        {
            try
            {
                // Handlers are unsubscribed and the old connections released before the hubs are
                // rebuilt, so a Closed event from an old connection can no longer mark the client
                // disconnected.
                KillHubConnection();

                //Hubs erstellen
                if(Hubs.Contains(SignalRHubType.GENERAL_NOTIFICATION))
                {
                    // Each Token read may log in again if the cached token no longer passes the
                    // check, so different hubs can get different tokens.
                    if(EnableHubConnectionConsoleOutput)
                        _hubConnectionGeneral = new HubConnectionBuilder()
                            .WithUrl($"{_url}/signalr/generalnotification?token={Token}")
                            .ConfigureLogging(Log).Build();
                    else
                        _hubConnectionGeneral = new HubConnectionBuilder().WithUrl($"{_url}/signalr/generalnotification?token={Token}").Build();
                }
                
                if(Hubs.Contains(SignalRHubType.SERVICE))
                {
                    if(EnableHubConnectionConsoleOutput)
                        _hubConnectionServices = new HubConnectionBuilder()
                            .WithUrl($"{_url}/signalr/services?token={Token}").Build();
                    else
                        _hubConnectionServices = new HubConnectionBuilder().WithUrl($"{_url}/signalr/services?token={Token}").Build();
                }
                
                if(Hubs.Contains(SignalRHubType.DIAGNOSTICS))
                {
                    if(EnableHubConnectionConsoleOutput)
                        _hubConnectionDiagnostics = new HubConnectionBuilder().WithUrl($"{_url}/signalr/diagnostics?token={Token}").Build();
                    else
                        _hubConnectionDiagnostics = new HubConnectionBuilder().WithUrl($"{_url}/signalr/diagnostics?token={Token}").Build();
                }
                
                // Handlers are attached before StartAsync so that server calls sent right after
                // the handshake, such as SetConnectionId, find a handler.
                InitHubConnection();

                // The hubs start one after another, so a failure leaves the later ones unstarted
                // and is reported by the catch below.
                if(Hubs.Contains(SignalRHubType.GENERAL_NOTIFICATION))
                    await _hubConnectionGeneral.StartAsync();

                if(Hubs.Contains(SignalRHubType.SERVICE))
                    await _hubConnectionServices.StartAsync();

                if(Hubs.Contains(SignalRHubType.DIAGNOSTICS))
                    await _hubConnectionDiagnostics.StartAsync();

                Active = true;

                // When Connect was itself called by the running loop, this finds that loop still
                // active and does nothing.
                ConnectionCheck();

            }
            catch (Exception ex)
            {
                Error?.Invoke(this, nameof(Connect), "Exception @ Connect", ex);
                // Reconnect needs the exception as well, to lengthen its wait.
                if (ThrowExceptions || _reconnecting)
                    throw;
            }
        }

        /// <summary>
        /// Passed to ConfigureLogging for the general hub so that its connection log goes to the
        /// console.
        /// </summary>
        private void Log(ILoggingBuilder logging)
        {
            logging.AddConsole();
        }

        /// <summary>
        /// Active is cleared first, so the loop stops and the Closed handlers fired by StopAsync
        /// set Connected false without raising Error. Being async void, it can't be awaited, and a
        /// rethrown exception goes to the captured synchronization context or thread pool rather
        /// than to the caller.
        /// </summary>
        public async void Disconnect()
        {
            try
            {
                Active = false;

                if(_hubConnectionGeneral != null)
                {
                    await _hubConnectionGeneral.StopAsync();
                }

                if (_hubConnectionServices != null)
                {
                    await _hubConnectionServices.StopAsync();
                }

                if (_hubConnectionDiagnostics != null)
                {
                    await _hubConnectionDiagnostics.StopAsync();
                }

                // Handlers are removed only after all stops, so each stop still updates Connected
                // before the connections are released.
                KillHubConnection();

                _reconnectWaitTime = 100;
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, nameof(Disconnect), "Exception @ Disconnect()", ex);
                if (ThrowExceptions)
                    throw;
            }

        }
        
        /// <summary>
        /// Skipped silently when the general hub is missing or Connected is false. Connected can be
        /// true because of another hub's SetConnectionId. As with the other async void senders, the
        /// caller can't await the result or catch a rethrow.
        /// </summary>
        public async void PublishChange(List<EntityChangendInfo> changes)
        {
            try
            {
                if(_hubConnectionGeneral!= null && Connected)
                    await _hubConnectionGeneral.InvokeAsync("PublishChange", changes);
                    
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, nameof(PublishChange), "Exception @ PublishChange()", ex);
                if (ThrowExceptions)
                    throw;
            }
        }


        public async void PersonalObjectAssign(PersonalObjectAssignInfo info)
        {
            try
            {
                if(_hubConnectionGeneral != null && Connected)
                    await _hubConnectionGeneral.InvokeAsync("PersonalObjectAssign", info);
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, nameof(PersonalObjectAssign), "Exception @ PersonalObjectAssign()", ex);
                if (ThrowExceptions)
                    throw;
            }
        }

        /// <summary>
        /// The same hub method name is used for the incoming broadcast, which InitHubConnection
        /// routes to IncommingKommtGehtAnwesenheitChangend.
        /// </summary>
        public async void PublishKommtGehtStatusChange(int benutzerCode)
        {
            try
            {
                if (_hubConnectionGeneral != null && Connected)
                    await _hubConnectionGeneral.InvokeAsync("KommtGehtAnwesenheitChangend", benutzerCode);
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, nameof(PublishKommtGehtStatusChange), "Exception @ PublishKommtGehtStatusChange()", ex);
                if (ThrowExceptions)
                    throw;
            }
        }

        /// <summary>
        /// The argument order matches the On&lt;ObjectType, int, Guid, int&gt; registration for the
        /// incoming "ObjectLocked" call.
        /// </summary>
        public async void ObjectLocked(ObjectType type, int code, Guid id, int benutzerCode)
        {
            try
            {
                if(_hubConnectionGeneral != null && Connected)
                    await _hubConnectionGeneral.InvokeAsync("ObjectLocked", type, code, id, benutzerCode);
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, nameof(ObjectLocked), "Exception @ ObjectLocked()", ex);
                if (ThrowExceptions)
                    throw;
            }
        }
        public async void ObjectLockRemoved(ObjectType type, int code, Guid id)
        {
            try
            {
                if (_hubConnectionGeneral != null && Connected)
                    await _hubConnectionGeneral.InvokeAsync("ObjectLockRemoved", type, code, id);
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, nameof(ObjectLockRemoved), "Exception @ ObjectLockRemoved()", ex);
                if (ThrowExceptions)
                    throw;
            }
        }

        /// <summary>
        /// Unlike the general-hub senders, the three diagnostic senders check neither the hub field
        /// nor Connected and catch nothing. The awaiting caller gets every exception, including
        /// when no diagnostics hub was built and the field is null.
        /// </summary>
        public async Task DiagnosticReportAction(IEnumerable<DiagnosticAction> actions)
        {
            await _hubConnectionDiagnostics.InvokeAsync("ReportAction", actions);
        }

        public async Task DiagnosticSetClientMode(DiagnosticClientMode mode)
        {
            await _hubConnectionDiagnostics.InvokeAsync("ClientSetMode", mode);
        }

        public async Task DiagnosticReportQuery(IEnumerable<DiagnosticQueryReport> queries)
        {
            await _hubConnectionDiagnostics.InvokeAsync("ReportQuery", queries);
        }


        /// <summary>
        /// The fixed arguments are passed as they stand; LegacyLogin is set on each new instance.
        /// </summary>
        private void CreateApiClient()
        {
            _apiClient = new ApiClient(_url, _username, _passwordHash, _applicationMode, 1, null, "0") { LegacyLogin = true };
        }

        /// <summary>
        /// Does nothing for hubs that are already null. DisposeAsync is not awaited, so the release
        /// finishes in the background while Connect builds the new connections.
        /// </summary>
        private void KillHubConnection()
        {
            if(_hubConnectionGeneral != null)
            {
                // The Closed lambda kept by InitHubConnection is removed before the old connection
                // is released, so its close does not reach this client.
                _hubConnectionGeneral.Closed -= _hubConnectionGeneralClosed;
                _ = _hubConnectionGeneral.DisposeAsync();
                _hubConnectionGeneral = null;
            }

            if(_hubConnectionServices != null)
            {
                _hubConnectionServices.Closed -= _hubConnectionServicesClosed;
                _ = _hubConnectionServices.DisposeAsync();
                _hubConnectionServices = null;
            }

            if(_hubConnectionDiagnostics != null)
            {
                _hubConnectionDiagnostics.Closed -= _hubConnectionDiagnosticsClosed;
                _ = _hubConnectionDiagnostics.DisposeAsync();
                _hubConnectionDiagnostics = null;
            }
        }

        /// <summary>
        /// Handlers go only on hubs that Connect built, so the constructor's hub list decides which
        /// events can fire at all.
        /// </summary>
        private void InitHubConnection()
        {
            if(_hubConnectionGeneral != null)
            {
                // Each Closed subscription wraps the handler in a lambda tagged with the hub type,
                // kept so that KillHubConnection can remove it.
                _hubConnectionGeneral.Closed += _hubConnectionGeneralClosed = ex => InternalHubConnectionClosed(SignalRHubType.GENERAL_NOTIFICATION, ex);

                _hubConnectionGeneral.On<string>("SetConnectionId", SetConnectionId_GeneralNotification);
                _hubConnectionGeneral.On<PersonalObjectAssignInfo>("PersonalObjectAssign", PersonalObjectAssignEvent);
                _hubConnectionGeneral.On<List<EntityChangendInfo>>("EntitiesChangend", EntitiesChangend);
                _hubConnectionGeneral.On<ObjectType, int, Guid, int>("ObjectLocked", ObjectLockedEvent);
                _hubConnectionGeneral.On<ObjectType, int, Guid>("ObjectLockRemoved", ObjectLockRemovedEvent);
                _hubConnectionGeneral.On<int>("KommtGehtAnwesenheitChangend", KommtGehtAnwesenheitChangend);
                // Registered with the concrete ChatMessage, so the payload is deserialized as that
                // type and forwarded as IChatMessage.
                _hubConnectionGeneral.On<ChatMessage, int>("ChatDirectMessage", IncommingDirectMessage);
                _hubConnectionGeneral.On<int, ChatOnlineState>("ChatOnlineStateChangend", IncommingOnlineStateChangend);
            }
            if(_hubConnectionServices != null)
            {
                _hubConnectionServices.Closed += _hubConnectionServicesClosed = ex => InternalHubConnectionClosed(SignalRHubType.SERVICE, ex);

                _hubConnectionServices.On<string>("SetConnectionId", SetConnectionId_Services);
            }
            if (_hubConnectionDiagnostics != null)
            {
                _hubConnectionDiagnostics.Closed += _hubConnectionDiagnosticsClosed = ex => InternalHubConnectionClosed(SignalRHubType.DIAGNOSTICS, ex);

                _hubConnectionDiagnostics.On<string>("SetConnectionId", SetConnectionId_Diagnostics);
                _hubConnectionDiagnostics.On<IEnumerable<DiagnosticAction>>("ReportAction", IncommingReportDiagnosticActions);
                _hubConnectionDiagnostics.On<IEnumerable<DiagnosticQueryReport>>("ReportQuery", IncommingReportDiagnosticQueries);
            }
        }
        
        /// <summary>
        /// Thread.Sleep blocks a pool thread during each wait. The loop ends on the first check
        /// after Active turns false, which can be up to one full wait later.
        /// </summary>
        private void ConnectionCheck()
        {
            if (_reconnectTask == null || _reconnectTask.IsCanceled || _reconnectTask.IsCompleted || _reconnectTask.IsFaulted)
            {
                _reconnectTask = Task.Run(async () =>
                {
                    while (Active)
                    {
                        Thread.Sleep(_reconnectWaitTime);
                        // Active is checked again after the sleep because Disconnect may have run
                        // in the meantime.
                        if (Active && !Connected)
                            await Reconnect();
                    }
                });
            }
        }

        /// <summary>
        /// A Connect that finishes without an exception but never receives SetConnectionId leaves
        /// Connected false, so the next pass reconnects again without a longer wait.
        /// </summary>
        private async Task Reconnect()
        {
            try
            {
                _reconnecting = true;
                await Connect();
            }
            catch
            {
                if(_reconnectWaitTime<60000)
                    _reconnectWaitTime += 5000;
            }
            // Cleared after both success and failure, so later Connect calls from outside the loop
            // swallow their exceptions again unless ThrowExceptions is set.
            _reconnecting = false;
        }

        /// <summary>
        /// Starts clearing Connected before raising OnHubConnectionClosed and returns that task to
        /// SignalR as the Closed handler's result.
        /// </summary>
        private Task InternalHubConnectionClosed(SignalRHubType hubType, Exception ex)
        {
            Task t = HubConnectionClosed(ex);

            OnHubConnectionClosed?.Invoke(this, hubType, ex);

            return t;
        }

        private Task HubConnectionClosed(Exception ex)
        {
            return Task.Run(() =>
            {
                Connected = false;
                // While Active is true a close is unexpected and goes to Error; after Disconnect
                // it passes silently.
                if (Active) Error?.Invoke(this, nameof(HubConnectionClosed), "Connection has Closed", ex);
            });
            
        }
        /// <summary>
        /// A non-blank id from any single hub marks the whole client connected and resets the
        /// backoff to 100. The id is ignored for Connected when the hub field is null, as it is
        /// after KillHubConnection.
        /// </summary>
        private void SetConnectionId_GeneralNotification(string id)
        {
            _connectionIdGeneralNotification = id;
            if (!string.IsNullOrWhiteSpace(_connectionIdGeneralNotification))
            {
                if (_hubConnectionGeneral != null)
                {
                    Connected = true;
                    _reconnectWaitTime = 100;
                }
            }
        }

        /// <summary>
        /// Follows the same rule as the general hub's handler: any non-blank id sets Connected and
        /// resets the wait.
        /// </summary>
        private void SetConnectionId_Services(string id)
        {
            _connectionIdServices = id;
            if (!string.IsNullOrWhiteSpace(_connectionIdServices))
            {
                if (_hubConnectionServices != null)
                {
                    Connected = true;
                    _reconnectWaitTime = 100;
                }
            }
        }

        /// <summary>
        /// Follows the same rule for the diagnostics hub, so this hub alone can also mark the
        /// client connected.
        /// </summary>
        private void SetConnectionId_Diagnostics(string id)
        {
            _connectionIdDiagnostics = id;
            if (!string.IsNullOrWhiteSpace(_connectionIdDiagnostics))
            {
                if (_hubConnectionDiagnostics != null)
                {
                    Connected = true;
                    _reconnectWaitTime = 100;
                }
            }
        }

        /// <summary>
        /// This and the forwarders below raise the public event on SignalR's callback thread,
        /// passing the server's payload on unchanged with this client as sender.
        /// </summary>
        private void ObjectLockRemovedEvent(ObjectType type, int code, Guid id)
        {
            IncommingObjectLockRemoved?.Invoke(this, type, code, id);
        }

        private void ObjectLockedEvent(ObjectType type, int code, Guid id, int benutzerCode)
        {
            IncommingObjectLocked?.Invoke(this, type, code, id, benutzerCode);
        }

        private void KommtGehtAnwesenheitChangend(int benutzerCode)
        {
            IncommingKommtGehtAnwesenheitChangend?.Invoke(this, benutzerCode);
        }

        private void EntitiesChangend(List<EntityChangendInfo> entities)
        {
            IncommingEntitiesChangend?.Invoke(this, entities);
        }

        private void PersonalObjectAssignEvent(PersonalObjectAssignInfo info)
        {
            IncommingPersonalObjectAssignInfo?.Invoke(this, info);
        }

        private void IncommingDirectMessage(IChatMessage message, int toBenutzerCode)
        {
            ChatIncommingDirectMessage?.Invoke(this, message, toBenutzerCode);
        }

        private void IncommingOnlineStateChangend(int benutzerCode, ChatOnlineState state)
        {
            ChatMemberOnlineStateChangend?.Invoke(this, benutzerCode, state);
        }

        /// <summary>
        /// The server's "ReportAction" call arrives here, the same name DiagnosticReportAction uses
        /// to send.
        /// </summary>
        private void IncommingReportDiagnosticActions(IEnumerable<DiagnosticAction> actions)
        {
            DiagnosticsIncommingActionReport?.Invoke(this, actions);
        }

        private void IncommingReportDiagnosticQueries(IEnumerable<DiagnosticQueryReport> queries)
        {
            DiagnosticsIncommingQueryReport?.Invoke(this, queries);
        }

        /// <summary>
        /// Returns true only when the login result carries a non-empty token. Token ignores the
        /// result and just rereads _token. Errors go to Error and are never rethrown, whatever
        /// ThrowExceptions says.
        /// </summary>
        private async Task<bool> GetToken()
        {
            try
            {
                //ApiClient mit aktuellen Daten erstellen
                CreateApiClient();

                var result = await _apiClient.Login();

                if (result != null && !String.IsNullOrEmpty(result.Token))
                {
                    _token = result.Token;
                    return true;
                }

            }
            catch (Exception ex)
            {
                Error?.Invoke(this, nameof(GetToken), "Exception @ GetToken()", ex);
                return false;
            }

            return false;
        }
    }
}
