/*
 * Connects the network bridge's server events to the arena view and runs client-side movement
 * prediction for the local player. Configure subscribes the handlers, and Begin starts a session
 * for the local peer. Each physics tick, _PhysicsProcess reads WASD, sends a numbered input and
 * advances a predicted position, which OnPlayerStateReceived then corrects against the server's
 * positions. The server pause, the menu, the match state and the local life state all gate input,
 * and RefreshSimulationPause turns them into the view's pause state. Stop clears the session, and
 * _ExitTree removes the subscriptions.
 */
using CoopSurvivors.Core.Items;
using CoopSurvivors.Core.Movement;
using CoopSurvivors.Core.Players;
using CoopSurvivors.Core.Sessions;
using Godot;
using VampireLike.Networking;

namespace VampireLike.Client;

public partial class ClientGameController : Node
{
    /// <summary>
    /// Null until Configure runs; Begin, Stop and SetPauseMenuOpen dereference the bridge and view
    /// without checks, so Configure must come first.
    /// </summary>
    private GameNetworkBridge? _bridge;
    private ClientArenaView? _view;
    private long _localPeerId;
    /// <summary>
    /// Locally simulated position shown for the local player; it is only advanced while
    /// _predictionInitialized is true.
    /// </summary>
    private Vector2 _predictedPosition;
    private PlayerLifeState _localLifeState;
    private MatchState _matchState;
    /// <summary>
    /// Set by the first authoritative local position received while alive and playing, and cleared
    /// by any life-state change, by leaving Playing, or by Stop.
    /// </summary>
    private bool _predictionInitialized;
    private bool _active;
    private bool _serverWorldPaused;
    private bool _menuInputSuppressed;
    /// <summary>
    /// True only while the menu is open and a freeze was requested; closing the menu clears it.
    /// </summary>
    private bool _menuFreezePresentation;
    /// <summary>
    /// Incremented before every input send, including the neutral send from the pause menu; Begin
    /// resets it to zero.
    /// </summary>
    private int _inputSequence;
    /// <summary>
    /// Starts as an empty build, so prediction uses the base move speed until a build snapshot
    /// arrives.
    /// </summary>
    private PlayerBuildSnapshot _localBuild =
        new([], []);

    /// <summary>
    /// Subscribes 17 handlers, and _ExitTree removes the same 17.
    /// </summary>
    public void Configure(GameNetworkBridge bridge, ClientArenaView view)
    {
        _bridge = bridge;
        _view = view;
        _bridge.PlayerStateReceived += OnPlayerStateReceived;
        _bridge.PlayerRemoved += OnPlayerRemoved;
        _bridge.EnemyStateReceived += OnEnemyStateReceived;
        _bridge.EnemyRemoved += OnEnemyRemoved;
        _bridge.ProjectileSpawned += OnProjectileSpawned;
        _bridge.ProjectileRemoved += OnProjectileRemoved;
        _bridge.WhipSwingReceived += OnWhipSwingReceived;
        _bridge.LightningChainReceived += OnLightningChainReceived;
        _bridge.AuraStateReceived += OnAuraStateReceived;
        _bridge.OrbitStateReceived += OnOrbitStateReceived;
        _bridge.XpOrbSpawned += OnXpOrbSpawned;
        _bridge.XpOrbRemoved += OnXpOrbRemoved;
        _bridge.TeamProgressReceived += OnTeamProgressReceived;
        _bridge.BuildStateReceived += OnBuildStateReceived;
        _bridge.PlayerLifeStateReceived += OnPlayerLifeStateReceived;
        _bridge.ReviveProgressReceived += OnReviveProgressReceived;
        _bridge.MatchStateReceived += OnMatchStateReceived;
    }

    public void Begin(long localPeerId)
    {
        _localPeerId = localPeerId;
        _inputSequence = 0;
        // Prediction stays off until the server sends this peer's first authoritative position.
        _predictionInitialized = false;
        _localLifeState = PlayerLifeState.Alive;
        _matchState = MatchState.Playing;
        _serverWorldPaused = false;
        _menuInputSuppressed = false;
        _menuFreezePresentation = false;
        _active = true;
        _view!.SetLocalPeer(localPeerId);
        // With every flag cleared and the match Playing, this leaves the view unpaused.
        RefreshSimulationPause();
    }

    public void Stop()
    {
        _active = false;
        _serverWorldPaused = false;
        _menuInputSuppressed = false;
        _menuFreezePresentation = false;
        _localPeerId = 0;
        _predictionInitialized = false;
        _localLifeState = PlayerLifeState.Alive;
        _matchState = MatchState.Playing;
        _localBuild = new PlayerBuildSnapshot([], []);
        // The view is unpaused directly before the world is cleared, matching the flags just
        // reset.
        _view!.SetSimulationPaused(false);
        _view.ResetWorld();
    }

    /// <summary>
    /// Called when the player opens or closes the pause menu during a match.
    /// Suppresses movement input and, when requested, also pauses the arena view's presentation.
    /// </summary>
    public void SetPauseMenuOpen(bool open, bool freezePresentation)
    {
        _menuInputSuppressed = open;
        _menuFreezePresentation = open && freezePresentation;
        // _PhysicsProcess stops sending input while the menu is open, so the server would
        // otherwise keep the last direction it received.
        if (open && _active && _localLifeState == PlayerLifeState.Alive)
        {
            // Re-assert neutral so the server is not left chasing the last held direction.
            _inputSequence++;
            _bridge!.SendInput(Vector2.Zero, _inputSequence);
        }
        RefreshSimulationPause();
    }

    public override void _PhysicsProcess(double delta)
    {
        // When any gate is closed, no input is sent at all, not even a zero vector, and the
        // predicted position stays where it was.
        if (!_active
            || _serverWorldPaused
            || _menuInputSuppressed
            || _menuFreezePresentation
            || _matchState != MatchState.Playing
            || _localLifeState != PlayerLifeState.Alive)
        {
            return;
        }

        var direction = ReadMovementInput();
        // The sequence advances on every tick that sends input, even when the direction has not
        // changed.
        _inputSequence += 1;
        _bridge!.SendInput(direction, _inputSequence);

        // Prediction only runs once the server has sent an authoritative position.
        if (!_predictionInitialized)
        {
            return;
        }

        // Move speed comes from the latest build snapshot, so new movement items change the
        // prediction as soon as their build state arrives.
        var moveSpeed = PlayerStatsCalculator.GetMoveSpeed(_localBuild);
        // The core movement rules take System.Numerics vectors, so the Godot vectors are converted
        // on the way in and back on the way out.
        var predicted = PlayerMovementRules.Step(
            new System.Numerics.Vector2(_predictedPosition.X, _predictedPosition.Y),
            new System.Numerics.Vector2(direction.X, direction.Y),
            (float)delta,
            moveSpeed);
        _predictedPosition = new Vector2(predicted.X, predicted.Y);
        _view!.SetLocalPosition(_localPeerId, _predictedPosition);
    }

    public override void _ExitTree()
    {
        // If Configure never ran, no handlers were attached.
        if (_bridge is null)
        {
            return;
        }
        _bridge.PlayerStateReceived -= OnPlayerStateReceived;
        _bridge.PlayerRemoved -= OnPlayerRemoved;
        _bridge.EnemyStateReceived -= OnEnemyStateReceived;
        _bridge.EnemyRemoved -= OnEnemyRemoved;
        _bridge.ProjectileSpawned -= OnProjectileSpawned;
        _bridge.ProjectileRemoved -= OnProjectileRemoved;
        _bridge.WhipSwingReceived -= OnWhipSwingReceived;
        _bridge.LightningChainReceived -= OnLightningChainReceived;
        _bridge.AuraStateReceived -= OnAuraStateReceived;
        _bridge.OrbitStateReceived -= OnOrbitStateReceived;
        _bridge.XpOrbSpawned -= OnXpOrbSpawned;
        _bridge.XpOrbRemoved -= OnXpOrbRemoved;
        _bridge.TeamProgressReceived -= OnTeamProgressReceived;
        _bridge.BuildStateReceived -= OnBuildStateReceived;
        _bridge.PlayerLifeStateReceived -= OnPlayerLifeStateReceived;
        _bridge.ReviveProgressReceived -= OnReviveProgressReceived;
        _bridge.MatchStateReceived -= OnMatchStateReceived;
    }

    private void OnPlayerStateReceived(long peerId, Vector2 authoritativePosition, int acknowledgedSequence)
    {
        if (peerId != _localPeerId)
        {
            // Remote players are never predicted; the view only gets their server position as a
            // target.
            _view!.SetRemoteTarget(peerId, authoritativePosition);
            return;
        }

        if (_localLifeState != PlayerLifeState.Alive || _matchState != MatchState.Playing)
        {
            // Local player is not controllable: discard predicted travel and snap back onto
            // the authoritative position at once.
            _predictedPosition = authoritativePosition;
            _predictionInitialized = false;
            _view!.SetLocalPosition(peerId, authoritativePosition);
            return;
        }

        // The first accepted authoritative position seeds prediction, and later ticks build on it.
        if (!_predictionInitialized)
        {
            _predictedPosition = authoritativePosition;
            _predictionInitialized = true;
            _view!.SetLocalPosition(peerId, _predictedPosition);
            return;
        }

        // Reconcile: tiny divergence is ignored, moderate divergence is blended, large divergence snaps.
        var offset = authoritativePosition - _predictedPosition;
        var distance = offset.Length();
        // Example: predicted (100,100) and authoritative (130,140) give offset (30,40) and
        // distance 50, which is above 24 but not above 80, so the prediction moves 15% of the way
        // to (104.5,106). A distance of 90 would snap, and 20 would leave the prediction
        // unchanged.
        if (distance > 80f)
        {
            _predictedPosition = authoritativePosition;
        }
        else if (distance > 24f)
        {
            _predictedPosition += offset * 0.15f;
        }
        // The view is updated even when the divergence was ignored, so it always shows the current
        // prediction.
        _view!.SetLocalPosition(peerId, _predictedPosition);
    }

    private void OnPlayerRemoved(long peerId)
    {
        _view!.RemovePlayer(peerId);
    }

    private void OnPlayerLifeStateReceived(long peerId, PlayerLifeState state)
    {
        // The view gets every peer's life state; only the local peer's state also changes input
        // and prediction.
        _view!.SetPlayerLifeState(peerId, state);
        if (peerId != _localPeerId)
        {
            return;
        }
        _localLifeState = state;
        // Dropping prediction makes the next authoritative position reseed it, for example after a
        // revive.
        _predictionInitialized = false;
    }

    private void OnReviveProgressReceived(long peerId, float progress)
    {
        _view!.SetReviveProgress(peerId, progress);
    }

    private void OnMatchStateReceived(MatchState state)
    {
        _matchState = state;
        if (state != MatchState.Playing)
        {
            // When play resumes, prediction stays off until a fresh authoritative position
            // arrives.
            _predictionInitialized = false;
        }
        RefreshSimulationPause();
    }

    private void OnEnemyStateReceived(int enemyId, Vector2 position)
    {
        _view!.SetEnemyTarget(enemyId, position);
    }

    private void OnEnemyRemoved(int enemyId)
    {
        _view!.RemoveEnemy(enemyId);
    }

    private void OnProjectileSpawned(int projectileId, long ownerPeerId, ItemId weaponId,
        Vector2 position, Vector2 velocity, float radius)
    {
        _view!.SpawnProjectile(projectileId, ownerPeerId, weaponId, position, velocity, radius);
    }

    private void OnProjectileRemoved(int projectileId)
    {
        _view!.RemoveProjectile(projectileId);
    }

    private void OnWhipSwingReceived(long ownerPeerId, Vector2 origin, Vector2 direction,
        float reach, float halfAngleRadians)
    {
        _view!.SpawnWhipSwing(ownerPeerId, origin, direction, reach, halfAngleRadians);
    }

    private void OnLightningChainReceived(long ownerPeerId, Vector2[] points)
    {
        _view!.SpawnLightningChain(ownerPeerId, points);
    }

    private void OnAuraStateReceived(long ownerPeerId, bool enabled, float radius)
    {
        _view!.SetAuraState(ownerPeerId, enabled, radius);
    }

    private void OnOrbitStateReceived(long ownerPeerId, bool enabled, int bladeCount,
        float orbitRadius, float bladeRadius, float angularSpeedRadiansPerSecond, float phase)
    {
        _view!.SetOrbitState(ownerPeerId, enabled, bladeCount, orbitRadius, bladeRadius,
            angularSpeedRadiansPerSecond, phase);
    }

    private void OnXpOrbSpawned(int xpOrbId, Vector2 position, int value)
    {
        _view!.SpawnXpOrb(xpOrbId, position, value);
    }

    private void OnXpOrbRemoved(int xpOrbId)
    {
        _view!.RemoveXpOrb(xpOrbId);
    }

    private void OnTeamProgressReceived(int level, int currentXp, int requiredXp, bool paused)
    {
        // Only the pause flag is used here; the level and XP values are ignored.
        _serverWorldPaused = paused;
        RefreshSimulationPause();
    }

    private void OnBuildStateReceived(PlayerBuildSnapshot snapshot)
    {
        // The received build feeds movement prediction.
        _localBuild = snapshot;
    }

    private void RefreshSimulationPause()
    {
        // Opening the menu without a freeze keeps the view running, even though local input is
        // suppressed.
        _view!.SetSimulationPaused(_serverWorldPaused
            || _menuFreezePresentation
            || _matchState != MatchState.Playing);
    }

    /// <summary>
    /// Polls physical key positions, so the same keys work on any keyboard layout; W lowers y
    /// because Godot's y axis points down.
    /// </summary>
    private static Vector2 ReadMovementInput()
    {
        float dx = 0f;
        float dy = 0f;
        if (Input.IsPhysicalKeyPressed(Key.A))
        {
            dx -= 1f;
        }
        if (Input.IsPhysicalKeyPressed(Key.D))
        {
            dx += 1f;
        }
        if (Input.IsPhysicalKeyPressed(Key.W))
        {
            dy -= 1f;
        }
        if (Input.IsPhysicalKeyPressed(Key.S))
        {
            dy += 1f;
        }
        var direction = new Vector2(dx, dy);
        // Example: W and D together give (1,-1), whose squared length is 2, so the result is
        // normalized to about (0.707,-0.707). A single key keeps its unit length, and opposite
        // keys cancel to zero.
        return direction.LengthSquared() > 1f ? direction.Normalized() : direction;
    }
}
