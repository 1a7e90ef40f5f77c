/*
 * Checks every live projectile each tick and detonates it once its type's condition holds.
 * Grenades wait a fixed tick count. Rockets detonate after a shorter count, on leaving the map or
 * on reaching the terrain. A detonation queues the projectile's despawn and then applies radial
 * damage and a radial push within 6 units, working by ref on the world's buddy, vehicle and box
 * arrays. An unknown projectile type throws.
 */
using System;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events.DespawnEvents;
using Elbevo.Core.ECS.Extensions;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.ECS.Utils;

namespace Elbevo.Core.ECS.Systems;

public class ProjectileSystem : SimulationSystem
{
    public ProjectileSystem(int ticksPerSecond) : base(ticksPerSecond)
    {
    }

    public override void HandleEvents(World world, float dt)
    {
        for (int i = 0; i < world._projectileCount; i++)
        {
            var projectile = world._projectiles[i];
            switch (projectile._projectileType)
            {
                case ProjectileType.Granade:
                {
                    // Fires once world._tick is more than 96 past the prediction tick: a grenade
                    // from tick 100 detonates from tick 197.
                    if (projectile._predictionId._tick + 96 < world._tick)
                    {
                        world._despawnEvents.Add(new ProjectileDespawnEvent(projectile._id));
                        DoDamage(world, projectile._position, 13);
                        DoSplosion(world, projectile._position);
                    }
                }
                    break;
                case ProjectileType.Rocket:
                {
                    // Rockets last 32 ticks and also detonate when X leaves [0, width-1] or Z
                    // leaves [0, height-1].
                    if (projectile._predictionId._tick + 32 < world._tick || projectile._position.X < 0 || projectile._position.X > world._width - 1 || projectile._position.Z < 0 || projectile._position.Z > world._height - 1)
                    {
                        world._despawnEvents.Add(new ProjectileDespawnEvent(projectile._id));
                        DoDamage(world, projectile._position, 20);
                        DoSplosion(world, projectile._position);
                    }
                    else
                    {
                        var height = world.GetMapHeight(projectile._position.X, projectile._position.Z);

                        // The 1e-06 tolerance counts a rocket sitting exactly at ground height as
                        // a hit.
                        if (projectile._position.Y <= height + 1e-06f)
                        {
                            world._despawnEvents.Add(new ProjectileDespawnEvent(projectile._id));
                            DoDamage(world, projectile._position, 20);
                            DoSplosion(world, projectile._position);
                        }
                    }

                }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    /// <summary>
    /// Damage falls linearly from full at the centre to half at 6 units and is rounded. For
    /// example, 20 at distance 3 gives factor 0.75 and 15 damage. Buddies inside vehicles are
    /// skipped.
    /// </summary>
    private void DoDamage(World world, System.Numerics.Vector3 position, int damage)
    {
        for (int i = 0; i < world._buddyCount; i++)
        {
            ref var buddy = ref world._buddies[i];
            if (buddy._vehicleId != 0) continue;

            var distance = Vector3Extensions.GetDistance(buddy._position, position);
            if (distance >= 6f) continue;

            var factor = 1 - 0.5f * (distance/6f);
            byte damageOnPlayer = (byte) System.MathF.Round(damage * factor);

            if (damageOnPlayer <= 0) continue;

            // Lethal damage sets health to 0 and queues the buddy's despawn.
            if (buddy._health <= damageOnPlayer)
            {
                buddy._health = 0;
                world._despawnEvents.Add(new BuddyDespawnEvent(buddy._id));
            }
            else
            {
                buddy._health -= damageOnPlayer;
            }
        }

        // Vehicles are hit whatever their occupants; health may drop below zero, and a despawn is
        // queued whenever a hit leaves it at 0 or less.
        for (int i = 0; i < world._vehicleCount; i++)
        {
            ref var vehicle = ref world._vehicles[i];

            var distance = Vector3Extensions.GetDistance(vehicle._position, position);
            if (distance >= 6f) continue;

            var factor = 1 - 0.5f * (distance/6f);
            short damageOnVehicle= (short) System.MathF.Round(damage * factor);

            if (damageOnVehicle <= 0) continue;

            vehicle._health -= damageOnVehicle;

            if (vehicle._health <= 0)
            {
                world._despawnEvents.Add(new VehicleDespawnEvent(vehicle._id));
            }
        }
    }

    /// <summary>
    /// Push strength falls linearly from 1 at the centre to 0 at 6 units; the horizontal push
    /// points away from the centre, and an upward boost is added separately.
    /// </summary>
    private void DoSplosion(World world, System.Numerics.Vector3 position)
    {
        for (int i = 0; i < world._buddyCount; i++)
        {
            ref var buddy = ref world._buddies[i];
            if (buddy._vehicleId != 0) continue;

            var distance = Vector3Extensions.GetDistance(buddy._position, position);
            if (distance >= 6f) continue;

            var factor = (6f - distance) / 6f;

            var direction = buddy._position - position;
            direction.Y = 0;
            var dist = direction.Length();
            // A target straight above or below the centre has no horizontal direction, so it gets
            // only the upward boost instead of a division by zero.
            System.Numerics.Vector3 normalized = dist > 1e-06f ? direction / dist : System.Numerics.Vector3.Zero;

            // A buddy 3 units east gets factor 0.5, external velocity +(25,0,0) and linear
            // velocity +(0,7.5,0).
            buddy._externalVelocity += normalized * factor * 50f;
            buddy._linearVelocity += Vector3Extensions.Up * factor * 15f;
        }

        for (int i = 0; i < world._boxCount; i++)
        {
            ref var box = ref world._boxes[i];

            // Only Free or Single boxes are pushed.
            if (box._boxBuildType != BoxBuildType.Free && box._boxBuildType != BoxBuildType.Single) continue;

            var distance = Vector3Extensions.GetDistance(box._position, position);
            if (distance >= 6f) continue;

            var factor = (6f - distance) / 6f;

            var direction = box._position - position;
            direction.Y = 0;
            var dist = direction.Length();
            System.Numerics.Vector3 normalized = dist > 1e-06f ? direction / dist : System.Numerics.Vector3.Zero;

            box._externalVelocity += normalized * factor * 30f;
            box._linearVelocity += Vector3Extensions.Up * factor * 5f;

            // Every pushed box is detached from its base, with bases indexed by id - 1.
            if (box._baseId != 0)
            {
                var @base = world._bases[box._baseId - 1];
                @base.RemoveBox(box._id);
            }

            box._baseId = 0;
        }
    }
}
