using System.Globalization;
using System.Text;

namespace Valvaren.Protocol;

/// <summary>
/// The notification and switchboard command protocol (TCP). A command is the line
/// "CMD trid arg...\r\n"; every command carries a trid (the stand-in's own notices carry 0), so a
/// reader takes the first argument as the trid. The payload commands (MSG, AUD, VID) end with the
/// payload byte length, followed by that many bytes (<see cref="Command.Payload"/>); the length is
/// not part of <see cref="Command.Args"/>. Free text (usernames, display names) is percent-encoded.
/// <list type="bullet">
/// <item>Notification: <c>USR trid sessionToken</c> → <c>USR trid OK userId username displayName</c>;
/// <c>CHG trid status</c> → <c>CHG trid status</c>, and contacts who list the user get
/// <c>NLN 0 userId status</c> or, for HDN and on sign-out, <c>FLN 0 userId</c>;
/// <c>ADC trid address</c> → <c>ADC trid userId username displayName status</c>, and the added user gets
/// <c>ADD 0 userId username displayName status</c> of the adder;
/// <c>XFR trid</c> → <c>XFR trid sessionId ticket</c> (a new session and a ticket to join it);
/// an invited user gets <c>RNG 0 sessionId ticket fromUserId fromUsername fromDisplayName</c>.</item>
/// <item>Switchboard: <c>ANS trid userId sessionId ticket</c> → one <c>IRO trid userId username displayName</c>
/// per participant already there, then <c>ANS trid OK mediaTicket</c>; the others get
/// <c>JOI 0 userId username displayName</c>, and <c>BYE 0 userId</c> when a participant's connection ends;
/// <c>CAL trid userIdOrSignInName</c> → <c>CAL trid RINGING</c> (the invitee gets RNG), or <c>ERR trid OFFLINE</c> when
/// the invitee is not signed in; <c>MSG trid length</c> (JSON)
/// reaches the other participants as <c>MSG 0 fromUserId length</c>.</item>
/// <item>Media companion: <c>MED trid userId sessionId mediaTicket channel</c> → <c>MED trid OK</c>, then
/// <c>AUD trid length</c> / <c>VID trid length</c> reach the other participants' companions of the same
/// session and channel as <c>AUD 0 fromUserId length</c> / <c>VID 0 fromUserId length</c>. The UDP relay
/// (<see cref="MochaUdpMediaProtocol"/>) authenticates with the same user id, session id and media ticket;
/// media of a session and channel reaches every other participant in it on either transport (whole payloads
/// to companions, fragments to UDP members).</item>
/// <item>Any refused request → <c>ERR trid code</c>.</item>
/// </list>
/// </summary>
public static class ProtocolIO
{
    private static readonly HashSet<string> PayloadCommands = ["MSG", "AUD", "VID"];

    /// <summary>
    /// Formats the command line "CMD [trid] arg...", leaving the trid out when it is null.
    /// </summary>
    public static string FormatCommand(string cmd, int? trid, params string[] args)
    {
        var parts = new List<string> { cmd };
        if (trid is not null)
        {
            parts.Add(trid.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        parts.AddRange(args);
        return string.Join(' ', parts);
    }

    public static async Task WriteCommandAsync(Stream stream, Command command, CancellationToken cancellationToken = default)
    {
        var args = command.Payload is null
            ? command.Args.ToArray()
            : [.. command.Args, command.Payload.Length.ToString(CultureInfo.InvariantCulture)];
        var line = Encoding.UTF8.GetBytes(FormatCommand(command.Cmd, command.Trid, args) + "\r\n");
        var buffer = new byte[line.Length + (command.Payload?.Length ?? 0)];
        line.CopyTo(buffer, 0);
        command.Payload?.CopyTo(buffer, line.Length);
        await stream.WriteAsync(buffer, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null when the stream ends before a command starts.
    /// </summary>
    public static async Task<Command?> ReadCommandAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one, cancellationToken) == 0)
            {
                return line.Count == 0 ? null : throw new EndOfStreamException("The command line was cut off.");
            }

            if (one[0] == '\n')
            {
                break;
            }

            if (one[0] != '\r')
            {
                line.Add(one[0]);
            }
        }

        var parts = Encoding.UTF8.GetString(line.ToArray()).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            throw new InvalidDataException("Empty command line.");
        }

        var args = parts.Skip(1).ToList();
        int? trid = null;
        if (args.Count > 0 && int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out var parsedTrid))
        {
            trid = parsedTrid;
            args.RemoveAt(0);
        }

        byte[]? payload = null;
        if (PayloadCommands.Contains(parts[0]))
        {
            if (args.Count == 0 || !int.TryParse(args[^1], NumberStyles.None, CultureInfo.InvariantCulture, out var length))
            {
                throw new InvalidDataException($"{parts[0]} carries no payload length.");
            }

            args.RemoveAt(args.Count - 1);
            payload = new byte[length];
            await stream.ReadExactlyAsync(payload, cancellationToken);
        }

        return new Command(parts[0], trid, args, payload);
    }
}
