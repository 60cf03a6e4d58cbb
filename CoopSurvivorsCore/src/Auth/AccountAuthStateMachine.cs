/*
 * Tracks account sign-in as a four-state machine that starts in CheckingSavedSession, where each
 * public method is one allowed transition and throws InvalidOperationException from any other
 * state. The saved-session check may succeed or fail at once, or move to WaitingForDeviceApproval,
 * which then succeeds or fails. A failure waits in RecoverableError until Retry restarts the
 * check, and Authenticated has no way out.
 */
namespace CoopSurvivors.Core.Auth;

public enum AccountAuthState
{
    CheckingSavedSession,
    WaitingForDeviceApproval,
    Authenticated,
    RecoverableError
}

public sealed class AccountAuthStateMachine
{
    public AccountAuthState State { get; private set; } = AccountAuthState.CheckingSavedSession;

    public void BeginDeviceLogin()
    {
        RequireState(AccountAuthState.CheckingSavedSession);
        State = AccountAuthState.WaitingForDeviceApproval;
    }

    public void AuthenticationSucceeded()
    {
        if (State is not AccountAuthState.CheckingSavedSession
            and not AccountAuthState.WaitingForDeviceApproval)
        {
            throw InvalidTransition(nameof(AuthenticationSucceeded));
        }

        State = AccountAuthState.Authenticated;
    }

    public void AuthenticationFailed()
    {
        if (State is not AccountAuthState.CheckingSavedSession
            and not AccountAuthState.WaitingForDeviceApproval)
        {
            throw InvalidTransition(nameof(AuthenticationFailed));
        }

        State = AccountAuthState.RecoverableError;
    }

    public void Retry()
    {
        RequireState(AccountAuthState.RecoverableError);
        State = AccountAuthState.CheckingSavedSession;
    }

    /// <summary>
    /// Guards the single-source transitions; the message names the required state, e.g. calling
    /// Retry while Authenticated reports "requires RecoverableError while in Authenticated".
    /// </summary>
    private void RequireState(AccountAuthState required)
    {
        if (State != required)
            throw InvalidTransition($"requires {required}");
    }

    private InvalidOperationException InvalidTransition(string operation) =>
        new($"Invalid account authentication transition: {operation} while in {State}.");
}
