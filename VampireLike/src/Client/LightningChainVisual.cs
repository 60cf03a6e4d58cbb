/*
 * Draws a brief lightning polyline through the given points that fades out and then removes its
 * own node. Configure copies the points, clamps opacity, restarts the lifetime and asks for a
 * redraw. Each frame _Process counts the lifetime down and requests another redraw until it runs
 * out. _Draw scales alpha by the fraction of lifetime left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace VampireLike.Client;

public partial class LightningChainVisual : Node2D
{
    private const float LifetimeSeconds = 0.18f;

    private Vector2[] _points = Array.Empty<Vector2>();
    private float _remainingSeconds = LifetimeSeconds;
    private float _opacity = 1f;
    private bool _simplified;

    public void Configure(IReadOnlyList<Vector2> worldPoints, float opacity, bool simplified)
    {
        _points = worldPoints.ToArray();
        _opacity = Math.Clamp(opacity, 0f, 1f);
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
        // Fewer than two points form no segment, so nothing is drawn.
        if (_points.Length < 2)
        {
            return;
        }

        // With 0.09 s left and opacity 0.8, fade = 0.5 × 0.8 = 0.4.
        var fade = Math.Clamp(_remainingSeconds / LifetimeSeconds, 0f, 1f) * _opacity;
        var glow = new Color(0.45f, 0.75f, 1f, fade);
        var core = new Color(0.9f, 0.97f, 1f, fade);
        for (var index = 1; index < _points.Length; index++)
        {
            // The wide glow goes under the thin core, and simplified mode draws only the core.
            if (!_simplified)
            {
                DrawLine(_points[index - 1], _points[index], glow, 7f);
            }
            DrawLine(_points[index - 1], _points[index], core, 2f);
        }
    }
}
