/*
 * Signs the player in on the client. It first checks a saved session with the account service; if
 * there is none, or the service refuses it, it runs a device sign-in whose user code and address
 * the screen shows while it polls for approval until the code expires. Each step is published as a
 * view state through CurrentViewState and StatusChanged, and each outcome moves the state machine.
 * Configure must come before StartAuthentication, Retry restarts only from a recoverable error,
 * and tickets can be created only after success. Leaving the tree cancels a run in flight.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CoopSurvivors.Core.Auth;
using Godot;

namespace VampireLike.Client.Auth;

/// <summary>
/// What the account screen shows: a translation key, the user code to enter and where to enter
/// it, and which buttons work.
/// </summary>
public sealed record AccountAuthViewState(
    string StatusKey,
    string? UserCode,
    string? VerificationUri,
    bool CanOpenWebsite,
    bool CanRetry);

/// <summary>
/// Signs the player in: the saved session first, else a device sign-in that a person approves on
/// the account service's page. Failures are recoverable with Retry.
/// </summary>
public partial class AccountAuthController : Node, IGameSessionProvider
{
    private readonly AccountAuthStateMachine _machine = new();
    private readonly CancellationTokenSource _lifetime = new();
    private GameAuthApiClient? _api;
    private GameSessionStore? _store;
    private GameSessionRecord? _session;
    private bool _started;

    public event Action<GameSessionRecord>? AuthenticationSucceeded;
    public event Action<AccountAuthViewState>? StatusChanged;

    public AccountAuthViewState? CurrentViewState { get; private set; }

    public void Configure(GameAuthApiClient api, GameSessionStore store)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(store);
        _api = api;
        _store = store;
    }

    /// <summary>
    /// Runs once; later calls are ignored, and a failed attempt is restarted with Retry.
    /// </summary>
    public void StartAuthentication()
    {
        if (_api is null || _store is null)
        {
            throw new InvalidOperationException("AccountAuthController must be configured before authentication starts.");
        }

        if (_started)
        {
            return;
        }

        _started = true;
        // The task is not awaited; the run reports its outcome only through Succeed or Fail.
        _ = AuthenticateAsync();
    }

    public void Retry()
    {
        // A call in any other state does nothing.
        if (_machine.State != AccountAuthState.RecoverableError)
        {
            return;
        }

        _machine.Retry();
        _ = AuthenticateAsync();
    }

    public void OpenVerificationWebsite()
    {
        // Only a view that allows the website and carries an address opens it, and only the
        // code-entry view sets both.
        if (CurrentViewState is { CanOpenWebsite: true, VerificationUri: { } uri })
        {
            OS.ShellOpen(uri);
        }
    }

    public async Task<MultiplayerTicketResponse> CreateMultiplayerTicketAsync(CancellationToken cancellationToken)
    {
        // All three must hold; a failed or unfinished sign-in throws here.
        if (_machine.State != AccountAuthState.Authenticated || _session is null || _api is null)
        {
            throw new InvalidOperationException("No signed-in account session.");
        }

        return await _api.CreateMultiplayerTicketAsync(_session.SessionToken, cancellationToken);
    }

    /// <summary>
    /// Cancelling ends the pending HTTP call or delay, which lands in AuthenticateAsync's silent
    /// catch.
    /// </summary>
    public override void _ExitTree() => _lifetime.Cancel();

    private async Task AuthenticateAsync()
    {
        // The token is read once, so the catch filter tests the same token the awaited calls used.
        var token = _lifetime.Token;
        try
        {
            Publish(new AccountAuthViewState("ACCOUNT_CHECKING", null, null, false, false));
            // A missing or broken file loads as null and goes straight to the device sign-in. If
            // the check throws because the service is unreachable, the general catch reports the
            // service error and the saved session stays on disk.
            if (_store!.Load() is { } saved)
            {
                if (await _api!.CheckSessionAsync(saved.SessionToken, token))
                {
                    Succeed(saved);
                    return;
                }

                // A refused session is forgotten, and the device sign-in starts over.
                _store.Clear();
            }

            _machine.BeginDeviceLogin();
            var device = await _api!.StartDeviceLoginAsync(token);
            Publish(new AccountAuthViewState("ACCOUNT_ENTER_CODE", device.UserCode, device.VerificationUri, true, false));
            // The deadline runs from when the code arrives; an ExpiresInSeconds of 600 allows
            // polling for ten minutes. The first poll waits one interval.
            var deadline = DateTime.UtcNow.AddSeconds(device.ExpiresInSeconds);
            while (DateTime.UtcNow < deadline)
            {
                // The interval is at least one second, so a reported interval of 0 cannot make the
                // loop spin.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, device.IntervalSeconds)), token);
                // Null means the code is still pending. An expired or unknown code throws into the
                // general catch. The approved session is saved before Succeed, so the next start
                // can reuse it.
                if (await _api.PollDeviceLoginAsync(device.DeviceCode, token) is { } approved)
                {
                    _store.Save(approved);
                    Succeed(approved);
                    return;
                }
            }

            // The deadline passed without approval.
            Fail("ERROR_ACCOUNT_CODE_EXPIRED");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The node left the tree; nobody is waiting for the result.
        }
        catch (Exception exception)
        {
            GD.PushWarning($"Account sign-in failed: {exception.Message}");
            Fail("ERROR_ACCOUNT_SERVICE");
        }
    }

    /// <summary>
    /// The machine and _session are set before the event fires, so a handler can call
    /// CreateMultiplayerTicketAsync at once.
    /// </summary>
    private void Succeed(GameSessionRecord session)
    {
        _machine.AuthenticationSucceeded();
        _session = session;
        Publish(new AccountAuthViewState("ACCOUNT_SIGNED_IN", null, null, false, false));
        AuthenticationSucceeded?.Invoke(session);
    }

    private void Fail(string statusKey)
    {
        _machine.AuthenticationFailed();
        // Only failure views enable Retry.
        Publish(new AccountAuthViewState(statusKey, null, null, false, true));
    }

    private void Publish(AccountAuthViewState state)
    {
        // The property is set before the event, so handlers that read CurrentViewState see the new
        // state.
        CurrentViewState = state;
        StatusChanged?.Invoke(state);
    }
}
