// Stand-in for the Godot engine's window and keyboard: with no window here, a player drives the
// game with commands read from standard input, one a line.
using System.Globalization;
using System.Text;

namespace Godot;

public static class ConsoleCommands
{
    public const string Help = "commands: tree | press NAME | type NAME TEXT | select NAME INDEX | value NAME N | toggle NAME | key KEY down|up | tap KEY | quit";

    public static void Execute(SceneTree tree, string line)
    {
        var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return;
        }

        switch (parts[0])
        {
            case "tree":
                Console.Write(Describe(tree));
                break;
            case "press" or "toggle" when parts.Length == 2:
                // A toggle button's click flips it, so toggling is pressing.
                WithVisible<BaseButton>(tree, parts[1], button => button.Click());
                break;
            case "type" when parts.Length >= 2:
                WithVisible<LineEdit>(tree, parts[1], edit => edit.Text = parts.Length == 3 ? parts[2] : string.Empty);
                break;
            case "select" when parts.Length == 3 && int.TryParse(parts[2], out var index):
                WithVisible<OptionButton>(tree, parts[1], option => option.Choose(index));
                break;
            case "value" when parts.Length == 3 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var value):
                WithVisible<Range>(tree, parts[1], range => range.Value = value);
                break;
            case "key" when parts.Length == 3 && Enum.TryParse<Key>(parts[1], true, out var key):
                SendKey(tree, key, parts[2] == "down");
                break;
            case "tap" when parts.Length == 2 && Enum.TryParse<Key>(parts[1], true, out var tapped):
                SendKey(tree, tapped, true);
                SendKey(tree, tapped, false);
                break;
            case "quit":
                tree.Quit();
                break;
            default:
                Console.WriteLine(Help);
                break;
        }
    }

    public static string Describe(SceneTree tree)
    {
        var text = new StringBuilder();
        var buses = string.Join(", ", Enumerable.Range(0, AudioServer.BusCount).Select(AudioServer.DescribeBus));
        text.AppendLine($"window {DisplayServer.WindowGetMode()} {DisplayServer.WindowGetSize().X}x{DisplayServer.WindowGetSize().Y}; locale {TranslationServer.GetLocale()}; buses {buses}");
        AppendVisible(tree.Root, 0, text);
        return text.ToString();
    }

    private static void SendKey(SceneTree tree, Key key, bool pressed)
    {
        Input.SetPhysicalKey(key, pressed);
        tree.DispatchInput(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = pressed });
    }

    private static void WithVisible<T>(SceneTree tree, string name, Action<T> action) where T : Node
    {
        var nodes = new List<Node>();
        Find(tree.Root, name, nodes);
        if (nodes.OfType<T>().FirstOrDefault() is { } node)
        {
            action(node);
            return;
        }

        Console.WriteLine($"no visible {typeof(T).Name} named {name}");
    }

    private static void Find(Node node, string name, List<Node> found)
    {
        if (!IsShown(node))
        {
            return;
        }

        if (node.Name == name)
        {
            found.Add(node);
        }

        foreach (var child in node.Children)
        {
            Find(child, name, found);
        }
    }

    private static bool IsShown(Node node) => node switch
    {
        CanvasItem item => item.Visible,
        CanvasLayer layer => layer.Visible,
        _ => true
    };

    private static void AppendVisible(Node node, int depth, StringBuilder text)
    {
        if (!IsShown(node))
        {
            return;
        }

        text.Append(' ', depth * 2).Append(node.Name).Append(" (").Append(node.GetType().Name).Append(')');
        switch (node)
        {
            case Node2D node2D:
                text.Append(" at ").Append(node2D.Position);
                break;
            case Label label:
                text.Append(" \"").Append(label.Text).Append('"');
                break;
            case LineEdit edit:
                text.Append(" \"").Append(edit.Text).Append('"');
                break;
            case OptionButton option:
                text.Append(" selected ").Append(option.Selected).Append(option.Selected >= 0 ? $" \"{option.GetItemText(option.Selected)}\"" : string.Empty);
                break;
            case Button button:
                text.Append(" \"").Append(button.Text).Append('"').Append(button.ToggleMode ? $" pressed={button.ButtonPressed}" : string.Empty);
                break;
            case Range range:
                text.Append(" value ").Append(range.Value.ToString(CultureInfo.InvariantCulture));
                break;
        }

        if (node is BaseButton { Disabled: true })
        {
            text.Append(" disabled");
        }

        text.AppendLine();
        foreach (var child in node.Children)
        {
            AppendVisible(child, depth + 1, text);
        }
    }
}
