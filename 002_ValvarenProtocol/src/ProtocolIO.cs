namespace Valvaren.Protocol;

public static class ProtocolIO
{
    /// <summary>
    /// Formats the command line "CMD [trid] arg...", leaving the trid out when it is null.
    /// </summary>
    public static string FormatCommand(string cmd, int? trid, params string[] args)
    {
        var parts = new List<string> { cmd };
        if (trid is not null)
        {
            parts.Add(trid.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        parts.AddRange(args);
        return string.Join(' ', parts);
    }
}
