/*
 * Starts the whole program headless in client mode and operates it through ConsoleCommands. The
 * screen is read back as the text that ConsoleCommands.Describe produces. Each case first uses
 * environment variables to point the user folder at a new temp directory and the account service
 * at the shared loopback one, so saved sessions and settings start empty. The settings case then
 * restarts the program to check what was persisted.
 */
using Godot;
using Xunit;

namespace CoopSurvivors.Tests;

/// <summary>
/// The program's start in client mode, driven with the console commands a player types.
/// </summary>
public class ClientStartTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    [Fact]
    public void Client_opens_on_the_account_screen_signs_in_and_refuses_a_blank_direct_address()
    {
        UseFreshUserFolder();
        var client = GameTestSupport.StartProgram();
        // The label can appear while its text is still empty, so the second check waits for a
        // non-empty quoted code.
        GameTestSupport.RunUntil(() => Screen(client).Contains("CodeLabel (Label) \"") && !Screen(client).Contains("CodeLabel (Label) \"\""), Timeout, client);
        // The code is the text between the quotes after the label's name: CodeLabel (Label) "ABCD"
        // gives ABCD.
        var userCode = Screen(client).Split("CodeLabel (Label) \"")[1].Split('"')[0];

        GameTestSupport.Approve(GameTestSupport.AuthService, userCode);
        GameTestSupport.RunUntil(() => Screen(client).Contains("SinglePlayerButton"), Timeout, client);
        // The host input gets only spaces, so the direct connect must be refused as an invalid
        // address while the multiplayer menu stays open.
        Press(client, "press MultiplayerButton", "press DirectIpButton", "type HostInput   ", "press DirectConnectButton");

        Assert.Contains("ErrorLabel (Label) \"ERROR_INVALID_ADDRESS\"", Screen(client));
        Assert.Contains("MultiplayerMenuScreen", Screen(client));
        client.Finish();
    }

    [Fact]
    public void Settings_apply_at_once_are_saved_and_load_at_the_next_start()
    {
        UseFreshUserFolder();
        var account = GameTestSupport.SignIn(GameTestSupport.AuthService);
        // Writing a signed-in session to the file the game reads at start skips the device code,
        // so the main menu comes up directly.
        new VampireLike.Client.Auth.GameSessionStore(ProjectSettings.GlobalizePath("user://game-session.json")).Save(account);
        var client = GameTestSupport.StartProgram();
        GameTestSupport.RunUntil(() => Screen(client).Contains("SinglePlayerButton"), Timeout, client);

        // Escape leaves settings for the main menu without any confirm step. The checks that
        // follow show the changes took effect as soon as they were made.
        Press(client, "press SettingsButton", "value MasterSlider 50", "toggle FullscreenToggle", "select AllyQualityOption 2", "tap Escape");
        Assert.Contains("SinglePlayerButton", Screen(client));
        Assert.StartsWith("window Fullscreen", Screen(client));
        Assert.Contains("Master -6.0 dB", Screen(client));
        client.Finish();

        // Window mode is set back to windowed by hand, so fullscreen after the restart can only
        // come from the saved settings.
        DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        var restarted = GameTestSupport.StartProgram();
        GameTestSupport.RunUntil(() => Screen(restarted).Contains("SinglePlayerButton"), Timeout, restarted);
        Press(restarted, "press SettingsButton");
        Assert.StartsWith("window Fullscreen", Screen(restarted));
        Assert.Contains("MasterSlider (HSlider) value 50", Screen(restarted));
        Assert.Contains("AllyQualityOption (OptionButton) selected 2", Screen(restarted));
        restarted.Finish();
    }

    private static void UseFreshUserFolder()
    {
        // A new data folder per case gives each start no saved settings and no saved session.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), $"user-{Guid.NewGuid():N}"));
        Environment.SetEnvironmentVariable("VAMPIRELIKE_AUTH_URL", GameTestSupport.AuthService.ToString());
    }

    private static void Press(SceneTree tree, params string[] commands)
    {
        foreach (var command in commands)
        {
            ConsoleCommands.Execute(tree, command);
            // One frame after each command lets the screen catch up before the next command acts
            // on it.
            tree.Iterate();
        }
    }

    private static string Screen(SceneTree tree) => ConsoleCommands.Describe(tree);
}
