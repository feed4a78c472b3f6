/*
 * Decides whether a server's TLS certificate is accepted, given the expected host, the platform's
 * policy errors and an optional extra root. It tries four checks in turn: the platform's own
 * verdict, a rebuilt system-trust chain when only the chain failed, a chain anchored at the
 * supplied root, and finally a fixed leaf thumbprint accepted only for loopback or two fixed host
 * names. Neither rebuilt chain checks revocation.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Valvaren.Client.Windows;

internal static class MochaCertificateValidation
{
    /// <summary>
    /// This is compared ordinally with the leaf's thumbprint after spaces are removed and letters
    /// are upper-cased, so it must be stored in that form.
    /// </summary>
    private const string LocalDevelopmentCertificateThumbprint = "DB1F2D922B0239B610992E5546BA743A8B7A6A4C";

    public static bool Validate(
        string expectedHost,
        X509Certificate2? mochaRootCa,
        X509Certificate? certificate,
        X509Chain? chain,
        SslPolicyErrors sslPolicyErrors)
    {
        if (certificate is null)
        {
            return false;
        }

        // The copy gives access to Thumbprint and chain building, and it is disposed when Validate
        // returns.
        using var leaf = new X509Certificate2(certificate);
        if (sslPolicyErrors == SslPolicyErrors.None)
        {
            return true;
        }

        // If the server sent no certificate, none of the fallbacks can apply.
        if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
        {
            return false;
        }

        // A name mismatch skips the system-trust path, because the rebuilt chain checks only trust
        // and not the host name.
        if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0 &&
            ValidateAgainstSystemTrust(leaf, chain))
        {
            return true;
        }

        if (mochaRootCa is not null && ValidateAgainstCustomRoot(expectedHost, leaf, chain, mochaRootCa, sslPolicyErrors))
        {
            return true;
        }

        return ValidateKnownDevelopmentCertificate(expectedHost, leaf);
    }

    private static bool ValidateAgainstSystemTrust(X509Certificate2 leaf, X509Chain? chain)
    {
        // The chain is rebuilt from the leaf, with the server-sent certificates copied into
        // ExtraStore so that they can complete the path.
        using var systemChain = new X509Chain();
        systemChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        systemChain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;

        if (chain is not null)
        {
            foreach (var element in chain.ChainElements)
            {
                // The leaf is left out because Build starts from it.
                if (!ThumbprintsMatch(element.Certificate, leaf))
                {
                    systemChain.ChainPolicy.ExtraStore.Add(element.Certificate);
                }
            }
        }

        return systemChain.Build(leaf);
    }

    private static bool ValidateAgainstCustomRoot(
        string expectedHost,
        X509Certificate2 leaf,
        X509Chain? chain,
        X509Certificate2 mochaRootCa,
        SslPolicyErrors sslPolicyErrors)
    {
        if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0 && !IsLoopbackHost(expectedHost))
        {
            return false;
        }

        using var customChain = new X509Chain();
        customChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        customChain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
        // CustomRootTrust makes mochaRootCa the only trust anchor, so the system store is not
        // consulted.
        customChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        customChain.ChainPolicy.CustomTrustStore.Add(mochaRootCa);

        if (chain is not null)
        {
            foreach (var element in chain.ChainElements)
            {
                var candidate = element.Certificate;
                // The root is already in CustomTrustStore and the leaf is the starting point, so
                // both are left out of ExtraStore.
                if (!ThumbprintsMatch(candidate, mochaRootCa) && !ThumbprintsMatch(candidate, leaf))
                {
                    customChain.ChainPolicy.ExtraStore.Add(candidate);
                }
            }
        }

        return customChain.Build(leaf);
    }

    private static bool ValidateKnownDevelopmentCertificate(string expectedHost, X509Certificate2 leaf)
    {
        if (!string.Equals(
                NormalizeThumbprint(leaf.Thumbprint),
                LocalDevelopmentCertificateThumbprint,
                StringComparison.Ordinal))
        {
            return false;
        }

        // A leaf with the fixed thumbprint is accepted whatever the policy errors, but only for a
        // host that is or resolves to loopback, or for one of two fixed names.
        return ResolvesToLoopback(expectedHost) ||
               string.Equals(expectedHost, "ns.chatservice.example", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(expectedHost, "passport.chatservice.example", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ThumbprintsMatch(X509Certificate2 left, X509Certificate2 right)
        => string.Equals(NormalizeThumbprint(left.Thumbprint), NormalizeThumbprint(right.Thumbprint), StringComparison.Ordinal);

    private static bool ResolvesToLoopback(string host)
    {
        if (IsLoopbackHost(host))
        {
            return true;
        }

        try
        {
            // The host counts as loopback if any resolved address is loopback, and a failed lookup
            // counts as not loopback.
            return Dns.GetHostAddresses(host).Any(IPAddress.IsLoopback);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsLoopbackHost(string host)
        => string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase);

    private static string NormalizeThumbprint(string? thumbprint)
        => (thumbprint ?? string.Empty).Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
}
