/*
 * Turns command-line arguments into a listening port and a solo flag, and MaxClients derives the
 * client limit from that flag.
 */
using System.Globalization;

namespace CoopSurvivors.Core.Runtime;

public sealed record ServerRuntimeOptions(int Port, bool LocalSolo)
{
    /// <summary>
    /// Solo mode allows one client; otherwise two.
    /// </summary>
    public int MaxClients => LocalSolo ? 1 : 2;

    /// <summary>
    /// Unknown arguments are skipped, and --local-solo counts wherever it appears. On failure,
    /// options holds the default port plus any solo flag seen so far. For example,
    /// ["--port","7777","--local-solo"] gives Port 7777, LocalSolo true and MaxClients 1.
    /// </summary>
    public static bool TryParse(
        IReadOnlyList<string> args,
        int defaultPort,
        out ServerRuntimeOptions options,
        out string? error)
    {
        int port = defaultPort;
        bool localSolo = false;
        bool portSpecified = false;

        for (int index = 0; index < args.Count; index++)
        {
            string arg = args[index];

            if (arg == "--local-solo")
            {
                localSolo = true;
                continue;
            }

            if (arg != "--port")
            {
                continue;
            }

            // A second --port fails even when it repeats the same value.
            if (portSpecified)
            {
                options = new ServerRuntimeOptions(defaultPort, localSolo);
                error = "Duplicate --port option.";
                return false;
            }

            portSpecified = true;

            if (index + 1 >= args.Count)
            {
                options = new ServerRuntimeOptions(defaultPort, localSolo);
                error = "Missing value for --port.";
                return false;
            }

            // The pre-increment uses up the value so the loop does not read it as an option;
            // "--port --local-solo" therefore fails as an invalid value.
            string value = args[++index];
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedPort))
            {
                options = new ServerRuntimeOptions(defaultPort, localSolo);
                error = "Invalid value for --port.";
                return false;
            }

            // Port 0 is rejected here.
            if (parsedPort is < 1 or > 65535)
            {
                options = new ServerRuntimeOptions(defaultPort, localSolo);
                error = "Port must be between 1 and 65535.";
                return false;
            }

            port = parsedPort;
        }

        options = new ServerRuntimeOptions(port, localSolo);
        error = null;
        return true;
    }
}
