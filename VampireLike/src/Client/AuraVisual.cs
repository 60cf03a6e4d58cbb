/*
 * Draws an aura ring centred on the node, with a faint filled disc unless simplified; Configure
 * stores the settings and queues a redraw so _Draw uses them.
 */
using System;
using Godot;

namespace VampireLike.Client;

public partial class AuraVisual : Node2D
{
    private float _radius = 110f;
    private float _opacity = 1f;
    private bool _simplified;

    public void Configure(float radius, float opacity, bool simplified)
    {
        // Radius floors at 1; opacity 0.5 gives fill alpha 0.05 and ring alpha 0.35.
        _radius = Math.Max(1f, radius);
        _opacity = Math.Clamp(opacity, 0f, 1f);
        _simplified = simplified;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!_simplified)
        {
            DrawCircle(Vector2.Zero, _radius, new Color(0.42f, 0.86f, 0.62f, 0.10f * _opacity));
        }
        DrawArc(
            Vector2.Zero,
            _radius,
            0f,
            Mathf.Tau,
            _simplified ? 24 : 64,
            new Color(0.55f, 1f, 0.72f, 0.70f * _opacity),
            3f,
            false);
    }
}
