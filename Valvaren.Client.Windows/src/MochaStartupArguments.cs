namespace Valvaren.Client.Windows;

/// <summary>
/// The service addresses from the command line: <c>--passport &lt;https base&gt;</c> and
/// <c>--server &lt;host:port&gt;</c>. The server defaults to the Passport host on port 1863. A lone
/// argument is a file the program was opened with, such as an associated .mep pack.
/// </summary>
internal sealed record MochaStartupArguments(string PassportBaseUrl, string ServerHost, int ServerPort, string? OpenedFilePath = null)
{
    public const string DefaultPassportBaseUrl = "https://passport.example";
    public const int DefaultServerPort = 1863;

    /// <summary>
    /// The service addresses as arguments for a command that starts the program again (the Run key,
    /// the .mep association).
    /// </summary>
    public string ServiceArguments => $"--passport {PassportBaseUrl} --server {ServerHost}:{ServerPort}";

    public static MochaStartupArguments Parse(IReadOnlyList<string> args)
    {
        var passport = DefaultPassportBaseUrl;
        string? server = null;
        string? openedFilePath = null;
        for (var index = 0; index < args.Count; index++)
        {
            if (index < args.Count - 1 && string.Equals(args[index], "--passport", StringComparison.OrdinalIgnoreCase))
            {
                passport = args[++index].Trim().TrimEnd('/');
            }
            else if (index < args.Count - 1 && string.Equals(args[index], "--server", StringComparison.OrdinalIgnoreCase))
            {
                server = args[++index].Trim();
            }
            else if (!args[index].StartsWith("--", StringComparison.Ordinal))
            {
                openedFilePath = args[index];
            }
        }

        if (!Uri.TryCreate(passport, UriKind.Absolute, out var passportUri) || passportUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException($"--passport needs an https address, not '{passport}'.");
        }

        if (string.IsNullOrWhiteSpace(server))
        {
            return new MochaStartupArguments(passport, passportUri.Host, DefaultServerPort, openedFilePath);
        }

        // The port is whatever follows the last colon, so "[::1]:1863" works too; without one the
        // default port applies.
        var colon = server.LastIndexOf(':');
        if (colon < 0 || server.EndsWith(']'))
        {
            return new MochaStartupArguments(passport, server.Trim('[', ']'), DefaultServerPort, openedFilePath);
        }

        if (!int.TryParse(server[(colon + 1)..], out var port) || port is < 1 or > 65535)
        {
            throw new ArgumentException($"--server needs host:port, not '{server}'.");
        }

        return new MochaStartupArguments(passport, server[..colon].Trim('[', ']'), port, openedFilePath);
    }
}
