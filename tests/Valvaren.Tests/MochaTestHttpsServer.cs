/*
 * Runs a throwaway HTTPS endpoint for tests. StartAsync issues a leaf certificate, binds Kestrel
 * to a free loopback port and installs one catch-all handler. Each request is turned into a
 * MochaTestHttpRequest, recorded in Requests under a lock, then answered from whatever Respond
 * holds at that moment. BaseUri is only set once StartAsync returns.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Valvaren.Client.Windows;

namespace Valvaren.Tests;

/// <summary>
/// Path keeps the query string, Authorization is the first such header value or null, and Body is
/// the whole request body read as text.
/// </summary>
internal sealed record MochaTestHttpRequest(string Method, string Path, string? Authorization, string Body);

/// <summary>
/// Kestrel on 127.0.0.1 with a certificate for localhost only, so the client's host reaches the validation
/// (a name mismatch passes for a loopback host alone); issued from the development root
/// (stubs/MochaServiceStandIn/mocha-root-ca.key) or self-signed; answers with <see cref="Respond"/>.
/// </summary>
internal sealed class MochaTestHttpsServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private MochaTestHttpsServer(WebApplication app) => _app = app;

    /// <summary>
    /// Read once per request, after the request is recorded, so a test can swap it between calls;
    /// until then every request gets 404 with an empty body.
    /// </summary>
    public Func<MochaTestHttpRequest, (int Status, byte[] Body)> Respond { get; set; } = _ => (404, []);

    /// <summary>
    /// Requests are appended under a lock on this list, so code that reads it while requests still
    /// arrive should take the same lock.
    /// </summary>
    public List<MochaTestHttpRequest> Requests { get; } = [];

    public Uri BaseUri { get; private set; } = null!;

    public static async Task<MochaTestHttpsServer> StartAsync(bool issuedByMochaRoot = true)
    {
        var certificate = IssueServerCertificate(issuedByMochaRoot);
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system pick a free port, and the actual address is read back after
        // start.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
        var server = new MochaTestHttpsServer(builder.Build());
        server._app.Run(async context =>
        {
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            var request = new MochaTestHttpRequest(context.Request.Method, context.Request.Path + context.Request.QueryString, context.Request.Headers.Authorization.FirstOrDefault(), body);
            lock (server.Requests)
            {
                server.Requests.Add(request);
            }

            var (status, responseBody) = server.Respond(request);
            context.Response.StatusCode = status;
            await context.Response.Body.WriteAsync(responseBody);
        });
        await server._app.StartAsync();
        // Replace only changes an http scheme; an address already reported as https stays as it
        // is.
        server.BaseUri = new Uri(server._app.Urls.First().Replace("http://", "https://"));
        return server;
    }

    public void RespondText(int status, string body) => Respond = _ => (status, System.Text.Encoding.UTF8.GetBytes(body));

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    public static X509Certificate2 IssueServerCertificate(bool issuedByMochaRoot)
    {
        var leafKey = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));

        var root = MochaClientCertificates.LoadEmbeddedRootCertificate();
        // Both branches share one validity window, from the root's NotBefore to one day from now;
        // the issued branch also takes the root's subject as issuer and a random 8-byte serial.
        using var issued = issuedByMochaRoot
            ? request.Create(root.SubjectName, X509SignatureGenerator.CreateForRSA(LoadRootKey(), RSASignaturePadding.Pkcs1), root.NotBefore, DateTimeOffset.UtcNow.AddDays(1), RandomNumberGenerator.GetBytes(8))
            : request.CreateSelfSigned(root.NotBefore, DateTimeOffset.UtcNow.AddDays(1));
        // A certificate signed through an external generator carries no private key, so the leaf
        // key is attached here; the self-signed one already has it, and using skips the null.
        using var withKey = issued.HasPrivateKey ? null : issued.CopyWithPrivateKey(leafKey);
        // Export and reload as PKCS#12 give a separate certificate with its key, which stays
        // usable after issued and withKey are disposed on return.
        return X509CertificateLoader.LoadPkcs12((withKey ?? issued).Export(X509ContentType.Pfx), null);
    }

    private static RSA LoadRootKey()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the output folder to the first ancestor that holds the key file; if none
        // does, the walk passes the top folder and throws on the null directory.
        while (!File.Exists(Path.Combine(directory!.FullName, "stubs", "MochaServiceStandIn", "mocha-root-ca.key")))
        {
            directory = directory.Parent;
        }

        var key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(directory.FullName, "stubs", "MochaServiceStandIn", "mocha-root-ca.key")));
        return key;
    }
}
