/*
 * Draws an enemy as layered red circles and each frame eases its position toward the latest
 * target; Configure sets position and target together so it starts still.
 */
using Godot;

namespace VampireLike.Client;

public partial class EnemyAvatar : Node2D
{
    private Vector2 _targetPosition;

    public void Configure(Vector2 initialPosition)
    {
        Position = initialPosition;
        _targetPosition = initialPosition;
        QueueRedraw();
    }

    public void SetTargetPosition(Vector2 position)
    {
        _targetPosition = position;
    }

    public override void _Process(double delta)
    {
        // Frame-rate independent easing: at delta 1/60 s this is 1 − e^−0.2 ≈ 0.18, closing about
        // 18% of the remaining gap per frame.
        var smoothing = 1.0f - Mathf.Exp(-12f * (float)delta);
        Position = Position.Lerp(_targetPosition, smoothing);
    }

    public override void _Draw()
    {
        DrawCircle(Vector2.Zero, 20f, new Color(0.72f, 0.16f, 0.18f));
        DrawCircle(Vector2.Zero, 12f, new Color(0.95f, 0.36f, 0.28f));
        DrawArc(Vector2.Zero, 20f, 0f, Mathf.Tau, 32, new Color(0.15f, 0.03f, 0.04f), 3f);
    }
}
