/*
 * Draws evenly spaced circles orbiting the node's origin, turning with elapsed time. Configure
 * clamps the count and radii, stores speed and phase, and resets the clock. _Process advances the
 * clock and requests a redraw every frame, and _Draw places each blade from that clock. Unlike a
 * timed effect, this node never frees itself.
 */
using System;
using Godot;

namespace VampireLike.Client;

public partial class OrbitingBladesVisual : Node2D
{
    private int _bladeCount = 1;
    private float _orbitRadius = 90f;
    private float _bladeRadius = 10f;
    private float _angularSpeed = 2.5f;
    private float _phase;
    private double _elapsedSeconds;
    private float _opacity = 1f;
    private bool _simplified;

    public void Configure(int bladeCount, float orbitRadius, float bladeRadius, float angularSpeedRadiansPerSecond, float phase, float opacity, bool simplified)
    {
        // At least one blade keeps the angle spacing in _Draw from dividing by zero.
        _bladeCount = Math.Max(1, bladeCount);
        _orbitRadius = Math.Max(0f, orbitRadius);
        _bladeRadius = Math.Max(1f, bladeRadius);
        _angularSpeed = angularSpeedRadiansPerSecond;
        _phase = phase;
        _opacity = Math.Clamp(opacity, 0f, 1f);
        _simplified = simplified;
        _elapsedSeconds = 0d;
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        _elapsedSeconds += delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        const float TwoPi = MathF.PI * 2f;
        // With phase 0, speed 2.5 rad/s and 2 s elapsed, rotation = 5 rad.
        var rotation = _phase + _angularSpeed * (float)_elapsedSeconds;
        for (var index = 0; index < _bladeCount; index++)
        {
            // With three blades the offsets are 0, about 2.094 and about 4.189 rad.
            var angle = rotation + TwoPi / _bladeCount * index;
            var position = Vector2.FromAngle(angle) * _orbitRadius;
            // A translucent halo 2 units wider is drawn beneath each blade unless simplified.
            if (!_simplified)
            {
                DrawCircle(position, _bladeRadius + 2f, new Color(0.55f, 0.72f, 1f, 0.28f * _opacity));
            }
            DrawCircle(position, _bladeRadius, new Color(0.78f, 0.9f, 1f, 0.95f * _opacity));
        }
    }
}
