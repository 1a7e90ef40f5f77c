/*
 * The shot is resolved in one pass. A cone search picks the nearest enemy hellmet on foot by true
 * distance, HitscanBehaviour.ApplyFalloff sets its damage, and the drawn ray is then clipped by
 * sampled terrain. Terrain only shortens the drawn ray and never blocks damage already applied.
 * Recoil pushes the shooter back through the ref parameter.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events;
using Elbevo.Core.ECS.Extensions;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

namespace Elbevo.Core.ECS.Types;

/// <summary>
/// Schrotflinte: trifft das naechste gegnerische Hellmet im Kegel vor dem Schuetzen und richtet dort
/// Schaden mit Abfall ueber die Entfernung an. Ein einzelnes HitScanEvent mit pelletCount Pellets
/// visualisiert den Schuss; Terrain im Weg verkuerzt den Strahl.
/// </summary>
public sealed class ShotgunBehaviour : WeaponBehaviour
{
    private const float HellmetFireHeight = 1f;
    private const float TerrainSampling = 0.1f;
    private const float DegreesToRadians = 0.017453292f;

    public ShotgunBehaviour(byte damage, float range, float falloffStart, float falloffEnd,
        float coneDegrees, float recoil, byte pelletCount = 6)
    {
        Damage = damage;
        Range = range;
        FalloffStart = falloffStart;
        FalloffEnd = falloffEnd;
        ConeDegrees = coneDegrees;
        Recoil = recoil;
        PelletCount = pelletCount;
    }

    public byte Damage { get; }
    public float Range { get; }
    public float FalloffStart { get; }
    public float FalloffEnd { get; }
    public float ConeDegrees { get; }
    public float Recoil { get; }
    public byte PelletCount { get; }

    public override void Shoot(World world, ref ElbeVotate hellmet, AttackEvent attackEvent)
    {
        Vector3 direction = Vector3Extensions.RotateY(Vector3Extensions.Forward, hellmet._yaw);

        // Ziel bestimmen: das naechste Hellmet im Kegel vor uns.
        byte targetId = 0;
        // Holds the real distance, not its square, because ApplyFalloff needs it below.
        float bestDistance = float.MaxValue;

        float cosConeHalfAngle = MathF.Cos(ConeDegrees * DegreesToRadians);
        float rangeSquared = Range * Range;

        for (int i = 0; i < world._hellmetCount; i++)
        {
            ElbeVotate candidate = world._elbevo[i];

            if (candidate._id == hellmet._id || candidate._vehicleId != 0) continue;
            if (!world.CanDamage(hellmet._baseId, candidate._baseId)) continue;

            Vector3 toCandidate = candidate._position - hellmet._position;
            float distanceSquared = toCandidate.LengthSquared();

            if (distanceSquared < 0.0001f) continue;
            // The cheap squared-range test runs before the square root. A candidate at exactly
            // Range passes; at 8.5, falloff with the catalog values then leaves 0 damage.
            if (distanceSquared > rangeSquared) continue;

            float distanceScalar = MathF.Sqrt(distanceSquared);
            Vector3 toCandidateNormalized = toCandidate / distanceScalar;
            // Same cone rule as MeleeBehaviour: the angle to the candidate may be at most
            // ConeDegrees, which is 30 for the catalog shotgun (cosine about 0.866).
            if (Vector3.Dot(direction, toCandidateNormalized) < cosConeHalfAngle) continue;

            if (distanceScalar < bestDistance)
            {
                bestDistance = distanceScalar;
                targetId = candidate._id;
            }
        }

        int scaledDamage = world.ScaleDamage(Damage, hellmet._isSuper);

        bool hitTarget = targetId != 0;
        Vector3 targetPosition = Vector3.Zero;
        if (hitTarget)
        {
            int targetIndex = world.GetHellmetById(targetId, out ElbeVotate target);
            // With a scaled damage of 20, falloff from 1 to 8.5 and a target at 4.75, the hit
            // deals 10.
            int effectiveDamage = HitscanBehaviour.ApplyFalloff(scaledDamage, FalloffStart, FalloffEnd, bestDistance);
            targetPosition = target._position;

            // Kill or reduce-and-store works as in MeleeBehaviour; a 0-damage hit on a living
            // target still raises the combat alarm.
            if (target._health <= effectiveDamage)
            {
                world.KillHellmet(hellmet._id, target);
            }
            else
            {
                target._health -= (byte)effectiveDamage;
                world._elbevo[targetIndex] = target;
                world.RaiseCombatAlarm(target._baseId, hellmet._baseId);
            }
        }

        Vector3 pelletOrigin = hellmet._position + Vector3.UnitY * HellmetFireHeight + Vector3.UnitY * 0.32f + direction;
        // On a hit, the drawn ray ends at the target's position measured from the pellet origin;
        // on a miss it spans the full Range.
        float visualLength = hitTarget ? Vector3.Distance(pelletOrigin, targetPosition) : Range;
        bool isSurfaceHit = false;
        if (TryFindTerrainHit(world, pelletOrigin, direction, visualLength, out float terrainDistance))
        {
            visualLength = terrainDistance;
            isSurfaceHit = true;
        }

        // _isHit is true for a target hit or a terrain hit. Terrain in front of a damaged target
        // still sets _isSurfaceHit and shortens the ray.
        world._hitScanEvents.Add(new HitScanEvent()
        {
            _origin = pelletOrigin,
            _direction = direction,
            _length = visualLength,
            _isHit = hitTarget | isSurfaceHit,
            _isSurfaceHit = isSurfaceHit,
            _ownerId = attackEvent._playerId,
            _pelletCount = PelletCount,
        });

        if (Recoil == 0f) return;

        hellmet._externalVelocity -= direction * Recoil;
    }

    /// <summary>
    /// Walks the ray in 0.1 steps, skipping samples outside the map, and returns the first distance
    /// where map height exceeds the origin height. Otherwise it sets distance to maxDistance and
    /// returns false.
    /// </summary>
    private static bool TryFindTerrainHit(World world, Vector3 origin, Vector3 direction, float maxDistance, out float distance)
    {
        for (float samplingLength = 0f; samplingLength < maxDistance; samplingLength += TerrainSampling)
        {
            Vector3 position = origin + direction * samplingLength;

            if (position.X < 0f || position.X > world._width || position.Z < 0f || position.Z > world._height) continue;
            if (world.GetMapHeight(position.X, position.Z) <= origin.Y) continue;

            distance = samplingLength;
            return true;
        }

        distance = maxDistance;
        return false;
    }
}
