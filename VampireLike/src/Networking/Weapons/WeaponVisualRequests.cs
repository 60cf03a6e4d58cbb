/*
 * Four immutable value-equality records each pair an owner peer id with the parameters of one
 * weapon effect: a whip arc, a lightning point chain, an aura radius toggle, and orbiting blades.
 */
using System.Collections.Generic;
using System.Numerics;

namespace VampireLike.Networking.Weapons;

internal sealed record WhipSwingRequest(
    long OwnerPeerId,
    Vector2 Origin,
    Vector2 Direction,
    float Reach,
    float HalfAngleRadians);

internal sealed record LightningChainRequest(
    long OwnerPeerId,
    IReadOnlyList<Vector2> Points);

internal sealed record AuraStateRequest(
    long OwnerPeerId,
    float Radius,
    bool Enabled);

internal sealed record OrbitStateRequest(
    long OwnerPeerId,
    int BladeCount,
    float OrbitRadius,
    float AngularSpeedRadiansPerSecond,
    float BladeRadius,
    float Phase);
