// Stand-in for the Godot engine: the math value types and Mathf that the game calls.
namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2 Zero => new(0f, 0f);

    public readonly float Length() => MathF.Sqrt(LengthSquared());
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly float Angle() => MathF.Atan2(Y, X);

    public readonly Vector2 Normalized()
    {
        var length = Length();
        return length == 0f ? Zero : new Vector2(X / length, Y / length);
    }

    public readonly Vector2 Lerp(Vector2 to, float weight) => new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight);
    public static Vector2 FromAngle(float angle) => new(MathF.Cos(angle), MathF.Sin(angle));

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator -(Vector2 value) => new(-value.X, -value.Y);
    public static Vector2 operator *(Vector2 vector, float scale) => new(vector.X * scale, vector.Y * scale);
    public static Vector2 operator *(float scale, Vector2 vector) => vector * scale;
    public static Vector2 operator /(Vector2 vector, float divisor) => new(vector.X / divisor, vector.Y / divisor);
    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    /// <summary>
    /// Rounds each part to at most two decimals, so (1.234, 3) prints as (1.23, 3); Godot's Vector2
    /// prints its full values.
    /// </summary>
    public override readonly string ToString() => $"({X:0.##}, {Y:0.##})";
}

public struct Vector2I
{
    public int X;
    public int Y;

    public Vector2I(int x, int y)
    {
        X = x;
        Y = y;
    }

    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Color
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }
}

public struct Rect2
{
    public Vector2 Position;
    public Vector2 Size;

    public Rect2(Vector2 position, Vector2 size)
    {
        Position = position;
        Size = size;
    }
}

public static class Mathf
{
    public const float Tau = MathF.PI * 2f;

    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static float Exp(float value) => MathF.Exp(value);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.6858896380650365530225783783321f;

    public static bool IsEqualApprox(float a, float b) =>
        a == b || MathF.Abs(a - b) < MathF.Max(0.00001f, MathF.Abs(a) * 0.00001f);
}

/// <summary>Godot's interned string; here a plain wrapper that converts to and from string.</summary>
public sealed class StringName
{
    private readonly string _value;

    public StringName(string value)
    {
        _value = value;
    }

    public static implicit operator StringName(string value) => new(value);
    public static implicit operator string(StringName name) => name._value;
    public override string ToString() => _value;
    public override bool Equals(object? obj) => obj is StringName other && other._value == _value;
    public override int GetHashCode() => _value.GetHashCode();
}
