/*
 * Keeps one mutable state object per weapon for a single player. The object is created on the
 * first request and reused afterward, so cooldowns, follow-up timing and orbit contact history
 * carry over between calls.
 */
using System;
using System.Collections.Generic;
using CoopSurvivors.Core.Items;

namespace CoopSurvivors.Core.Combat.Weapons;

/// <summary>
/// A player's private weapon state: cooldowns and scheduled follow-ups are
/// per-player, per-weapon.
/// </summary>
public sealed class PlayerWeaponRuntime
{
    private readonly Dictionary<ItemId, WeaponRuntimeState> _states = [];

    public IReadOnlyDictionary<ItemId, WeaponRuntimeState> States => _states;

    public WeaponRuntimeState GetOrCreate(ItemId weaponId)
    {
        // None, ids missing from the catalog and non-weapon items are rejected before the lookup,
        // so the dictionary only ever holds weapon ids.
        if (weaponId is ItemId.None || !ItemCatalog.ById.TryGetValue(weaponId, out var definition) || definition.Type is not ItemType.Weapon)
        {
            throw new ArgumentOutOfRangeException(nameof(weaponId), weaponId, "Runtime state requires a known weapon id.");
        }

        if (_states.TryGetValue(weaponId, out var existing))
        {
            return existing;
        }

        var created = new WeaponRuntimeState();
        _states.Add(weaponId, created);
        return created;
    }

    /// <summary>
    /// Unlike GetOrCreate, this does no validation and never creates an entry, and on false it
    /// leaves state null.
    /// </summary>
    public bool TryGet(ItemId weaponId, out WeaponRuntimeState state) => _states.TryGetValue(weaponId, out state!);
}

public sealed class WeaponRuntimeState
{
    public float CooldownRemainingSeconds { get; set; }
    public bool FollowUpPending { get; set; }
    public float FollowUpRemainingSeconds { get; set; }
    public System.Numerics.Vector2 FollowUpDirection { get; set; }
    public int LastReplicatedLevel { get; set; }

    public float OrbitPhase { get; set; }

    /// <summary>Contact history per orbiting blade and enemy.</summary>
    public Dictionary<(int BladeIndex, int EnemyId), double> OrbitLastHitAt { get; } = [];
}
