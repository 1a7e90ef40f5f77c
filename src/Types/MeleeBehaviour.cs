/*
 * Melee hits at most one enemy: the closest damageable hellmet on foot within Range and within
 * ConeDegrees of the attacker's facing. Scaled damage is applied directly, without falloff, and a
 * MeleeEvent is queued whether anything was hit or not.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events;
using Elbevo.Core.ECS.Extensions;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

namespace Elbevo.Core.ECS.Types;

public sealed class MeleeBehaviour : WeaponBehaviour
{
    private const float DegreesToRadians = 0.017453292f;

    public MeleeBehaviour(byte damage, float range, float coneDegrees)
    {
        Damage = damage;
        Range = range;
        ConeDegrees = coneDegrees;
    }

    public byte Damage { get; }
    public float Range { get; }
    public float ConeDegrees { get; }

    public override void Shoot(World world, ref ElbeVotate hellmet, AttackEvent attackEvent)
    {
        Vector3 direction = Vector3Extensions.RotateY(Vector3Extensions.Forward, hellmet._yaw);
        byte targetId = 0;
        float bestDistanceSquared = float.MaxValue;

        // The dot product of facing and target direction must be at least cos(ConeDegrees), so a
        // candidate may be up to ConeDegrees off the facing; for the 45-degree bare-hand entry
        // that threshold is about 0.707.
        float cosConeHalfAngle = MathF.Cos(ConeDegrees * DegreesToRadians);
        float rangeSquared = Range * Range;
        int scaledDamage = world.ScaleDamage(Damage, hellmet._isSuper);

        for (int i = 0; i < world._hellmetCount; i++)
        {
            ElbeVotate candidate = world._elbevo[i];

            if (candidate._id == hellmet._id || candidate._vehicleId != 0) continue;
            if (!world.CanDamage(hellmet._baseId, candidate._baseId)) continue;

            Vector3 toCandidate = candidate._position - hellmet._position;
            float distanceSquared = toCandidate.LengthSquared();

            // Candidates at practically the same position are skipped, since normalizing a
            // near-zero offset has no usable direction.
            if (distanceSquared < 0.0001f) continue; // Zu nah

            Vector3 toCandidateNormalized = Vector3Extensions.Normalized(toCandidate);
            if (Vector3.Dot(direction, toCandidateNormalized) < cosConeHalfAngle) continue;
            // Range is checked on the full 3D distance, unlike the tower's ground-plane range.
            if (distanceSquared > rangeSquared) continue;

            if (distanceSquared < bestDistanceSquared)
            {
                bestDistanceSquared = distanceSquared;
                targetId = candidate._id;
            }
        }

        if (targetId != 0)
        {
            int targetIndex = world.GetHellmetById(targetId, out ElbeVotate target);

            // Damage at or above health kills the target, credited to the attacker. Otherwise
            // health is reduced, stored back, and a combat alarm is raised.
            if (target._health <= scaledDamage)
            {
                world.KillHellmet(hellmet._id, target);
            }

            else
            {
                target._health -= (byte)scaledDamage;
                world._elbevo[targetIndex] = target;
                world.RaiseCombatAlarm(target._baseId, hellmet._baseId);
            }
        }

        world._meleeEvents.Add(new MeleeEvent() { _hellmetId = attackEvent._hellmetId, _ownerId = attackEvent._playerId });
    }
}
