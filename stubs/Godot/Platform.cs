// Stand-in for the Godot engine's singletons that the game calls: OS, ProjectSettings, files and
// ConfigFile, display, audio, translation, time and keyboard state. Display, audio and translation
// only keep the values set on them (shown by the console's tree command).
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Godot;

public static class OS
{
    private static string[] _args = [];
    private static string[] _userArgs = [];

    /// <summary>Set by the launcher: engine arguments before "--", the game's own after it.</summary>
    public static void SetCmdline(string[] args)
    {
        var separator = Array.IndexOf(args, "--");
        _args = separator < 0 ? args : args[..separator];
        _userArgs = separator < 0 ? [] : args[(separator + 1)..];
    }

    public static string[] GetCmdlineArgs() => _args;
    public static string[] GetCmdlineUserArgs() => _userArgs;
    /// <summary>
    /// Answers from a fixed list of tags, unlike Godot, which reports the features of the running
    /// platform and build.
    /// </summary>
    public static bool HasFeature(string tagName) => tagName is "pc" or "linux" or "64" or "template";

    /// <summary>This program's own executable, so relaunching it with server arguments starts the server.</summary>
    public static string GetExecutablePath()
    {
        var path = Environment.ProcessPath ?? string.Empty;
        if (Path.GetFileNameWithoutExtension(path) != "dotnet")
        {
            return path;
        }

        // Run through "dotnet Game.dll": the apphost beside the entry assembly is the program.
        var entry = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? string.Empty;
        return Path.ChangeExtension(entry, null);
    }

    /// <summary>
    /// openConsole is ignored in this stub. In Godot it only has an effect on Windows.
    /// </summary>
    public static int CreateProcess(string path, string[] arguments, bool openConsole = false)
    {
        try
        {
            var info = new ProcessStartInfo(path) { UseShellExecute = false, RedirectStandardInput = true };
            foreach (var argument in arguments)
            {
                info.ArgumentList.Add(argument);
            }

            return Process.Start(info)?.Id ?? -1;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            GD.PushError($"CreateProcess failed: {exception.Message}");
            return -1;
        }
    }

    public static bool IsProcessRunning(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public static Error Kill(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.Kill();
            process.WaitForExit(2000);
            return Error.Ok;
        }
        catch (ArgumentException)
        {
            return Error.Failed;
        }
    }

    /// <summary>No desktop here: the address that would open in the browser is printed.</summary>
    public static Error ShellOpen(string uri)
    {
        Console.WriteLine($"ShellOpen: {uri}");
        return Error.Ok;
    }
}

public static class ProjectSettings
{
    /// <summary>user:// is the game's folder under $XDG_DATA_HOME (else ~/.local/share); res:// the program's folder.</summary>
    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("user://", StringComparison.Ordinal))
        {
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(dataHome))
            {
                dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            }

            var userDirectory = Path.Combine(dataHome, "godot", "app_userdata", "VampireLike");
            Directory.CreateDirectory(userDirectory);
            return Path.Combine(userDirectory, path["user://".Length..]);
        }

        return path.StartsWith("res://", StringComparison.Ordinal)
            ? Path.Combine(AppContext.BaseDirectory, path["res://".Length..])
            : path;
    }
}

public sealed class FileAccess
{
    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));
}

/// <summary>Godot's config file: [section] headers and key=value lines, values in Godot's text form.</summary>
public sealed class ConfigFile : RefCounted
{
    private readonly Dictionary<string, Dictionary<string, Variant>> _sections = new();

    public void SetValue(string section, string key, Variant value)
    {
        if (!_sections.TryGetValue(section, out var values))
        {
            values = new Dictionary<string, Variant>();
            _sections[section] = values;
        }

        values[key] = value;
    }

    public Variant GetValue(string section, string key, Variant @default = default) =>
        _sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value : @default;

    public bool HasSectionKey(string section, string key) =>
        _sections.TryGetValue(section, out var values) && values.ContainsKey(key);

    public Error Load(string path)
    {
        var fullPath = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(fullPath))
        {
            return Error.FileNotFound;
        }

        _sections.Clear();
        string? section = null;
        foreach (var rawLine in File.ReadAllLines(fullPath))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith(';'))
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1];
                continue;
            }

            var equals = line.IndexOf('=');
            if (section is null || equals <= 0 || !TryParseValue(line[(equals + 1)..].Trim(), out var value))
            {
                return Error.ParseError;
            }

            SetValue(section, line[..equals].Trim(), value);
        }

        return Error.Ok;
    }

    public Error Save(string path)
    {
        var text = new StringBuilder();
        foreach (var (section, values) in _sections)
        {
            text.Append('[').Append(section).AppendLine("]").AppendLine();
            foreach (var (key, value) in values)
            {
                text.Append(key).Append('=').AppendLine(Format(value));
            }

            text.AppendLine();
        }

        try
        {
            File.WriteAllText(ProjectSettings.GlobalizePath(path), text.ToString());
            return Error.Ok;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Error.CantOpen;
        }
    }

    private static string Format(Variant value) => value.Obj switch
    {
        string text => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
        _ => value.ToString()
    };

    /// <summary>
    /// Only quoted strings, true/false, integers and floats are read. Godot's ConfigFile also
    /// parses vectors, arrays, dictionaries and other Variant text, which give ParseError here.
    /// </summary>
    private static bool TryParseValue(string text, out Variant value)
    {
        if (text.Length >= 2 && text.StartsWith('"') && text.EndsWith('"'))
        {
            value = text[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
            return true;
        }

        if (text is "true" or "false")
        {
            value = text == "true";
            return true;
        }

        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
        {
            value = integer;
            return true;
        }

        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            value = number;
            return true;
        }

        value = default;
        return false;
    }
}

public static class DisplayServer
{
    public enum WindowMode
    {
        Windowed,
        Minimized,
        Maximized,
        Fullscreen,
        ExclusiveFullscreen
    }

    private static WindowMode _mode = WindowMode.Windowed;
    private static Vector2I _size = new(1152, 648);

    public static void WindowSetMode(WindowMode mode, int windowId = 0) => _mode = mode;
    public static WindowMode WindowGetMode(int windowId = 0) => _mode;
    public static void WindowSetSize(Vector2I size, int windowId = 0) => _size = size;
    public static Vector2I WindowGetSize(int windowId = 0) => _size;
}

public static class AudioServer
{
    private static readonly List<(string Name, bool Mute, float VolumeDb)> Buses = [("Master", false, 0f)];

    public static int BusCount => Buses.Count;

    public static int GetBusIndex(string busName) => Buses.FindIndex(bus => bus.Name == busName);
    public static void AddBus(int atPosition = -1) => Buses.Insert(atPosition < 0 ? Buses.Count : atPosition, ($"New Bus {Buses.Count}", false, 0f));
    public static void SetBusName(int busIdx, string name) => Buses[busIdx] = Buses[busIdx] with { Name = name };
    public static void SetBusMute(int busIdx, bool enable) => Buses[busIdx] = Buses[busIdx] with { Mute = enable };
    public static void SetBusVolumeDb(int busIdx, float volumeDb) => Buses[busIdx] = Buses[busIdx] with { VolumeDb = volumeDb };

    internal static string DescribeBus(int index) =>
        Buses[index].Mute
            ? $"{Buses[index].Name} muted"
            : $"{Buses[index].Name} {Buses[index].VolumeDb.ToString("0.0", CultureInfo.InvariantCulture)} dB";
}

public static class TranslationServer
{
    private static string _locale = "en";

    public static void SetLocale(string locale) => _locale = locale;
    public static string GetLocale() => _locale;
}

public static class Time
{
    /// <summary>
    /// Ticks count from the first use of this class, not from engine start as in Godot.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
}

public static class Input
{
    private static readonly HashSet<Key> PressedKeys = new();

    public static bool IsPhysicalKeyPressed(Key keycode)
    {
        lock (PressedKeys)
        {
            return PressedKeys.Contains(keycode);
        }
    }

    internal static void SetPhysicalKey(Key keycode, bool pressed)
    {
        lock (PressedKeys)
        {
            if (pressed)
            {
                PressedKeys.Add(keycode);
            }
            else
            {
                PressedKeys.Remove(keycode);
            }
        }
    }
}
