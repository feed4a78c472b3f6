using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Valvaren.Protocol;

namespace Valvaren.Client.Windows;

internal sealed record MochaConversationInvitation(string SessionId, string Ticket, string FromUserId, string FromUsername, string FromDisplayName);

/// <summary>
/// One TCP connection to the Mocha service: the main window's notification connection, a
/// conversation's switchboard connection, or a switchboard's media companion. The commands are
/// listed on <see cref="ProtocolIO"/>. Events fire on the receive thread.
/// </summary>
internal sealed class MochaServiceConnection
{
    private readonly ConcurrentDictionary<int, TaskCompletionSource<Command>> _replies = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly MochaPendingWriteQueue _writes = new();
    private readonly List<(string UserId, string Username, string DisplayName)> _participantsOnJoin = [];
    private Action<string, string, string, bool>? _participantJoined;
    private Action<string>? _participantLeft;
    private Action<string, string>? _conversationPayloadReceived;
    private readonly object _heldGate = new();
    private readonly Dictionary<string, List<Command>> _heldUntilSubscribed = new() { ["JOI"] = [], ["BYE"] = [], ["MSG"] = [] };
    private readonly HashSet<string> _subscribedConversationCommands = [];
    private volatile bool _receiveEnded;
    private TcpClient? _client;
    private Stream? _stream;
    private int _lastTrid;
    private volatile bool _closed;
    private string? _sessionId;
    private string? _mediaTicket;

    public string? ConnectedHost { get; private set; }

    public int ConnectedPort { get; private set; }

    public string? UserId { get; private set; }

    public string? Username { get; private set; }

    public int PendingWriteCount => _writes.Count;

    public bool HasStoredSessionAuthentication => UserId is not null && _sessionId is not null && _mediaTicket is not null;

    public event Action<string, string>? PresenceChanged;

    public event Action<ContactListEntry>? ContactAddedMe;

    public event Action<MochaConversationInvitation>? ConversationInvited;

    /// <summary>
    /// A handler added after the join first hears of the participants that were already there.
    /// Joins, leaves and payloads that arrive before the first handler of their event is added
    /// are held and replayed to each handler added, so neither the window opened after a join nor
    /// the main window that subscribes after it misses any of them. The last argument is true for
    /// a participant who was there before the handler was added, replayed rather than joining now.
    /// </summary>
    public event Action<string, string, string, bool>? ParticipantJoined
    {
        add
        {
            lock (_heldGate)
            {
                foreach (var (userId, username, displayName) in _participantsOnJoin.ToArray())
                {
                    value?.Invoke(userId, username, displayName, true);
                }

                AddConversationHandler(ref _participantJoined, value, "JOI");
            }
        }
        remove => _participantJoined -= value;
    }

    public event Action<string>? ParticipantLeft
    {
        add => AddConversationHandler(ref _participantLeft, value, "BYE");
        remove => _participantLeft -= value;
    }

    public event Action<string, string>? ConversationPayloadReceived
    {
        add => AddConversationHandler(ref _conversationPayloadReceived, value, "MSG");
        remove => _conversationPayloadReceived -= value;
    }

    public event Action<string, byte[]>? PayloadReceived;

    public event EventHandler? Disconnected;

    /// <summary>
    /// The proxy this connection goes through, and with it the switchboard and companion
    /// connections made from it; null for a direct connection.
    /// </summary>
    public MochaProxySettings? Proxy { get; init; }

    public async Task ConnectAsync(string host, int port)
    {
        _client = new TcpClient { NoDelay = true };
        await _client.ConnectAsync(Proxy?.Server ?? host, Proxy?.Port ?? port);
        _stream = _client.GetStream();
        if (Proxy is not null)
        {
            await MochaProxyHandshake.ConnectAsync(_stream, Proxy, host, port);
        }

        ConnectedHost = host;
        ConnectedPort = port;
        _ = Task.Run(ReceiveLoopAsync);
    }

    public async Task<PassportSessionClaims> SignInAsync(string sessionToken)
    {
        var reply = await RequestOrThrowAsync("USR", sessionToken);
        UserId = reply.Args[1];
        Username = Decode(reply.Args[2]);
        return new PassportSessionClaims(UserId, Username, Decode(reply.Args[3]));
    }

    public Task SetPresenceAsync(string statusCode) => RequestOrThrowAsync("CHG", statusCode);

    public async Task<ContactListEntry> AddContactAsync(string address)
    {
        var reply = await RequestOrThrowAsync("ADC", Encode(address));
        return ToContact(reply.Args);
    }

    /// <summary>
    /// Gets a new session from the notification connection, joins it on a new switchboard
    /// connection and invites the contact there.
    /// </summary>
    public async Task<MochaServiceConnection> OpenConversationAsync(string contactUserId)
    {
        var reply = await RequestOrThrowAsync("XFR");
        var switchboard = await JoinAsync(reply.Args[0], reply.Args[1]);
        try
        {
            await switchboard.InviteAsync(contactUserId);
            return switchboard;
        }
        catch
        {
            switchboard.Close();
            throw;
        }
    }

    public Task<MochaServiceConnection> JoinConversationAsync(MochaConversationInvitation invitation)
        => JoinAsync(invitation.SessionId, invitation.Ticket);

    /// <summary>
    /// Takes a user id or a sign-in name.
    /// </summary>
    public Task InviteAsync(string contactUserId) => RequestOrThrowAsync("CAL", Encode(contactUserId));

    public Task SendConversationPayloadAsync(string json)
        => _writes.Enqueue(() => WriteAsync(new Command("MSG", NextTrid(), [], Encoding.UTF8.GetBytes(json))));

    /// <summary>
    /// What the media relays authenticate with after a join: the session id, the user id the
    /// media ticket was issued to as the challenge, and the media ticket as the proof.
    /// </summary>
    public bool TryGetStoredSessionAuthentication(
        [NotNullWhen(true)] out string? sessionId,
        [NotNullWhen(true)] out string? challenge,
        [NotNullWhen(true)] out string? proof)
    {
        sessionId = _sessionId;
        challenge = UserId;
        proof = _mediaTicket;
        return HasStoredSessionAuthentication;
    }

    /// <summary>
    /// A new, unconnected connection that carries this switchboard's stored session
    /// authentication for <see cref="AuthenticateMediaAsync"/>.
    /// </summary>
    public MochaServiceConnection CreateCompanionConnection()
        => new() { Proxy = Proxy, UserId = UserId, _sessionId = _sessionId, _mediaTicket = _mediaTicket };

    /// <summary>
    /// Payloads sent from here on wait for <see cref="FlushPending"/>. False when refused.
    /// </summary>
    public async Task<bool> AuthenticateMediaAsync(string mediaChannel)
    {
        if (!TryGetStoredSessionAuthentication(out var sessionId, out var userId, out var mediaTicket))
        {
            return false;
        }

        _writes.Hold();
        var reply = await RequestAsync("MED", userId, sessionId, mediaTicket, mediaChannel);
        return reply.Cmd == "MED";
    }

    public Task SendPayloadAsync(string cmd, byte[] payload)
        => _writes.Enqueue(() => WriteAsync(new Command(cmd, NextTrid(), [], payload)));

    public void FlushPending() => _writes.Release();

    public void Close()
    {
        _closed = true;
        _client?.Dispose();
        // Held writes then run and fail on the closed stream instead of waiting for ever.
        _writes.Release();
    }

    private async Task<MochaServiceConnection> JoinAsync(string sessionId, string ticket)
    {
        var switchboard = new MochaServiceConnection { Proxy = Proxy };
        try
        {
            await switchboard.ConnectAsync(ConnectedHost!, ConnectedPort);
            var reply = await switchboard.RequestOrThrowAsync("ANS", UserId!, sessionId, ticket);
            switchboard.UserId = UserId;
            switchboard.Username = Username;
            switchboard._sessionId = sessionId;
            switchboard._mediaTicket = reply.Args[1];
            return switchboard;
        }
        catch
        {
            switchboard.Close();
            throw;
        }
    }

    private async Task<Command> RequestOrThrowAsync(string cmd, params string[] args)
    {
        var reply = await RequestAsync(cmd, args);
        return reply.Cmd == "ERR"
            ? throw new InvalidOperationException($"The Mocha service refused {cmd}: {reply.Args.FirstOrDefault()}.")
            : reply;
    }

    private async Task<Command> RequestAsync(string cmd, params string[] args)
    {
        var trid = NextTrid();
        var reply = new TaskCompletionSource<Command>(TaskCreationOptions.RunContinuationsAsynchronously);
        _replies[trid] = reply;
        if (_receiveEnded && _replies.TryRemove(trid, out _))
        {
            throw new IOException("The connection to the Mocha service was closed.");
        }

        await WriteAsync(new Command(cmd, trid, args, null));
        return await reply.Task;
    }

    private async Task WriteAsync(Command command)
    {
        var stream = _stream ?? throw new InvalidOperationException("The connection is not open.");
        await _writeLock.WaitAsync();
        try
        {
            await ProtocolIO.WriteCommandAsync(stream, command);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private int NextTrid() => Interlocked.Increment(ref _lastTrid);

    private async Task ReceiveLoopAsync()
    {
        try
        {
            var stream = new BufferedStream(_stream!);
            while (await ProtocolIO.ReadCommandAsync(stream) is { } command)
            {
                Dispatch(command);
            }
        }
        catch (Exception)
        {
            // A read failure ends the connection like the end of the stream does.
        }
        finally
        {
            _receiveEnded = true;
            foreach (var trid in _replies.Keys)
            {
                if (_replies.TryRemove(trid, out var reply))
                {
                    reply.TrySetException(new IOException("The connection to the Mocha service was closed."));
                }
            }

            if (!_closed)
            {
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    private void Dispatch(Command command)
    {
        var args = command.Args;
        switch (command.Cmd)
        {
            case "NLN":
                PresenceChanged?.Invoke(args[0], args[1]);
                break;
            case "FLN":
                PresenceChanged?.Invoke(args[0], "FLN");
                break;
            case "ADD":
                ContactAddedMe?.Invoke(ToContact(args));
                break;
            case "RNG":
                ConversationInvited?.Invoke(new MochaConversationInvitation(args[0], args[1], args[2], Decode(args[3]), Decode(args[4])));
                break;
            case "IRO":
                _participantsOnJoin.Add((args[0], Decode(args[1]), Decode(args[2])));
                break;
            case "JOI" or "BYE" or "MSG":
                lock (_heldGate)
                {
                    if (!_subscribedConversationCommands.Contains(command.Cmd))
                    {
                        _heldUntilSubscribed[command.Cmd].Add(command);
                    }
                    else
                    {
                        DispatchConversation(command);
                    }
                }

                break;
            case "AUD" or "VID":
                PayloadReceived?.Invoke(command.Cmd, command.Payload!);
                break;
            default:
                if (command.Trid is { } trid && _replies.TryRemove(trid, out var reply))
                {
                    reply.TrySetResult(command);
                }

                break;
        }
    }

    private void AddConversationHandler<T>(ref T? handlers, T? handler, string cmd)
        where T : Delegate
    {
        lock (_heldGate)
        {
            // The new handler alone hears what was held, before it joins the others.
            var others = handlers;
            handlers = handler;
            _heldUntilSubscribed[cmd].ForEach(held => DispatchConversation(held, replayed: true));
            handlers = (T?)Delegate.Combine(others, handler);
            _subscribedConversationCommands.Add(cmd);
        }
    }

    private void DispatchConversation(Command command, bool replayed = false)
    {
        var args = command.Args;
        switch (command.Cmd)
        {
            case "JOI":
                _participantJoined?.Invoke(args[0], Decode(args[1]), Decode(args[2]), replayed);
                break;
            case "BYE":
                _participantLeft?.Invoke(args[0]);
                break;
            default:
                _conversationPayloadReceived?.Invoke(args[0], Encoding.UTF8.GetString(command.Payload!));
                break;
        }
    }

    private static ContactListEntry ToContact(IReadOnlyList<string> args)
        => new(args[0], Decode(args[1]), Decode(args[2]), string.Empty, false, args[3], string.Empty);

    private static string Encode(string text) => Uri.EscapeDataString(text);

    private static string Decode(string text) => Uri.UnescapeDataString(text);
}
