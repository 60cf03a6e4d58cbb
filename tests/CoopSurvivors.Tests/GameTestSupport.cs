using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using Godot;
using VampireLike.Client.Auth;
using VampireLike.Client.Shell;
using VampireLike.Networking;

namespace CoopSurvivors.Tests;

/// <summary>
/// Runs scene trees frame by frame, and the account service stand-in on loopback, for the tests
/// that go through the game's own nodes.
/// </summary>
internal static class GameTestSupport
{
    private static readonly Lazy<Uri> SharedAuthService = new(() => StartAuthService(FreePort()));

    public static Uri AuthService => SharedAuthService.Value;

    public static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>The stand-in's own entry point, on a background thread, answering at the returned address.</summary>
    public static Uri StartAuthService(int port)
    {
        var address = new Uri($"http://127.0.0.1:{port}/");
        var entryPoint = Assembly.Load("AuthService").EntryPoint!;
        new Thread(() => entryPoint.Invoke(null, [new[] { "--urls", address.ToString().TrimEnd('/') }])) { IsBackground = true }.Start();
        using var http = new HttpClient();
        RunUntil(() =>
        {
            try
            {
                return Task.Run(() => http.GetAsync(new Uri(address, "verify"))).Result.IsSuccessStatusCode;
            }
            catch (AggregateException)
            {
                return false;
            }
        }, TimeSpan.FromSeconds(30));
        return address;
    }

    public static void Approve(Uri authService, string userCode)
    {
        using var http = new HttpClient();
        var response = Task.Run(() => http.PostAsync(new Uri(authService, "verify"), new FormUrlEncodedContent([new("userCode", userCode)]))).Result;
        response.EnsureSuccessStatusCode();
    }

    /// <summary>A signed-in session made through the service's own device sign-in.</summary>
    public static GameSessionRecord SignIn(Uri authService) => Task.Run(async () =>
    {
        using var http = new HttpClient();
        var api = new GameAuthApiClient(http, authService);
        var device = await api.StartDeviceLoginAsync(CancellationToken.None);
        Approve(authService, device.UserCode);
        return (await api.PollDeviceLoginAsync(device.DeviceCode, CancellationToken.None))!;
    }).Result;

    /// <summary>Waits for a call that resumes on the main loop, stepping the tree meanwhile.</summary>
    public static T Await<T>(Task<T> task, SceneTree tree)
    {
        RunUntil(() => task.IsCompleted, TimeSpan.FromSeconds(20), tree);
        return task.Result;
    }

    /// <summary>Steps the trees' main loops until the condition holds, failing after the timeout.</summary>
    public static void RunUntil(Func<bool> condition, TimeSpan timeout, params SceneTree[] trees)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The condition did not hold in time.");
            }

            foreach (var tree in trees)
            {
                tree.Iterate();
            }

            Thread.Sleep(5);
        }
    }

    /// <summary>The program's start with these game arguments, headless, in a tree of its own.</summary>
    public static SceneTree StartProgram(params string[] userArgs)
    {
        OS.SetCmdline(["--headless", "--", .. userArgs]);
        var tree = new SceneTree();
        tree.Root.AddChild(new VampireLike.Main { Name = "Main" });
        OS.SetCmdline([]);
        return tree;
    }

    /// <summary>
    /// A client's network side as the game joins it: the bridge at the server's node path, and the
    /// ClientNetwork that owns the peer.
    /// </summary>
    public static (SceneTree Tree, GameNetworkBridge Bridge, ClientNetwork Network) StartClient()
    {
        var tree = new SceneTree();
        var main = new Node { Name = "Main" };
        var bridge = new GameNetworkBridge { Name = nameof(GameNetworkBridge) };
        var network = new ClientNetwork { Name = nameof(ClientNetwork) };
        main.AddChild(bridge);
        main.AddChild(network);
        tree.Root.AddChild(main);
        return (tree, bridge, network);
    }
}
