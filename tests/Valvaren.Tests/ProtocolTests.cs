/*
 * Checks round trips and rejections in the Valvaren.Protocol text commands and in the
 * MochaUdpMediaProtocol binary messages. Each builder's output is fed to the matching TryParse
 * method, and the parsed values are compared field by field. Hand-edited byte buffers and messages
 * of the wrong kind must make the parsers return false.
 */
using System.Text;
using Valvaren.Protocol;

namespace Valvaren.Tests;

public class ProtocolTests
{
    [Fact]
    public void CommandFormatsTridAndArgumentsButNeverThePayload()
    {
        // The trailing 5 comes from the argument list; the five payload bytes never show up in the
        // text.
        Assert.Equal("MSG 7 alice 5", new Command("MSG", 7, ["alice", "5"], Encoding.UTF8.GetBytes("hello")).ToString());
        // A null transaction id is left out entirely, with no placeholder between the command and
        // its arguments.
        Assert.Equal("FLN bob", new Command("FLN", null, ["bob"], null).ToString());
    }

    [Fact]
    public void AuthRequestAndResponseRoundTripAndBlankFieldsAreRefused()
    {
        Assert.True(MochaUdpMediaProtocol.TryParseAuthRequest(
            MochaUdpMediaProtocol.CreateAuthRequest("u1", "s1", "t1", "audio"), out var request));
        Assert.Equal(new MochaUdpMediaAuthRequest("u1", "s1", "t1", "audio"), request);
        // A field that holds only a space is refused, not just an empty one.
        Assert.False(MochaUdpMediaProtocol.TryParseAuthRequest(
            MochaUdpMediaProtocol.CreateAuthRequest("u1", "s1", " ", "audio"), out _));
        // The parsers tell message kinds apart, so an auth response is not taken for a request.
        Assert.False(MochaUdpMediaProtocol.TryParseAuthRequest(
            MochaUdpMediaProtocol.CreateAuthResponse(true), out _));

        Assert.True(MochaUdpMediaProtocol.TryParseAuthResponse(
            MochaUdpMediaProtocol.CreateAuthResponse(false, "bad ticket"), out var response));
        Assert.Equal(new MochaUdpMediaAuthResponse(false, "bad ticket"), response);
        // A hand-built buffer that ends in the text null is refused as a response.
        Assert.False(MochaUdpMediaProtocol.TryParseAuthResponse([1, 2, (byte)'n', (byte)'u', (byte)'l', (byte)'l'], out _));
    }

    [Fact]
    public void ClientAndRelayedFragmentsKeepTheirHeaderAndSender()
    {
        var client = MochaUdpMediaProtocol.CreateClientMediaFragment("vid", 42, 1234, true, 1, 3, [9, 8, 7]);
        Assert.True(MochaUdpMediaProtocol.TryParseMediaFragment(client, out var parsed));
        // The lowercase "vid" comes back as "VID", and a client fragment has a null sender.
        Assert.Equal(("VID", 42, 1234, true, 1, 3, (string?)null), (parsed!.Cmd, parsed.SequenceNumber,
            parsed.PresentationTimestampMs, parsed.IsKeyFrame, parsed.FragmentIndex, parsed.FragmentCount, parsed.SenderUserId));
        Assert.Equal(new byte[] { 9, 8, 7 }, parsed.Payload);

        var relayed = MochaUdpMediaProtocol.CreateRelayedMediaFragment("AUD", "alice", 5, 100, false, 0, 1, []);
        Assert.True(MochaUdpMediaProtocol.TryParseMediaFragment(relayed, out parsed));
        Assert.Equal(("AUD", "alice", false), (parsed!.Cmd, parsed.SenderUserId, parsed.IsKeyFrame));
        // A relayed fragment may have an empty payload and still parse.
        Assert.Empty(parsed.Payload);

        // An unsupported command fails when the fragment is built, not when it is parsed.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            MochaUdpMediaProtocol.CreateClientMediaFragment("TXT", 1, 0, false, 0, 1, []));
    }

    [Fact]
    public void MalformedFragmentsAreRejected()
    {
        var valid = MochaUdpMediaProtocol.CreateRelayedMediaFragment("AUD", "alice", 1, 0, false, 0, 2, [1]);
        // Cutting a valid relayed fragment down to its first 19 bytes must fail to parse.
        Assert.False(MochaUdpMediaProtocol.TryParseMediaFragment(valid.AsSpan(0, 19), out _));

        var wrongVersion = (byte[])valid.Clone();
        wrongVersion[0] = 2;
        Assert.False(MochaUdpMediaProtocol.TryParseMediaFragment(wrongVersion, out _));

        var indexPastCount = (byte[])valid.Clone();
        // The test treats byte 10 as the fragment index; setting it to 2, equal to the count of 2
        // given at creation, must be refused.
        indexPastCount[10] = 2;
        Assert.False(MochaUdpMediaProtocol.TryParseMediaFragment(indexPastCount, out _));

        var senderPastEnd = (byte[])valid.Clone();
        // The test treats byte 14 as the sender length; 200 reaches past the end of the buffer.
        senderPastEnd[14] = 200;
        Assert.False(MochaUdpMediaProtocol.TryParseMediaFragment(senderPastEnd, out _));

        Assert.False(MochaUdpMediaProtocol.TryParseMediaFragment(MochaUdpMediaProtocol.CreateVideoKeyFrameRequest(), out _));
    }

    [Fact]
    public void KeyFrameRequestsCarryTheSenderOnlyWhenRelayed()
    {
        // A key-frame request that was not relayed parses with a null sender.
        Assert.True(MochaUdpMediaProtocol.TryParseVideoKeyFrameRequest(MochaUdpMediaProtocol.CreateVideoKeyFrameRequest(), out var sender));
        Assert.Null(sender);
        Assert.True(MochaUdpMediaProtocol.TryParseVideoKeyFrameRequest(MochaUdpMediaProtocol.CreateRelayedVideoKeyFrameRequest("bob"), out sender));
        Assert.Equal("bob", sender);
        Assert.False(MochaUdpMediaProtocol.TryParseVideoKeyFrameRequest(MochaUdpMediaProtocol.CreateAuthResponse(true), out _));
    }
}
