/*
 * Resolves each queued attack for the attacking buddy: on foot the buddy's weapon type picks the
 * attack, and in a vehicle the vehicle type does. Unarmed attacks pick the nearest buddy inside a
 * short forward cone and deal damage at once. Pistol and tank shots cast an instant ray against
 * buddy capsules, vehicles and sampled terrain, hand the nearest target to DamageShotTarget and
 * queue a renderer shot event. Grenades and bazooka spend ammo and queue projectile spawn events
 * instead. Every path is gated by a per-weapon tick cooldown kept in _lastAttackAtTick, and deaths
 * become queued despawn events rather than removals from the arrays.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events;
using Elbevo.Core.ECS.Events.DespawnEvents;
using Elbevo.Core.ECS.Events.SpawnEvents;
using Elbevo.Core.ECS.Extensions;
using Elbevo.Core.ECS.RendererEvents;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.ECS.Utils;

namespace Elbevo.Core.ECS.Systems
{
    /// <summary>
    /// Holds no per-instance state beyond the tick rate given to the base; everything it reads and
    /// changes lives in World.
    /// </summary>
    public class AttackSystem : SimulationSystem
    {
        /// <summary>
        /// Step in world units for the terrain march along a shot; a 10 unit shot samples roughly
        /// 100 points.
        /// </summary>
        private const float RaycastHitSampling = 0.1f;
        /// <summary>
        /// Damage per unarmed hit; DamageShotTarget uses the same amount, 3, as a literal for
        /// shots.
        /// </summary>
        private const byte MeleeDamage = 3;

        public AttackSystem(int ticksPerSecond) : base(ticksPerSecond)
        {
        }

        /// <summary>
        /// Events are handled in list order, and each one re-reads its buddy from the world, so a
        /// second event for the same buddy in one tick sees the cooldown stored by the first.
        /// </summary>
        public override void HandleEvents(World world, float dt)
        {
            for (int i = 0; i < world._attackEvents.Count; i++)
            {
                AttackEvent attackEvent = world._attackEvents[i];
                // Returns -1 when no buddy has the id; changes to buddyState reach the world only
                // through the write-backs below.
                int index = world.GetBuddyById(attackEvent._buddyId, out BuddyState buddyState);
                if (index != -1 && !buddyState._isCrushed)
                {
                    // Any attack by a box carrier queues a pickup/drop event before the cooldown
                    // is checked, so it is queued even when no swing or shot follows, and also for
                    // buddies in vehicles.
                    if (buddyState._carryingBoxId != 0)
                    {
                        world._boxPickupDropEvents.Add(new BoxPickupDropEvent
                        {
                            _buddyId = attackEvent._buddyId
                        });
                    }

                    // A _vehicleId of 0 means the buddy is on foot.
                    if (buddyState._vehicleId == 0)
                    {
                        switch (buddyState._weaponType)
                        {
                            case WeaponType.None:
                                // The test is strict, so with _lastAttackAtTick 100 the next swing
                                // can happen at tick 117 at the earliest.
                                if (buddyState._lastAttackAtTick + 16 < world._tick)
                                {
                                    buddyState._lastAttackAtTick = world._tick;
                                    Vector3 attackForward = Vector3Extensions.RotateY(Vector3Extensions.Forward, buddyState._yaw);
                                    float maxAttackAngle = 45;
                                    // Stays 0 as the no-target marker unless some candidate passes
                                    // every filter below.
                                    byte buddyHitId = 0;
                                    float minimumDistanceSquared = float.MaxValue;
                                    // cos 45° is about 0.707; a unit direction whose dot with
                                    // forward is at least that lies within 45° of forward, a 90°
                                    // cone in total.
                                    float cosThreshold = MathF.Cos(maxAttackAngle * Mathf.Deg2Radians);

                                    for (int j = 0; j < world._buddyCount; j++)
                                    {
                                        BuddyState candidateState = world._buddies[j];

                                        // The attacker itself and buddies riding vehicles cannot
                                        // be hit.
                                        if (candidateState._id == buddyState._id || candidateState._vehicleId != 0)
                                            continue;

                                        Vector3 direction = candidateState._position - buddyState._position;
                                        float distanceSquared = direction.LengthSquared();
                                        // Candidates closer than 0.01 units are skipped, as their
                                        // offset is too small to give a usable direction.
                                        if (distanceSquared < 0.0001f)
                                            continue;

                                        Vector3 directionNormalized = direction.Normalized();
                                        if (Vector3.Dot(attackForward, directionNormalized) < cosThreshold)
                                            continue;

                                        float maxAttackRange = 1.5f;
                                        // Range 1.5 gives a squared limit of 2.25: a buddy 1.2
                                        // away (1.44) passes, one 1.6 away (2.56) is skipped.
                                        if (distanceSquared > maxAttackRange * maxAttackRange)
                                            continue;

                                        // Keeps only the closest buddy that passed the cone and
                                        // range tests.
                                        if (distanceSquared < minimumDistanceSquared)
                                        {
                                            minimumDistanceSquared = distanceSquared;
                                            buddyHitId = candidateState._id;
                                        }
                                    }

                                    // This break leaves the switch; the cooldown was already set,
                                    // and the write-back at the end stores it, so a miss still
                                    // costs the full wait.
                                    if (buddyHitId == 0)
                                        break;

                                    int hitBuddyIndex = world.GetBuddyById(buddyHitId, out BuddyState hitBuddyState);
                                    // A buddy at or below 3 health gets a despawn queued instead
                                    // of a reduction, e.g. 3 despawns while 5 drops to 2.
                                    if (hitBuddyState._health <= MeleeDamage)
                                    {
                                        world._despawnEvents.Add(new BuddyDespawnEvent(hitBuddyState._id));
                                        break;
                                    }

                                    hitBuddyState._health -= MeleeDamage;
                                    // Written straight into the array; the attacker's own state is
                                    // stored separately at the end of the event.
                                    world._buddies[hitBuddyIndex] = hitBuddyState;
                                }

                                break;
                            case WeaponType.Pistol:
                                // Needs 22 ticks between shots and at least one round.
                                if (buddyState._lastAttackAtTick + 21 < world._tick && buddyState._ammo >= 1)
                                {
                                    buddyState._lastAttackAtTick = world._tick;
                                    buddyState._ammo -= 1;

                                    float gunOffsetHeight = 1f;
                                    // The ray starts one unit above the buddy's position.
                                    Vector3 rayOrigin = buddyState._position + Vector3.UnitY * gunOffsetHeight;
                                    Vector3 rayDirection = Vector3Extensions.RotateY(Vector3.UnitZ, buddyState._yaw);
                                    float hitRadius = 0.5f;
                                    float maxRange = 10f;
                                    bool hasHit = false;
                                    // -1 in either index means no target of that kind.
                                    int hitBuddyIndex = -1;
                                    int hitVehicleIndex = -1;

                                    for (int j = 0; j < world._buddyCount; j++)
                                    {
                                        BuddyState hitBuddy = world._buddies[j];
                                        if (hitBuddy._id == buddyState._id || hitBuddy._vehicleId != 0)
                                            continue;

                                        // The capsule axis runs from 0.5 to 1.5 above the buddy's
                                        // position, so with radius 0.5 it spans about 0 to 2 in
                                        // height.
                                        Vector3 capsulePoint0 = hitBuddy._position + Vector3.UnitY * 0.5f;
                                        Vector3 capsulePoint1 = hitBuddy._position + Vector3.UnitY * 1.5f;
                                        if (Physics.RayCapsule(rayOrigin, rayDirection, capsulePoint0, capsulePoint1,
                                                hitRadius, maxRange, out float closestHit))
                                        {
                                            // Shortening maxRange keeps later buddy, vehicle and
                                            // terrain checks from reporting anything behind this
                                            // hit, so the nearest target is the one remembered.
                                            maxRange = closestHit;
                                            hasHit = true;
                                            hitBuddyIndex = j;
                                        }
                                    }

                                    for (int j = 0; j < world._vehicleCount; j++)
                                    {
                                        VehicleState hitVehicle = world._vehicles[j];
                                        // Skips the shooter's own vehicle.
                                        if (hitVehicle._id == buddyState._vehicleId)
                                            continue;

                                        if (Physics.RayVehicle(rayOrigin, rayDirection, hitVehicle._position,
                                                hitVehicle._rotationBottom, maxRange, out float closestHit))
                                        {
                                            // A vehicle nearer than the buddy hit shields it.
                                            maxRange = closestHit;
                                            hasHit = true;
                                            // Clearing the buddy index makes the vehicle the only
                                            // target.
                                            hitBuddyIndex = -1;
                                            hitVehicleIndex = j;
                                        }
                                    }

                                    // Marches from the origin only up to the nearest hit found so
                                    // far, so terrain counts only if it stands in front of that
                                    // target.
                                    for (float j = 0; j < maxRange; j += RaycastHitSampling)
                                    {
                                        Vector3 testPoint = rayOrigin + rayDirection * j;
                                        
                                        // Samples outside the map rectangle are skipped rather
                                        // than ending the march, so the ray can re-enter the map.
                                        if (testPoint.X < 0 || testPoint.X > world._width ||
                                            testPoint.Z < 0 || testPoint.Z > world._height)
                                            continue;

                                        // Terrain blocks the shot where the map height at the
                                        // sample rises above the ray's starting height.
                                        if (world.GetMapHeight(testPoint.X, testPoint.Z) <= rayOrigin.Y)
                                            continue;

                                        // Terrain overrides any buddy or vehicle hit, and the shot
                                        // length becomes the sample distance.
                                        hasHit = true;
                                        maxRange = j;
                                        hitBuddyIndex = -1;
                                        hitVehicleIndex = -1;
                                        break;
                                    }

                                    // Only the nearest target, if no terrain stands before it,
                                    // takes the damage.
                                    DamageShotTarget(world, hitBuddyIndex, hitVehicleIndex);

                                    // The shot is drawn with length maxRange: 10 on a miss,
                                    // otherwise the distance to whatever stopped it; _isHit is
                                    // also true when only terrain was hit.
                                    world._rendererShootEvents.Add(new RendererShootEvent
                                    {
                                        _origin = rayOrigin,
                                        _direction = rayDirection,
                                        _length = maxRange,
                                        _isHit = hasHit,
                                        _ownerId = attackEvent._playerId
                                    });
                                }

                                break;
                            case WeaponType.Granades:
                                // Needs 65 ticks between throws, 3 ammo, and at least two free
                                // slots in the projectile array (_projectileCount below Length -
                                // 1).
                                if (buddyState._lastAttackAtTick + 64 < world._tick && world._projectileCount < world._projectiles.Length - 1 && buddyState._ammo >= 3)
                                {
                                    // The projectile starts ahead of the buddy along its yaw and
                                    // raised by Vector3Extensions.Up.
                                    Vector3 projectilePosition = buddyState._position + Vector3Extensions.Forward.RotateY(buddyState._yaw) + Vector3Extensions.Up;
                                    Quaternion projectileRotation = Quaternion.CreateFromYawPitchRoll(0, buddyState._yaw * Mathf.Rad2Deg, 0);
                                    ProjectileType projectileType = ProjectileType.Granade;
                                    // Launch velocity is 10 up and 10 forward turned by the yaw,
                                    // giving a lobbed arc, where the bazooka below fires 15
                                    // forward with no lift.
                                    Vector3 projectileSpeed = new Vector3(0, 10, 10).RotateY(buddyState._yaw);

                                    // The projectile's owner is the event's _playerId, not the
                                    // buddy id.
                                    world._spawnEvents.Add(new ProjectileSpawnEvent(projectilePosition, projectileSpeed, projectileType, attackEvent._playerId));
                                    buddyState._lastAttackAtTick = world._tick;
                                    buddyState._ammo -= 3;
                                    world._buddies[index] = buddyState;
                                }

                                break;
                            case WeaponType.Bazooka:
                                // Needs 129 ticks between shots, 5 ammo and the same two free
                                // projectile slots as grenades.
                                if (buddyState._lastAttackAtTick + 128 < world._tick && world._projectileCount < world._projectiles.Length - 1 && buddyState._ammo >= 5)
                                {
                                    Vector3 projectilePosition = buddyState._position + Vector3Extensions.Forward.RotateY(buddyState._yaw) + Vector3Extensions.Up;

                                    ProjectileType projectileType = ProjectileType.Rocket;
                                    Vector3 projectileSpeed = new Vector3(0, 0, 15).RotateY(buddyState._yaw);

                                    world._spawnEvents.Add(new ProjectileSpawnEvent(projectilePosition, projectileSpeed, projectileType, attackEvent._playerId));
                                    buddyState._lastAttackAtTick = world._tick;
                                    buddyState._ammo -= 5;
                                    world._buddies[index] = buddyState;
                                }

                                break;
                            default:
                                // Any weapon type without a case here throws and stops processing
                                // the rest of the events.
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    else
                    {
                        // If the vehicle id matches no vehicle, the event is skipped entirely and
                        // nothing about the buddy is stored.
                        if (world.GetVehicleById(buddyState._vehicleId, out VehicleState vehicleState) == -1)
                            continue;

                        switch (vehicleState._type)
                        {
                            case VehicleType.Tank:
                                // Fires at most every 7th tick and spends no ammo; the cooldown
                                // lives on the buddy, not on the tank.
                                if (buddyState._lastAttackAtTick + 6 < world._tick)
                                {
                                    buddyState._lastAttackAtTick = world._tick;

                                    float gunOffsetHeight = 1f;
                                    // The ray starts one unit above the tank, not the buddy.
                                    Vector3 rayOrigin = vehicleState._position + Vector3.UnitY * gunOffsetHeight;
                                    // Hull and turret angles are added in degrees, e.g. 90 plus 0
                                    // gives direction (1, 0, 0) and 0 plus 0 gives (0, 0, 1).
                                    float aimAngle = (vehicleState._rotationBottom + vehicleState._rotationTop.X) * Mathf.Deg2Radians;
                                    // The direction has no vertical part, so comparing terrain
                                    // with the origin's height matches the height of every sample.
                                    Vector3 rayDirection = new Vector3(MathF.Sin(aimAngle), 0, MathF.Cos(aimAngle));
                                    float hitRadius = 0.5f;
                                    float maxRange = 10f;
                                    bool hasHit = false;
                                    int hitBuddyIndex = -1;
                                    int hitVehicleIndex = -1;

                                    for (int j = 0; j < world._buddyCount; j++)
                                    {
                                        BuddyState hitBuddy = world._buddies[j];
                                        // The driver is excluded twice over, by id and by sitting
                                        // in a vehicle.
                                        if (hitBuddy._id == buddyState._id || hitBuddy._vehicleId != 0)
                                            continue;

                                        Vector3 capsulePoint0 = hitBuddy._position + Vector3.UnitY * 0.5f;
                                        Vector3 capsulePoint1 = hitBuddy._position + Vector3.UnitY * 1.5f;
                                        if (Physics.RayCapsule(rayOrigin, rayDirection, capsulePoint0, capsulePoint1,
                                                hitRadius, maxRange, out float closestHit))
                                        {
                                            maxRange = closestHit;
                                            hasHit = true;
                                            hitBuddyIndex = j;
                                        }
                                    }

                                    for (int j = 0; j < world._vehicleCount; j++)
                                    {
                                        VehicleState hitVehicle = world._vehicles[j];
                                        // Skips the tank doing the shooting.
                                        if (hitVehicle._id == buddyState._vehicleId)
                                            continue;

                                        if (Physics.RayVehicle(rayOrigin, rayDirection, hitVehicle._position,
                                                hitVehicle._rotationBottom, maxRange, out float closestHit))
                                        {
                                            maxRange = closestHit;
                                            hasHit = true;
                                            hitBuddyIndex = -1;
                                            hitVehicleIndex = j;
                                        }
                                    }

                                    // Same terrain march as the pistol: sample every 0.1 units up
                                    // to the nearest hit, skip points outside the map.
                                    for (float j = 0; j < maxRange; j += RaycastHitSampling)
                                    {
                                        Vector3 testPoint = rayOrigin + rayDirection * j;

                                        if (testPoint.X < 0 || testPoint.X > world._width ||
                                            testPoint.Z < 0 || testPoint.Z > world._height)
                                            continue;

                                        if (world.GetMapHeight(testPoint.X, testPoint.Z) <= rayOrigin.Y)
                                            continue;

                                        hasHit = true;
                                        maxRange = j;
                                        hitBuddyIndex = -1;
                                        hitVehicleIndex = -1;
                                        break;
                                    }

                                    // Tank shots deal the same 3 damage as pistol shots.
                                    DamageShotTarget(world, hitBuddyIndex, hitVehicleIndex);

                                    world._rendererShootEvents.Add(new RendererShootEvent
                                    {
                                        _origin = rayOrigin,
                                        _direction = rayDirection,
                                        _length = maxRange,
                                        _isHit = hasHit,
                                        _ownerId = attackEvent._playerId
                                    });
                                }

                                break;
                            default:
                                // Any other vehicle type throws.
                                throw new ArgumentOutOfRangeException();
                        }
                    }

                    // Stores the attacker's cooldown, ammo and other changes; the paths that store
                    // early write the same values again here.
                    world._buddies[index] = buddyState;
                }
            }
        }

        /// <summary>
        /// Deals a pistol or tank shot's 3 damage to the buddy or vehicle it ended at, by array
        /// index (-1 for none).
        /// </summary>
        private static void DamageShotTarget(World world, int hitBuddyIndex, int hitVehicleIndex)
        {
            // Same rule as the unarmed hit: 3 health or less queues a despawn, otherwise 3 is
            // subtracted.
            if (hitBuddyIndex != -1)
            {
                BuddyState hitBuddy = world._buddies[hitBuddyIndex];
                if (hitBuddy._health <= 3)
                {
                    world._despawnEvents.Add(new BuddyDespawnEvent(hitBuddy._id));
                }
                else
                {
                    hitBuddy._health -= 3;
                    world._buddies[hitBuddyIndex] = hitBuddy;
                }
            }

            if (hitVehicleIndex != -1)
            {
                VehicleState hitVehicle = world._vehicles[hitVehicleIndex];
                // Vehicles subtract first and despawn at 0 or below, e.g. 5 becomes 2 and stays, 3
                // becomes 0 and queues a despawn without being written back.
                hitVehicle._health -= 3;
                if (hitVehicle._health <= 0)
                {
                    world._despawnEvents.Add(new VehicleDespawnEvent(hitVehicle._id));
                }
                else
                {
                    world._vehicles[hitVehicleIndex] = hitVehicle;
                }
            }
        }
    }
}
