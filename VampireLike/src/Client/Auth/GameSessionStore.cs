using System;
using System.IO;
using System.Text.Json;

namespace VampireLike.Client.Auth;

/// <summary>
/// A signed-in account session: the token the account service issued and the game profile it is
/// bound to.
/// </summary>
public sealed record GameSessionRecord(string SessionToken, Guid GameProfileId);

/// <summary>
/// Keeps the saved session as JSON in one file, so the next start can skip the device sign-in.
/// </summary>
public sealed class GameSessionStore
{
    private readonly string _path;

    public GameSessionStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <summary>
    /// A missing, unreadable or incomplete file counts as no saved session.
    /// </summary>
    public GameSessionRecord? Load()
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            var record = JsonSerializer.Deserialize<GameSessionRecord>(File.ReadAllText(_path));
            return string.IsNullOrWhiteSpace(record?.SessionToken) ? null : record;
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            return null;
        }
    }

    public void Save(GameSessionRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        File.WriteAllText(_path, JsonSerializer.Serialize(record));
    }

    public void Clear() => File.Delete(_path);
}
