/*
 * Launches the running executable again as a local server on a free UDP port, and kills it when
 * stopped or when the node leaves the tree. Start always stops any earlier process first and
 * clears Port and ProcessId on failure, so a zero ProcessId means no process is owned.
 */
using System.Net;
using System.Net.Sockets;
using CoopSurvivors.Core.Runtime;
using Godot;

namespace VampireLike.Client.Shell;

/// <summary>
/// Owns the disposable process used only by the single-player Start action.
/// </summary>
public partial class LocalServerProcess : Node
{
    public const double StartupTimeoutSeconds = 5;
    public const double RetryIntervalSeconds = 0.25;

    public int Port { get; private set; }
    public int ProcessId { get; private set; }
    public bool IsRunning => ProcessId > 0 && OS.IsProcessRunning(ProcessId);

    public bool Start()
    {
        Stop();
        Port = AcquireCandidatePort();

        string executablePath = OS.GetExecutablePath();
        string projectPath = ProjectSettings.GlobalizePath("res://");
        string[] arguments = LocalServerLaunchArguments.Build(OS.HasFeature("editor"), projectPath, Port);
        ProcessId = OS.CreateProcess(executablePath, arguments, false);
        if (ProcessId > 0)
        {
            GD.Print($"Started local solo server process {ProcessId} on port {Port}.");
            return true;
        }

        GD.PushError("Failed to start local solo server process.");
        ProcessId = 0;
        Port = 0;
        return false;
    }

    public void Stop()
    {
        if (ProcessId > 0 && OS.IsProcessRunning(ProcessId))
        {
            OS.Kill(ProcessId);
        }

        ProcessId = 0;
        Port = 0;
    }

    public override void _ExitTree() => Stop();

    private static int AcquireCandidatePort()
    {
        // Binding a UDP socket to port 0 lets the OS pick a free port, and the socket is disposed
        // before the port is returned, so the port is only a candidate.
        using var probe = new UdpClient(0);
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }
}
