/*
 * Draws a short-lived, fading wedge outline for a whip swing, then frees itself. Configure sets
 * the position, facing, reach and spread and restarts the 0.15 s lifetime. _Process counts that
 * down and requests a redraw every frame, and _Draw fades the color as time runs out.
 */
using Godot;

namespace VampireLike.Client;

public partial class WhipSwingVisual : Node2D
{
    private const float LifetimeSeconds = 0.15f;

    private float _remainingSeconds = LifetimeSeconds;
    private float _facingAngle;
    private float _reach;
    private float _halfAngle;
    private float _opacity = 1f;
    private bool _simplified;

    public void Configure(Vector2 origin, Vector2 direction, float reach, float halfAngleRadians, float opacity, bool simplified)
    {
        Position = origin;
        // A near-zero direction has no reliable angle, so the swing faces angle 0, along positive
        // x.
        _facingAngle = direction.LengthSquared() > 0.0001f ? direction.Angle() : 0f;
        // Keeps the reach at least 1 so the wedge never collapses to a point.
        _reach = Mathf.Max(1f, reach);
        _halfAngle = Mathf.Max(0f, halfAngleRadians);
        _opacity = Mathf.Clamp(opacity, 0f, 1f);
        _simplified = simplified;
        _remainingSeconds = LifetimeSeconds;
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        _remainingSeconds -= (float)delta;
        if (_remainingSeconds <= 0f)
        {
            QueueFree();
            return;
        }

        QueueRedraw();
    }

    public override void _Draw()
    {
        // Alpha is the remaining lifetime fraction times the opacity: 0.075 s left with opacity
        // 0.8 gives 0.5 × 0.8 = 0.4.
        var alpha = Mathf.Clamp(_remainingSeconds / LifetimeSeconds, 0f, 1f) * _opacity;
        var color = new Color(0.9f, 0.82f, 0.62f, alpha);
        var segments = _simplified ? 4 : 12;
        var start = _facingAngle - _halfAngle;
        var end = _facingAngle + _halfAngle;

        // Traces a closed outline: from the center out to the start edge, along the arc in
        // segments, then back to the center.
        var previous = Vector2.FromAngle(start) * _reach;
        DrawLine(Vector2.Zero, previous, color, 5f);
        for (var i = 1; i <= segments; i++)
        {
            var point = Vector2.FromAngle(Mathf.Lerp(start, end, i / (float)segments)) * _reach;
            DrawLine(previous, point, color, 5f);
            previous = point;
        }

        DrawLine(previous, Vector2.Zero, color, 5f);
    }
}
