// Part of the account service stand-in: its in-memory accounts, device sign-ins and tickets.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace VampireLike.AuthService;

internal enum DeviceLoginStatus
{
    Pending,
    Approved,
    Unknown
}

internal sealed record AccountSession(string SessionToken, Guid GameProfileId);

internal sealed record DeviceLogin(string DeviceCode, string UserCode, DateTimeOffset ExpiresAt)
{
    public AccountSession? Session { get; set; }
}

internal sealed record DeviceLoginPoll(DeviceLoginStatus Status, AccountSession? Session);

internal sealed class AccountStore
{
    public static readonly TimeSpan DeviceCodeLifetime = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan TicketLifetime = TimeSpan.FromSeconds(60);

    // No 0/O or 1/I, so a code read off a screen is typed right.
    private const string UserCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<string, DeviceLogin> _devicesByCode = new();
    private readonly ConcurrentDictionary<string, AccountSession> _sessions = new();
    private readonly ConcurrentDictionary<string, (Guid GameProfileId, DateTimeOffset ExpiresAt)> _tickets = new();

    public AccountStore(TimeProvider time)
    {
        _time = time;
    }

    public DeviceLogin StartDeviceLogin()
    {
        var userCode = RandomNumberGenerator.GetString(UserCodeAlphabet, 8).Insert(4, "-");
        var login = new DeviceLogin(NewSecret(), userCode, _time.GetUtcNow() + DeviceCodeLifetime);
        _devicesByCode[login.DeviceCode] = login;
        return login;
    }

    public DeviceLoginPoll PollDeviceLogin(string? deviceCode)
    {
        if (deviceCode is null || !_devicesByCode.TryGetValue(deviceCode, out var login) || login.ExpiresAt <= _time.GetUtcNow())
        {
            return new DeviceLoginPoll(DeviceLoginStatus.Unknown, null);
        }

        if (login.Session is null)
        {
            return new DeviceLoginPoll(DeviceLoginStatus.Pending, null);
        }

        // The device code is spent once its session has been handed over.
        _devicesByCode.TryRemove(deviceCode, out _);
        return new DeviceLoginPoll(DeviceLoginStatus.Approved, login.Session);
    }

    /// <summary>
    /// A person approving a user code signs in a new game profile on that device.
    /// </summary>
    public bool Approve(string userCode)
    {
        var normalized = userCode.Trim().ToUpperInvariant();
        var login = _devicesByCode.Values.FirstOrDefault(candidate =>
            candidate.UserCode == normalized && candidate.Session is null && candidate.ExpiresAt > _time.GetUtcNow());
        if (login is null)
        {
            return false;
        }

        var session = new AccountSession(NewSecret(), Guid.NewGuid());
        _sessions[session.SessionToken] = session;
        login.Session = session;
        return true;
    }

    public AccountSession? FindSession(string? sessionToken) =>
        sessionToken is not null && _sessions.TryGetValue(sessionToken, out var session) ? session : null;

    public string? CreateTicket(string? sessionToken)
    {
        if (FindSession(sessionToken) is not { } session)
        {
            return null;
        }

        var ticket = NewSecret();
        _tickets[ticket] = (session.GameProfileId, _time.GetUtcNow() + TicketLifetime);
        return ticket;
    }

    /// <summary>
    /// A ticket verifies once, and only before it expires.
    /// </summary>
    public Guid? VerifyTicket(string? ticket) =>
        ticket is not null && _tickets.TryRemove(ticket, out var issued) && issued.ExpiresAt > _time.GetUtcNow()
            ? issued.GameProfileId
            : null;

    private static string NewSecret() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
