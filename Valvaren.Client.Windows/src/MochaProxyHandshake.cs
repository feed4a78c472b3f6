using System.IO;
using System.Net;
using System.Text;

namespace Valvaren.Client.Windows;

/// <summary>
/// The proxy of the connection options; ProxyType is one of the Options window's names.
/// </summary>
internal sealed record MochaProxySettings(string ProxyType, string Server, int Port, string UserId, string Password);

/// <summary>
/// Opens a tunnel to host:port on a stream already connected to the proxy: SOCKS 4 (4a for host
/// names), SOCKS 5 (no authentication or user name and password) or HTTP CONNECT.
/// </summary>
internal static class MochaProxyHandshake
{
    public static Task ConnectAsync(Stream stream, MochaProxySettings proxy, string host, int port) => proxy.ProxyType switch
    {
        "SOCKS Version 5" => Socks5Async(stream, proxy, host, port),
        "HTTP" => HttpConnectAsync(stream, proxy, host, port),
        _ => Socks4Async(stream, proxy, host, port)
    };

    private static async Task Socks4Async(Stream stream, MochaProxySettings proxy, string host, int port)
    {
        // SOCKS 4a: the address 0.0.0.1 asks the proxy to resolve the host name that follows.
        var address = IPAddress.TryParse(host, out var parsed) && parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            ? parsed.GetAddressBytes()
            : [0, 0, 0, 1];
        var request = new List<byte> { 4, 1, (byte)(port >> 8), (byte)port };
        request.AddRange(address);
        request.AddRange(Encoding.ASCII.GetBytes(proxy.UserId));
        request.Add(0);
        if (address[3] == 1 && address[0] == 0)
        {
            request.AddRange(Encoding.ASCII.GetBytes(host));
            request.Add(0);
        }

        await stream.WriteAsync(request.ToArray());
        var reply = new byte[8];
        await stream.ReadExactlyAsync(reply);
        if (reply[1] != 0x5A)
        {
            throw new IOException($"The SOCKS 4 proxy refused the connection (code {reply[1]}).");
        }
    }

    private static async Task Socks5Async(Stream stream, MochaProxySettings proxy, string host, int port)
    {
        var withPassword = !string.IsNullOrEmpty(proxy.UserId);
        await stream.WriteAsync(withPassword ? new byte[] { 5, 2, 0, 2 } : [5, 1, 0]);
        var method = new byte[2];
        await stream.ReadExactlyAsync(method);
        if (method[1] == 2 && withPassword)
        {
            var user = Encoding.UTF8.GetBytes(proxy.UserId);
            var password = Encoding.UTF8.GetBytes(proxy.Password);
            await stream.WriteAsync((byte[])[1, (byte)user.Length, .. user, (byte)password.Length, .. password]);
            var status = new byte[2];
            await stream.ReadExactlyAsync(status);
            if (status[1] != 0)
            {
                throw new IOException("The SOCKS 5 proxy refused the user name or password.");
            }
        }
        else if (method[1] != 0)
        {
            throw new IOException("The SOCKS 5 proxy accepts none of the offered sign-in methods.");
        }

        var name = Encoding.ASCII.GetBytes(host);
        await stream.WriteAsync((byte[])[5, 1, 0, 3, (byte)name.Length, .. name, (byte)(port >> 8), (byte)port]);
        var reply = new byte[4];
        await stream.ReadExactlyAsync(reply);
        if (reply[1] != 0)
        {
            throw new IOException($"The SOCKS 5 proxy refused the connection (code {reply[1]}).");
        }

        // The bound address and port that follow are not needed.
        var addressLength = reply[3] switch
        {
            1 => 4,
            4 => 16,
            _ => stream.ReadByte()
        };
        await stream.ReadExactlyAsync(new byte[addressLength + 2]);
    }

    private static async Task HttpConnectAsync(Stream stream, MochaProxySettings proxy, string host, int port)
    {
        var authorization = string.IsNullOrEmpty(proxy.UserId)
            ? string.Empty
            : $"Proxy-Authorization: Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes($"{proxy.UserId}:{proxy.Password}"))}\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT {host}:{port} HTTP/1.1\r\nHost: {host}:{port}\r\n{authorization}\r\n"));
        // The answer is read a byte at a time, so nothing after its blank line is taken from the tunnel.
        var header = new StringBuilder();
        while (!header.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            var next = stream.ReadByte();
            header.Append(next < 0 ? throw new EndOfStreamException("The HTTP proxy closed the connection.") : (char)next);
        }

        var status = header.ToString().Split(' ', 3);
        if (status.Length < 2 || status[1] != "200")
        {
            throw new IOException($"The HTTP proxy refused the connection: {header.ToString().Split("\r\n")[0]}");
        }
    }
}
