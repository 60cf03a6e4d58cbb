/*
 * Builds the argument list for starting a headless local solo server on a given port.
 */
using System.Globalization;

namespace CoopSurvivors.Core.Runtime;

public static class LocalServerLaunchArguments
{
    public static string[] Build(
        bool editorExecutable,
        string projectPath,
        int port)
    {
        if (port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }

        var portText = port.ToString(CultureInfo.InvariantCulture);
        var run = new[] { "--server", "--local-solo", "--port", portText };
        // The editor form adds the project path before the "--" separator; the run arguments
        // always follow it.
        return editorExecutable
            ? ["--headless", "--path", projectPath, "--", ..run]
            : ["--headless", "--", ..run];
    }
}
