using System.Net;
using System.Net.Sockets;
using System.Text;
using Valvaren.Client.Windows;
using Valvaren.StandIn;

namespace Valvaren.Tests;

public sealed class ProxyHandshakeTests : IAsyncLifetime
{
    private readonly MochaServiceStandIn _standIn = new(new MochaServiceStandInOptions());

    public Task InitializeAsync() => _standIn.StartAsync();

    public Task DisposeAsync() => _standIn.StopAsync();

    [Theory]
    [InlineData("SOCKS Version 4", "")]
    [InlineData("SOCKS Version 5", "")]
    [InlineData("SOCKS Version 5", "proxyuser")]
    [InlineData("HTTP", "proxyuser")]
    public async Task ServiceConnectionTunnelsThroughTheProxy(string proxyType, string userId)
    {
        var (proxyPort, request) = StartProxy(proxyType);
        var connection = new MochaServiceConnection { Proxy = new MochaProxySettings(proxyType, "127.0.0.1", proxyPort, userId, "pw") };
        await connection.ConnectAsync("localhost", _standIn.Port);
        // The stand-in's refusal comes back through the tunnel.
        await Assert.ThrowsAsync<InvalidOperationException>(() => connection.SignInAsync("not-a-token"));
        connection.Close();
        // The task finishes as soon as the relay starts, so the text holds the handshake only, not
        // tunnelled traffic.
        var seen = await request;
        Assert.Contains("localhost", seen);
        // HTTP sends the credentials as Base64 of "user:password", and SOCKS sends the user id as
        // plain bytes. With an empty userId neither form may appear, so the expected value is
        // false.
        Assert.Equal(userId.Length > 0, seen.Contains(proxyType == "HTTP" ? Convert.ToBase64String(Encoding.UTF8.GetBytes("proxyuser:pw")) : "proxyuser"));
    }

    [Fact]
    public async Task RefusedTunnelThrows()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\n\r\n"));
            // Keeps the socket open for a short time after the reply, so the client can read it
            // before the using block disposes the connection.
            await Task.Delay(500);
        });
        var connection = new MochaServiceConnection { Proxy = new MochaProxySettings("HTTP", "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "", "") };
        await Assert.ThrowsAsync<IOException>(() => connection.ConnectAsync("localhost", _standIn.Port));
        listener.Stop();
    }

    /// <summary>
    /// A one-connection proxy: records the handshake as text, answers it, then relays to the stand-in.
    /// </summary>
    private (int Port, Task<string> Request) StartProxy(string proxyType)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var request = Task.Run(async () =>
        {
            var client = await listener.AcceptTcpClientAsync();
            // Stopping right after the first accept makes this a one-connection proxy.
            listener.Stop();
            var stream = client.GetStream();
            var seen = new List<byte>();
            async Task<byte[]> Read(int count)
            {
                var bytes = new byte[count];
                await stream.ReadExactlyAsync(bytes);
                seen.AddRange(bytes);
                return bytes;
            }

            if (proxyType == "HTTP")
            {
                // Reading one byte at a time up to the blank line ensures that no byte after the
                // headers, which belongs to the tunnel, is taken from the stream.
                while (!Encoding.ASCII.GetString(seen.ToArray()).EndsWith("\r\n\r\n"))
                {
                    await Read(1);
                }

                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
            }
            else if (proxyType == "SOCKS Version 4")
            {
                // This reads the fixed 8-byte request header. The loop then consumes bytes until
                // two zero bytes have passed, which ends the two null-terminated strings (user id,
                // then host name). With an empty user id the first byte read is already a zero.
                await Read(8);
                for (var zeros = 0; zeros < 2;)
                {
                    zeros += (await Read(1))[0] == 0 ? 1 : 0;
                }

                await stream.WriteAsync(new byte[] { 0, 0x5A, 0, 0, 0, 0, 0, 0 });
            }
            else
            {
                var methods = await Read(2);
                var offered = await Read(methods[1]);
                // The reply picks method 2 when the client offers it, otherwise 0. Only with 2
                // does a credential exchange follow.
                await stream.WriteAsync(new byte[] { 5, offered.Contains((byte)2) ? (byte)2 : (byte)0 });
                if (offered.Contains((byte)2))
                {
                    // This reads two bytes, the second being the user-name length, then the name.
                    // Next come a one-byte password length and the password.
                    await Read((await Read(2))[1]);
                    await Read((await Read(1))[0]);
                    await stream.WriteAsync(new byte[] { 1, 0 });
                }

                // The fifth header byte is the host-name length. The extra 2 cover the port, so
                // this read assumes the target is sent as a name.
                await Read((await Read(5))[4] + 2);
                await stream.WriteAsync(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 0 });
            }

            var target = new TcpClient();
            await target.ConnectAsync("localhost", _standIn.Port);
            // Each copy disposes the far end when its source ends, so closing either side tears
            // down both directions.
            _ = stream.CopyToAsync(target.GetStream()).ContinueWith(_ => target.Dispose());
            _ = target.GetStream().CopyToAsync(stream).ContinueWith(_ => client.Dispose());
            return Encoding.ASCII.GetString(seen.ToArray());
        });
        // The port was chosen by the system, because the listener was started with port 0.
        return (((IPEndPoint)listener.LocalEndpoint).Port, request);
    }
}
