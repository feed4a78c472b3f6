/*
 * Sends GET and JSON POST requests over HTTPS, optionally through a proxy and with a bearer
 * session token. Server certificates are checked against a given root CA by
 * MochaCertificateValidation. All three public methods go through SendAsync, which unwraps a TLS
 * failure from HttpRequestException. Each method turns the response into its status code plus the
 * body as text or bytes, and disposes the response once the body is read.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Valvaren.Client.Windows;

/// <summary>
/// Non-2xx answers are returned, not thrown; network failures throw, and a TLS failure throws the
/// bare AuthenticationException.
/// </summary>
internal sealed class MochaHttpsJsonClient
{
    private readonly HttpClient _httpClient;

    public MochaHttpsJsonClient(X509Certificate2 mochaRootCa, string? sessionToken, IWebProxy? proxy = null)
    {
        // The callback hands the request's host name (empty when the request has no URI), the root
        // CA, the certificate, the chain and the policy errors to MochaCertificateValidation,
        // whose result decides whether the TLS handshake goes on.
        var handler = new HttpClientHandler
        {
            Proxy = proxy,
            ServerCertificateCustomValidationCallback = (request, certificate, chain, sslPolicyErrors) =>
                MochaCertificateValidation.Validate(request.RequestUri?.DnsSafeHost ?? string.Empty, mochaRootCa, certificate, chain, sslPolicyErrors),
        };
        _httpClient = new HttpClient(handler);
        if (sessionToken is not null)
        {
            // As a default header the token goes with every request this client sends; with a null
            // token no Authorization header is added.
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
        }
    }

    public async Task<MochaHttpResponse> GetAsync(Uri uri, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, uri), cancellationToken);
        return new MochaHttpResponse((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken));
    }

    public async Task<MochaBinaryHttpResponse> GetBytesAsync(Uri uri, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, uri), cancellationToken);
        return new MochaBinaryHttpResponse((int)response.StatusCode, await response.Content.ReadAsByteArrayAsync(cancellationToken));
    }

    public async Task<MochaHttpResponse> PostJsonAsync(Uri uri, object payload, CancellationToken cancellationToken = default)
    {
        // Passing payload.GetType() serializes the runtime type, so the properties of the actual
        // object are written even though the parameter is typed object.
        var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = JsonContent.Create(payload, payload.GetType()) };
        using var response = await SendAsync(request, cancellationToken);
        return new MochaHttpResponse((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken));
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            return await _httpClient.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException exception) when (exception.InnerException is AuthenticationException authenticationException)
        {
            // Callers catch the TLS failure by its own type, which HttpClient wraps.
            throw authenticationException;
        }
    }
}
