/*
 * Draws an XP orb at a set position as two filled circles inside a dark ring. Configure also
 * stores Value, which the drawing code does not use.
 */
using Godot;

namespace VampireLike.Client;

public partial class XpOrbVisual : Node2D
{
    public int Value { get; private set; }

    public void Configure(Vector2 position, int value)
    {
        Position = position;
        Value = value;
        QueueRedraw();
    }

    public override void _Draw()
    {
        DrawCircle(Vector2.Zero, 11f, new Color(0.18f, 0.86f, 1f));
        DrawCircle(Vector2.Zero, 6f, new Color(0.78f, 0.98f, 1f));
        DrawArc(Vector2.Zero, 12f, 0f, Mathf.Tau, 24, new Color(0.04f, 0.25f, 0.32f), 2f);
    }
}
