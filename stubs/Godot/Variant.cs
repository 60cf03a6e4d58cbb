// Stand-in for the Godot engine: Variant, for the values the game stores in config files, item
// metadata and RPC arguments.
using System.Globalization;

namespace Godot;

public readonly struct Variant
{
    private readonly object? _value;

    private Variant(object? value)
    {
        _value = value;
    }

    internal object? Obj => _value;

    internal static Variant From(object? value) => new(value);

    public static implicit operator Variant(bool value) => new(value);
    public static implicit operator Variant(int value) => new(value);
    public static implicit operator Variant(long value) => new(value);
    public static implicit operator Variant(float value) => new(value);
    public static implicit operator Variant(double value) => new(value);
    public static implicit operator Variant(string value) => new(value);
    public static implicit operator Variant(Vector2 value) => new(value);
    public static implicit operator Variant(Vector2[] value) => new(value);
    public static implicit operator Variant(int[] value) => new(value);

    /// <summary>Converts to a parameter type, widening or narrowing numbers as Godot does.</summary>
    internal object? ConvertTo(Type type)
    {
        if (_value is null || type.IsInstanceOfType(_value))
        {
            return _value;
        }

        return Convert.ChangeType(_value, type, CultureInfo.InvariantCulture);
    }

    public override string ToString() => _value switch
    {
        null => "<null>",
        bool flag => flag ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => _value.ToString() ?? string.Empty
    };
}
