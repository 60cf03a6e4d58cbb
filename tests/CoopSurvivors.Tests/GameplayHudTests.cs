/*
 * Runs a local solo server program and a hand-built client in separate trees. A GameplayHud wired
 * to the client's bridge is activated once the connection gives a peer id. The test waits for the
 * server's first level-up offer, presses the first choice's button through ConsoleCommands, and
 * waits until the build the server sends back shows that item raised.
 */
using CoopSurvivors.Core.Items;
using Godot;
using VampireLike.Client;
using Xunit;

namespace CoopSurvivors.Tests;

public class GameplayHudTests
{
    [Fact]
    public void Level_up_choice_picked_on_the_hud_changes_the_build_on_the_server()
    {
        var port = GameTestSupport.FreePort();
        var server = GameTestSupport.StartProgram("--server", "--local-solo", "--port", port.ToString());
        var (client, bridge, network) = GameTestSupport.StartClient();
        var hud = new GameplayHud { Name = nameof(GameplayHud), Visible = false };
        hud.Configure(bridge);
        client.Root.AddChild(hud);
        PlayerBuildSnapshot? build = null;
        IReadOnlyList<ItemId>? offer = null;
        bridge.BuildStateReceived += snapshot => build = snapshot;
        bridge.LevelUpChoicesReceived += choices => offer = choices;
        network.Connected += peerId =>
        {
            hud.Begin(peerId);
            hud.SetActive(true);
        };

        network.ConnectToServer("127.0.0.1", port);
        GameTestSupport.RunUntil(() => offer is { Count: > 0 }, TimeSpan.FromSeconds(30), server, client);
        var picked = offer![0];
        // Choice buttons are named Choice followed by the item id.
        ConsoleCommands.Execute(client, $"press Choice{picked}");

        // Fireball starts at level 1, so only a level above 1 proves it was picked. Any other item
        // only has to rise above 0.
        GameTestSupport.RunUntil(() => build!.GetLevel(picked) > (picked == ItemId.Fireball ? 1 : 0), TimeSpan.FromSeconds(5), server, client);
        Assert.Contains("HUD_TEAM_LEVEL 2", ConsoleCommands.Describe(client));
        server.Finish();
    }
}
