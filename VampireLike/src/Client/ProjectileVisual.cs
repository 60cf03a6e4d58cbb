/*
 * Moves a projectile in a straight line by its velocity each frame and draws it according to its
 * weapon. Lightning is drawn as a bar rotated along its travel direction, and every other weapon
 * as an orange circle with a yellow core, unless the projectile is simplified.
 */
using System;
using CoopSurvivors.Core.Items;
using Godot;

namespace VampireLike.Client;

public partial class ProjectileVisual : Node2D
{
    private ItemId _weaponId = ItemId.Fireball;
    private Vector2 _velocity;
    private float _radius = 8f;
    private float _opacity = 1f;
    private bool _simplified;

    public void Configure(ItemId weaponId, Vector2 position, Vector2 velocity, float radius, float opacity, bool simplified)
    {
        _weaponId = weaponId;
        Position = position;
        _velocity = velocity;
        _radius = Math.Max(1f, radius);
        _opacity = Math.Clamp(opacity, 0f, 1f);
        _simplified = simplified;
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        Position += _velocity * (float)delta;
    }

    public override void _Draw()
    {
        if (_weaponId == ItemId.Lightning)
        {
            // The bar is at least 12 px long; radius 2 gives 12 and radius 8 gives 28.
            var length = Math.Max(12f, _radius * 3.5f);
            DrawRect(new Rect2(new Vector2(-length * 0.5f, -_radius), new Vector2(length, _radius * 2f)), new Color(0.5f, 0.9f, 1f, _opacity));
            // Rotates the whole node toward the velocity; a near-zero velocity has no defined
            // angle, so the rotation falls back to 0.
            Rotation = _velocity.LengthSquared() > 0.0001f ? _velocity.Angle() : 0f;
            return;
        }

        DrawCircle(Vector2.Zero, _radius + 1f, new Color(1f, 0.45f, 0.08f, _opacity));
        if (!_simplified)
        {
            // The core is at least 2 px, so small projectiles keep a visible centre.
            DrawCircle(Vector2.Zero, Math.Max(2f, _radius * 0.55f), new Color(1f, 0.92f, 0.38f, _opacity));
        }
    }
}
