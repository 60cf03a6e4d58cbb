using System;
using CoopSurvivors.Core.Shell;
using Godot;

namespace VampireLike.Shared;

/// <summary>
/// Reads where the account service and the online game server are: game-services.cfg beside the
/// program, each value overridable by its environment variable.
/// </summary>
internal static class GameServicesConfig
{
    public const string Path = "res://game-services.cfg";

    public static string Read(string environmentVariable, string section, string key)
    {
        var fromEnvironment = Environment.GetEnvironmentVariable(environmentVariable);
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
        {
            return fromEnvironment.Trim();
        }

        var config = new ConfigFile();
        if (config.Load(Path) != Error.Ok || !config.HasSectionKey(section, key))
        {
            throw new InvalidOperationException($"Set {environmentVariable} or [{section}] {key} in {Path}.");
        }

        return config.GetValue(section, key).ToString();
    }
}

public static class GameAuthApiConfig
{
    /// <summary>
    /// The account service's base address; a relative call such as "session" is resolved against it.
    /// </summary>
    public static Uri Load()
    {
        var address = GameServicesConfig.Read("VAMPIRELIKE_AUTH_URL", "auth", "api_url");
        return new Uri(address.EndsWith('/') ? address : address + "/");
    }
}

public static class OnlineEndpointConfig
{
    public static ConnectionEndpoint GetEndpoint()
    {
        var host = GameServicesConfig.Read("VAMPIRELIKE_ONLINE_HOST", "online", "host");
        var portText = GameServicesConfig.Read("VAMPIRELIKE_ONLINE_PORT", "online", "port");
        if (!int.TryParse(portText, out var port) || !ConnectionEndpoint.TryCreate(host, port, out var endpoint))
        {
            throw new InvalidOperationException($"The online server setting {host}:{portText} is not a valid endpoint.");
        }

        return endpoint;
    }
}
