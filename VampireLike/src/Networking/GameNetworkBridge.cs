/*
 * Runs as either the authoritative game server or a client-side relay, depending on whether
 * ConfigureServer has set _serverMode. On the server it owns every player, enemy, projectile, XP
 * orb and the shared team progression, and advances them in _PhysicsProcess. The tick runs in this
 * order: movement, enemy pursuit slowed by auras, contact damage, revives, weapons, projectiles,
 * the death flush, XP pickup, then rate-limited snapshots. Results go out to peers as RPCs. On a
 * client the same node sends input, item choices, authentication tickets and pause requests to
 * peer 1. It also range-checks each incoming RPC and re-raises it as a C# event for the
 * presentation layer. A team level-up freezes the simulation until every connected player's
 * selection is recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using CoopSurvivors.Core.Combat;
using CoopSurvivors.Core.Combat.Weapons;
using CoopSurvivors.Core.Enemies;
using CoopSurvivors.Core.Items;
using CoopSurvivors.Core.Movement;
using CoopSurvivors.Core.Progression;
using CoopSurvivors.Core.Players;
using CoopSurvivors.Core.Runtime;
using CoopSurvivors.Core.Sessions;
using VampireLike.Client.Shell;
using VampireLike.Networking.Weapons;
using NumericsVector2 = System.Numerics.Vector2;

namespace VampireLike.Networking;

public partial class GameNetworkBridge : Node
{
    /// <summary>
    /// Upper bound on translation keys in either direction; a longer or blank key is replaced by
    /// "ERROR_ACCOUNT_SESSION" in NormalizeTranslationKey.
    /// </summary>
    private const int MaxRemoteAuthTranslationKeyLength = 128;

    /// <summary>
    /// Raised on the server with the transport-reported sender id once a ticket passes the shape
    /// check; the subscriber decides the outcome and answers through
    /// SendRemoteAuthenticationResult.
    /// </summary>
    public event Action<long, string>? RemoteAuthTicketSubmitted;
    /// <summary>
    /// Raised on a client with the server's verdict and a key that has already been normalized on
    /// receipt.
    /// </summary>
    public event Action<bool, string>? RemoteAuthenticationResultReceived;

    /// <summary>
    /// Client-side entry point; it throws rather than returning quietly, so a caller on a server
    /// bridge or with a malformed ticket finds out at once. The server repeats the same length
    /// check because clients can call the RPC directly.
    /// </summary>
    public void SendRemoteAuthTicket(string ticket)
    {
        if (_serverMode)
        {
            throw new InvalidOperationException("A server bridge cannot submit a client authentication ticket.");
        }

        if (string.IsNullOrWhiteSpace(ticket) || ticket.Length > RemoteAuthHandshake.MaxTicketLength)
        {
            throw new ArgumentException("Remote authentication ticket is invalid.", nameof(ticket));
        }

        // Peer id 1 is the server in Godot's high-level multiplayer, so only the host receives the
        // ticket.
        RpcId(1, MethodName.SubmitRemoteAuthTicket, ticket);
    }

    public void SendRemoteAuthenticationResult(
        long peerId,
        bool accepted,
        string translationKey)
    {
        // Silently ignored unless this node is the running server and the target is a real peer
        // id; non-positive ids are never valid remote peers.
        if (!_serverMode || !Multiplayer.IsServer() || peerId <= 0)
        {
            return;
        }

        // Normalized before sending so a client only ever receives a bounded, non-blank key.
        string safeKey = NormalizeTranslationKey(translationKey);
        RpcId(
            peerId,
            MethodName.ReceiveRemoteAuthenticationResult,
            accepted,
            safeKey);
    }

    /// <summary>
    /// AnyPeer lets any client invoke this, so the method itself rejects calls arriving on a client
    /// and takes identity from the transport, not from an argument.
    /// </summary>
    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitRemoteAuthTicket(string ticket)
    {
        if (!_serverMode || !Multiplayer.IsServer())
        {
            return;
        }

        // GetRemoteSenderId comes from the connection, so a peer cannot submit a ticket on another
        // peer's behalf.
        var peerId = Multiplayer.GetRemoteSenderId();
        if (peerId <= 0)
        {
            return;
        }

        // A blank or overlong ticket is answered at once with a rejection and the generic key, so
        // it never reaches the RemoteAuthTicketSubmitted subscriber.
        if (string.IsNullOrWhiteSpace(ticket) || ticket.Length > RemoteAuthHandshake.MaxTicketLength)
        {
            SendRemoteAuthenticationResult(
                peerId,
                false,
                "ERROR_ACCOUNT_SESSION");
            return;
        }

        RemoteAuthTicketSubmitted?.Invoke(peerId, ticket);
    }

    /// <summary>
    /// Authority mode means only the server can trigger this on clients.
    /// </summary>
    [Rpc(
        MultiplayerApi.RpcMode.Authority,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveRemoteAuthenticationResult(
        bool accepted,
        string translationKey)
    {
        if (_serverMode)
        {
            return;
        }

        // The key is normalized again on arrival, so subscribers get a bounded key whatever the
        // server sent.
        RemoteAuthenticationResultReceived?.Invoke(
            accepted,
            NormalizeTranslationKey(translationKey));
    }

    /// <summary>
    /// Example: null, "   " or a 129-character key all become "ERROR_ACCOUNT_SESSION", while a
    /// short non-blank key is returned unchanged.
    /// </summary>
    private static string NormalizeTranslationKey(string translationKey)
    {
        return string.IsNullOrWhiteSpace(translationKey)
            || translationKey.Length > MaxRemoteAuthTranslationKeyLength
            ? "ERROR_ACCOUNT_SESSION"
            : translationKey;
    }

    /// <summary>
    /// These events are raised only on clients, by the Receive, Spawn and Remove RPC handlers below
    /// after their argument checks. They carry Godot vectors, whereas server state uses
    /// System.Numerics vectors.
    /// </summary>
    public event Action<long, Vector2, int> PlayerStateReceived;
    public event Action<long> PlayerRemoved;
    public event Action<int, Vector2> EnemyStateReceived;
    public event Action<int> EnemyRemoved;
    public event Action<int, long, ItemId, Vector2, Vector2, float> ProjectileSpawned;
    public event Action<int> ProjectileRemoved;
    public event Action<long, Vector2, Vector2, float, float> WhipSwingReceived;
    public event Action<long, Vector2[]> LightningChainReceived;
    public event Action<long, bool, float> AuraStateReceived;
    public event Action<long, bool, int, float, float, float, float> OrbitStateReceived;
    public event Action<int, Vector2, int> XpOrbSpawned;
    public event Action<int> XpOrbRemoved;
    public event Action<int, int, int, bool> TeamProgressReceived;
    public event Action<IReadOnlyList<ItemId>> LevelUpChoicesReceived;
    public event Action<PlayerBuildSnapshot> BuildStateReceived;

    /// <summary>
    /// Set once by ConfigureServer. Every RPC handler checks it to decide which side of the
    /// protocol this instance plays.
    /// </summary>
    private bool _serverMode;
    /// <summary>
    /// Authoritative per-peer state. Its Count also drives spawn-side alternation, the fatal-hit
    /// rules and the solo pause rules.
    /// </summary>
    private readonly Dictionary<long, ServerPlayerState> _serverPlayers = new();
    /// <summary>
    /// Enemy ids 1 to 8 come from CreateInitialEnemies; this file adds no others.
    /// </summary>
    private readonly Dictionary<int, ServerEnemyState> _serverEnemies = new();
    private readonly Dictionary<int, ServerProjectileState> _serverProjectiles = new();
    private readonly Dictionary<int, ServerXpOrbState> _serverXpOrbs = new();
    /// <summary>
    /// Enemies whose health reached zero this tick, with their death positions. They stay in
    /// _serverEnemies until FlushEnemyDeaths so that no loop over enemies is modified
    /// mid-enumeration. Every damage path skips these ids, so an enemy can die, and drop XP, only
    /// once.
    /// </summary>
    private readonly Dictionary<int, NumericsVector2> _pendingEnemyDeaths = new();
    /// <summary>
    /// One server handler per weapon item id; an equipped weapon with no entry here simply never
    /// fires.
    /// </summary>
    private readonly Dictionary<ItemId, IServerWeaponHandler> _weaponHandlers = new();
    /// <summary>
    /// A single random source for the whole run, used for every level-up offer.
    /// </summary>
    private readonly SystemRandomSource _runRandom = new();
    private readonly LevelUpSelectionState _levelUpSelections = new();
    /// <summary>
    /// Projectile and orb ids only ever increase, so an id is not reused within a run and late
    /// client messages cannot hit a newer object.
    /// </summary>
    private int _nextProjectileId = 1;
    private int _nextXpOrbId = 1;
    /// <summary>
    /// Shared team level, starting at 1; XP and level-ups are pooled across all players.
    /// </summary>
    private int _teamLevel = 1;
    private int _teamXp;
    /// <summary>
    /// While true, _PhysicsProcess skips the simulation and SubmitInput zeroes movement.
    /// </summary>
    private bool _levelUpActive;
    /// <summary>
    /// 0.05 s gives at most 20 position snapshot batches per second.
    /// </summary>
    private const double SnapshotIntervalSeconds = 0.05;
    private double _snapshotAccumulator;
    private bool _devFullBuild;
    /// <summary>
    /// Simulation clock that advances only during unpaused play. It drives invulnerability
    /// deadlines, weapon handler timing and the orbit phase sent to clients.
    /// </summary>
    private double _combatTimeSeconds;

    /// <summary>
    /// Handlers are registered in both modes, keyed by their WeaponId; a second handler with the
    /// same id would replace the first.
    /// </summary>
    public GameNetworkBridge()
    {
        RegisterWeaponHandler(new FireballWeaponHandler());
        RegisterWeaponHandler(new PiercingShotWeaponHandler());
        RegisterWeaponHandler(new WhipWeaponHandler());
        RegisterWeaponHandler(new LightningWeaponHandler());
        RegisterWeaponHandler(new HolyAuraWeaponHandler());
        RegisterWeaponHandler(new OrbitingBladesWeaponHandler());
    }

    /// <summary>
    /// Server mode is set before enemies are created; CreateInitialEnemies returns early when
    /// enemies already exist, so a repeat call does not duplicate them.
    /// </summary>
    public void ConfigureServer(bool devFullBuild = false)
    {
        _serverMode = true;
        _devFullBuild = devFullBuild;
        CreateInitialEnemies();
    }

    public void AddServerPlayer(long peerId)
    {
        // Does nothing on clients or for a peer that is already present, so a duplicate join
        // cannot reset an existing player's state.
        if (!_serverMode || _serverPlayers.ContainsKey(peerId))
        {
            return;
        }

        // Sides alternate by the current count: the first player spawns at x = -120, the second at
        // 120, the third at -120 again. Because it is count-based, a player joining after someone
        // leaves may share a side.
        NumericsVector2 spawn = _serverPlayers.Count % 2 == 0 ? new NumericsVector2(-120, 0) : new NumericsVector2(120, 0);
        var player = new ServerPlayerState(_devFullBuild)
        {
            Position = spawn
        };
        _serverPlayers[peerId] = player;

        // Sync existing player health states to the newly joined player,
        // and sync the new player's health state to all existing players.
        SyncHealthOnJoin(peerId);
        // Sends the joiner every player's alive or downed state and revive progress, plus the
        // match state; it runs after health so the joiner has HP values first.
        SyncLifecycleOnJoin(peerId);

        // A player who joins during a level-up gets an offer registered in the selection state, so
        // the pause also waits for their pick.
        if (_matchState == MatchState.Playing && _levelUpActive)
        {
            AssignOffer(peerId, player);
        }

        // These sends go only to the joiner via RpcId; other peers already hold this data, apart
        // from the new player's aura and orbit states, which SyncPersistentWeaponStates
        // broadcasts.
        SendTeamProgress(peerId);
        SendBuildState(peerId, player.Build);
        SyncPersistentWeaponStates(peerId, player);
        // The offer is sent only after it has been registered above. Completeness is then
        // re-checked because the selection state decides it; if it already reports complete, the
        // pause ends here instead of waiting for a SubmitItemChoice.
        if (_matchState == MatchState.Playing && _levelUpActive)
        {
            SendOffer(peerId);
            if (_levelUpSelections.IsComplete)
            {
                EndLevelUp();
            }
        }
        GD.Print($"Player state created for peer {peerId} at ({spawn.X}, {spawn.Y}). Dev full build: {_devFullBuild}.");
    }

    public void RemoveServerPlayer(long peerId)
    {
        // Only a peer that was actually present triggers the removal broadcast, the defeat check
        // and the level-up check.
        if (_serverPlayers.Remove(peerId))
        {
            // Dropping the leaver's offer lets IsComplete become true if they were the only one
            // still choosing.
            _levelUpSelections.Remove(peerId);
            Rpc(MethodName.RemovePlayer, peerId);
            // Defeat is evaluated first; if it fires, EnterDefeat already clears the level-up, and
            // the Playing check below skips EndLevelUp.
            EvaluateDefeatAfterDisconnect();
            if (_matchState == MatchState.Playing && _levelUpActive && _levelUpSelections.IsComplete)
            {
                EndLevelUp();
            }
        }
    }

    /// <summary>
    /// Client-only. The sequence number lets the server discard input packets that arrive late or
    /// out of order over the unreliable channel.
    /// </summary>
    public void SendInput(Vector2 direction, int sequence)
    {
        if (_serverMode)
        {
            return;
        }

        RpcId(1, MethodName.SubmitInput, direction, sequence);
    }

    public void SendItemChoice(ItemId itemId)
    {
        // ItemId.None is never sent; the server still validates the choice against the peer's
        // offer.
        if (_serverMode || itemId == ItemId.None)
        {
            return;
        }

        // Sent as an int; the server checks Enum.IsDefined before casting back.
        RpcId(1, MethodName.SubmitItemChoice, (int)itemId);
    }

    public override void _PhysicsProcess(double delta)
    {
        // Only the server simulates; on clients this node serves purely as an RPC endpoint.
        if (!_serverMode || !Multiplayer.IsServer())
        {
            return;
        }

        // During defeat or level-up selection nothing moves and the combat clock stops.
        if (_matchState != MatchState.Playing || _levelUpActive)
        {
            return;
        }

        float deltaSeconds = (float)delta;

        _combatTimeSeconds += delta;

        // Players move first, so enemies chase this tick's positions. A player who is not alive
        // has their stored direction cleared, so they do not resume on stale input after a revive.
        foreach (var player in _serverPlayers.Values)
        {
            if (player.LifeState != PlayerLifeState.Alive)
            {
                player.InputDirection = NumericsVector2.Zero;
                continue;
            }

            float speed = PlayerStatsCalculator.GetMoveSpeed(player.Build);
            player.Position = PlayerMovementRules.Step(player.Position, player.InputDirection, deltaSeconds, speed);
        }

        // Only alive players are pursuit targets, so enemies ignore downed players.
        var targets = new List<NumericsVector2>(_serverPlayers.Count);
        foreach (var player in _serverPlayers.Values)
        {
            if (player.LifeState == PlayerLifeState.Alive)
            {
                targets.Add(player.Position);
            }
        }

        var auraInfluences = BuildActiveAuraInfluences();
        foreach (var enemy in _serverEnemies.Values)
        {
            // Only the strongest overlapping aura applies; slows are not summed. Example: auras
            // giving 0.3 and 0.5 at the same spot yield a speed multiplier of 1 - 0.5 = 0.5.
            float auraSlowFraction = HolyAuraRules.GetStrongestSlowFraction(enemy.Position, auraInfluences);
            enemy.Position = EnemyMovementRules.StepTowardNearest(
                enemy.Position,
                targets,
                deltaSeconds,
                1f - auraSlowFraction);
        }

        // Contact damage can end the match, so the state is checked again before revives, weapons
        // and XP run.
        ResolvePlayerContactDamage();
        if (_matchState != MatchState.Playing)
        {
            return;
        }

        // Revives run before weapons, so a player revived this tick fires this tick. Weapons and
        // projectiles only queue deaths; the flush then removes those enemies and drops orbs,
        // which pickup may collect in the same tick.
        UpdateRevives(delta);

        UpdateWeapons(deltaSeconds);
        UpdateProjectiles(deltaSeconds);
        FlushEnemyDeaths();
        UpdateXpPickups();

        // Snapshots are sent only when enough time has accumulated; see BroadcastSnapshots.
        BroadcastSnapshots(delta);
    }

    /// <summary>
    /// Rebuilt every tick from alive Holy Aura owners whose slow is positive, so positions and aura
    /// levels are always current for the enemy step.
    /// </summary>
    private IReadOnlyList<AuraInfluence> BuildActiveAuraInfluences()
    {
        var result = new List<AuraInfluence>();
        foreach (var player in _serverPlayers.Values)
        {
            if (player.LifeState != PlayerLifeState.Alive || player.Build.GetLevel(ItemId.HolyAura) <= 0)
            {
                continue;
            }

            var stats = WeaponStatsCalculator.CalculateHolyAura(player.Build);
            if (stats.SlowFraction > 0)
            {
                result.Add(new AuraInfluence(player.Position, stats.Radius, stats.SlowFraction));
            }
        }

        return result;
    }

    private void RegisterWeaponHandler(IServerWeaponHandler handler)
    {
        _weaponHandlers[handler.WeaponId] = handler;
    }

    /// <summary>
    /// Runs every equipped weapon with a handler, for each alive player, against a position map of
    /// the live enemies. Handlers affect the world only through the bridge callbacks in the
    /// context, not by touching the dictionaries directly.
    /// </summary>
    private void UpdateWeapons(float deltaSeconds)
    {
        if (_serverEnemies.Count == 0)
        {
            return;
        }

        // Enemies already pending death are left out, so handlers do not target them.
        var snapshots = new Dictionary<int, NumericsVector2>(_serverEnemies.Count);
        foreach (var (id, enemy) in _serverEnemies)
        {
            if (!_pendingEnemyDeaths.ContainsKey(id))
            {
                snapshots[id] = enemy.Position;
            }
        }
        foreach (var playerEntry in _serverPlayers)
        {
            long peerId = playerEntry.Key;
            var player = playerEntry.Value;

            if (player.LifeState != PlayerLifeState.Alive)
            {
                continue;
            }

            var snapshot = player.Build.ToSnapshot();
            // Defensive filter: only equipped weapons can run. Passives never enter this loop.
            foreach (var weaponState in snapshot.Weapons)
            {
                if (!_weaponHandlers.TryGetValue(weaponState.ItemId, out var handler))
                {
                    continue;
                }

                // The runtime state persists per player and per weapon across ticks and is created
                // on first use.
                var runtimeState = player.WeaponRuntime.GetOrCreate(weaponState.ItemId);
                // A fresh context is built per weapon. It shares the same snapshots dictionary, so
                // removals made after one handler are visible to the next.
                var context = new ServerWeaponUpdateContext(
                    peerId,
                    player.Position,
                    player.Build,
                    snapshots,
                    _combatTimeSeconds,
                    ApplyWeaponDamage,
                    SpawnServerProjectile,
                    EmitWhipSwing,
                    EmitLightning,
                    EmitAuraState,
                    EmitOrbitState);
                handler.Update(context, runtimeState, deltaSeconds);

                // If a handler applied damage and marked enemies dead, the snapshot is stale.
                // We rebuild for those entries on the next iteration only by removing the dead id.
                if (_pendingEnemyDeaths.Count > 0)
                {
                    foreach (var deadId in _pendingEnemyDeaths.Keys)
                    {
                        snapshots.Remove(deadId);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Called by handlers through the context; it registers the projectile on the server and tells
    /// every client to show it.
    /// </summary>
    private void SpawnServerProjectile(ProjectileSpawnRequest request)
    {
        int id = _nextProjectileId++;
        var projectile = new ServerProjectileState
        {
            WeaponId = request.WeaponId,
            OwnerPeerId = request.OwnerPeerId,
            Position = request.Position,
            Velocity = request.Velocity,
            RemainingLifetimeSeconds = request.LifetimeSeconds,
            Damage = request.Damage,
            ProjectileRadius = request.Radius,
            RemainingPierce = Math.Max(1, request.PierceCount)
        };

        _serverProjectiles[id] = projectile;
        // Clients receive only what they need to display the projectile; damage, lifetime and
        // pierce stay on the server, and removal arrives separately through RemoveProjectile.
        Rpc(
            MethodName.SpawnProjectile,
            id,
            request.OwnerPeerId,
            (int)request.WeaponId,
            new Vector2(request.Position.X, request.Position.Y),
            new Vector2(request.Velocity.X, request.Velocity.Y),
            request.Radius);
    }

    /// <summary>
    /// The swing is broadcast as data to every client; this method changes no server state.
    /// </summary>
    private void EmitWhipSwing(WhipSwingRequest request)
    {
        Rpc(
            MethodName.ReceiveWhipSwing,
            request.OwnerPeerId,
            new Vector2(request.Origin.X, request.Origin.Y),
            new Vector2(request.Direction.X, request.Direction.Y),
            request.Reach,
            request.HalfAngleRadians);
    }


    private void EmitLightning(LightningChainRequest request)
    {
        // Converted to Godot vectors; clients drop chains with fewer than 2 or more than 4 points.
        var points = request.Points.Select(point => new Vector2(point.X, point.Y)).ToArray();
        Rpc(MethodName.ReceiveLightningChain, request.OwnerPeerId, points);
    }

    private void EmitAuraState(AuraStateRequest request)
    {
        Rpc(MethodName.ReceiveAuraState, request.OwnerPeerId, request.Enabled, request.Radius);
    }

    /// <summary>
    /// Always sends enabled = true; disabling messages come from DisablePersistentWeaponStates. The
    /// argument order matches the ReceiveOrbitState signature, with blade radius before angular
    /// speed.
    /// </summary>
    private void EmitOrbitState(OrbitStateRequest request)
    {
        Rpc(
            MethodName.ReceiveOrbitState,
            request.OwnerPeerId,
            true,
            request.BladeCount,
            request.OrbitRadius,
            request.BladeRadius,
            request.AngularSpeedRadiansPerSecond,
            request.Phase);
    }

    /// <summary>
    /// Replays the aura and orbit states that a client needs after a join, a revive, an item pick
    /// or an explicit resync. A player who is not alive gets disable messages instead. The level
    /// just replicated is stored on the runtime state.
    /// </summary>
    private void SyncPersistentWeaponStates(long peerId, ServerPlayerState player)
    {
        if (player.LifeState != PlayerLifeState.Alive)
        {
            DisablePersistentWeaponStates(peerId, player);
            return;
        }

        int auraLevel = player.Build.GetLevel(ItemId.HolyAura);
        if (auraLevel > 0)
        {
            var stats = WeaponStatsCalculator.CalculateHolyAura(player.Build);
            EmitAuraState(new AuraStateRequest(peerId, stats.Radius, true));
            player.WeaponRuntime.GetOrCreate(ItemId.HolyAura).LastReplicatedLevel = auraLevel;
        }

        int bladesLevel = player.Build.GetLevel(ItemId.OrbitingBlades);
        if (bladesLevel > 0)
        {
            var stats = WeaponStatsCalculator.CalculateOrbitingBlades(player.Build);
            var runtime = player.WeaponRuntime.GetOrCreate(ItemId.OrbitingBlades);
            // An absolute phase is derived from the shared combat clock. Example: a stored offset
            // of 0.5 rad, a speed of 2 rad/s and 10 s of combat time give 0.5 + 20 = 20.5 rad.
            float phase = runtime.OrbitPhase + stats.AngularSpeedRadiansPerSecond * (float)_combatTimeSeconds;
            EmitOrbitState(new OrbitStateRequest(
                peerId,
                stats.BladeCount,
                stats.OrbitRadius,
                stats.AngularSpeedRadiansPerSecond,
                stats.BladeRadius,
                phase));
            runtime.LastReplicatedLevel = bladesLevel;
        }
    }

    /// <summary>
    /// Each projectile moves first and is then tested against every enemy still alive. Removals are
    /// collected in removeIds and applied after the loop, because the dictionary cannot change
    /// while it is being enumerated.
    /// </summary>
    private void UpdateProjectiles(float deltaSeconds)
    {
        if (_serverProjectiles.Count == 0)
        {
            return;
        }

        var removeIds = new HashSet<int>();
        foreach (var (projectileId, projectile) in _serverProjectiles)
        {
            projectile.Position += projectile.Velocity * deltaSeconds;
            projectile.RemainingLifetimeSeconds -= deltaSeconds;

            foreach (var (enemyId, enemy) in _serverEnemies)
            {
                if (_pendingEnemyDeaths.ContainsKey(enemyId))
                {
                    continue;
                }

                // Handled by WeaponTargetingRules, using the projectile's hit list and remaining
                // pierce, so it can exclude enemies this projectile has already struck.
                if (!WeaponTargetingRules.CanProjectileHit(
                        enemyId,
                        projectile.HitEnemyIds,
                        projectile.RemainingPierce))
                {
                    continue;
                }

                if (CombatRules.ProjectileHitsEnemy(projectile.Position, enemy.Position, projectile.ProjectileRadius))
                {
                    projectile.HitEnemyIds.Add(enemyId);
                    ApplyWeaponDamage(enemyId, projectile.Damage);
                    // Example: with a pierce of 2, the first hit leaves 1 and the second leaves 0,
                    // so the projectile is queued for removal and the break skips all remaining
                    // enemies.
                    projectile.RemainingPierce--;
                    if (projectile.RemainingPierce <= 0)
                    {
                        removeIds.Add(projectileId);
                        break;
                    }
                }
            }

            // Lifetime expiry is checked regardless of hits. A projectile queued for both reasons
            // appears once, because removeIds is a set.
            if (projectile.RemainingLifetimeSeconds <= 0)
            {
                removeIds.Add(projectileId);
            }
        }

        foreach (int id in removeIds)
        {
            // Remove returns true only once per id, so each client receives one RemoveProjectile
            // per projectile.
            if (_serverProjectiles.Remove(id))
            {
                Rpc(MethodName.RemoveProjectile, id);
            }
        }
    }

    /// <summary>
    /// The shared damage sink for projectiles and weapon handlers. A hit on an enemy already
    /// pending death, or on an unknown id, is ignored, so overkill cannot queue a second death. A
    /// dying enemy stays in _serverEnemies until FlushEnemyDeaths.
    /// </summary>
    private void ApplyWeaponDamage(int enemyId, int damage)
    {
        if (_pendingEnemyDeaths.ContainsKey(enemyId) || !_serverEnemies.TryGetValue(enemyId, out var enemy))
        {
            return;
        }

        enemy.Health = CombatRules.ApplyDamage(enemy.Health, damage);
        if (enemy.Health <= 0)
        {
            _pendingEnemyDeaths[enemyId] = enemy.Position;
        }
    }

    private void FlushEnemyDeaths()
    {
        // Runs once per tick, after all weapon and projectile damage, so every kill from that tick
        // is handled together.
        if (_pendingEnemyDeaths.Count == 0)
        {
            return;
        }

        foreach (var (enemyId, position) in _pendingEnemyDeaths)
        {
            // Removing first guarantees exactly one RemoveEnemy message and one orb per enemy,
            // dropped at the recorded death position.
            if (_serverEnemies.Remove(enemyId))
            {
                Rpc(MethodName.RemoveEnemy, enemyId);
                SpawnXpOrb(position, ProgressionRules.XpPerWalker);
                GD.Print($"Enemy {enemyId} defeated and dropped XP.");
            }
        }

        // Cleared after the loop, because the dictionary cannot be modified while it is being
        // enumerated.
        _pendingEnemyDeaths.Clear();
    }

    private void SpawnXpOrb(NumericsVector2 position, int value)
    {
        int id = _nextXpOrbId++;
        _serverXpOrbs[id] = new ServerXpOrbState
        {
            Position = position,
            Value = value
        };

        Rpc(MethodName.SpawnXpOrbClient, id, new Vector2(position.X, position.Y), value);
    }

    /// <summary>
    /// Collects at most one orb per tick: the first orb, in dictionary order, that lies within
    /// pickup range of any alive player. Other orbs in range are picked up on later ticks.
    /// </summary>
    private void UpdateXpPickups()
    {
        if (_serverXpOrbs.Count == 0 || _serverPlayers.Count == 0)
        {
            return;
        }

        // Squared distances are compared, so no square root is needed; this has to be a
        // compile-time constant because it is declared const.
        const float pickupRadiusSquared = ProgressionRules.XpPickupRadius * ProgressionRules.XpPickupRadius;
        int? selectedOrbId = null;
        ServerXpOrbState selectedOrb = null;

        foreach (var (orbId, orb) in _serverXpOrbs)
        {
            foreach (var player in _serverPlayers.Values)
            {
                if (player.LifeState == PlayerLifeState.Alive
                    && NumericsVector2.DistanceSquared(player.Position, orb.Position) <= pickupRadiusSquared)
                {
                    selectedOrbId = orbId;
                    selectedOrb = orb;
                    break;
                }
            }
            if (selectedOrbId.HasValue)
            {
                break;
            }
        }

        if (!selectedOrbId.HasValue || selectedOrb == null)
        {
            return;
        }

        _serverXpOrbs.Remove(selectedOrbId.Value);
        Rpc(MethodName.RemoveXpOrbClient, selectedOrbId.Value);
        // The orb's value goes to the shared team pool, not to the player who touched it.
        AddTeamXp(selectedOrb.Value);
    }

    /// <summary>
    /// ApplyXp returns the new level and carried-over XP. On a level-up, BeginLevelUp broadcasts
    /// progress itself, so only one progress message is sent either way.
    /// </summary>
    private void AddTeamXp(int value)
    {
        var result = ProgressionRules.ApplyXp(_teamLevel, _teamXp, value);
        _teamLevel = result.Level;
        _teamXp = result.CurrentXp;

        if (result.LeveledUp)
        {
            BeginLevelUp();
        }
        else
        {
            BroadcastTeamProgress();
        }
    }

    private void BeginLevelUp()
    {
        // A level-up reached after defeat is ignored, although the new level and XP are already
        // stored.
        if (_matchState != MatchState.Playing)
        {
            return;
        }

        // Setting this flag stops _PhysicsProcess from simulating from the next tick onward.
        _levelUpActive = true;
        _levelUpSelections.Reset();

        // Every player's input is cleared and a fresh offer registered before anything is sent, so
        // the selection state knows all participants before any client can answer.
        foreach (var (peerId, player) in _serverPlayers)
        {
            player.InputDirection = NumericsVector2.Zero;
            AssignOffer(peerId, player);
        }

        // The progress broadcast carries paused = true and goes out before the individual offers.
        BroadcastTeamProgress();
        foreach (long peerId in _serverPlayers.Keys)
        {
            SendOffer(peerId);
        }

        GD.Print($"TEAM LEVEL UP -> {_teamLevel}. Waiting for item selection(s).");
        // If the selection state already counts as complete after registration, the pause ends
        // right away instead of waiting.
        if (_levelUpSelections.IsComplete)
        {
            EndLevelUp();
        }
    }

    private ItemId[] AssignOffer(long peerId, ServerPlayerState player)
    {
        // Asks the generator for three items drawn from the run's shared random source; an offer
        // may contain fewer, which SendOffer handles.
        var offer = LevelUpOfferGenerator.Generate(player.Build, _runRandom, 3);
        _levelUpSelections.Register(peerId, offer);
        return offer;
    }

    /// <summary>
    /// The RPC takes three fixed int slots, so unused slots are filled with None and the real count
    /// goes alongside. Example: an offer of [A, B] is sent as (A, B, None, 2).
    /// </summary>
    private void SendOffer(long peerId)
    {
        var offer = _levelUpSelections.GetOffer(peerId);
        ItemId first = offer.Count > 0 ? offer[0] : ItemId.None;
        ItemId second = offer.Count > 1 ? offer[1] : ItemId.None;
        ItemId third = offer.Count > 2 ? offer[2] : ItemId.None;
        RpcId(peerId, MethodName.ReceiveLevelUpChoices, (int)first, (int)second, (int)third, offer.Count);
    }

    /// <summary>
    /// Flattens the build into parallel id and level arrays, weapons first and then passives, and
    /// sends the weapon count so the client can split them. Example: two weapons and one passive
    /// give ids [w1, w2, p1] with a weapon count of 2.
    /// </summary>
    private void SendBuildState(long peerId, PlayerBuild build)
    {
        var snapshot = build.ToSnapshot();
        var ownedItems = snapshot.Weapons.Concat(snapshot.Passives).ToArray();
        int[] itemIds = ownedItems.Select(item => (int)item.ItemId).ToArray();
        int[] levels = ownedItems.Select(item => item.Level).ToArray();
        RpcId(peerId, MethodName.ReceiveBuildState, itemIds, levels, snapshot.Weapons.Count);
    }

    private void EndLevelUp()
    {
        // Outside Playing, as after EnterDefeat, the flags are only cleared; no input reset or
        // progress broadcast happens here.
        if (_matchState != MatchState.Playing)
        {
            _levelUpActive = false;
            _levelUpSelections.Reset();
            return;
        }

        _levelUpActive = false;
        _levelUpSelections.Reset();
        // Input is cleared so nobody resumes moving on a direction sent before the pause; each
        // client must send fresh input.
        foreach (var player in _serverPlayers.Values)
        {
            player.InputDirection = NumericsVector2.Zero;
        }

        // The broadcast carries paused = false because _levelUpActive was cleared above.
        BroadcastTeamProgress();
        GD.Print("All connected players completed item selection. Match resumed.");
    }

    /// <summary>
    /// Sends the same payload as SendTeamProgress, but to every peer; the paused flag mirrors
    /// _levelUpActive.
    /// </summary>
    private void BroadcastTeamProgress()
    {
        Rpc(
            MethodName.ReceiveTeamProgress,
            _teamLevel,
            _teamXp,
            ProgressionRules.RequiredXpForLevel(_teamLevel),
            _levelUpActive);
    }

    private void SendTeamProgress(long peerId)
    {
        RpcId(
            peerId,
            MethodName.ReceiveTeamProgress,
            _teamLevel,
            _teamXp,
            ProgressionRules.RequiredXpForLevel(_teamLevel),
            _levelUpActive);
    }

    private void BroadcastSnapshots(double delta)
    {
        // The remainder is kept rather than reset, so the average rate stays near 20 Hz. Example:
        // 0.04 + 0.0167 = 0.0567, which sends a batch and keeps 0.0067. A long frame spanning
        // several intervals still sends only one batch.
        _snapshotAccumulator += delta;
        if (_snapshotAccumulator < SnapshotIntervalSeconds)
        {
            return;
        }

        _snapshotAccumulator %= SnapshotIntervalSeconds;
        foreach (var pair in _serverPlayers)
        {
            long peerId = pair.Key;
            var data = pair.Value;
            // Each player snapshot echoes that player's last accepted input sequence, which the
            // client receives as the acknowledged sequence.
            Rpc(
                MethodName.ReceivePlayerState,
                peerId,
                new Vector2(data.Position.X, data.Position.Y),
                data.LastInputSequence);
        }

        foreach (var pair in _serverEnemies)
        {
            int enemyId = pair.Key;
            var data = pair.Value;
            Rpc(MethodName.ReceiveEnemyState, enemyId, new Vector2(data.Position.X, data.Position.Y));
        }
    }

    /// <summary>
    /// Unreliable delivery means packets can drop or reorder; the sequence check below discards
    /// anything not newer than the last accepted packet.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    private void SubmitInput(Vector2 direction, int sequence)
    {
        if (!_serverMode || !Multiplayer.IsServer())
        {
            return;
        }

        long peerId = Multiplayer.GetRemoteSenderId();
        if (!_serverPlayers.TryGetValue(peerId, out var player))
        {
            return;
        }

        // Example: with 10 accepted, a late packet 9 or a duplicate 10 is ignored, and 11 is
        // accepted.
        if (sequence <= player.LastInputSequence)
        {
            return;
        }

        // The sequence advances even when the input is then zeroed, so packets sent while paused
        // or downed are still acknowledged.
        player.LastInputSequence = sequence;
        if (_matchState != MatchState.Playing || _levelUpActive || player.LifeState != PlayerLifeState.Alive)
        {
            player.InputDirection = NumericsVector2.Zero;
            return;
        }
        // The client's vector is passed through NormalizeDirection before use, not stored as sent.
        player.InputDirection = PlayerMovementRules.NormalizeDirection(new NumericsVector2(direction.X, direction.Y));
    }

    /// <summary>
    /// Applies a level-up pick only if every check passes: server side, Playing, level-up active, a
    /// defined enum value that is not None, a known sender, the item in that sender's offer, and
    /// CanAcquire true. TrySelect must then succeed; a failing check simply returns.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitItemChoice(int rawItemId)
    {
        if (!_serverMode || !Multiplayer.IsServer() || _matchState != MatchState.Playing || !_levelUpActive)
        {
            return;
        }

        if (!Enum.IsDefined(typeof(ItemId), rawItemId))
        {
            return;
        }

        var itemId = (ItemId)rawItemId;
        if (itemId == ItemId.None)
        {
            return;
        }

        long peerId = Multiplayer.GetRemoteSenderId();
        if (!_serverPlayers.TryGetValue(peerId, out var player))
        {
            return;
        }

        if (!_levelUpSelections.GetOffer(peerId).Contains(itemId))
        {
            return;
        }

        if (!player.Build.CanAcquire(itemId))
        {
            return;
        }

        // TrySelect records the pick before the build changes; a second pick from the same peer is
        // turned away here.
        if (!_levelUpSelections.TrySelect(peerId, itemId))
        {
            return;
        }

        // The old maximum is captured so the refresh can tell whether acquiring a max-HP item
        // changed it.
        int oldMaxHp = player.MaxHp;
        if (!player.Build.TryAcquire(itemId))
        {
            // CanAcquire already passed above, so a failure here is logged as an error and nothing
            // further is sent.
            GD.PushError($"Validated item acquisition unexpectedly failed for peer {peerId}: {itemId}.");
            return;
        }

        // Any max-HP change is broadcast to all peers, the new build goes only to its owner, and
        // aura or orbit changes go to everyone.
        RefreshPlayerMaxHpAfterBuildChange(peerId, player, oldMaxHp);
        SendBuildState(peerId, player.Build);
        SyncPersistentWeaponStates(peerId, player);
        GD.Print($"Peer {peerId} selected {itemId} at team level {_teamLevel}.");

        if (_levelUpSelections.IsComplete)
        {
            EndLevelUp();
        }
    }

    /// <summary>
    /// Arrives unreliably at up to 20 Hz; a lost snapshot is simply superseded by the next one.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    private void ReceivePlayerState(long peerId, Vector2 position, int acknowledgedSequence)
    {
        if (_serverMode)
        {
            return;
        }

        PlayerStateReceived?.Invoke(peerId, position, acknowledgedSequence);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    private void ReceiveEnemyState(int enemyId, Vector2 position)
    {
        if (_serverMode)
        {
            return;
        }

        EnemyStateReceived?.Invoke(enemyId, position);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoveEnemy(int enemyId)
    {
        if (_serverMode)
        {
            return;
        }

        EnemyRemoved?.Invoke(enemyId);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SpawnProjectile(
        int projectileId,
        long ownerPeerId,
        int rawWeaponId,
        Vector2 position,
        Vector2 velocity,
        float radius)
    {
        // Rejects undefined ids and any item the catalog does not list as a weapon before raising
        // the event.
        if (_serverMode || !Enum.IsDefined(typeof(ItemId), rawWeaponId))
        {
            return;
        }

        var weaponId = (ItemId)rawWeaponId;
        if (!ItemCatalog.ById.TryGetValue(weaponId, out var definition)
            || definition.Type != ItemType.Weapon)
        {
            return;
        }

        ProjectileSpawned?.Invoke(projectileId, ownerPeerId, weaponId, position, velocity, radius);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoveProjectile(int projectileId)
    {
        if (_serverMode)
        {
            return;
        }

        ProjectileRemoved?.Invoke(projectileId);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveWhipSwing(
        long ownerPeerId,
        Vector2 origin,
        Vector2 direction,
        float reach,
        float halfAngleRadians)
    {
        // A swing needs a positive reach and a non-negative half angle; any other message is
        // dropped.
        if (_serverMode || reach <= 0 || halfAngleRadians < 0)
        {
            return;
        }

        WhipSwingReceived?.Invoke(ownerPeerId, origin, direction, reach, halfAngleRadians);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveLightningChain(long ownerPeerId, Vector2[] points)
    {
        // Only chains of 2 to 4 points are accepted; subscribers get a copy of the array.
        if (_serverMode || points == null || points.Length < 2 || points.Length > 4)
        {
            return;
        }

        LightningChainReceived?.Invoke(ownerPeerId, points.ToArray());
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveAuraState(long ownerPeerId, bool enabled, float radius)
    {
        // Radius must lie between 0 and 2000; out-of-range messages are dropped.
        if (_serverMode || radius < 0 || radius > 2000)
        {
            return;
        }

        AuraStateReceived?.Invoke(ownerPeerId, enabled, radius);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveOrbitState(
        long ownerPeerId,
        bool enabled,
        int bladeCount,
        float orbitRadius,
        float bladeRadius,
        float angularSpeedRadiansPerSecond,
        float phase)
    {
        // Every field is bounded: 1 to 6 blades, an orbit radius of 0 to 2000, a blade radius of 0
        // to 500, and finite speed and phase. A message failing any check is dropped whole.
        if (_serverMode || bladeCount < 1 || bladeCount > 6)
        {
            return;
        }

        if (orbitRadius < 0f || orbitRadius > 2000f || bladeRadius < 0f || bladeRadius > 500f)
        {
            return;
        }

        if (!float.IsFinite(angularSpeedRadiansPerSecond) || !float.IsFinite(phase))
        {
            return;
        }

        OrbitStateReceived?.Invoke(
            ownerPeerId,
            enabled,
            bladeCount,
            orbitRadius,
            bladeRadius,
            angularSpeedRadiansPerSecond,
            phase);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SpawnXpOrbClient(int xpOrbId, Vector2 position, int value)
    {
        if (_serverMode)
        {
            return;
        }

        XpOrbSpawned?.Invoke(xpOrbId, position, value);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoveXpOrbClient(int xpOrbId)
    {
        if (_serverMode)
        {
            return;
        }

        XpOrbRemoved?.Invoke(xpOrbId);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveTeamProgress(int level, int currentXp, int requiredXp, bool paused)
    {
        if (_serverMode)
        {
            return;
        }

        TeamProgressReceived?.Invoke(level, currentXp, requiredXp, paused);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveLevelUpChoices(int first, int second, int third, int count)
    {
        // At most three choices. An undefined, None, uncatalogued or repeated item discards the
        // whole message, so subscribers never see a partial list.
        if (_serverMode || count < 0 || count > 3)
        {
            return;
        }

        int[] rawChoices = [first, second, third];
        var choices = new List<ItemId>(count);
        var seenChoices = new HashSet<ItemId>();
        for (int choiceIndex = 0; choiceIndex < count; choiceIndex++)
        {
            int rawChoice = rawChoices[choiceIndex];
            if (!Enum.IsDefined(typeof(ItemId), rawChoice))
            {
                return;
            }

            var itemId = (ItemId)rawChoice;
            if (itemId == ItemId.None || !ItemCatalog.ById.ContainsKey(itemId) || !seenChoices.Add(itemId))
            {
                return;
            }

            choices.Add(itemId);
        }

        LevelUpChoicesReceived?.Invoke(choices.ToArray());
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveBuildState(int[] itemIds, int[] levels, int weaponCount)
    {
        // Accepts a build only if the arrays are parallel, hold at most 12 entries, and split into
        // 0 to 6 weapons followed by 0 to 6 passives. Each item must be unique, catalogued, of the
        // type its position implies, and at a level from 1 to its MaxLevel. Any violation drops
        // the message.
        if (_serverMode || itemIds == null || levels == null)
        {
            return;
        }

        if (itemIds.Length != levels.Length || itemIds.Length > 12 || weaponCount < 0 || weaponCount > 6)
        {
            return;
        }

        // Example: 8 ids with a weapon count of 1 gives 7 passives, above the limit of 6, so the
        // build is rejected.
        int passiveCount = itemIds.Length - weaponCount;
        if (passiveCount < 0 || passiveCount > 6)
        {
            return;
        }

        var weapons = new List<BuildItemState>(weaponCount);
        var passives = new List<BuildItemState>(passiveCount);
        var seen = new HashSet<ItemId>();
        for (int index = 0; index < itemIds.Length; index++)
        {
            int rawItemId = itemIds[index];
            if (!Enum.IsDefined(typeof(ItemId), rawItemId))
            {
                return;
            }

            var itemId = (ItemId)rawItemId;
            if (itemId == ItemId.None || !seen.Add(itemId) || !ItemCatalog.ById.TryGetValue(itemId, out var definition))
            {
                return;
            }

            int level = levels[index];
            if (level < 1 || level > definition.MaxLevel)
            {
                return;
            }

            // Position decides the expected type: the first weaponCount entries must be weapons
            // and the rest passives, matching the order SendBuildState uses.
            var expectedType = index < weaponCount ? ItemType.Weapon : ItemType.Passive;
            if (definition.Type != expectedType)
            {
                return;
            }

            var state = new BuildItemState(itemId, level);
            if (expectedType == ItemType.Weapon)
            {
                weapons.Add(state);
            }
            else
            {
                passives.Add(state);
            }
        }

        BuildStateReceived?.Invoke(new PlayerBuildSnapshot(weapons.ToArray(), passives.ToArray()));
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemovePlayer(long peerId)
    {
        if (_serverMode)
        {
            return;
        }

        PlayerRemoved?.Invoke(peerId);
    }

    /// <summary>
    /// Places eight Walkers at fixed points around the origin, with ids 1 to 8 and full Walker
    /// health; the early return stops a repeat call from duplicating them.
    /// </summary>
    private void CreateInitialEnemies()
    {
        if (_serverEnemies.Count > 0)
        {
            return;
        }

        var spawnPositions = new[]
        {
            new NumericsVector2(-500, -350),
            new NumericsVector2(0, -450),
            new NumericsVector2(500, -350),
            new NumericsVector2(-650, 0),
            new NumericsVector2(650, 0),
            new NumericsVector2(-500, 350),
            new NumericsVector2(0, 450),
            new NumericsVector2(500, 350)
        };

        for (int index = 0; index < spawnPositions.Length; index++)
        {
            _serverEnemies[index + 1] = new ServerEnemyState
            {
                Position = spawnPositions[index],
                Health = CombatRules.WalkerMaxHealth
            };
        }

        GD.Print($"Spawned {_serverEnemies.Count} server-authoritative Walker enemies.");
    }

    // #region Player Health Sync

    public event Action<long, int, int> PlayerHealthReceived;

    /// <summary>
    /// The joiner is already in _serverPlayers, so the first loop also sends the joiner its own
    /// health; the second loop skips the joiner to avoid sending it twice.
    /// </summary>
    private void SyncHealthOnJoin(long joiningPeerId)
    {
        // Send all existing players' health states to the joining player
        foreach (var (existingPeerId, data) in _serverPlayers)
        {
            SendPlayerHealth(joiningPeerId, existingPeerId, data);
        }

        // Send the joining player's health state to all existing players
        var joiningState = _serverPlayers[joiningPeerId];
        foreach (long existingPeerId in _serverPlayers.Keys)
        {
            if (existingPeerId != joiningPeerId)
            {
                SendPlayerHealth(existingPeerId, joiningPeerId, joiningState);
            }
        }
    }

    /// <summary>
    /// Does nothing unless the build's max HP actually changed. PlayerHealthRules decides the
    /// resulting current HP, and the outcome is broadcast to all peers.
    /// </summary>
    private void RefreshPlayerMaxHpAfterBuildChange(
        long peerId,
        ServerPlayerState player,
        int oldMaxHp)
    {
        int newMaxHp = PlayerStatsCalculator.GetMaxHp(player.Build);
        if (newMaxHp == oldMaxHp)
        {
            return;
        }

        var adjustment = PlayerHealthRules.ApplyMaxHpChange(
            player.CurrentHp,
            oldMaxHp,
            newMaxHp,
            player.LifeState);
        player.CurrentHp = adjustment.CurrentHp;
        player.MaxHp = adjustment.MaxHp;
        BroadcastPlayerHealth(peerId, player);
    }

    /// <summary>
    /// Each alive player who is not invulnerable takes damage from at most one touching enemy per
    /// tick and then gains invulnerability. Processing stops for every player once the match leaves
    /// Playing.
    /// </summary>
    private void ResolvePlayerContactDamage()
    {
        foreach (var (peerId, player) in _serverPlayers)
        {
            if (player.LifeState != PlayerLifeState.Alive)
            {
                continue;
            }

            // Compares the combat clock with the player's InvulnerableUntil deadline.
            if (!PlayerHealthRules.CanTakeDamage(_combatTimeSeconds, player.InvulnerableUntil))
            {
                continue;
            }

            foreach (var enemy in _serverEnemies.Values)
            {
                if (PlayerHealthRules.IsContact(player.Position, PlayerMovementRules.PlayerRadius, enemy.Position, EnemyMovementRules.EnemyRadius))
                {
                    ApplyPlayerDamage(peerId, player, PlayerHealthRules.WalkerContactDamage);
                    // No invulnerability is granted if the hit downed the player or ended the
                    // match; a revive sets its own window.
                    if (player.LifeState != PlayerLifeState.Alive || _matchState != MatchState.Playing)
                    {
                        break;
                    }

                    player.InvulnerableUntil = _combatTimeSeconds + PlayerHealthRules.InvulnerabilitySeconds;
                    break;
                }
            }

            if (_matchState != MatchState.Playing)
            {
                return;
            }
        }
    }

    /// <summary>
    /// A hit outside Playing or on a player who is not alive does nothing, and a hit that leaves HP
    /// unchanged sends nothing. A fatal hit in a one-player match goes straight to defeat without a
    /// downed state. Otherwise the player is downed and MatchLifecycleRules decides whether the
    /// team is also defeated.
    /// </summary>
    private void ApplyPlayerDamage(long peerId, ServerPlayerState player, int damage)
    {
        if (_matchState != MatchState.Playing || player.LifeState != PlayerLifeState.Alive)
        {
            return;
        }

        int previousHp = player.CurrentHp;
        player.CurrentHp = PlayerHealthRules.ApplyDamage(player.CurrentHp, damage);
        if (player.CurrentHp == previousHp)
        {
            return;
        }

        BroadcastPlayerHealth(peerId, player);
        if (player.CurrentHp > 0)
        {
            return;
        }

        int playerCount = _serverPlayers.Count;
        // Counted before the transition and excluding the victim, so it reflects who else could
        // still revive them.
        int alivePeers = _serverPlayers.Count(pair =>
            pair.Key != peerId && pair.Value.LifeState == PlayerLifeState.Alive);
        if (playerCount <= 1)
        {
            EnterDefeat();
            return;
        }

        TransitionPlayerToDowned(peerId, player);
        if (MatchLifecycleRules.ShouldDefeatOnFatalHit(playerCount, alivePeers))
        {
            EnterDefeat();
        }
    }

    /// <summary>
    /// Sends to one recipient; used during joins so that existing peers do not get duplicates.
    /// </summary>
    private void SendPlayerHealth(long recipientPeerId, long subjectPeerId, ServerPlayerState state)
    {
        RpcId(recipientPeerId, MethodName.ReceivePlayerHealth, subjectPeerId, state.CurrentHp, state.MaxHp);
    }

    /// <summary>
    /// Sends to all peers; used whenever a player's HP or max HP changes.
    /// </summary>
    private void BroadcastPlayerHealth(long peerId, ServerPlayerState state)
    {
        Rpc(MethodName.ReceivePlayerHealth, peerId, state.CurrentHp, state.MaxHp);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceivePlayerHealth(long peerId, int currentHp, int maxHp)
    {
        // A message is dropped unless max HP is positive and current HP lies between 0 and max HP.
        if (_serverMode || maxHp <= 0 || currentHp < 0 || currentHp > maxHp)
        {
            return;
        }

        PlayerHealthReceived?.Invoke(peerId, currentHp, maxHp);
    }

    // #endregion

    // #region Player Form And Revive State

    public event Action<long, PlayerLifeState> PlayerLifeStateReceived;
    public event Action<long, float> ReviveProgressReceived;
    public event Action<MatchState> MatchStateReceived;

    /// <summary>
    /// 0.1 s gives at most 10 revive progress updates per second for each downed player.
    /// </summary>
    private const double ReviveProgressReplicationIntervalSeconds = 0.1;

    /// <summary>
    /// Starts as Playing and becomes Defeat through EnterDefeat; nothing in this file sets it back
    /// to Playing.
    /// </summary>
    private MatchState _matchState = MatchState.Playing;
    private double _reviveProgressReplicationAccumulator;
    /// <summary>
    /// Set only through the two-argument ConfigureServer overload and passed to
    /// LocalSoloPauseRules.
    /// </summary>
    private bool _localSoloMode;
    private bool _localSoloPaused;

    /// <summary>
    /// Sends the joiner every player's life state, including its own, and the normalized revive
    /// progress of each downed player. Existing peers learn the joiner's state, and the joiner then
    /// gets the match state.
    /// </summary>
    private void SyncLifecycleOnJoin(long joiningPeerId)
    {
        foreach (var (existingPeerId, player) in _serverPlayers)
        {
            SendPlayerLifeState(joiningPeerId, existingPeerId, player.LifeState);
            if (player.LifeState == PlayerLifeState.Downed)
            {
                SendReviveProgress(
                    joiningPeerId,
                    existingPeerId,
                    ReviveRules.NormalizeProgress(player.ReviveProgressSeconds));
            }
        }

        var joiningPlayer = _serverPlayers[joiningPeerId];
        foreach (long existingPeerId in _serverPlayers.Keys)
        {
            if (existingPeerId != joiningPeerId)
            {
                SendPlayerLifeState(existingPeerId, joiningPeerId, joiningPlayer.LifeState);
            }
        }

        SendMatchState(joiningPeerId, _matchState);
    }

    /// <summary>
    /// Downing forces HP to 0, resets revive progress, clears input and turns off this player's
    /// aura and orbit visuals on clients. It then broadcasts the new state with progress 0; a
    /// second call for an already downed player does nothing.
    /// </summary>
    private void TransitionPlayerToDowned(long peerId, ServerPlayerState player)
    {
        if (_matchState != MatchState.Playing || player.LifeState == PlayerLifeState.Downed)
        {
            return;
        }

        player.CurrentHp = 0;
        player.LifeState = PlayerLifeState.Downed;
        player.ReviveProgressSeconds = 0;
        player.InputDirection = NumericsVector2.Zero;
        DisablePersistentWeaponStates(peerId, player);

        BroadcastPlayerLifeState(peerId, player.LifeState);
        BroadcastReviveProgress(peerId, 0f);
    }

    /// <summary>
    /// Calling it when already defeated does nothing. It clears any level-up so the pause flag is
    /// not left set, stops all input, and broadcasts the match state followed by progress with
    /// paused = false.
    /// </summary>
    private void EnterDefeat()
    {
        if (_matchState == MatchState.Defeat)
        {
            return;
        }

        _matchState = MatchState.Defeat;
        _levelUpActive = false;
        _levelUpSelections.Reset();
        foreach (var player in _serverPlayers.Values)
        {
            player.InputDirection = NumericsVector2.Zero;
        }

        BroadcastMatchState();
        BroadcastTeamProgress();
        GD.Print("MATCH DEFEAT.");
    }

    /// <summary>
    /// Counts the players left after a removal and lets MatchLifecycleRules decide whether the
    /// survivors can continue.
    /// </summary>
    private void EvaluateDefeatAfterDisconnect()
    {
        if (_matchState != MatchState.Playing)
        {
            return;
        }

        int alive = _serverPlayers.Values.Count(player => player.LifeState == PlayerLifeState.Alive);
        int downed = _serverPlayers.Values.Count(player => player.LifeState == PlayerLifeState.Downed);
        if (MatchLifecycleRules.ShouldDefeatAfterDisconnect(alive, downed))
        {
            EnterDefeat();
        }
    }

    /// <summary>
    /// Advances revive progress for every downed player. Progress accumulates according to
    /// ReviveRules, given whether any other alive player is in range. A completed revive happens
    /// immediately; otherwise progress is broadcast only when the replication interval has elapsed.
    /// </summary>
    private void UpdateRevives(double deltaSeconds)
    {
        if (_matchState != MatchState.Playing)
        {
            return;
        }

        // The array fixes the set of downed players at the start of the tick. A player revived
        // earlier in the loop already counts as an alive reviver for the players after them.
        var downedPlayers = _serverPlayers.Where(pair => pair.Value.LifeState == PlayerLifeState.Downed).ToArray();
        if (downedPlayers.Length == 0)
        {
            // Resetting while nobody is downed means the next downed player's first progress
            // update waits a full interval.
            _reviveProgressReplicationAccumulator = 0;
            return;
        }

        // Negative deltas are ignored, so the accumulator never moves backwards.
        _reviveProgressReplicationAccumulator += Math.Max(0, deltaSeconds);
        bool replicateProgress = _reviveProgressReplicationAccumulator >= ReviveProgressReplicationIntervalSeconds;
        if (replicateProgress)
        {
            // The remainder is kept, as in BroadcastSnapshots. Example: 0.12 accumulated sends an
            // update and keeps 0.02.
            _reviveProgressReplicationAccumulator %= ReviveProgressReplicationIntervalSeconds;
        }

        foreach (var (downedPeerId, downedPlayer) in downedPlayers)
        {
            bool hasReviver = _serverPlayers.Any(pair =>
                pair.Key != downedPeerId
                && pair.Value.LifeState == PlayerLifeState.Alive
                && ReviveRules.IsReviverInRange(pair.Value.Position, downedPlayer.Position));

            downedPlayer.ReviveProgressSeconds = ReviveRules.AccumulateProgress(
                downedPlayer.ReviveProgressSeconds,
                deltaSeconds,
                hasReviver);

            if (ReviveRules.IsComplete(downedPlayer.ReviveProgressSeconds))
            {
                RevivePlayer(downedPeerId, downedPlayer);
            }
            else if (replicateProgress)
            {
                BroadcastReviveProgress(downedPeerId, ReviveRules.NormalizeProgress(downedPlayer.ReviveProgressSeconds));
            }
        }
    }

    /// <summary>
    /// Returns only a downed player to Alive, during Playing. HP comes from CalculateReviveHp and
    /// invulnerability runs from the current combat time. The method then broadcasts health, life
    /// state and progress 0, and re-enables aura and orbit visuals.
    /// </summary>
    private void RevivePlayer(long peerId, ServerPlayerState player)
    {
        if (_matchState != MatchState.Playing || player.LifeState != PlayerLifeState.Downed)
        {
            return;
        }

        player.LifeState = PlayerLifeState.Alive;
        player.CurrentHp = ReviveRules.CalculateReviveHp(player.MaxHp);
        player.ReviveProgressSeconds = 0;
        player.InvulnerableUntil = _combatTimeSeconds + ReviveRules.PostReviveInvulnerabilitySeconds;
        player.InputDirection = NumericsVector2.Zero;

        BroadcastPlayerHealth(peerId, player);
        BroadcastPlayerLifeState(peerId, player.LifeState);
        BroadcastReviveProgress(peerId, 0f);
        SyncPersistentWeaponStates(peerId, player);
    }

    /// <summary>
    /// Broadcasts enabled = false for whichever persistent weapons the player owns, carrying the
    /// current stats and phase computed as in SyncPersistentWeaponStates.
    /// </summary>
    private void DisablePersistentWeaponStates(long peerId, ServerPlayerState player)
    {
        int auraLevel = player.Build.GetLevel(ItemId.HolyAura);
        if (auraLevel > 0)
        {
            var auraStats = WeaponStatsCalculator.CalculateHolyAura(player.Build);
            Rpc(MethodName.ReceiveAuraState, peerId, false, auraStats.Radius);
        }

        int bladesLevel = player.Build.GetLevel(ItemId.OrbitingBlades);
        if (bladesLevel > 0)
        {
            var stats = WeaponStatsCalculator.CalculateOrbitingBlades(player.Build);
            var runtime = player.WeaponRuntime.GetOrCreate(ItemId.OrbitingBlades);
            float phase = runtime.OrbitPhase + stats.AngularSpeedRadiansPerSecond * (float)_combatTimeSeconds;
            Rpc(
                MethodName.ReceiveOrbitState,
                peerId,
                false,
                stats.BladeCount,
                stats.OrbitRadius,
                stats.BladeRadius,
                stats.AngularSpeedRadiansPerSecond,
                phase);
        }
    }

    private void SendPlayerLifeState(long recipientPeerId, long subjectPeerId, PlayerLifeState state)
    {
        RpcId(recipientPeerId, MethodName.ReceivePlayerLifeState, subjectPeerId, (int)state);
    }

    private void BroadcastPlayerLifeState(long peerId, PlayerLifeState state)
    {
        Rpc(MethodName.ReceivePlayerLifeState, peerId, (int)state);
    }

    private void SendReviveProgress(long recipientPeerId, long subjectPeerId, float progress)
    {
        // Progress is clamped to 0 to 1 before sending, and the client clamps it again after
        // checking it is finite.
        RpcId(
            recipientPeerId,
            MethodName.ReceiveReviveProgress,
            subjectPeerId,
            Math.Clamp(progress, 0f, 1f));
    }

    private void BroadcastReviveProgress(long peerId, float progress)
    {
        Rpc(MethodName.ReceiveReviveProgress, peerId, Math.Clamp(progress, 0f, 1f));
    }

    private void SendMatchState(long recipientPeerId, MatchState state)
    {
        RpcId(recipientPeerId, MethodName.ReceiveMatchState, (int)state);
    }

    private void BroadcastMatchState()
    {
        Rpc(MethodName.ReceiveMatchState, (int)_matchState);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceivePlayerLifeState(long peerId, int rawState)
    {
        if (_serverMode || !Enum.IsDefined(typeof(PlayerLifeState), rawState))
        {
            return;
        }

        PlayerLifeStateReceived?.Invoke(peerId, (PlayerLifeState)rawState);
    }

    /// <summary>
    /// Sent unreliably because each newer value supersedes the last; non-finite values are dropped.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    private void ReceiveReviveProgress(long peerId, float progress)
    {
        if (_serverMode || !float.IsFinite(progress))
        {
            return;
        }

        ReviveProgressReceived?.Invoke(peerId, Math.Clamp(progress, 0f, 1f));
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveMatchState(int rawState)
    {
        if (_serverMode || !Enum.IsDefined(typeof(MatchState), rawState))
        {
            return;
        }

        MatchStateReceived?.Invoke((MatchState)rawState);
    }

    /// <summary>
    /// Stores the solo flag before delegating, so the rest of server setup runs exactly as in the
    /// one-argument overload.
    /// </summary>
    public void ConfigureServer(bool devFullBuild, bool localSoloMode)
    {
        _localSoloMode = localSoloMode;
        ConfigureServer(devFullBuild);
    }

    /// <summary>
    /// Client-only request to peer 1; whether it takes effect is decided on the server.
    /// </summary>
    public void SendLocalSoloPause(bool paused)
    {
        if (_serverMode)
        {
            return;
        }

        RpcId(1, MethodName.RequestLocalSoloPause, paused);
    }

    /// <summary>
    /// Clears a local solo pause and turns physics processing back on; when nothing is paused it
    /// does nothing.
    /// </summary>
    public void ResetLocalSoloPause()
    {
        if (!_localSoloPaused)
        {
            return;
        }

        _localSoloPaused = false;
        SetPhysicsProcess(true);
    }

    /// <summary>
    /// LocalSoloPauseRules decides from the current pause, the request, solo mode, the player count
    /// and whether the sender is in the run. A pause stops the whole physics tick, combat clock
    /// included, by disabling _PhysicsProcess rather than setting a match flag.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RequestLocalSoloPause(bool paused)
    {
        if (!_serverMode || !Multiplayer.IsServer())
        {
            return;
        }

        int senderPeerId = Multiplayer.GetRemoteSenderId();
        bool senderInRun = _serverPlayers.ContainsKey(senderPeerId);
        if (!LocalSoloPauseRules.TryApply(
            _localSoloPaused,
            paused,
            _localSoloMode,
            _serverPlayers.Count,
            senderInRun,
            out bool nextPaused))
        {
            return;
        }

        _localSoloPaused = nextPaused;
        if (_serverPlayers.TryGetValue(senderPeerId, out var player))
        {
            // The sender's input is cleared so that resuming does not carry on with a direction
            // held before the pause.
            player.InputDirection = NumericsVector2.Zero;
        }

        SetPhysicsProcess(!_localSoloPaused);
    }

    /// <summary>
    /// Server-only way to re-broadcast every player's aura and orbit state, or the disabled state
    /// for players who are not alive.
    /// </summary>
    public void ResyncPersistentWeaponStates()
    {
        if (!_serverMode || !Multiplayer.IsServer())
        {
            return;
        }

        foreach (var pair in _serverPlayers)
        {
            SyncPersistentWeaponStates(pair.Key, pair.Value);
        }
    }

    /// <summary>
    /// Per-peer server record. A dev full build starts with a fixed set of items at level 1;
    /// otherwise the player gets the starter build. Max HP is derived from whichever build is
    /// chosen, and current HP starts at that maximum.
    /// </summary>
    private sealed class ServerPlayerState
    {
        public ServerPlayerState(bool devFullBuild)
        {
            Build = devFullBuild
                ? new PlayerBuild(ItemCatalog.All, new[]
                {
                    new BuildItemState(ItemId.Fireball, 1),
                    new BuildItemState(ItemId.MaxHp, 1),
                    new BuildItemState(ItemId.HolyAura, 1),
                    new BuildItemState(ItemId.OrbitingBlades, 1),
                    new BuildItemState(ItemId.MoveSpeed, 1),
                    new BuildItemState(ItemId.Cooldown, 1),
                    new BuildItemState(ItemId.ProjectileSpeed, 1),
                    new BuildItemState(ItemId.Might, 1)
                })
                : PlayerBuild.CreateStarter();
            MaxHp = PlayerStatsCalculator.GetMaxHp(Build);
            CurrentHp = MaxHp;
            WeaponRuntime = new PlayerWeaponRuntime();
        }

        public NumericsVector2 Position { get; set; }
        public NumericsVector2 InputDirection { get; set; }
        /// <summary>
        /// Starts at 0, so the first input accepted must carry a sequence of 1 or more.
        /// </summary>
        public int LastInputSequence { get; set; }
        public int CurrentHp { get; set; }
        public int MaxHp { get; set; }
        /// <summary>
        /// A combat-clock deadline before which contact damage is skipped; contact hits and revives
        /// push it forward.
        /// </summary>
        public double InvulnerableUntil { get; set; }
        public PlayerLifeState LifeState { get; set; }
        /// <summary>
        /// Accumulated by ReviveRules while downed; reset to 0 when the player is downed or
        /// revived.
        /// </summary>
        public double ReviveProgressSeconds { get; set; }
        public PlayerBuild Build { get; }
        public PlayerWeaponRuntime WeaponRuntime { get; }
    }

    private sealed class ServerEnemyState
    {
        public NumericsVector2 Position { get; set; }
        public int Health { get; set; }
    }

    /// <summary>
    /// A projectile is removed when RemainingPierce reaches 0 or its lifetime runs out, whichever
    /// comes first. HitEnemyIds records struck enemies so one projectile cannot damage the same
    /// enemy twice.
    /// </summary>
    private sealed class ServerProjectileState
    {
        public ItemId WeaponId { get; set; }
        public long OwnerPeerId { get; set; }
        public NumericsVector2 Position { get; set; }
        public NumericsVector2 Velocity { get; set; }
        public float RemainingLifetimeSeconds { get; set; }
        public int Damage { get; set; }
        public float ProjectileRadius { get; set; }
        public int RemainingPierce { get; set; }
        public HashSet<int> HitEnemyIds { get; } = new();

    }

    /// <summary>
    /// Value is added to the shared team XP when any alive player comes within pickup range.
    /// </summary>
    private sealed class ServerXpOrbState
    {
        public NumericsVector2 Position { get; set; }
        public int Value { get; set; }
    }
}
