/*
 * Tests MochaHttpsJsonClient and MochaCertificateValidation against MochaTestHttpsServer. Error
 * statuses come back as MochaHttpResponse values instead of exceptions. A bearer header is sent
 * only when a token is given. A server outside the embedded root fails the handshake before any
 * request arrives. A port with nothing listening raises HttpRequestException. The last test walks
 * the validation rule across certificate, root and policy-error combinations.
 */
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using Valvaren.Client.Windows;

namespace Valvaren.Tests;

public sealed class MochaHttpsJsonClientTests
{
    [Fact]
    public async Task ServerChainedToTheEmbeddedRootIsTrustedAndAnswersComeBackWithTheirStatus()
    {
        await using var server = await MochaTestHttpsServer.StartAsync();
        // A 409 comes back as a MochaHttpResponse with its status and body, not as an exception.
        server.RespondText(409, """{"error":"USERNAME_TAKEN"}""");
        var client = new MochaHttpsJsonClient(MochaClientCertificates.LoadEmbeddedRootCertificate(), "token-1");

        var posted = await client.PostJsonAsync(new Uri(server.BaseUri, "/api/messenger/register"), new { username = "ann@example.com" });
        server.Respond = _ => (200, [1, 2, 3]);
        var bytes = await client.GetBytesAsync(new Uri(server.BaseUri, "/package"), CancellationToken.None);

        Assert.Equal(new MochaHttpResponse(409, """{"error":"USERNAME_TAKEN"}"""), posted);
        Assert.Equal([1, 2, 3], bytes.BodyBytes);
        // The anonymous object is sent as JSON, and the token as "Bearer token-1".
        Assert.Equal(new MochaTestHttpRequest("POST", "/api/messenger/register", "Bearer token-1", """{"username":"ann@example.com"}"""), server.Requests[0]);
        await new MochaHttpsJsonClient(MochaClientCertificates.LoadEmbeddedRootCertificate(), null).GetAsync(server.BaseUri, CancellationToken.None);
        // Requests[2] is the third request, the GET from the client built without a token.
        Assert.Null(server.Requests[2].Authorization);
    }

    [Fact]
    public async Task UntrustedServerThrowsTheBareAuthenticationExceptionAndNetworkFailuresThrow()
    {
        await using var server = await MochaTestHttpsServer.StartAsync(issuedByMochaRoot: false);
        var client = new MochaHttpsJsonClient(MochaClientCertificates.LoadEmbeddedRootCertificate(), null);

        await Assert.ThrowsAsync<AuthenticationException>(() => client.PostJsonAsync(new Uri(server.BaseUri, "/api/messenger/register"), new { username = "x" }));
        // The handshake fails before any request reaches the server's log.
        Assert.Empty(server.Requests);

        // Binding port 0 picks a free port. Stopping the listener leaves nothing accepting on it.
        using var closed = new TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var closedUri = new Uri($"https://127.0.0.1:{((System.Net.IPEndPoint)closed.LocalEndpoint).Port}/");
        closed.Stop();
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync(closedUri, CancellationToken.None));
    }

    [Fact]
    public void CertificateValidationBranches()
    {
        var root = MochaClientCertificates.LoadEmbeddedRootCertificate();
        using var issued = MochaTestHttpsServer.IssueServerCertificate(issuedByMochaRoot: true);
        using var selfSigned = MochaTestHttpsServer.IssueServerCertificate(issuedByMochaRoot: false);
        const SslPolicyErrors chainErrors = SslPolicyErrors.RemoteCertificateChainErrors;
        const SslPolicyErrors nameAndChainErrors = chainErrors | SslPolicyErrors.RemoteCertificateNameMismatch;

        // Without a remote certificate, validation fails even with no policy errors.
        Assert.False(MochaCertificateValidation.Validate("localhost", root, null, null, SslPolicyErrors.None));
        // With no policy errors the certificate is accepted as is, even a self-signed one with no
        // root given.
        Assert.True(MochaCertificateValidation.Validate("passport.example", null, selfSigned, null, SslPolicyErrors.None));
        // A missing certificate reported by policy errors is refused.
        Assert.False(MochaCertificateValidation.Validate("localhost", root, issued, null, SslPolicyErrors.RemoteCertificateNotAvailable));
        // Chain errors pass only when the certificate was issued by the given root; without a
        // root, or for a self-signed certificate, they fail.
        Assert.True(MochaCertificateValidation.Validate("passport.example", root, issued, null, chainErrors));
        Assert.False(MochaCertificateValidation.Validate("passport.example", null, issued, null, chainErrors));
        Assert.False(MochaCertificateValidation.Validate("localhost", root, selfSigned, null, chainErrors));
        // A name mismatch passes with the bundled root only for a literal loopback host.
        Assert.True(MochaCertificateValidation.Validate("127.0.0.1", root, issued, null, nameAndChainErrors));
        // For a named host a name mismatch fails even with the right root.
        Assert.False(MochaCertificateValidation.Validate("passport.example", root, issued, null, nameAndChainErrors));
    }
}
