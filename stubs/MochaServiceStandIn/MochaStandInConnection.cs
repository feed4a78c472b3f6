// One TCP connection to the stand-in: a notification, switchboard or media companion connection,
// answering the commands listed on ProtocolIO from the shared state. A companion's media also reaches
// the UDP members of its session and channel through the relay.
using System.Net.Sockets;
using System.Threading.Channels;
using Valvaren.Protocol;

namespace Valvaren.StandIn;

internal sealed class MochaStandInConnection(TcpClient client, MochaStandInState state, MochaStandInUdpRelay relay)
{
    private readonly Stream _stream = client.GetStream();
    private readonly Channel<Command> _outgoing = Channel.CreateUnbounded<Command>();
    private MochaStandInUser? _user;
    private MochaStandInSession? _session;
    private string? _mediaChannel;

    public async Task RunAsync()
    {
        _ = WriteLoopAsync();
        try
        {
            var reader = new BufferedStream(_stream);
            while (await ProtocolIO.ReadCommandAsync(reader) is { } command)
            {
                Handle(command, command.Trid ?? 0);
            }
        }
        catch (Exception)
        {
            // A broken connection ends like a closed one.
        }
        finally
        {
            Leave();
            _outgoing.Writer.TryComplete();
            client.Dispose();
        }
    }

    public void Close() => client.Dispose();

    /// <summary>
    /// A companion hears the whole payloads of the other users of its session's channel.
    /// </summary>
    public void SendMedia(string cmd, string fromUserId, string channel, byte[] payload)
    {
        if (_mediaChannel == channel && _user!.UserId != fromUserId)
        {
            Send(cmd, 0, [fromUserId], payload);
        }
    }

    private void Handle(Command command, int trid)
    {
        var args = command.Args;
        lock (state.Gate)
        {
            switch (command.Cmd)
            {
                case "USR" when args.Count == 1 && _user is null:
                    if (!state.SessionTokens.TryGetValue(args[0], out var userId))
                    {
                        Send("ERR", trid, "AUTH_FAILED");
                        return;
                    }

                    _user = state.Users[userId];
                    _user.Status = "FLN";
                    _user.Notification?.Close();
                    _user.Notification = this;
                    Send("USR", trid, "OK", _user.UserId, Encode(_user.Username), Encode(_user.DisplayName));
                    return;
                case "CHG" when args.Count == 1 && _user?.Notification == this:
                    _user.Status = args[0];
                    NotifyPresence(_user);
                    Send("CHG", trid, args[0]);
                    return;
                case "ADC" when args.Count == 1 && _user?.Notification == this:
                    var added = state.FindByUsername(Uri.UnescapeDataString(args[0]));
                    if (added is null || added == _user)
                    {
                        Send("ERR", trid, "UNKNOWN_USER");
                        return;
                    }

                    _user.ContactIds.Add(added.UserId);
                    Send("ADC", trid, ContactArgs(added));
                    added.Notification?.Send("ADD", 0, ContactArgs(_user));
                    return;
                case "XFR" when args.Count == 0 && _user?.Notification == this:
                    var session = new MochaStandInSession(MochaStandInState.NewSecret());
                    state.Sessions[session.SessionId] = session;
                    Send("XFR", trid, session.SessionId, session.IssueJoinTicket(_user.UserId));
                    return;
                case "ANS" when args.Count == 3 && _user is null:
                    if (!state.Sessions.TryGetValue(args[1], out var joined) ||
                        !joined.JoinTickets.TryGetValue(args[2], out var ticketUserId) ||
                        ticketUserId != args[0])
                    {
                        Send("ERR", trid, "BAD_TICKET");
                        return;
                    }

                    joined.JoinTickets.Remove(args[2]);
                    _user = state.Users[args[0]];
                    _session = joined;
                    foreach (var participant in joined.Participants)
                    {
                        Send("IRO", trid, ParticipantArgs(participant._user!));
                        participant.Send("JOI", 0, ParticipantArgs(_user));
                    }

                    joined.Participants.Add(this);
                    var mediaTicket = MochaStandInState.NewSecret();
                    joined.MediaTickets[_user.UserId] = mediaTicket;
                    Send("ANS", trid, "OK", mediaTicket);
                    return;
                case "CAL" when args.Count == 1 && _session is not null && _mediaChannel is null:
                    var invitedName = Uri.UnescapeDataString(args[0]);
                    if ((state.Users.GetValueOrDefault(invitedName) ?? state.FindByUsername(invitedName)) is not { } invited)
                    {
                        Send("ERR", trid, "UNKNOWN_USER");
                        return;
                    }

                    if (invited.Notification is null)
                    {
                        Send("ERR", trid, "OFFLINE");
                        return;
                    }

                    invited.Notification.Send(
                        "RNG", 0, _session.SessionId, _session.IssueJoinTicket(invited.UserId), _user!.UserId, Encode(_user.Username), Encode(_user.DisplayName));
                    Send("CAL", trid, "RINGING");
                    return;
                case "MSG" when _session is not null && _mediaChannel is null:
                    foreach (var participant in _session.Participants.Where(participant => participant != this))
                    {
                        participant.Send("MSG", 0, [_user!.UserId], command.Payload);
                    }

                    return;
                case "MED" when args.Count == 4 && _user is null:
                    if (!state.Sessions.TryGetValue(args[1], out var mediaSession) ||
                        !mediaSession.MediaTickets.TryGetValue(args[0], out var issued) ||
                        issued != args[2])
                    {
                        Send("ERR", trid, "BAD_TICKET");
                        return;
                    }

                    _user = state.Users[args[0]];
                    _session = mediaSession;
                    _mediaChannel = args[3];
                    mediaSession.Companions.Add(this);
                    Send("MED", trid, "OK");
                    return;
                case "AUD" or "VID" when _mediaChannel is not null:
                    foreach (var companion in _session!.Companions)
                    {
                        companion.SendMedia(command.Cmd, _user!.UserId, _mediaChannel, command.Payload!);
                    }

                    var sequenceNumber = _session.LastMediaSequenceNumbers.GetValueOrDefault((_user!.UserId, _mediaChannel)) + 1;
                    _session.LastMediaSequenceNumbers[(_user.UserId, _mediaChannel)] = sequenceNumber;
                    relay.SendToUdpMembers(_session, _user.UserId, _mediaChannel, command.Cmd, sequenceNumber, command.Payload!);
                    return;
                default:
                    Send("ERR", trid, "NOT_ALLOWED");
                    return;
            }
        }
    }

    private void Leave()
    {
        lock (state.Gate)
        {
            if (_user?.Notification == this)
            {
                _user.Notification = null;
                NotifyPresence(_user);
            }

            if (_session is null)
            {
                return;
            }

            if (_mediaChannel is not null)
            {
                _session.Companions.Remove(this);
                return;
            }

            _session.Participants.Remove(this);
            foreach (var participant in _session.Participants)
            {
                participant.Send("BYE", 0, _user!.UserId);
            }

            foreach (var member in _session.UdpMembers.Where(member => member.Value.UserId == _user!.UserId).ToList())
            {
                _session.UdpMembers.Remove(member.Key);
            }

            if (_session.Participants.Count == 0)
            {
                state.Sessions.Remove(_session.SessionId);
            }
        }
    }

    private void NotifyPresence(MochaStandInUser user)
    {
        var status = user.VisibleStatus;
        foreach (var watcher in state.Watchers(user))
        {
            if (status == "FLN")
            {
                watcher.Send("FLN", 0, user.UserId);
            }
            else
            {
                watcher.Send("NLN", 0, user.UserId, status);
            }
        }
    }

    private void Send(string cmd, int trid, params string[] args) => Send(cmd, trid, args, null);

    /// <summary>
    /// Called under the state lock, so it only queues the command for the write loop.
    /// </summary>
    private void Send(string cmd, int trid, string[] args, byte[]? payload)
        => _outgoing.Writer.TryWrite(new Command(cmd, trid, args, payload));

    private async Task WriteLoopAsync()
    {
        try
        {
            await foreach (var command in _outgoing.Reader.ReadAllAsync())
            {
                await ProtocolIO.WriteCommandAsync(_stream, command);
            }
        }
        catch (Exception)
        {
            // The reader of this connection notices the failure and cleans up.
            client.Dispose();
        }
    }

    private static string[] ContactArgs(MochaStandInUser user)
        => [user.UserId, Encode(user.Username), Encode(user.DisplayName), user.VisibleStatus];

    private static string[] ParticipantArgs(MochaStandInUser user)
        => [user.UserId, Encode(user.Username), Encode(user.DisplayName)];

    private static string Encode(string text) => Uri.EscapeDataString(text);
}
