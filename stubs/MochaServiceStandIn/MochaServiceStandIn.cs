// The stand-in for the Mocha service as one host: Passport over HTTPS (certificate issued at start
// from the development root), notification and switchboard over TCP, and the UDP media relay on
// the TCP port number. Program.cs starts it from the command line; the tests start it in-process.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Valvaren.Protocol;

namespace Valvaren.StandIn;

/// <summary>
/// Port 0 picks a free port; <see cref="PassportPort"/> and <see cref="Port"/> tell which after
/// <see cref="StartAsync"/>. The emoticon and update folders are for the Passport paths that serve
/// them.
/// </summary>
public sealed record MochaServiceStandInOptions(
    int PassportPort = 0,
    int Port = 0,
    string? EmoticonsDirectory = null,
    string? UpdatesDirectory = null,
    string? LegalDirectory = null);

public sealed class MochaServiceStandIn(MochaServiceStandInOptions options)
{
    private readonly MochaStandInState _state = new();
    private WebApplication? _passport;
    private TcpListener? _listener;
    private UdpClient? _udp;

    public int PassportPort { get; private set; }

    public int Port { get; private set; }

    public async Task StartAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        var certificate = IssueServerCertificate();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, options.PassportPort, listen => listen.UseHttps(certificate)));
        _passport = builder.Build();
        _passport.MapPost("/api/messenger/register", Register);
        _passport.MapPost("/api/messenger/login", Login);
        MochaStandInAccountPaths.Map(_passport, _state, FullPath(options.LegalDirectory));
        MochaStandInPackagePaths.Map(_passport, FullPath(options.EmoticonsDirectory), FullPath(options.UpdatesDirectory));
        await _passport.StartAsync();
        PassportPort = new Uri(_passport.Urls.First()).Port;

        _listener = new TcpListener(IPAddress.Loopback, options.Port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
        var relay = new MochaStandInUdpRelay(_udp, _state);
        _ = AcceptLoopAsync(_listener, relay);
        _ = relay.RunAsync();
    }

    public async Task StopAsync()
    {
        _listener?.Stop();
        _udp?.Dispose();
        lock (_state.Gate)
        {
            foreach (var connection in _state.Sessions.Values.SelectMany(session => session.Participants.Concat(session.Companions))
                         .Concat(_state.Users.Values.Select(user => user.Notification).OfType<MochaStandInConnection>()))
            {
                connection.Close();
            }
        }

        if (_passport is not null)
        {
            await _passport.StopAsync();
            await _passport.DisposeAsync();
            _passport = null;
        }
    }

    /// <summary>
    /// A relative folder is taken from the current directory; Results.File would take it from the web root.
    /// </summary>
    private static string? FullPath(string? directory) => directory is null ? null : Path.GetFullPath(directory);

    private async Task AcceptLoopAsync(TcpListener listener, MochaStandInUdpRelay relay)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return;
            }

            _ = new MochaStandInConnection(client, _state, relay).RunAsync();
        }
    }

    private IResult Register(MochaStandInCredentials credentials)
    {
        var username = credentials.Username?.Trim() ?? string.Empty;
        if (username.Length < 3 || (credentials.Password?.Length ?? 0) < 6)
        {
            return Results.BadRequest(new { error = "USERNAME_OR_PASSWORD_TOO_SHORT" });
        }

        lock (_state.Gate)
        {
            if (_state.FindByUsername(username) is not null)
            {
                return Results.Conflict(new { error = "USERNAME_TAKEN" });
            }

            var displayName = string.IsNullOrWhiteSpace(credentials.DisplayName) ? username : credentials.DisplayName.Trim();
            var user = _state.AddUser(username, credentials.Password!, displayName);
            return Results.Ok(new { success = true, userId = user.UserId });
        }
    }

    private IResult Login(MochaStandInCredentials credentials)
    {
        lock (_state.Gate)
        {
            var user = _state.FindByUsername(credentials.Username?.Trim() ?? string.Empty);
            if (user is null || !MochaStandInState.CheckPassword(user, credentials.Password ?? string.Empty))
            {
                return Results.Json(
                    new PassportLoginFailurePayload("INVALID_CREDENTIALS", "The e-mail address or password is incorrect.", string.Empty, string.Empty),
                    statusCode: StatusCodes.Status401Unauthorized);
            }

            var sessionToken = MochaStandInState.NewSecret();
            _state.SessionTokens[sessionToken] = user.UserId;
            return Results.Ok(new PassportMessengerLoginResponse(
                true,
                user.UserId,
                user.Username,
                user.DisplayName,
                sessionToken,
                MochaStandInState.NewSecret(),
                user.ContactIds.Select(contactId => _state.ToContact(_state.Users[contactId])).ToList(),
                [],
                [],
                string.Empty));
        }
    }

    /// <summary>
    /// A certificate for localhost and the loopback addresses, signed by the development root
    /// (mocha-root-ca.crt with mocha-root-ca.key, copied next to the stand-in).
    /// </summary>
    private static X509Certificate2 IssueServerCertificate()
    {
        using var root = X509Certificate2.CreateFromPemFile(
            Path.Combine(AppContext.BaseDirectory, "mocha-root-ca.crt"),
            Path.Combine(AppContext.BaseDirectory, "mocha-root-ca.key"));
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        // The leaf may not start before its issuer.
        var notBefore = DateTimeOffset.UtcNow.AddMinutes(-5) < root.NotBefore ? new DateTimeOffset(root.NotBefore) : DateTimeOffset.UtcNow.AddMinutes(-5);
        using var issued = request.Create(root, notBefore, notBefore.AddDays(30), RandomNumberGenerator.GetBytes(16));
        using var withKey = issued.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }
}

internal sealed record MochaStandInCredentials(string? Username, string? Password, string? DisplayName);
