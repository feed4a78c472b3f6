namespace Valvaren.Client.Windows;

/// <summary>
/// The service addresses from the command line: <c>--passport &lt;https base&gt;</c> and
/// <c>--server &lt;host:port&gt;</c>. The server defaults to the Passport host on port 1863.
/// </summary>
internal sealed record MochaStartupArguments(string PassportBaseUrl, string ServerHost, int ServerPort)
{
    public const string DefaultPassportBaseUrl = "https://passport.example";
    public const int DefaultServerPort = 1863;

    public static MochaStartupArguments Parse(IReadOnlyList<string> args)
    {
        var passport = DefaultPassportBaseUrl;
        string? server = null;
        for (var index = 0; index < args.Count - 1; index++)
        {
            if (string.Equals(args[index], "--passport", StringComparison.OrdinalIgnoreCase))
            {
                passport = args[++index].Trim().TrimEnd('/');
            }
            else if (string.Equals(args[index], "--server", StringComparison.OrdinalIgnoreCase))
            {
                server = args[++index].Trim();
            }
        }

        if (!Uri.TryCreate(passport, UriKind.Absolute, out var passportUri) || passportUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException($"--passport needs an https address, not '{passport}'.");
        }

        if (string.IsNullOrWhiteSpace(server))
        {
            return new MochaStartupArguments(passport, passportUri.Host, DefaultServerPort);
        }

        // The port is whatever follows the last colon, so "[::1]:1863" works too; without one the
        // default port applies.
        var colon = server.LastIndexOf(':');
        if (colon < 0 || server.EndsWith(']'))
        {
            return new MochaStartupArguments(passport, server.Trim('[', ']'), DefaultServerPort);
        }

        if (!int.TryParse(server[(colon + 1)..], out var port) || port is < 1 or > 65535)
        {
            throw new ArgumentException($"--server needs host:port, not '{server}'.");
        }

        return new MochaStartupArguments(passport, server[..colon].Trim('[', ']'), port);
    }
}
