/*
 * Checks the pure game rules of the Core library with fixed inputs and no scene tree. The areas
 * covered are combat, weapon stats and targeting, builds and level-up offers, team XP, movement,
 * health and revive, match end, peer sessions, the shell and account state machines, settings and
 * server options. The assembly-wide attribute below turns off parallel runs for every test class
 * in the assembly. The scene-tree tests need this because they change environment variables, the
 * OS command line and the window mode, all of which are shared by the whole process.
 */
using System.Numerics;
using CoopSurvivors.Core.Auth;
using CoopSurvivors.Core.Combat;
using CoopSurvivors.Core.Combat.Weapons;
using CoopSurvivors.Core.Items;
using CoopSurvivors.Core.Movement;
using CoopSurvivors.Core.Players;
using CoopSurvivors.Core.Progression;
using CoopSurvivors.Core.Runtime;
using CoopSurvivors.Core.Sessions;
using CoopSurvivors.Core.Settings;
using CoopSurvivors.Core.Shell;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoopSurvivors.Tests;

public class CoreRulesTests
{
    [Fact]
    public void Combat_targets_the_nearest_enemy_in_range_and_damage_never_heals()
    {
        var enemies = new Dictionary<int, Vector2> { [1] = new(300, 0), [2] = new(100, 0), [3] = new(0, 950) };

        // Enemy 2 at distance 100 beats enemy 1 at 300. Enemy 3 at 950 is outside the 900 range.
        // With range 50 no enemy is left, giving null.
        Assert.Equal(2, CombatRules.FindNearestEnemyId(Vector2.Zero, enemies, 900f));
        Assert.Null(CombatRules.FindNearestEnemyId(Vector2.Zero, enemies, 50f));
        // Damage of -2 leaves 3 HP at 3 instead of healing, and 5 damage on 1 HP stops at 0.
        Assert.Equal(3, CombatRules.ApplyDamage(3, -2));
        Assert.Equal(0, CombatRules.ApplyDamage(1, 5));
        // Centres 28 apart count as a hit with the radius argument 8.
        Assert.True(CombatRules.ProjectileHitsEnemy(new Vector2(28, 0), Vector2.Zero, 8f));
    }

    [Fact]
    public void Weapon_stats_scale_with_level_and_passives()
    {
        var build = new PlayerBuild(ItemCatalog.All,
        [
            new BuildItemState(ItemId.Fireball, 3),
            new BuildItemState(ItemId.Whip, 3),
            new BuildItemState(ItemId.Lightning, 5),
            new BuildItemState(ItemId.Might, 5),
            new BuildItemState(ItemId.Cooldown, 5),
        ]);

        var fireball = WeaponStatsCalculator.CalculateFireball(build);
        Assert.Equal(5, fireball.Damage);
        // The expected cooldown is written as a product and compared to four decimal places, since
        // float arithmetic may not match it exactly.
        Assert.Equal(0.75f * 0.6f, fireball.CooldownSeconds, 4);
        var whip = WeaponStatsCalculator.CalculateWhip(build);
        Assert.True(whip.HasOppositeFollowUp);
        Assert.Equal(0.12f, whip.FollowUpDelaySeconds);
        Assert.Equal(3, WeaponStatsCalculator.CalculateLightning(build).MaxTargets);
        // Holy Aura is absent from this build, and asking for its stats throws.
        Assert.Throws<InvalidOperationException>(() => WeaponStatsCalculator.CalculateHolyAura(build));
    }

    [Fact]
    public void Weapon_targeting_chains_lightning_and_aims_the_whip()
    {
        var enemies = new Dictionary<int, Vector2> { [1] = new(100, 0), [2] = new(250, 0), [3] = new(600, 0), [4] = new(-100, 0) };

        // Enemy 1 at x=100 comes first. From there enemy 2 is 150 away and enemy 4 is 200 away, so
        // enemy 2 follows. From x=250, enemies 3 and 4 are both 350 away, beyond the 220 hop, so
        // the chain stops at two despite the limit of three.
        Assert.Equal([1, 2], WeaponTargetingRules.BuildLightningChain(Vector2.Zero, enemies, 800f, 220f, 3));
        // Facing +X with reach 300, enemies 1 and 2 are inside the sector. Enemy 3 is too far and
        // enemy 4 is behind.
        Assert.Equal([1, 2], WeaponTargetingRules.FindEnemiesInWhipSector(Vector2.Zero, Vector2.UnitX, enemies, 300f, 0.5f));
        // +X covers two enemies while -X covers only enemy 4, so +X is the best whip direction.
        Assert.Equal(Vector2.UnitX, WeaponTargetingRules.FindBestWhipDirection(Vector2.Zero, enemies, 300f, 0.5f));
        // An enemy already in the projectile's hit set can't be hit again.
        Assert.False(WeaponTargetingRules.CanProjectileHit(1, new HashSet<int> { 1 }, 3));
        // Two overlapping auras give the larger slow, 0.15, not their sum of 0.25.
        Assert.Equal(0.15f, HolyAuraRules.GetStrongestSlowFraction(Vector2.Zero, [new(Vector2.Zero, 10f, 0.1f), new(Vector2.Zero, 10f, 0.15f)]));
    }

    [Fact]
    public void Builds_level_items_up_to_their_cap_and_offers_only_acquirable_items()
    {
        var build = PlayerBuild.CreateStarter();
        // Four acquisitions succeed and the next is refused at the cap. This fits a starter build
        // that holds Fireball at level 1.
        for (var level = 2; level <= 5; level++)
        {
            Assert.True(build.TryAcquire(ItemId.Fireball));
        }

        Assert.False(build.TryAcquire(ItemId.Fireball));
        // Seed 7 makes the offer repeatable. Three distinct items are drawn, and the capped
        // Fireball is not among them.
        var offer = LevelUpOfferGenerator.Generate(build, new SystemRandomSource(7), 3);
        Assert.Equal(3, offer.Distinct().Count());
        Assert.DoesNotContain(ItemId.Fireball, offer);
        Assert.Throws<ArgumentException>(() => new PlayerBuild(ItemCatalog.All, [new BuildItemState(ItemId.None, 1)]));

        var selection = new LevelUpSelectionState();
        selection.Register(1, offer);
        // Peer 2 has an empty offer and never picks, yet the selection completes after peer 1's
        // single pick.
        selection.Register(2, []);
        Assert.False(selection.IsComplete);
        // Fireball is not in the offer, so picking it fails. The real pick then succeeds once, and
        // a second pick by the same peer is refused.
        Assert.False(selection.TrySelect(1, ItemId.Fireball));
        Assert.True(selection.TrySelect(1, offer[0]));
        Assert.False(selection.TrySelect(1, offer[1]));
        Assert.True(selection.IsComplete);
    }

    [Fact]
    public void Team_xp_gains_at_most_one_level_per_pickup()
    {
        // Gaining 10 XP at level 1 gives level 2 with 7 left over, exactly the 7 that level 3
        // requires, yet no second level is granted.
        Assert.Equal(new TeamProgressionResult(2, 7, true), ProgressionRules.ApplyXp(1, 0, 10));
        // At level 1 with 1 XP, gaining one more gives 2 XP and no new level.
        Assert.Equal(new TeamProgressionResult(1, 2, false), ProgressionRules.ApplyXp(1, 1, 1));
        Assert.Equal(7, ProgressionRules.RequiredXpForLevel(3));
    }

    [Fact]
    public void Movement_caps_diagonals_and_keeps_players_and_walkers_in_the_arena()
    {
        // Direction (1,1) is scaled to unit length, so the step moves the full 100 rather than
        // about 141.
        var diagonal = PlayerMovementRules.Step(Vector2.Zero, new Vector2(1, 1), 1f, 100f);
        Assert.Equal(100f, diagonal.Length(), 3);
        // Unbounded, speed 400 along (1,-1) would move about 283 on each axis. The result stops at
        // x 1176 and y -676 instead.
        Assert.Equal(new Vector2(1176, -676), PlayerMovementRules.Step(new Vector2(1170, -670), new Vector2(1, -1), 1f, 400f));
        var walker = CoopSurvivors.Core.Enemies.EnemyMovementRules.StepTowardNearest(Vector2.Zero, [new(-500, 0), new(100, 0)], 0.5f, 0.5f);
        // The walker heads for the nearer player at x=100, not the one at x=-500.
        Assert.Equal(new Vector2(23, 0), walker);
    }

    [Fact]
    public void Health_and_revive_rules_protect_hp_bounds()
    {
        // Raising max HP from 100 to 120 raises current HP by the same 20, from 80 to 100.
        Assert.Equal(new PlayerHealthAdjustment(100, 120), PlayerHealthRules.ApplyMaxHpChange(80, 100, 120));
        // A downed player at 0 HP stays at 0 even though the max still changes.
        Assert.Equal(new PlayerHealthAdjustment(0, 120), PlayerHealthRules.ApplyMaxHpChange(0, 100, 120, PlayerLifeState.Downed));
        Assert.False(PlayerHealthRules.CanTakeDamage(1.0, 1.5));
        // Centres 44 apart with radii 24 and 20 touch exactly, and touching counts as contact.
        Assert.True(PlayerHealthRules.IsContact(Vector2.Zero, 24f, new Vector2(44, 0), 20f));
        // With no reviver in range, progress stays at 3.0 and is neither reset nor advanced.
        Assert.Equal(3.0, ReviveRules.AccumulateProgress(3.0, 1.0, reviverInRange: false));
        // Progress 4.5 advanced by 1.0 with a reviver in range counts as a complete revive.
        Assert.True(ReviveRules.IsComplete(ReviveRules.AccumulateProgress(4.5, 1.0, reviverInRange: true)));
        // A revived player comes back with 30 HP out of a 100 max.
        Assert.Equal(30, ReviveRules.CalculateReviveHp(100));
        Assert.Equal(200, PlayerStatsCalculator.GetMaxHp(new PlayerBuild(ItemCatalog.All, [new BuildItemState(ItemId.MaxHp, 5)])));
    }

    [Fact]
    public void Match_ends_when_nobody_is_left_standing()
    {
        Assert.True(MatchLifecycleRules.ShouldDefeatOnFatalHit(1, 0));
        Assert.False(MatchLifecycleRules.ShouldDefeatOnFatalHit(2, 1));
        // The two disconnect cases differ only in the second count: 1 leads to defeat and 0 does
        // not.
        Assert.True(MatchLifecycleRules.ShouldDefeatAfterDisconnect(0, 1));
        Assert.False(MatchLifecycleRules.ShouldDefeatAfterDisconnect(0, 0));
    }

    [Fact]
    public void Session_registry_binds_a_game_profile_to_one_peer()
    {
        var registry = new PlayerSessionRegistry();
        var profile = Guid.NewGuid();
        // A newly registered peer is unauthenticated until a profile is bound to it.
        Assert.False(registry.Register(10).IsAuthenticated);
        registry.Register(11);

        Assert.True(registry.TryAuthenticate(10, profile, out var session));
        Assert.True(session!.IsAuthenticated);
        // A profile already bound to peer 10 can't also be bound to peer 11. Peer 12 was never
        // registered and can't authenticate at all.
        Assert.False(registry.TryAuthenticate(11, profile, out _));
        Assert.False(registry.TryAuthenticate(12, Guid.NewGuid(), out _));
        // Registering the same peer id a second time throws.
        Assert.Throws<InvalidOperationException>(() => registry.Register(10));
    }

    [Fact]
    public void Shell_returns_failed_connections_to_the_menu_they_began_from()
    {
        var shell = new ShellStateMachine();
        shell.AuthenticationSucceeded();
        shell.BeginConnection(ConnectionOrigin.Solo);
        // A failed solo connection returns to the main menu, where it began.
        shell.ConnectionFailed();
        Assert.Equal(ShellState.MainMenu, shell.State);

        shell.OpenMultiplayer();
        // Solo can't begin from the multiplayer menu, while Direct can.
        Assert.Throws<InvalidOperationException>(() => shell.BeginConnection(ConnectionOrigin.Solo));
        shell.BeginConnection(ConnectionOrigin.Direct);
        shell.ConnectionFailed();
        Assert.Equal(ShellState.MultiplayerMenu, shell.State);

        shell.BeginConnection(ConnectionOrigin.Online);
        shell.ConnectionSucceeded();
        shell.OpenPause();
        shell.OpenSettings();
        // Settings opened from pause close back to pause, not to the main menu.
        shell.CloseSettings();
        Assert.Equal(ShellState.PauseMenu, shell.State);
        shell.ReturnToMainMenuFromSession();
        Assert.Equal(ShellState.MainMenu, shell.State);
    }

    [Fact]
    public void Account_sign_in_recovers_only_through_retry()
    {
        var account = new AccountAuthStateMachine();
        account.BeginDeviceLogin();
        account.AuthenticationFailed();
        // After a failure the login can't begin again directly; Retry is the way back.
        Assert.Throws<InvalidOperationException>(() => account.BeginDeviceLogin());
        account.Retry();
        account.AuthenticationSucceeded();
        Assert.Equal(AccountAuthState.Authenticated, account.State);
        // Retry is refused once authenticated.
        Assert.Throws<InvalidOperationException>(() => account.Retry());
    }

    [Fact]
    public void Settings_round_trip_normalized_and_effects_follow_owner_and_ally_settings()
    {
        var settings = AppSettings.Default with { MasterVolumePercent = 150, ResolutionWidth = 500, AllyEffectQuality = EffectQuality.Simplified };
        // The appended music entry with value x has no effect: the result equals the normalized
        // settings.
        var restored = AppSettingsMap.FromEntries(AppSettingsMap.ToEntries(settings).Append(new SettingsEntry("audio", "music_percent", "x")));
        Assert.Equal(settings.Normalize(), restored);
        // Volume 150 clamps to 100, and width 500 is replaced by 1280.
        Assert.Equal(100, restored.MasterVolumePercent);
        Assert.Equal(1280, restored.ResolutionWidth);

        // When the two ids differ, the effect follows the ally settings: visible, with factor 0.6,
        // at Simplified quality. Equal ids give Full quality, and ally quality Off hides an ally's
        // effect.
        Assert.Equal(new EffectPresentationDecision(true, 0.6f, EffectQuality.Simplified), EffectPresentationPolicy.Resolve(restored, 2, 1));
        Assert.Equal(EffectQuality.Full, EffectPresentationPolicy.Resolve(restored, 1, 1).Quality);
        Assert.False(EffectPresentationPolicy.Resolve(restored with { AllyEffectQuality = EffectQuality.Off }, 2, 1).Visible);
    }

    [Fact]
    public void Server_options_parse_ports_and_reject_bad_ones()
    {
        Assert.True(ServerRuntimeOptions.TryParse(["--server", "--local-solo", "--port", "9000"], 7777, out var solo, out _));
        Assert.Equal(new ServerRuntimeOptions(9000, true), solo);
        // Local solo mode limits the server to one client.
        Assert.Equal(1, solo.MaxClients);
        Assert.False(ServerRuntimeOptions.TryParse(["--port", "0"], 7777, out _, out var error));
        Assert.Equal("Port must be between 1 and 65535.", error);
        // --port with no value after it also fails.
        Assert.False(ServerRuntimeOptions.TryParse(["--port"], 7777, out _, out _));
        // The server arguments follow the "--" separator, after the engine's own --headless.
        Assert.Equal(["--headless", "--", "--server", "--local-solo", "--port", "9000"], LocalServerLaunchArguments.Build(false, "/game", 9000));
        Assert.True(LocalSoloPauseRules.TryApply(false, true, true, 1, true, out var paused) && paused);
        Assert.False(LocalSoloPauseRules.TryApply(false, true, false, 1, true, out _));
    }
}
