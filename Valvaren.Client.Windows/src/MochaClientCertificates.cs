/*
 * Loads the embedded root certificate by finding the first manifest resource whose name ends with
 * mocha-root-ca.crt, reading it as ASCII PEM text and parsing it. A missing resource or stream
 * throws InvalidOperationException, and the caller owns the returned certificate.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Valvaren.Client.Windows;

internal static class MochaClientCertificates
{
    public static X509Certificate2 LoadEmbeddedRootCertificate()
    {
        var resourceName = typeof(MochaClientCertificates).Assembly
            .GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith("mocha-root-ca.crt", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Embedded Mocha root certificate not found.");

        using var stream = typeof(MochaClientCertificates).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Embedded Mocha root certificate stream not found.");
        using var reader = new StreamReader(stream, Encoding.ASCII);
        var pem = reader.ReadToEnd();
        return X509Certificate2.CreateFromPem(pem);
    }
}
