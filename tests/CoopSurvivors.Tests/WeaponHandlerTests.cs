/*
 * Exercises the fireball, lightning and holy aura weapon handlers by calling their Update with a
 * context whose callbacks record damage, projectile, chain and aura requests into the test's
 * lists. Each test sets up a build and enemy positions keyed by id, runs one or more updates, then
 * asserts on what was recorded.
 */
using System.Numerics;
using CoopSurvivors.Core.Combat.Weapons;
using CoopSurvivors.Core.Items;
using VampireLike.Networking.Weapons;
using Xunit;

namespace CoopSurvivors.Tests;

public class WeaponHandlerTests
{
    /// <summary>
    /// xUnit creates a new class instance per test, so these recording lists start empty in every
    /// test.
    /// </summary>
    private readonly List<(int EnemyId, int Damage)> _damage = [];
    private readonly List<ProjectileSpawnRequest> _projectiles = [];
    private readonly List<LightningChainRequest> _chains = [];
    private readonly List<AuraStateRequest> _auras = [];

    [Fact]
    public void Fireball_shoots_the_nearest_enemy_once_per_cooldown()
    {
        var handler = new FireballWeaponHandler();
        var runtime = new WeaponRuntimeState();
        var context = Context(PlayerBuild.CreateStarter(), new() { [1] = new(0, 500), [2] = new(300, 0) });

        handler.Update(context, runtime, 0.016f);
        // The second frame must not fire again, because the first shot started the cooldown.
        handler.Update(context, runtime, 0.016f);

        var shot = Assert.Single(_projectiles);
        Assert.Equal(ItemId.Fireball, shot.WeaponId);
        // Enemy 2 at distance 300 is nearer than enemy 1 at 500, so the shot travels along +x.
        Assert.Equal(new Vector2(720f, 0f), shot.Velocity);
        Assert.Equal(1, shot.Damage);
        Assert.Equal(0.75f - 0.016f, runtime.CooldownRemainingSeconds, 4);
    }

    [Fact]
    public void Lightning_damages_every_link_and_emits_the_chain_from_its_owner()
    {
        var build = new PlayerBuild(ItemCatalog.All, [new BuildItemState(ItemId.Lightning, 3)]);
        var context = Context(build, new() { [1] = new(200, 0), [2] = new(350, 0), [3] = new(-900, 0) });

        new LightningWeaponHandler().Update(context, new WeaponRuntimeState(), 0.016f);

        // Enemy 3 at -900 receives no damage; each of the two hit links takes 3 at level 3.
        Assert.Equal([(1, 3), (2, 3)], _damage);
        Assert.Equal([Vector2.Zero, new Vector2(200, 0), new Vector2(350, 0)], Assert.Single(_chains).Points);
    }

    [Fact]
    public void Holy_aura_ticks_on_enemies_inside_its_radius_and_announces_each_level_once()
    {
        var build = new PlayerBuild(ItemCatalog.All, [new BuildItemState(ItemId.HolyAura, 1)]);
        var handler = new HolyAuraWeaponHandler();
        var runtime = new WeaponRuntimeState();
        var context = Context(build, new() { [1] = new(100, 0), [2] = new(0, 200) });

        handler.Update(context, runtime, 0.016f);
        handler.Update(context, runtime, 0.016f);
        build.TryAcquire(ItemId.HolyAura);
        handler.Update(context, runtime, 0.75f);

        // Only enemy 1 (distance 100) lies inside the 110 radius; enemy 2 at 200 never takes
        // damage.
        Assert.Equal([(1, 1), (1, 1)], _damage);
        Assert.Equal([new AuraStateRequest(7, 110f, true), new AuraStateRequest(7, 121f, true)], _auras);
    }

    /// <summary>
    /// Player id 7 stands at the origin; callbacks the tests don't inspect are no-ops.
    /// </summary>
    private ServerWeaponUpdateContext Context(PlayerBuild build, Dictionary<int, Vector2> enemies) =>
        new(7, Vector2.Zero, build, enemies, 0,
            (enemyId, damage) => _damage.Add((enemyId, damage)),
            _projectiles.Add,
            _ => { },
            _chains.Add,
            _auras.Add,
            _ => { });
}
