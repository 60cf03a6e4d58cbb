/*
 * Immutable record of a circular area, given by center and radius, plus a slow fraction.
 */
using System.Numerics;

namespace CoopSurvivors.Core.Combat.Weapons;

public sealed record AuraInfluence(
    Vector2 Center,
    float Radius,
    float SlowFraction);
