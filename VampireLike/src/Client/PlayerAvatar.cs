/*
 * Draws one player as an outlined circle, blue when it is the local player and orange otherwise,
 * and moves non-local avatars smoothly toward a target position each frame. Each setter stores its
 * value and requests a redraw only when the value actually changes. While the avatar is downed,
 * the body is dimmed and a ring and a revive progress bar are drawn around it. Configure sets both
 * the position and the target, so the avatar does not glide in from the origin.
 */
using CoopSurvivors.Core.Players;
using Godot;

namespace VampireLike.Client;

public partial class PlayerAvatar : Node2D
{
    private bool _isLocal;
    private Vector2 _targetPosition;
    private PlayerLifeState _lifeState;
    private float _reviveProgress;

    public void Configure(bool isLocal, Vector2 initialPosition)
    {
        _isLocal = isLocal;
        Position = initialPosition;
        _targetPosition = initialPosition;
        ZIndex = 10;
        QueueRedraw();
    }

    public void SetLocal(bool isLocal)
    {
        if (_isLocal == isLocal)
        {
            return;
        }

        _isLocal = isLocal;
        QueueRedraw();
    }

    public void SetLifeState(PlayerLifeState state)
    {
        if (_lifeState == state)
        {
            return;
        }

        _lifeState = state;
        if (state == PlayerLifeState.Alive)
        {
            // Clears the progress on revival so that the next downed state starts with an empty
            // bar.
            _reviveProgress = 0f;
        }

        QueueRedraw();
    }

    public void SetReviveProgress(float normalizedProgress)
    {
        // Clamping keeps the fill width between 0 and 120 px, and the approximate comparison skips
        // redraws for changes too small to see.
        var clamped = Mathf.Clamp(normalizedProgress, 0f, 1f);
        if (Mathf.IsEqualApprox(_reviveProgress, clamped))
        {
            return;
        }

        _reviveProgress = clamped;
        QueueRedraw();
    }

    public void SetImmediatePosition(Vector2 position)
    {
        Position = position;
        _targetPosition = position;
    }

    public void SetTargetPosition(Vector2 position)
    {
        _targetPosition = position;
    }

    public override void _Process(double delta)
    {
        // Local avatars stay exactly where SetImmediatePosition or Configure placed them, with no
        // smoothing.
        if (_isLocal)
        {
            return;
        }

        // Frame-rate-independent exponential smoothing: at 60 fps the delta is about 0.0167,
        // giving a weight of 1 - e^-0.233, roughly 0.21, so about 21% of the remaining gap closes
        // each frame.
        var weight = 1f - Mathf.Exp(-14f * (float)delta);
        Position = Position.Lerp(_targetPosition, weight);
    }

    public override void _Draw()
    {
        var baseColor = _isLocal
            ? new Color(0.2f, 0.78f, 1f, 1f)
            : new Color(1f, 0.56f, 0.22f, 1f);
        var outlineColor = new Color(0.95f, 0.97f, 1f, 1f);

        if (_lifeState == PlayerLifeState.Downed)
        {
            // The ring and bar are drawn first, so the body circle paints over the ring.
            DrawDownedPresentation();
            baseColor = new Color(baseColor.R, baseColor.G, baseColor.B, 0.42f);
            outlineColor = new Color(outlineColor.R, outlineColor.G, outlineColor.B, 0.65f);
        }

        DrawCircle(Vector2.Zero, 24f, baseColor);
        DrawArc(Vector2.Zero, 26f, 0f, Mathf.Tau, 48, outlineColor, 3f, true);
    }

    private void DrawDownedPresentation()
    {
        var downedColor = new Color(0.35f, 0.9f, 0.72f, 0.85f);
        DrawArc(Vector2.Zero, 120f, 0f, Mathf.Tau, 96, downedColor, 3f, true);

        var barWidth = 120f;
        var barHeight = 10f;
        var barOrigin = new Vector2(-barWidth * 0.5f, -48f);
        var backgroundRect = new Rect2(barOrigin, new Vector2(barWidth, barHeight));
        // The fill grows from the bar's left edge, so a progress of 0.5 gives a 60 px fill.
        var fillRect = new Rect2(barOrigin, new Vector2(barWidth * _reviveProgress, barHeight));
        DrawRect(backgroundRect, new Color(0.05f, 0.07f, 0.09f, 0.9f), true);
        if (_reviveProgress > 0f)
        {
            DrawRect(fillRect, downedColor, true);
        }

        // The unfilled outline is drawn last, so the border sits on top of the fill.
        DrawRect(backgroundRect, new Color(0.92f, 0.96f, 1f, 0.9f), false, 2f);
    }
}
