// Stand-in for the Godot engine's own start: make the SceneTree, add the main scene's root node,
// run the loop and exit with Quit's code. Unless --headless is given, console commands are read
// from standard input (see Godot.ConsoleCommands).
using Godot;

internal static class GodotLauncher
{
    private static int Main(string[] args)
    {
        OS.SetCmdline(args);
        var tree = new SceneTree();
        if (!OS.GetCmdlineArgs().Contains("--headless"))
        {
            new Thread(() =>
            {
                while (Console.ReadLine() is { } line)
                {
                    tree.EnqueueCommand(line);
                }
            }) { IsBackground = true }.Start();
        }

        tree.Root.AddChild(new VampireLike.Main { Name = "Main" });
        return tree.Run();
    }
}
