/*
 * End-to-end tests of MochaServiceConnection, MochaUdpMediaRelayConnection and ProtocolIO against
 * a MochaServiceStandIn that is started and stopped for each test. SignInAsync registers and logs
 * in over HTTPS, then signs in on a notification connection. StartConversationAsync has Ann open a
 * conversation with Bob and Bob join it. Track collects connections for DisposeAsync to close.
 * Expect subscribes to an event and gives a task for its first value, failing after 10 s. Tests
 * cover framing, presence, join tickets, replay of early events, media authentication, fragment
 * reassembly and per-sender sequence numbers.
 */
using System.Net.Http.Json;
using System.Text;
using Valvaren.Client.Windows;
using Valvaren.Protocol;
using Valvaren.StandIn;

namespace Valvaren.Tests;

public sealed class MochaServiceConnectionTests : IAsyncLifetime
{
    /// <summary>
    /// A new service for each test, since the test class is constructed again for every test.
    /// </summary>
    private readonly MochaServiceStandIn _standIn = new(new MochaServiceStandInOptions());
    private readonly List<MochaServiceConnection> _connections = [];

    /// <summary>
    /// Starts the service before each test. Tests then read its ports from Port and PassportPort.
    /// </summary>
    public Task InitializeAsync() => _standIn.StartAsync();

    public async Task DisposeAsync()
    {
        // Tracked connections are closed before the service stops. UDP relays that are not tracked
        // are closed in each test's finally block.
        _connections.ForEach(connection => connection.Close());
        await _standIn.StopAsync();
    }

    [Fact]
    public async Task ProtocolIO_reads_line_and_payload_commands_split_across_reads()
    {
        var written = new MemoryStream();
        // A line command is written as name, transaction id and arguments. A payload command also
        // gets the payload length.
        await ProtocolIO.WriteCommandAsync(written, new Command("CHG", 3, ["BSY"], null));
        await ProtocolIO.WriteCommandAsync(written, new Command("MSG", 0, ["u1"], Encoding.UTF8.GetBytes("{\"kind\":\"typing\"}\r\n")));
        await ProtocolIO.WriteCommandAsync(written, new Command("AUD", 7, [], [1, 2, 3]));
        // The payload is 17 JSON characters plus CRLF, so its length is 19. The reader must take
        // it by length even though it contains a line break.
        Assert.StartsWith("CHG 3 BSY\r\nMSG 0 u1 19\r\n{", Encoding.UTF8.GetString(written.ToArray()));

        // Drops the final byte, so the AUD payload is one short. DribbleStream splits every read.
        var reader = new DribbleStream(written.ToArray()[..^1]);
        var line = await ProtocolIO.ReadCommandAsync(reader);
        var message = await ProtocolIO.ReadCommandAsync(reader);
        // ToString shows name, id and arguments, without the payload length.
        Assert.Equal("CHG 3 BSY", line!.ToString());
        Assert.Null(line.Payload);
        Assert.Equal("MSG 0 u1", message!.ToString());
        Assert.Equal("{\"kind\":\"typing\"}\r\n", Encoding.UTF8.GetString(message.Payload!));
        // The last payload lost a byte: the reader must not return it short.
        await Assert.ThrowsAsync<EndOfStreamException>(() => ProtocolIO.ReadCommandAsync(reader));
        // An empty stream is a clean end and gives null, unlike a payload cut short.
        Assert.Null(await ProtocolIO.ReadCommandAsync(new MemoryStream()));
    }

    [Fact]
    public async Task Contacts_see_presence_and_share_a_conversation()
    {
        var (ann, annClaims) = await SignInAsync("ann@example.test", "Ann A");
        var (bob, bobClaims) = await SignInAsync("bob@example.test", "Bob B");
        Assert.Equal(("ann@example.test", "Ann A"), (annClaims.Username, annClaims.DisplayName));

        // Each Expect subscribes before the action that raises the event, so the value cannot be
        // missed.
        var addedMe = Expect<ContactListEntry>(handler => bob.ContactAddedMe += handler);
        // The upper-case address still finds Bob.
        var contact = await ann.AddContactAsync("BOB@example.test");
        // Bob is reported as FLN because he has not yet set a presence.
        Assert.Equal((bobClaims.UserId, "Bob B", "FLN"), (contact.UserId, contact.DisplayName, contact.Status));
        Assert.Equal(annClaims.UserId, (await addedMe).UserId);
        // An unknown address is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ann.AddContactAsync("nobody@example.test"));

        // Turns the two-argument event into one tuple value for Expect.
        var presence = Expect<(string, string)>(handler => ann.PresenceChanged += (id, status) => handler((id, status)));
        await bob.SetPresenceAsync("BSY");
        Assert.Equal((bobClaims.UserId, "BSY"), await presence);

        var invited = Expect<MochaConversationInvitation>(handler => bob.ConversationInvited += handler);
        // Opening the conversation rings Bob, whose invitation carries Ann's id and display name.
        var annSb = Track(await ann.OpenConversationAsync(bobClaims.UserId));
        var invitation = await invited;
        Assert.Equal((annClaims.UserId, "Ann A"), (invitation.FromUserId, invitation.FromDisplayName));

        Assert.Equal("ann@example.test", annSb.Username);
        // The second and fourth event arguments are ignored here.
        var joined = Expect<(string, string)>(handler => annSb.ParticipantJoined += (id, _, name, _) => handler((id, name)));
        var bobSb = Track(await bob.JoinConversationAsync(invitation));
        Assert.Equal((bobClaims.UserId, "Bob B"), await joined);
        // Bob subscribes only after his join returns, and still hears Ann, who was already there.
        var alreadyThere = Expect<string>(handler => bobSb.ParticipantJoined += (id, _, _, _) => handler(id));
        Assert.Equal(annClaims.UserId, await alreadyThere);
        // A ticket is good for one join.
        await Assert.ThrowsAsync<InvalidOperationException>(() => bob.JoinConversationAsync(invitation));

        // The JSON reaches Bob unchanged, tagged with Ann's user id.
        var received = Expect<(string, string)>(handler => bobSb.ConversationPayloadReceived += (id, json) => handler((id, json)));
        await annSb.SendConversationPayloadAsync("{\"kind\":\"message\",\"text\":\"hi there\"}");
        Assert.Equal((annClaims.UserId, "{\"kind\":\"message\",\"text\":\"hi there\"}"), await received);

        // Closing Bob's conversation connection reaches Ann as ParticipantLeft.
        var left = Expect<string>(handler => annSb.ParticipantLeft += handler);
        bobSb.Close();
        Assert.Equal(bobClaims.UserId, await left);

        // Closing Bob's notification connection sets him to FLN for Ann.
        var offline = Expect<(string, string)>(handler => ann.PresenceChanged += (id, status) => handler((id, status)));
        var disconnected = Expect<object?>(handler => ann.Disconnected += (sender, _) => handler(sender));
        bob.Close();
        Assert.Equal((bobClaims.UserId, "FLN"), await offline);
        // A contact who is not signed in is refused instead of rung.
        Assert.Contains("OFFLINE", (await Assert.ThrowsAsync<InvalidOperationException>(() => ann.OpenConversationAsync(bobClaims.UserId))).Message);
        // Stopping the service raises Disconnected on Ann's connection, with that connection as
        // sender.
        await _standIn.StopAsync();
        Assert.Same(ann, await disconnected);
    }

    [Fact]
    public async Task Media_companions_authenticate_and_relay_audio()
    {
        var (annSb, bobSb) = await StartConversationAsync();
        // The stored challenge is the user's id.
        Assert.True(annSb.TryGetStoredSessionAuthentication(out _, out var challenge, out _));
        Assert.Equal(annSb.UserId, challenge);

        // Companions are built from a conversation connection and connect to its host and port.
        // Each then authenticates for one channel.
        var annAudio = Track(annSb.CreateCompanionConnection());
        var bobAudio = Track(bobSb.CreateCompanionConnection());
        var bobVideo = Track(bobSb.CreateCompanionConnection());
        foreach (var (companion, channel) in new[] { (annAudio, "audio"), (bobAudio, "audio"), (bobVideo, "video") })
        {
            await companion.ConnectAsync(annSb.ConnectedHost!, annSb.ConnectedPort);
            Assert.True(await companion.AuthenticateMediaAsync(channel));
        }

        // Bob's video companion counts payloads, so the end of the test can show that audio never
        // reached it.
        var videoPayloads = 0;
        bobVideo.PayloadReceived += (_, _) => videoPayloads++;
        var audio = Expect<(string, byte[])>(handler => bobAudio.PayloadReceived += (cmd, bytes) => handler((cmd, bytes)));
        // The send is queued and does not complete until FlushPending.
        var send = annAudio.SendPayloadAsync("AUD", [9, 8, 7]);
        // Held until the caller flushes after authentication.
        Assert.Equal(1, annAudio.PendingWriteCount);
        // Flushing writes the queued payload, empties the queue and lets the send complete.
        annAudio.FlushPending();
        await send;
        var (cmd, bytes) = await audio;
        Assert.Equal(("AUD", "090807"), (cmd, Convert.ToHexString(bytes)));
        Assert.Equal(0, annAudio.PendingWriteCount);

        // Once every participant has left, the session and its media tickets are gone.
        annSb.Close();
        bobSb.Close();
        // A fixed pause for the service to handle both leaves.
        await Task.Delay(200);
        // A companion that authenticates with the stored credentials of a finished conversation
        // gets false rather than an exception.
        var late = Track(annSb.CreateCompanionConnection());
        await late.ConnectAsync(annSb.ConnectedHost!, annSb.ConnectedPort);
        // Audio on Ann's companion never reached Bob's video companion.
        Assert.False(await late.AuthenticateMediaAsync("audio"));
        Assert.Equal(0, videoPayloads);
    }

    [Fact]
    public async Task Udp_relay_carries_whole_payloads_and_key_frame_requests()
    {
        var (annSb, bobSb) = await StartConversationAsync();
        // UDP relays are built on their own and authenticated with the session id, challenge and
        // proof stored by the conversation connection.
        var annVideo = new MochaUdpMediaRelayConnection();
        var bobVideo = new MochaUdpMediaRelayConnection();
        try
        {
            foreach (var (relay, sb) in new[] { (annVideo, annSb), (bobVideo, bobSb) })
            {
                Assert.True(sb.TryGetStoredSessionAuthentication(out var sessionId, out var challenge, out var proof));
                await relay.ConnectAndAuthenticateAsync(sb.ConnectedHost!, sb.ConnectedPort, sessionId, challenge, proof, "video");
            }

            var packets = new List<MochaUdpReceivedMediaPacket>();
            // Collects every packet and completes only on the second.
            var secondPacket = Expect<MochaUdpReceivedMediaPacket>(handler => bobVideo.MediaPacketReceived += packet =>
            {
                packets.Add(packet);
                if (packets.Count == 2)
                {
                    handler(packet);
                }
            });
            // 2500 bytes, more than one fragment, with values repeating 0–255.
            var frame = Enumerable.Range(0, 2500).Select(value => (byte)value).ToArray();
            // The first send's task is discarded. Both payloads wait in the queue.
            _ = annVideo.SendPayloadAsync("VID", [1]);
            var send = annVideo.SendPayloadAsync("VID", frame, default, isKeyFrame: true);
            // Both payloads stay queued until FlushPending.
            Assert.Equal(2, annVideo.PendingWriteCount);
            annVideo.FlushPending();
            await send;
            var packet = await secondPacket;
            // Numbers start at 1 for each sender, so the whole 2500-byte frame is packet 2. The
            // key-frame flag arrives with it.
            Assert.Equal(("VID", annSb.UserId, 2, true), (packet.Cmd, packet.SenderUserId, packet.SequenceNumber, packet.IsKeyFrame));
            Assert.Equal(frame, packet.Payload);
            Assert.Equal((1, false), (packets[0].SequenceNumber, packets[0].IsKeyFrame));
            // The second timestamp is no earlier than the first and under 60,000 ms.
            Assert.InRange(packet.PresentationTimestampMs, packets[0].PresentationTimestampMs, 60_000);

            // Bob flushes his relay, then his key-frame request raises VideoKeyFrameRequested on
            // Ann's relay.
            var keyFrameRequested = Expect<bool>(handler => annVideo.VideoKeyFrameRequested += () => handler(true));
            bobVideo.FlushPending();
            await bobVideo.RequestVideoKeyFrameAsync();
            Assert.True(await keyFrameRequested);

            Assert.True(annSb.TryGetStoredSessionAuthentication(out var annSession, out var annUser, out _));
            var refused = new MochaUdpMediaRelayConnection();
            // A proof that was not issued is refused with an error that says "refused".
            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => refused.ConnectAndAuthenticateAsync(annSb.ConnectedHost!, annSb.ConnectedPort, annSession, annUser, "forged-ticket", "video"));
            Assert.Contains("refused", error.Message);
            refused.Close();
        }
        finally
        {
            annVideo.Close();
            bobVideo.Close();
        }
    }

    [Fact]
    public async Task A_udp_member_and_a_companion_hear_each_other()
    {
        var (annSb, bobSb) = await StartConversationAsync();
        var annVideo = new MochaUdpMediaRelayConnection();
        // Ann sends over UDP while Bob receives through a TCP companion.
        var bobVideo = Track(bobSb.CreateCompanionConnection());
        try
        {
            Assert.True(annSb.TryGetStoredSessionAuthentication(out var sessionId, out var challenge, out var proof));
            await annVideo.ConnectAndAuthenticateAsync(annSb.ConnectedHost!, annSb.ConnectedPort, sessionId, challenge, proof, "video");
            // Each side flushes after authenticating so that its sends go out.
            await bobVideo.ConnectAsync(bobSb.ConnectedHost!, bobSb.ConnectedPort);
            Assert.True(await bobVideo.AuthenticateMediaAsync("video"));
            annVideo.FlushPending();
            bobVideo.FlushPending();

            // Frames of more than one fragment, whole on the companion and reassembled over UDP.
            var frame = Enumerable.Range(0, 2500).Select(value => (byte)value).ToArray();
            // The companion gets the reassembled 2500-byte frame as one payload.
            var toCompanion = Expect<(string, byte[])>(handler => bobVideo.PayloadReceived += (cmd, bytes) => handler((cmd, bytes)));
            await annVideo.SendPayloadAsync("VID", frame);
            var (cmd, bytes) = await toCompanion;
            Assert.Equal("VID", cmd);
            Assert.Equal(frame, bytes);

            // Bob's numbers go on when his relay connection gives way to the companion.
            var bobRelay = new MochaUdpMediaRelayConnection();
            Assert.True(bobSb.TryGetStoredSessionAuthentication(out sessionId, out challenge, out proof));
            await bobRelay.ConnectAndAuthenticateAsync(bobSb.ConnectedHost!, bobSb.ConnectedPort, sessionId, challenge, proof, "video");
            bobRelay.FlushPending();
            var fromRelay = Expect<MochaUdpReceivedMediaPacket>(handler => annVideo.MediaPacketReceived += handler);
            await bobRelay.SendPayloadAsync("VID", [7]);
            // The first packet from Bob's relay is numbered 1.
            Assert.Equal(1, (await fromRelay).SequenceNumber);
            bobRelay.Close();

            var toUdp = Expect<MochaUdpReceivedMediaPacket>(handler => annVideo.MediaPacketReceived += handler);
            // The reversed frame tells this send apart from the earlier one. After the relay
            // closed, it arrives numbered 2, continuing Bob's count.
            await bobVideo.SendPayloadAsync("VID", [.. frame.Reverse()]);
            var packet = await toUdp;
            Assert.Equal(("VID", bobSb.UserId, 2), (packet.Cmd, packet.SenderUserId, packet.SequenceNumber));
            Assert.Equal(frame.Reverse(), packet.Payload);
        }
        finally
        {
            annVideo.Close();
        }
    }

    [Fact]
    public async Task What_arrives_before_the_window_subscribes_is_replayed_and_sign_in_names_are_invited()
    {
        var (annSb, bobSb) = await StartConversationAsync();
        // Sent before Bob has any subscriber for conversation payloads.
        await annSb.SendConversationPayloadAsync("{\"kind\":\"typing\"}");
        // Each side's next answer comes after what the service relayed before it.
        await annSb.InviteAsync("BOB@example.test");
        // Inviting someone already present, by address or by user id, completes without error.
        await bobSb.InviteAsync(annSb.UserId!);
        // Held payloads are replayed to each later subscriber, not only to the first.
        var received = Expect<(string, string)>(handler => bobSb.ConversationPayloadReceived += (id, json) => handler((id, json)));
        // The main window subscribes after the conversation window and hears it too.
        var receivedByMainWindow = Expect<(string, string)>(handler => bobSb.ConversationPayloadReceived += (id, json) => handler((id, json)));
        Assert.Equal((annSb.UserId, "{\"kind\":\"typing\"}"), await received);
        Assert.Equal((annSb.UserId, "{\"kind\":\"typing\"}"), await receivedByMainWindow);
        // An unknown address is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => annSb.InviteAsync("nobody@example.test"));

        // A request after the service has gone fails instead of waiting for an answer for ever.
        var disconnected = Expect<object?>(handler => bobSb.Disconnected += (sender, _) => handler(sender));
        // Disconnected is awaited first, so the invite below runs on a connection the service has
        // dropped.
        await _standIn.StopAsync();
        await disconnected;
        // The call fails with IOException. WaitAsync turns a hang into a TimeoutException after 10
        // s.
        await Assert.ThrowsAsync<IOException>(() => bobSb.InviteAsync(annSb.UserId!).WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Participants_already_there_are_told_apart_from_those_who_join_later()
    {
        var (annSb, bobSb) = await StartConversationAsync();
        // Cat is signed in but not yet invited.
        var (cat, catClaims) = await SignInAsync("cat@example.test", "Cat C");
        // Bob's join has reached Ann once her next answer has, and is held for her window.
        await annSb.InviteAsync(bobSb.UserId!);
        var annHeard = new List<(string, bool)>();
        var bobHeard = new List<(string, bool)>();
        annSb.ParticipantJoined += (id, _, _, alreadyThere) => annHeard.Add((id, alreadyThere));
        bobSb.ParticipantJoined += (id, _, _, alreadyThere) => bobHeard.Add((id, alreadyThere));
        // Handlers added after both joins still receive them, marked as already there.
        Assert.Equal([(bobSb.UserId!, true)], annHeard);
        Assert.Equal([(annSb.UserId!, true)], bobHeard);

        var invited = Expect<MochaConversationInvitation>(handler => cat.ConversationInvited += handler);
        // Only Cat's join is passed on. It is expected with alreadyThere false, since Cat joins
        // after Ann subscribed.
        var catJoined = Expect<bool>(handler => annSb.ParticipantJoined += (id, _, _, alreadyThere) =>
        {
            if (id == catClaims.UserId)
            {
                handler(alreadyThere);
            }
        });
        await annSb.InviteAsync(catClaims.UserId);
        Track(await cat.JoinConversationAsync(await invited));
        // Cat's join is reported as new, not as already there.
        Assert.False(await catJoined);
    }

    [Fact]
    public async Task A_relay_connection_that_replaces_a_dropped_one_goes_on_with_its_sequence_numbers()
    {
        var (annSb, bobSb) = await StartConversationAsync();
        // Bob's relay is tracked by the finally block rather than by Track.
        var bobAudio = new MochaUdpMediaRelayConnection();
        var dropped = new MochaUdpMediaRelayConnection();
        MochaUdpMediaRelayConnection? replacement = null;
        // Authenticates a relay for the audio channel with the stored credentials, then flushes
        // it.
        async Task ConnectAsync(MochaUdpMediaRelayConnection relay, MochaServiceConnection sb)
        {
            Assert.True(sb.TryGetStoredSessionAuthentication(out var sessionId, out var challenge, out var proof));
            await relay.ConnectAndAuthenticateAsync(sb.ConnectedHost!, sb.ConnectedPort, sessionId, challenge, proof, "audio");
            relay.FlushPending();
        }

        try
        {
            await ConnectAsync(bobAudio, bobSb);
            await ConnectAsync(dropped, annSb);
            // These two packets are numbered 1 and 2.
            await dropped.SendPayloadAsync("AUD", [1]);
            await dropped.SendPayloadAsync("AUD", [2]);
            dropped.Close();
            // A relay built from a dropped one carries on with its sequence numbers.
            replacement = new MochaUdpMediaRelayConnection(dropped);
            await ConnectAsync(replacement, annSb);
            // Bob may also receive packets 1 and 2, so only the packet with payload byte 3
            // completes the wait.
            var received = Expect<int>(handler => bobAudio.MediaPacketReceived += packet =>
            {
                if (packet.Payload[0] == 3)
                {
                    handler(packet.SequenceNumber);
                }
            });
            await replacement.SendPayloadAsync("AUD", [3]);
            Assert.Equal(3, await received);
        }
        finally
        {
            bobAudio.Close();
            dropped.Close();
            replacement?.Close();
        }
    }

    [Fact]
    public async Task A_bad_session_token_is_refused()
    {
        // Connects straight to the service without signing in through Passport.
        var connection = Track(new MochaServiceConnection());
        await connection.ConnectAsync("localhost", _standIn.Port);
        await Assert.ThrowsAsync<InvalidOperationException>(() => connection.SignInAsync("not-a-token"));
        // A refused sign-in leaves UserId null.
        Assert.Null(connection.UserId);
    }

    /// <summary>
    /// Ann rings Bob and Bob joins with the invitation. Both conversation connections are tracked.
    /// </summary>
    private async Task<(MochaServiceConnection AnnSb, MochaServiceConnection BobSb)> StartConversationAsync()
    {
        var (ann, _) = await SignInAsync("ann@example.test", "Ann A");
        var (bob, bobClaims) = await SignInAsync("bob@example.test", "Bob B");
        var invited = Expect<MochaConversationInvitation>(handler => bob.ConversationInvited += handler);
        var annSb = Track(await ann.OpenConversationAsync(bobClaims.UserId));
        return (annSb, Track(await bob.JoinConversationAsync(await invited)));
    }

    /// <summary>
    /// Registers and signs in through Passport over HTTPS, trusting the embedded root as the client
    /// does, then signs in on a notification connection.
    /// </summary>
    private async Task<(MochaServiceConnection, PassportSessionClaims)> SignInAsync(string username, string displayName)
    {
        var root = MochaClientCertificates.LoadEmbeddedRootCertificate();
        // Validates the HTTPS certificate as if the host were "localhost" against the embedded
        // root, under the same rule as the client.
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, chain, errors)
                => MochaCertificateValidation.Validate("localhost", root, certificate, chain, errors)
        };
        using var http = new HttpClient(handler) { BaseAddress = new Uri($"https://localhost:{_standIn.PassportPort}") };
        (await http.PostAsJsonAsync("/api/messenger/register", new { username, password = "secret1", displayName })).EnsureSuccessStatusCode();
        var login = await (await http.PostAsJsonAsync("/api/messenger/login", new { username, password = "secret1" }))
            .Content.ReadFromJsonAsync<PassportMessengerLoginResponse>();

        var connection = Track(new MochaServiceConnection());
        await connection.ConnectAsync("localhost", _standIn.Port);
        // The login's session token signs in on the notification connection, whose claims must
        // carry the same user id.
        var claims = await connection.SignInAsync(login!.SessionToken);
        Assert.Equal(login.UserId, claims.UserId);
        return (connection, claims);
    }

    private MochaServiceConnection Track(MochaServiceConnection connection)
    {
        _connections.Add(connection);
        return connection;
    }

    /// <summary>
    /// Wraps an event in a task: the subscribe action receives a callback to attach to the event.
    /// </summary>
    private static Task<T> Expect<T>(Action<Action<T>> subscribe)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the thread
        // that raised the event.
        var seen = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps the first value and ignores later ones.
        subscribe(value => seen.TrySetResult(value));
        // Fails with TimeoutException if the event has not fired within 10 s.
        return seen.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Caps each async read at 2 bytes, so ProtocolIO has to assemble lines and payloads across
    /// many reads.
    /// </summary>
    private sealed class DribbleStream(byte[] bytes) : MemoryStream(bytes)
    {
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            => base.ReadAsync(buffer[..Math.Min(buffer.Length, 2)], cancellationToken);
    }
}
