/*
 * Builds a host-and-port endpoint only from valid input, and otherwise returns false with a
 * default endpoint instead of throwing.
 */
namespace CoopSurvivors.Core.Shell;

public readonly record struct ConnectionEndpoint(string Host, int Port)
{
    public static bool TryCreate(string? host, int port, out ConnectionEndpoint endpoint)
    {
        var normalizedHost = host?.Trim() ?? string.Empty;
        // Null or whitespace-only hosts trim to empty and fail.
        if (normalizedHost.Length == 0 || port is < 1 or > 65535)
        {
            endpoint = default;
            return false;
        }

        endpoint = new ConnectionEndpoint(normalizedHost, port);
        return true;
    }
}
