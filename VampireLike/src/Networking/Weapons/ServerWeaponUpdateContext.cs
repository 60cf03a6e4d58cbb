/*
 * Immutable records that give a server-side weapon update its inputs and callbacks, and describe a
 * projectile to spawn.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using CoopSurvivors.Core.Items;

namespace VampireLike.Networking.Weapons;

/// <summary>
/// Weapon logic reads the owner, build, enemy positions and time from here, and reports its effects
/// by invoking the delegate members.
/// </summary>
internal sealed record ServerWeaponUpdateContext(
    long OwnerPeerId,
    Vector2 OwnerPosition,
    PlayerBuild Build,
    IReadOnlyDictionary<int, Vector2> EnemyPositions,
    double CombatTimeSeconds,
    Action<int, int> DamageEnemy,
    Action<ProjectileSpawnRequest> SpawnProjectile,
    Action<WhipSwingRequest> EmitWhipSwing,
    Action<LightningChainRequest> EmitLightning,
    Action<AuraStateRequest> EmitAuraState,
    Action<OrbitStateRequest> EmitOrbitState);

/// <summary>
/// The value passed to SpawnProjectile.
/// </summary>
internal sealed record ProjectileSpawnRequest(
    ItemId WeaponId,
    long OwnerPeerId,
    Vector2 Position,
    Vector2 Velocity,
    float LifetimeSeconds,
    int Damage,
    float Radius,
    int PierceCount);
