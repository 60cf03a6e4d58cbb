/*
 * Drives AccountAuthController through device sign-in against the account service that
 * GameTestSupport starts on loopback. Each test steps the controller's SceneTree by hand until its
 * view state or events reach the expected stage. Start builds every case the same way. It makes a
 * session store in a fresh temp file, fills it with a saved session if one is given, configures a
 * controller with an API client and that store, adds the controller to a new tree and starts
 * authentication. The cases cover an approved code that gets saved, a saved session reused without
 * a code, an unreachable service recovered by retry, and a one-time multiplayer ticket.
 */
using Godot;
using VampireLike.Client.Auth;
using Xunit;

namespace CoopSurvivors.Tests;

public class AccountAuthTests
{
    /// <summary>
    /// Every wait below fails with TimeoutException after this long. The service and the tree run
    /// in real time, so the limit is wall-clock time.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    [Fact]
    public void Approved_device_code_signs_in_and_is_saved_for_the_next_start()
    {
        var (tree, controller, store) = Start(GameTestSupport.AuthService, null);
        // UserCode stays null until the service has answered the start of device login.
        GameTestSupport.RunUntil(() => controller.CurrentViewState?.UserCode is not null, Timeout, tree);
        Assert.True(controller.CurrentViewState!.CanOpenWebsite);

        GameTestSupport.Approve(GameTestSupport.AuthService, controller.CurrentViewState.UserCode!);
        GameSessionRecord? signedIn = null;
        controller.AuthenticationSucceeded += record => signedIn = record;
        GameTestSupport.RunUntil(() => signedIn is not null, Timeout, tree);

        // Equality with what the store loads shows the session was written to the file that a
        // later start would read.
        Assert.Equal(signedIn, store.Load());
    }

    [Fact]
    public void Saved_session_is_accepted_without_a_code()
    {
        var saved = GameTestSupport.SignIn(GameTestSupport.AuthService);
        var (tree, controller, _) = Start(GameTestSupport.AuthService, saved);
        var states = new List<AccountAuthViewState>();
        // States are collected only from this point on, after Start has already begun
        // authentication. The check is that none of them carries a user code.
        controller.StatusChanged += states.Add;

        GameTestSupport.RunUntil(() => controller.CurrentViewState?.StatusKey == "ACCOUNT_SIGNED_IN", Timeout, tree);

        Assert.All(states, state => Assert.Null(state.UserCode));
    }

    [Fact]
    public void Unreachable_service_is_a_recoverable_error_until_retry()
    {
        // Nothing listens on this port yet, so the first attempt fails. The same port is given to
        // a real service further down.
        var port = GameTestSupport.FreePort();
        var (tree, controller, _) = Start(new Uri($"http://127.0.0.1:{port}/"), null);
        GameTestSupport.RunUntil(() => controller.CurrentViewState?.CanRetry == true, Timeout, tree);
        Assert.Equal("ERROR_ACCOUNT_SERVICE", controller.CurrentViewState!.StatusKey);

        // Starting the service on that same port lets Retry reach it without reconfiguring the
        // controller's API client.
        GameTestSupport.StartAuthService(port);
        controller.Retry();

        GameTestSupport.RunUntil(() => controller.CurrentViewState?.UserCode is not null, Timeout, tree);
        Assert.False(controller.CurrentViewState!.CanRetry);
    }

    [Fact]
    public void Signed_in_player_gets_a_one_time_ticket_for_their_game_profile()
    {
        var saved = GameTestSupport.SignIn(GameTestSupport.AuthService);
        var (tree, controller, _) = Start(GameTestSupport.AuthService, saved);
        GameTestSupport.RunUntil(() => controller.CurrentViewState?.StatusKey == "ACCOUNT_SIGNED_IN", Timeout, tree);

        var ticket = GameTestSupport.Await(controller.CreateMultiplayerTicketAsync(CancellationToken.None), tree);

        Assert.InRange(ticket.Ticket.Length, 1, 256);
        using var http = new HttpClient();
        var api = new GameAuthApiClient(http, GameTestSupport.AuthService);
        // The first verification of the ticket yields the saved session's profile id. A second
        // verification of the same ticket yields null, which is what makes the ticket one-time.
        Assert.Equal(saved.GameProfileId, GameTestSupport.Await(api.VerifyMultiplayerTicketAsync(ticket.Ticket, CancellationToken.None), tree));
        Assert.Null(GameTestSupport.Await(api.VerifyMultiplayerTicketAsync(ticket.Ticket, CancellationToken.None), tree));
    }

    private static (SceneTree Tree, AccountAuthController Controller, GameSessionStore Store) Start(Uri service, GameSessionRecord? saved)
    {
        // A new file per test keeps a session saved in one case out of every other case.
        var store = new GameSessionStore(Path.Combine(Path.GetTempPath(), $"game-session-{Guid.NewGuid():N}.json"));
        if (saved is not null)
        {
            store.Save(saved);
        }

        var tree = new SceneTree();
        var controller = new AccountAuthController { Name = nameof(AccountAuthController) };
        controller.Configure(new GameAuthApiClient(new HttpClient(), service), store);
        tree.Root.AddChild(controller);
        controller.StartAuthentication();
        return (tree, controller, store);
    }
}
