/*
 * Towers fire on their own. Each call walks all towers, skips those still cooling down or without
 * a target, and queues a tower-owned rocket spawn aimed at the nearest visible enemy. Range uses
 * only the ground-plane X/Z distance. Elbevo on foot and driven vehicles compete for one shared
 * best distance. The tower is held by ref, so setting _lastFireTick updates world._towers.
 */
using System.Numerics;
using Elbevo.Core.ECS.Utils;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events.SpawnEvents;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.ECS.Ai;

namespace Elbevo.Core.ECS.Systems;

public class TowerSystem : SimulationSystem
{
    public TowerSystem(int ticksPerSecond) : base(ticksPerSecond) {}

    /// <summary>
    /// Cooldown counted in world ticks. A tower that fired at tick 100 is skipped while tick is
    /// below 228 and may fire again at tick 228.
    /// </summary>
    private const int TowerFireCooldown = 128;
    private const float TowerRange = 7f;

    public override void HandleEvents(World world, float dt)
    {
        for (int i = 0; i < world._towerCount; i++)
        {
            ref TowerState tower = ref world._towers[i];

            if (tower._lastFireTick + TowerFireCooldown > world._tick) continue;
            if (!TryFindTarget(world, in tower, out Vector3 targetPosition)) continue;
            // Firing is skipped while at most one projectile slot is free. _lastFireTick stays
            // unchanged, so the tower tries again on the next call.
            if (world._projectileCount >= world._projectiles.Length - 1) continue;

            Vector3 origin = tower._position + Vector3.UnitY * 4.5f;
            Vector3 toTarget = targetPosition - origin;

            // A near-zero offset would make Vector3.Normalize return NaN components, so such shots
            // are dropped.
            if (toTarget.LengthSquared() < 0.000001f) continue;

            Vector3 velocity = Vector3.Normalize(toTarget) * 30f;

            world._spawnEvents.Add(new ProjectileSpawnEvent(origin, velocity, ProjectileType.Rocket, tower._ownerId, isSuper: false, isTowerBullet: true));
            tower._lastFireTick = world._tick;
        }
    }

    /// <summary>
    /// Returns the nearest non-allied target strictly inside TowerRange that has line of sight. The
    /// best distance starts at 7 squared (49), so a target at exactly 7 units is rejected. The
    /// written position is one unit above the target.
    /// </summary>
    private static bool TryFindTarget(World world, in TowerState tower, out Vector3 targetPosition)
    {
        targetPosition = Vector3.Zero;
        float bestDistanceSquared = TowerRange * TowerRange;
        bool found = false;

        Vector2 towerPosition2D = new Vector2(tower._position.X, tower._position.Z);

        for (int i = 0; i < world._hellmetCount; i++)
        {
            ElbeVotate hellmet = world._elbevo[i];

            if (world.AreAllied(hellmet._baseId, tower._ownerId)) continue;
            // Elbevo seated in a vehicle are skipped here; they can only be hit through their
            // vehicle in the loop below.
            if (hellmet._vehicleId != 0) continue;

            Vector2 hellmetPosition2D = new Vector2(hellmet._position.X, hellmet._position.Z);
            float distanceSquared = Vector2.DistanceSquared(towerPosition2D, hellmetPosition2D);

            if (distanceSquared >= bestDistanceSquared) continue;
            if (!AiStates.HasLineOfSight(world, tower._position, hellmetPosition2D)) continue;

            bestDistanceSquared = distanceSquared;
            targetPosition = hellmet._position + Vector3.UnitY;
            found = true;
        }

        // Vehicles compete with elbevo for the same best distance. Vehicles with no driver, or a
        // driver not found, are never targeted.
        for (int i = 0; i < world._vehicleCount; i++)
        {
            VehicleState vehicle = world._vehicles[i];

            if (vehicle._hellmetId == 0) continue;
            if (world.GetHellmetById(vehicle._hellmetId, out ElbeVotate driver) == -1) continue;
            if (world.AreAllied(driver._baseId, tower._ownerId)) continue;

            Vector2 vehiclePosition2D = new Vector2(vehicle._position.X, vehicle._position.Z);
            float distanceSquared = Vector2.DistanceSquared(towerPosition2D, vehiclePosition2D);

            if (distanceSquared >= bestDistanceSquared) continue;
            if (!AiStates.HasLineOfSight(world, tower._position, vehiclePosition2D)) continue;

            bestDistanceSquared = distanceSquared;
            targetPosition = vehicle._position + Vector3.UnitY;
            found = true;
        }

        return found;
    }
}
