/*
 * Mirrors a networked arena on the client as Godot child nodes. Callers push player positions,
 * life and revive state, enemy targets, projectiles, one-shot weapon effects, XP orbs and aura or
 * orbit settings, and each id gets a node that is created, updated or freed and kept in a
 * dictionary. An optional EffectPresentationService decides, per owner and local peer, whether an
 * effect shows and at what opacity and quality. Aura and orbit settings are stored apart from
 * their nodes so they can be rebuilt when those decisions change. Each frame the camera follows
 * the local avatar and aura and orbit nodes follow their owner, while _Draw paints the arena
 * floor, grid and border.
 */
using CoopSurvivors.Core.Items;
using CoopSurvivors.Core.Movement;
using CoopSurvivors.Core.Players;
using CoopSurvivors.Core.Settings;
using VampireLike.Client.Settings;
using Godot;

namespace VampireLike.Client;

public partial class ClientArenaView : Node2D
{
    /// <summary>
    /// Player avatars keyed by peer id, created lazily by GetOrCreateAvatar the first time a
    /// position arrives for that peer.
    /// </summary>
    private readonly Dictionary<long, PlayerAvatar> _avatars = new();
    private readonly Dictionary<int, EnemyAvatar> _enemies = new();
    private readonly Dictionary<int, ProjectileVisual> _projectiles = new();
    /// <summary>
    /// Ids of projectiles whose spawn was suppressed because the effect was not visible, so a later
    /// RemoveProjectile for that id finds nothing to free.
    /// </summary>
    private readonly HashSet<int> _hiddenProjectileIds = new();
    private readonly Dictionary<int, XpOrbVisual> _xpOrbs = new();
    private readonly Dictionary<long, AuraVisual> _auras = new();
    private readonly Dictionary<long, OrbitingBladesVisual> _orbits = new();
    /// <summary>
    /// The last requested aura and orbit settings per peer, kept even while no node exists
    /// (disabled or hidden), so RefreshPersistentEffects can recreate the nodes later.
    /// </summary>
    private readonly Dictionary<long, AuraPresentationState> _auraStates = new();
    private readonly Dictionary<long, OrbitPresentationState> _orbitStates = new();
    /// <summary>
    /// Life state and revive progress are cached per peer so an avatar created after that state
    /// arrived still receives it in GetOrCreateAvatar.
    /// </summary>
    private readonly Dictionary<long, PlayerLifeState> _lifeStates = new();
    private readonly Dictionary<long, float> _reviveProgress = new();
    private Camera2D _camera = null!;
    private EffectPresentationService? _effects;
    /// <summary>
    /// Zero means no local peer; _Process skips camera following until SetLocalPeer gives a nonzero
    /// id.
    /// </summary>
    private long _localPeerId;
    /// <summary>
    /// Read whenever a tracked node is created, so nodes spawned during a pause start disabled too.
    /// </summary>
    private bool _simulationPaused;

    public override void _Ready()
    {
        // The camera starts disabled; SetActive turns it on, so SetActive depends on _Ready having
        // run first.
        _camera = new Camera2D
        {
            Enabled = false,
            Position = Vector2.Zero,
            PositionSmoothingEnabled = true,
            PositionSmoothingSpeed = 10,
        };
        AddChild(_camera);
        // Requests a _Draw call so the arena background is painted once the node is in the tree.
        QueueRedraw();
    }

    public void ConfigureEffects(EffectPresentationService effects)
    {
        ArgumentNullException.ThrowIfNull(effects);
        // Unhooks the previous service so replacing it does not leave two handlers, then
        // RefreshPersistentEffects applies the new service's decisions to existing auras and
        // orbits.
        if (_effects is not null)
        {
            _effects.Changed -= OnEffectSettingsChanged;
        }

        _effects = effects;
        _effects.Changed += OnEffectSettingsChanged;
        RefreshPersistentEffects();
    }

    public void SetActive(bool active)
    {
        Visible = active;
        _camera.Enabled = active;
    }

    public void SetSimulationPaused(bool paused)
    {
        _simulationPaused = paused;
        // Only avatars, enemies, projectiles, auras and orbits are switched; XP orbs are created
        // without a process mode, and whip swings and lightning chains are not kept, so they keep
        // whatever mode they had at spawn.
        var mode = paused ? ProcessModeEnum.Disabled : ProcessModeEnum.Inherit;
        foreach (var avatar in _avatars.Values) avatar.ProcessMode = mode;
        foreach (var enemy in _enemies.Values) enemy.ProcessMode = mode;
        foreach (var projectile in _projectiles.Values) projectile.ProcessMode = mode;
        foreach (var aura in _auras.Values) aura.ProcessMode = mode;
        foreach (var orbit in _orbits.Values) orbit.ProcessMode = mode;
    }

    public void SetLocalPeer(long peerId)
    {
        _localPeerId = peerId;
        foreach (var (avatarPeer, avatar) in _avatars)
        {
            avatar.SetLocal(avatarPeer == _localPeerId);
        }

        // Visibility decisions take the local peer as input, so auras and orbits are re-resolved
        // whenever it changes.
        RefreshPersistentEffects();
    }

    public void SetLocalPosition(long peerId, Vector2 position)
    {
        var avatar = GetOrCreateAvatar(peerId, position);
        // Marks the avatar local whatever _localPeerId holds, and snaps it rather than easing
        // toward the position.
        avatar.SetLocal(true);
        avatar.SetImmediatePosition(position);
    }

    public void SetRemoteTarget(long peerId, Vector2 position)
    {
        var avatar = GetOrCreateAvatar(peerId, position);
        avatar.SetLocal(peerId == _localPeerId);
        // The local avatar snaps to the reported position; every other avatar only gets a target
        // position.
        if (peerId == _localPeerId)
        {
            avatar.SetImmediatePosition(position);
            return;
        }

        avatar.SetTargetPosition(position);
    }

    public void SetPlayerLifeState(long peerId, PlayerLifeState state)
    {
        // Stored even when no avatar exists yet, so GetOrCreateAvatar can apply it later.
        _lifeStates[peerId] = state;
        if (state == PlayerLifeState.Alive)
        {
            // Returning to Alive clears revive progress, so a later revive starts from zero
            // instead of the last partial value.
            _reviveProgress[peerId] = 0f;
        }

        if (_avatars.TryGetValue(peerId, out var avatar))
        {
            avatar.SetLifeState(state);
            if (state == PlayerLifeState.Alive)
            {
                avatar.SetReviveProgress(0f);
            }
        }
    }

    public void SetReviveProgress(long peerId, float normalizedProgress)
    {
        // Out-of-range input is clamped, for example 1.4 becomes 1 and -0.2 becomes 0.
        var progress = Math.Clamp(normalizedProgress, 0f, 1f);
        _reviveProgress[peerId] = progress;
        if (_avatars.TryGetValue(peerId, out var avatar))
        {
            avatar.SetReviveProgress(progress);
        }
    }

    public void SetEnemyTarget(int enemyId, Vector2 position)
    {
        // The first report for an enemy places it directly at the position and returns; only later
        // reports set a target.
        if (!_enemies.TryGetValue(enemyId, out var avatar))
        {
            avatar = new EnemyAvatar
            {
                Name = $"Enemy_{enemyId}",
                ProcessMode = _simulationPaused ? ProcessModeEnum.Disabled : ProcessModeEnum.Inherit,
            };
            avatar.Configure(position);
            AddChild(avatar);
            _enemies.Add(enemyId, avatar);
            return;
        }

        avatar.SetTargetPosition(position);
    }

    public void RemoveEnemy(int enemyId)
    {
        // Unknown ids, including repeated removals, are ignored.
        if (!_enemies.Remove(enemyId, out var avatar)) return;
        avatar.QueueFree();
    }

    public void SpawnProjectile(
        int projectileId,
        long ownerPeerId,
        ItemId weaponId,
        Vector2 position,
        Vector2 velocity,
        float radius)
    {
        // Spawning an id that already exists first frees the old node or clears its hidden mark,
        // so ids stay unique among children.
        RemoveProjectile(projectileId);
        var effect = ResolveEffect(ownerPeerId);
        // A hidden spawn is recorded instead of dropped, so the matching RemoveProjectile call is
        // consumed without a node lookup.
        if (!effect.Visible)
        {
            _hiddenProjectileIds.Add(projectileId);
            return;
        }
        var projectile = new ProjectileVisual
        {
            Name = $"Projectile_{projectileId}",
            ProcessMode = _simulationPaused ? ProcessModeEnum.Disabled : ProcessModeEnum.Inherit,
        };
        projectile.Configure(
            weaponId,
            position,
            velocity,
            radius,
            effect.Opacity,
            effect.Quality == EffectQuality.Simplified);
        AddChild(projectile);
        _projectiles[projectileId] = projectile;
    }

    public void RemoveProjectile(int projectileId)
    {
        // A hidden projectile never had a node, so its id is just forgotten and the node lookup is
        // skipped.
        if (_hiddenProjectileIds.Remove(projectileId))
        {
            return;
        }

        if (!_projectiles.Remove(projectileId, out var projectile)) return;
        projectile.QueueFree();
    }

    public void SpawnWhipSwing(
        long ownerPeerId,
        Vector2 origin,
        Vector2 direction,
        float reach,
        float halfAngleRadians)
    {
        // The owner's effect decision is checked before any node is built, so hidden swings cost
        // nothing.
        var effect = ResolveEffect(ownerPeerId);
        if (!effect.Visible)
        {
            return;
        }

        // The swing node is not kept in any dictionary, so SetSimulationPaused, RemovePlayer and
        // ResetWorld do not reach it.
        var swing = new WhipSwingVisual
        {
            Name = $"WhipSwing_{ownerPeerId}",
            ProcessMode = _simulationPaused ? ProcessModeEnum.Disabled : ProcessModeEnum.Inherit,
        };
        swing.Configure(
            origin,
            direction,
            reach,
            halfAngleRadians,
            effect.Opacity,
            effect.Quality == EffectQuality.Simplified);
        AddChild(swing);
    }

    public void SpawnLightningChain(long ownerPeerId, IReadOnlyList<Vector2> points)
    {
        // Fewer than two points cannot form a segment, so the call returns before the effect
        // decision is resolved.
        if (points.Count < 2) return;
        var effect = ResolveEffect(ownerPeerId);
        if (!effect.Visible)
        {
            return;
        }

        var chain = new LightningChainVisual
        {
            Name = "LightningChain",
            ProcessMode = _simulationPaused ? ProcessModeEnum.Disabled : ProcessModeEnum.Inherit,
        };
        chain.Configure(
            points,
            effect.Opacity,
            effect.Quality == EffectQuality.Simplified);
        AddChild(chain);
    }

    public void SetAuraState(long ownerPeerId, bool enabled, float radius)
    {
        // The state is stored before applying, so a disabled or hidden aura can reappear on a
        // later refresh.
        _auraStates[ownerPeerId] = new AuraPresentationState(enabled, radius);
        ApplyAuraState(ownerPeerId);
    }

    public void SetOrbitState(
        long ownerPeerId,
        bool enabled,
        int bladeCount,
        float orbitRadius,
        float bladeRadius,
        float angularSpeedRadiansPerSecond,
        float phase)
    {
        _orbitStates[ownerPeerId] = new OrbitPresentationState(
            enabled,
            bladeCount,
            orbitRadius,
            bladeRadius,
            angularSpeedRadiansPerSecond,
            phase);
        ApplyOrbitState(ownerPeerId);
    }

    public void SpawnXpOrb(int xpOrbId, Vector2 position, int value)
    {
        // Reusing an id replaces the old orb node rather than leaving a second one behind.
        RemoveXpOrb(xpOrbId);
        var orb = new XpOrbVisual
        {
            Name = $"XpOrb_{xpOrbId}",
        };
        orb.Configure(position, value);
        AddChild(orb);
        _xpOrbs[xpOrbId] = orb;
    }

    public void RemoveXpOrb(int xpOrbId)
    {
        if (!_xpOrbs.Remove(xpOrbId, out var orb)) return;
        orb.QueueFree();
    }

    public void RemovePlayer(long peerId)
    {
        if (_avatars.Remove(peerId, out var avatar))
        {
            avatar.QueueFree();
        }

        // Drops every cached state for the peer so a later join with the same id starts fresh,
        // then frees any aura and orbit nodes.
        _lifeStates.Remove(peerId);
        _reviveProgress.Remove(peerId);
        _auraStates.Remove(peerId);
        _orbitStates.Remove(peerId);
        RemoveAura(peerId);
        RemoveOrbit(peerId);
    }

    public void ResetWorld()
    {
        foreach (var avatar in _avatars.Values) avatar.QueueFree();
        foreach (var enemy in _enemies.Values) enemy.QueueFree();
        foreach (var projectile in _projectiles.Values) projectile.QueueFree();
        foreach (var orb in _xpOrbs.Values) orb.QueueFree();
        foreach (var aura in _auras.Values) aura.QueueFree();
        foreach (var orbit in _orbits.Values) orbit.QueueFree();
        _avatars.Clear();
        _enemies.Clear();
        _projectiles.Clear();
        _hiddenProjectileIds.Clear();
        _xpOrbs.Clear();
        _auras.Clear();
        _orbits.Clear();
        _auraStates.Clear();
        _orbitStates.Clear();
        _lifeStates.Clear();
        _reviveProgress.Clear();
        // With the local id back at zero, the camera stops following until SetLocalPeer is called
        // again; the effects subscription is kept.
        _localPeerId = 0;
        _simulationPaused = false;
        _camera.Position = Vector2.Zero;
    }

    public override void _Process(double delta)
    {
        // The camera is set to the avatar's position each frame; the camera's own position
        // smoothing eases the movement.
        if (_localPeerId != 0 && _avatars.TryGetValue(_localPeerId, out var localAvatar))
        {
            _camera.Position = localAvatar.Position;
        }

        // Persistent effects are moved to their owner's avatar every frame because they are
        // siblings of the avatar, not its children.
        foreach (var peerId in _auras.Keys)
        {
            UpdatePersistentEffectPosition(peerId);
        }

        foreach (var peerId in _orbits.Keys)
        {
            UpdatePersistentEffectPosition(peerId);
        }
    }

    public override void _Draw()
    {
        // The arena is centred on the origin, so its rectangle spans from minus to plus each half
        // extent.
        const float halfWidth = PlayerMovementRules.ArenaHalfWidth;
        const float halfHeight = PlayerMovementRules.ArenaHalfHeight;
        var arena = new Vector2(halfWidth * 2f, halfHeight * 2f);
        var origin = new Vector2(-halfWidth, -halfHeight);
        var rect = new Rect2(origin, arena);
        DrawRect(rect, new Color(0.07f, 0.09f, 0.12f, 1f), true);

        var grid = new Color(0.16f, 0.19f, 0.24f, 1f);
        // Grid lines start at the left edge every 200 units; with a half width of 500 they would
        // fall at -500, -300, -100, 100, 300 and 500.
        for (var x = -halfWidth; x <= halfWidth; x += 200f)
        {
            DrawLine(new Vector2(x, -halfHeight), new Vector2(x, halfHeight), grid, 1f);
        }

        for (var y = -halfHeight; y <= halfHeight; y += 200f)
        {
            DrawLine(new Vector2(-halfWidth, y), new Vector2(halfWidth, y), grid, 1f);
        }

        // The border is an unfilled 5-wide rectangle drawn last, so it sits over the grid lines at
        // the edges.
        DrawRect(rect, new Color(0.38f, 0.68f, 1f, 1f), false, 5f);
    }

    public override void _ExitTree()
    {
        // Unhooks from the service so its Changed event no longer calls into this node after it
        // leaves the tree.
        if (_effects is not null)
        {
            _effects.Changed -= OnEffectSettingsChanged;
            _effects = null;
        }
    }

    private PlayerAvatar GetOrCreateAvatar(long peerId, Vector2 initialPosition)
    {
        if (_avatars.TryGetValue(peerId, out var avatar)) return avatar;
        avatar = new PlayerAvatar
        {
            Name = $"Player_{peerId}",
            ProcessMode = _simulationPaused ? ProcessModeEnum.Disabled : ProcessModeEnum.Inherit,
        };
        // Whether the new avatar is local comes from the current _localPeerId, then cached life
        // state and revive progress are replayed onto it.
        avatar.Configure(peerId == _localPeerId, initialPosition);
        if (_lifeStates.TryGetValue(peerId, out var lifeState))
        {
            avatar.SetLifeState(lifeState);
        }
        if (_reviveProgress.TryGetValue(peerId, out var reviveProgress))
        {
            avatar.SetReviveProgress(reviveProgress);
        }

        AddChild(avatar);
        _avatars.Add(peerId, avatar);
        return avatar;
    }

    private EffectPresentationDecision ResolveEffect(long ownerPeerId)
    {
        // With no service configured, every effect is shown at full opacity and full quality.
        return _effects?.Resolve(ownerPeerId, _localPeerId)
            ?? new EffectPresentationDecision(true, 1f, EffectQuality.Full);
    }

    private void OnEffectSettingsChanged()
    {
        RefreshPersistentEffects();
    }

    private void RefreshPersistentEffects()
    {
        // Iterates over a copy of the keys, so the dictionary can change during the loop without
        // breaking enumeration.
        foreach (var peerId in _auraStates.Keys.ToArray())
        {
            ApplyAuraState(peerId);
        }

        foreach (var peerId in _orbitStates.Keys.ToArray())
        {
            ApplyOrbitState(peerId);
        }
    }

    private void ApplyAuraState(long ownerPeerId)
    {
        // A missing or disabled state removes any existing node, so disabling an aura frees it
        // instead of hiding it.
        if (!_auraStates.TryGetValue(ownerPeerId, out var state) || !state.Enabled)
        {
            RemoveAura(ownerPeerId);
            return;
        }

        var effect = ResolveEffect(ownerPeerId);
        if (!effect.Visible)
        {
            RemoveAura(ownerPeerId);
            return;
        }

        // An existing node is reused, and Configure runs on every call so radius, opacity and
        // quality changes take effect.
        if (!_auras.TryGetValue(ownerPeerId, out var aura))
        {
            aura = new AuraVisual
            {
                Name = $"Aura_{ownerPeerId}",
                ProcessMode = _simulationPaused ? ProcessModeEnum.Disabled : ProcessModeEnum.Inherit,
            };
            AddChild(aura);
            _auras[ownerPeerId] = aura;
        }

        aura.Configure(
            state.Radius,
            effect.Opacity,
            effect.Quality == EffectQuality.Simplified);
        // Places the node on its owner right away instead of waiting for the next _Process;
        // without an avatar the node keeps its default position.
        UpdatePersistentEffectPosition(ownerPeerId);
    }

    private void ApplyOrbitState(long ownerPeerId)
    {
        if (!_orbitStates.TryGetValue(ownerPeerId, out var state) || !state.Enabled)
        {
            RemoveOrbit(ownerPeerId);
            return;
        }

        // Orbits go through the same visibility check as auras, so a hidden owner's blades are
        // freed rather than drawn at zero opacity.
        var effect = ResolveEffect(ownerPeerId);
        if (!effect.Visible)
        {
            RemoveOrbit(ownerPeerId);
            return;
        }

        if (!_orbits.TryGetValue(ownerPeerId, out var orbit))
        {
            orbit = new OrbitingBladesVisual
            {
                Name = $"Orbit_{ownerPeerId}",
                ProcessMode = _simulationPaused ? ProcessModeEnum.Disabled : ProcessModeEnum.Inherit,
            };
            AddChild(orbit);
            _orbits[ownerPeerId] = orbit;
        }

        orbit.Configure(
            state.BladeCount,
            state.OrbitRadius,
            state.BladeRadius,
            state.AngularSpeedRadiansPerSecond,
            state.Phase,
            effect.Opacity,
            effect.Quality == EffectQuality.Simplified);
        UpdatePersistentEffectPosition(ownerPeerId);
    }

    private void UpdatePersistentEffectPosition(long peerId)
    {
        // Without an avatar for the peer nothing moves, so effects wait for that player's first
        // position.
        if (!_avatars.TryGetValue(peerId, out var avatar)) return;
        if (_auras.TryGetValue(peerId, out var aura))
        {
            aura.Position = avatar.Position;
        }

        if (_orbits.TryGetValue(peerId, out var orbit))
        {
            orbit.Position = avatar.Position;
        }
    }

    private void RemoveAura(long peerId)
    {
        if (_auras.Remove(peerId, out var aura))
        {
            aura.QueueFree();
        }
    }

    private void RemoveOrbit(long peerId)
    {
        if (_orbits.Remove(peerId, out var orbit))
        {
            orbit.QueueFree();
        }
    }

    /// <summary>
    /// Value records holding the last requested settings, replayed onto nodes by ApplyAuraState and
    /// ApplyOrbitState.
    /// </summary>
    private readonly record struct AuraPresentationState(bool Enabled, float Radius);

    private readonly record struct OrbitPresentationState(
        bool Enabled,
        int BladeCount,
        float OrbitRadius,
        float BladeRadius,
        float AngularSpeedRadiansPerSecond,
        float Phase);
}
