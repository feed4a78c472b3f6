/*
 * Turns a failed connection attempt into a multi-line message for the user that names the service
 * and, when known, its host and port. DescribeConnectionFailure looks down the InnerException
 * chain for a SocketException and maps a few of its error codes to fixed explanations. Without
 * one, it falls back to matching the text of the innermost message, and otherwise to a general
 * message that adds that innermost exception text. The Uri overload only pulls the host and a
 * non-default port out of the address and then calls the main method.
 */
using System;
using System.Net.Sockets;

namespace Valvaren.Client.Windows;

internal static class MochaNetworkExceptionFormatter
{
    public static string DescribeConnectionFailure(Exception exception, string serviceName, string? host = null, int? port = null)
    {
        var endpointDetails = BuildEndpointDetails(serviceName, host, port);
        var socketException = FindSocketException(exception);

        // Error codes not listed below go to the same general message used when no SocketException
        // is found.
        if (socketException is not null)
        {
            switch (socketException.SocketErrorCode)
            {
                case SocketError.HostNotFound:
                case SocketError.NoData:
                    return $"{serviceName} could not be reached because Windows could not find the host name for {serviceName}.{endpointDetails}\r\n\r\nCheck your Internet connection, DNS settings, or the configured {serviceName} address and try again.";
                case SocketError.ConnectionRefused:
                    return $"{serviceName} refused the connection.{endpointDetails}\r\n\r\nThe service may be offline, restarting, or blocked by a firewall.";
                case SocketError.TimedOut:
                    return $"{serviceName} took too long to respond.{endpointDetails}\r\n\r\nCheck your Internet connection and try again.";
                case SocketError.NetworkUnreachable:
                case SocketError.HostUnreachable:
                    return $"{serviceName} could not be reached over the network.{endpointDetails}\r\n\r\nCheck your Internet connection, firewall, or proxy settings and try again.";
                default:
                    return BuildFallbackMessage(exception, serviceName, endpointDetails);
            }
        }

        var rootMessage = GetMostSpecificMessage(exception);
        // Catches host-lookup failures whose exception chain holds no SocketException, by matching
        // the message text instead.
        if (rootMessage.Contains("No such host is known", StringComparison.OrdinalIgnoreCase))
        {
            return $"{serviceName} could not be reached because Windows could not find the host name for {serviceName}.{endpointDetails}\r\n\r\nCheck your Internet connection, DNS settings, or the configured {serviceName} address and try again.";
        }

        return BuildFallbackMessage(exception, serviceName, endpointDetails);
    }

    public static string DescribeConnectionFailure(Exception exception, string serviceName, Uri? endpoint)
    {
        return DescribeConnectionFailure(
            exception,
            serviceName,
            endpoint?.Host,
            endpoint is null || endpoint.IsDefaultPort ? null : endpoint.Port);
    }

    private static string BuildFallbackMessage(Exception exception, string serviceName, string endpointDetails)
    {
        var detail = GetMostSpecificMessage(exception);
        return $"{serviceName} could not be reached right now.{endpointDetails}\r\n\r\n{detail}";
    }

    private static string BuildEndpointDetails(string serviceName, string? host, int? port)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return string.Empty;
        }

        // A null port or a port of zero or less shows the host alone.
        var endpoint = port is > 0 ? $"{host}:{port.Value}" : host;
        return $"\r\n\r\n{serviceName} endpoint: {endpoint}";
    }

    /// <summary>
    /// Walks from the outer exception inward and returns the first SocketException it meets, or
    /// null if there is none.
    /// </summary>
    private static SocketException? FindSocketException(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is SocketException socketException)
            {
                return socketException;
            }

            if (current.InnerException is null)
            {
                break;
            }
        }

        return null;
    }

    private static string GetMostSpecificMessage(Exception exception)
    {
        var current = exception;
        // Stops before an inner exception whose message is blank, so an outer "A" wrapping an
        // inner "" gives "A".
        while (current.InnerException is not null && !string.IsNullOrWhiteSpace(current.InnerException.Message))
        {
            current = current.InnerException;
        }

        return current.Message;
    }
}
