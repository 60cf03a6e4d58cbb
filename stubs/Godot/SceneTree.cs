// Stand-in for the Godot engine: the SceneTree main loop. It runs frames at real time (about 60 a
// second) with physics at a fixed 60 Hz, resumes awaits on the loop thread, runs timers, deletes
// queued nodes, polls the multiplayer peer and carries out console commands.
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Godot;

public sealed class SceneTree
{
    private const double PhysicsStep = 1.0 / 60.0;
    private const int MaxPhysicsStepsPerFrame = 8;

    private readonly List<SceneTreeTimer> _timers = new();
    private readonly List<Node> _deletions = new();
    private readonly ConcurrentQueue<string> _commands = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _lastFrameSeconds;
    private double _physicsAccumulator;

    public SceneTree()
    {
        Root = new Window { Name = "root" };
        Multiplayer = new MultiplayerApi(this);
        SynchronizationContext.SetSynchronizationContext(GodotSynchronizationContext.Instance);
        Root.EnterTree(this);
    }

    public Window Root { get; }
    public MultiplayerApi Multiplayer { get; }
    public bool QuitRequested { get; private set; }
    public int ExitCode { get; private set; }
    internal Control? FocusedControl { get; set; }

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer(timeSec, processInPhysics);
        _timers.Add(timer);
        return timer;
    }

    public void Quit(int exitCode = 0)
    {
        QuitRequested = true;
        ExitCode = exitCode;
    }

    /// <summary>A console command for the next frame (see ConsoleCommands).</summary>
    public void EnqueueCommand(string line) => _commands.Enqueue(line);

    /// <summary>Runs frames at about 60 a second until Quit, then lets every node leave the tree.</summary>
    public int Run()
    {
        while (!QuitRequested)
        {
            var started = _clock.Elapsed.TotalSeconds;
            Iterate();
            var spare = 1.0 / 60.0 - (_clock.Elapsed.TotalSeconds - started);
            if (spare > 0)
            {
                Thread.Sleep(TimeSpan.FromSeconds(spare));
            }
        }

        Finish();
        return ExitCode;
    }

    /// <summary>One frame of the main loop, its length taken from the real clock.</summary>
    public void Iterate()
    {
        SynchronizationContext.SetSynchronizationContext(GodotSynchronizationContext.Instance);
        var now = _clock.Elapsed.TotalSeconds;
        var delta = Math.Min(0.25, now - _lastFrameSeconds);
        _lastFrameSeconds = now;

        while (_commands.TryDequeue(out var command))
        {
            ConsoleCommands.Execute(this, command);
        }

        Multiplayer.Poll();
        _physicsAccumulator += delta;
        var steps = 0;
        while (_physicsAccumulator >= PhysicsStep && steps++ < MaxPhysicsStepsPerFrame)
        {
            _physicsAccumulator -= PhysicsStep;
            Walk(Root, node =>
            {
                if (node.IsPhysicsProcessing())
                {
                    node._PhysicsProcess(PhysicsStep);
                }
            });
            AdvanceTimers(PhysicsStep, inPhysics: true);
        }

        _physicsAccumulator = Math.Min(_physicsAccumulator, PhysicsStep);
        Walk(Root, node => node._Process(delta));
        AdvanceTimers(delta, inPhysics: false);
        GodotSynchronizationContext.Instance.RunPending();
        Walk(Root, node => (node as CanvasItem)?.DrawIfQueued());
        FlushDeletions();
    }

    /// <summary>Frees the whole tree, so every node's _ExitTree runs, as when the engine shuts down.</summary>
    public void Finish()
    {
        foreach (var child in Root.Children.ToArray())
        {
            Root.RemoveChild(child);
        }

        Multiplayer.MultiplayerPeer = null;
    }

    internal void QueueDeletion(Node node) => _deletions.Add(node);

    /// <summary>Sends a key event to _Input, deepest and last nodes first, until one handles it.</summary>
    internal void DispatchInput(InputEvent inputEvent)
    {
        Root.InputHandled = false;
        var nodes = new List<Node>();
        Collect(Root, nodes);
        for (var index = nodes.Count - 1; index >= 0 && !Root.InputHandled; index--)
        {
            if (nodes[index].IsInsideTree() && nodes[index].CanProcess())
            {
                nodes[index]._Input(inputEvent);
            }
        }
    }

    private static void Collect(Node node, List<Node> nodes)
    {
        nodes.Add(node);
        foreach (var child in node.Children)
        {
            Collect(child, nodes);
        }
    }

    private static void Walk(Node root, Action<Node> action)
    {
        var nodes = new List<Node>();
        Collect(root, nodes);
        foreach (var node in nodes)
        {
            // A node freed or moved earlier in this walk is skipped.
            if (node.IsInsideTree() && !node.QueuedForDeletion && node.CanProcess())
            {
                action(node);
            }
        }
    }

    private void AdvanceTimers(double delta, bool inPhysics)
    {
        foreach (var timer in _timers.Where(timer => timer.ProcessInPhysics == inPhysics).ToArray())
        {
            timer.TimeLeft -= delta;
            if (timer.TimeLeft <= 0)
            {
                _timers.Remove(timer);
                timer.EmitSignalToWaiters(SceneTreeTimer.SignalName.Timeout);
            }
        }
    }

    private void FlushDeletions()
    {
        foreach (var node in _deletions.ToArray())
        {
            node.GetParent()?.RemoveChild(node);
        }

        _deletions.Clear();
    }
}

public sealed class SceneTreeTimer : RefCounted
{
    internal SceneTreeTimer(double timeSec, bool processInPhysics)
    {
        TimeLeft = timeSec;
        ProcessInPhysics = processInPhysics;
    }

    public double TimeLeft { get; set; }
    internal bool ProcessInPhysics { get; }

    public class SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }
}

/// <summary>Posts continuations to the main loop, which runs them once a frame, as Godot's does.</summary>
public sealed class GodotSynchronizationContext : SynchronizationContext
{
    private readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _pending = new();

    public static GodotSynchronizationContext Instance { get; } = new();

    public override void Post(SendOrPostCallback d, object? state) => _pending.Enqueue((d, state));

    public void RunPending()
    {
        var count = _pending.Count;
        while (count-- > 0 && _pending.TryDequeue(out var item))
        {
            item.Callback(item.State);
        }
    }
}
