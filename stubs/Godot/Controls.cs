// Stand-in for the Godot engine: canvas items and the GUI controls the game's screens use. They
// keep Godot's state and raise its events; nothing is rendered, so Draw calls draw nothing.
namespace Godot;

public class CanvasItem : Node
{
    private bool _redrawQueued;

    public bool Visible { get; set; } = true;
    public int ZIndex { get; set; }

    public virtual void _Draw()
    {
    }

    public void QueueRedraw() => _redrawQueued = true;

    public void DrawCircle(Vector2 position, float radius, Color color)
    {
    }

    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false)
    {
    }

    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false)
    {
    }

    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false)
    {
    }

    internal void DrawIfQueued()
    {
        if (!_redrawQueued)
        {
            return;
        }

        _redrawQueued = false;
        _Draw();
    }
}

public class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public float Rotation { get; set; }
}

public class Camera2D : Node2D
{
    public bool Enabled { get; set; } = true;
    public bool PositionSmoothingEnabled { get; set; }
    public float PositionSmoothingSpeed { get; set; } = 5f;
}

public class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
    public bool Visible { get; set; } = true;
}

public class Control : CanvasItem
{
    public enum MouseFilterEnum
    {
        Stop,
        Pass,
        Ignore
    }

    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;

    /// <summary>
    /// Godot's GrabFocus refuses a control whose focus mode is None and raises focus signals; this
    /// stub does neither.
    /// </summary>
    public void GrabFocus() => GetTree().FocusedControl = this;
}

public class Container : Control
{
}

public class BoxContainer : Container
{
}

public class VBoxContainer : BoxContainer
{
}

/// <summary>
/// Keeps the Stop mouse filter, while Godot's Label defaults to Ignore.
/// </summary>
public class Label : Control
{
    public string Text { get; set; } = string.Empty;
}

public class LineEdit : Control
{
    public string Text { get; set; } = string.Empty;
}

public class BaseButton : Control
{
    private bool _buttonPressed;

    public event Action? Pressed;
    public event Action<bool>? Toggled;

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }

    /// <summary>Setting the state of a toggle button raises Toggled when it changes, as in Godot.</summary>
    public bool ButtonPressed
    {
        get => _buttonPressed;
        set
        {
            if (_buttonPressed == value)
            {
                return;
            }

            _buttonPressed = value;
            if (ToggleMode)
            {
                Toggled?.Invoke(value);
            }
        }
    }

    /// <summary>A click: a disabled button ignores it, a toggle button flips, then Pressed is raised.</summary>
    internal virtual void Click()
    {
        if (Disabled)
        {
            return;
        }

        if (ToggleMode)
        {
            ButtonPressed = !ButtonPressed;
        }

        Pressed?.Invoke();
    }
}

public class Button : BaseButton
{
    public string Text { get; set; } = string.Empty;
}

public class CheckButton : Button
{
    public CheckButton()
    {
        ToggleMode = true;
    }
}

public class OptionButton : Button
{
    private readonly List<(string Text, Variant Metadata)> _items = new();

    public event Action<long>? ItemSelected;

    public int ItemCount => _items.Count;
    public int Selected { get; private set; } = -1;

    public void Clear()
    {
        _items.Clear();
        Selected = -1;
    }

    /// <summary>
    /// The id is ignored; Godot stores one for each item, using the index when id is -1.
    /// </summary>
    public void AddItem(string label, int id = -1)
    {
        _items.Add((label, default));
        if (Selected < 0)
        {
            Selected = 0;
        }
    }

    public void SetItemMetadata(int index, Variant metadata) => _items[index] = (_items[index].Text, metadata);
    public Variant GetItemMetadata(int index) => _items[index].Metadata;
    public string GetItemText(int index) => _items[index].Text;

    /// <summary>Selecting from code raises nothing, as in Godot.</summary>
    public void Select(int index) => Selected = index >= 0 && index < _items.Count ? index : -1;

    /// <summary>A player's pick from the list raises ItemSelected.</summary>
    internal void Choose(int index)
    {
        if (Disabled || index < 0 || index >= _items.Count)
        {
            return;
        }

        Selected = index;
        ItemSelected?.Invoke(index);
    }
}

public class Range : Control
{
    private double _value;

    public event Action<double>? ValueChanged;

    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100;
    public double Step { get; set; } = 1;

    public double Value
    {
        get => _value;
        set
        {
            // Clamps before rounding to Step, while Godot rounds first and then clamps. So with
            // MinValue 0, MaxValue 10 and Step 3, a value of 11 gives 9 here, not Godot's 10.
            var clamped = Math.Clamp(value, MinValue, MaxValue);
            if (Step > 0)
            {
                clamped = MinValue + Math.Round((clamped - MinValue) / Step) * Step;
            }

            if (clamped == _value)
            {
                return;
            }

            _value = clamped;
            ValueChanged?.Invoke(clamped);
        }
    }
}

public class HSlider : Range
{
}
