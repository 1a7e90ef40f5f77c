/*
 * Turns box-destroy requests into rewards. For each event whose buddy is not crushed, carries
 * nothing and has a box in range that still exists, the box's despawn is queued and a spawn event
 * chosen by the box's build type is queued at its position. Standing builds yield a new buddy for
 * the owning base, or a big heart when that base is full; floor and single builds yield weapon
 * items, a free box a random-by-tick item, and a full box a tank.
 */
using System;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events;
using Elbevo.Core.ECS.Events.DespawnEvents;
using Elbevo.Core.ECS.Events.SpawnEvents;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Systems
{
    public class BoxDestroySystem : SimulationSystem
    {
        public BoxDestroySystem(int ticksPerSecond) : base(ticksPerSecond)
        {
        }

        public override void HandleEvents(World world, float dt)
        {
            for (int i = 0; i < world._boxDestroyEvents.Count; i++)
            {
                BoxDestroyEvent destroyEvent = world._boxDestroyEvents[i];
                world.GetBuddyById(destroyEvent._buddyId, out BuddyState buddyState);
                // GetBoxById returns -1 when the box in range no longer exists; thanks to
                // short-circuiting it is only looked up when the buddy checks pass.
                if (!buddyState._isCrushed && buddyState._carryingBoxId == 0 && buddyState._boxInRangeId != 0 && world.GetBoxById(buddyState._boxInRangeId, out BoxState boxState) != -1)
                {
                    // The position is kept so every reward spawns where the box stood.
                    var p = boxState._position;
                    world._despawnEvents.Add(new BoxDespawnEvent(boxState._id));
                    // ref lets the order reset below write straight into the world array; base ids
                    // are 1-based. The base is the one that owns the box; a box in no base falls
                    // back to the breaker's.
                    ref BaseState baseState = ref world._bases[(boxState._baseId != 0 ? boxState._baseId : buddyState._baseId) - 1];
                    // Breaking any built box clears its base's pending build order.
                    if (boxState._boxBuildType != BoxBuildType.Free)
                    {
                        baseState._boxOrderType = BoxBuildType.Free;
                    }

                    switch (boxState._boxBuildType)
                    {
                        case BoxBuildType.DoubleStanding:
                            // The base counts as full once its buddy count reaches the length of
                            // _buddyIds, e.g. 4 buddies with 4 slots gives a big heart instead.
                            if (baseState._buddyCount >= baseState._buddyIds.Length)
                            {
                                world._spawnEvents.Add(new ItemSpawnEvent(p, ItemType.BigHeart));
                            }
                            else
                            {
                                // Passes the base's array index (_id minus 1) and false, where
                                // QuadStanding passes true.
                                world._spawnEvents.Add(new BuddySpawnEvent(p, baseState._id - 1, false));
                            }

                            break;
                        case BoxBuildType.Free:
                            // Even ticks give the item whose ItemType value is 1, odd ticks the
                            // one with value 0.
                            world._spawnEvents.Add(new ItemSpawnEvent(p, (ItemType)(world._tick % 2 == 0 ? 1 : 0)));
                            break;
                        case BoxBuildType.Single:
                            world._spawnEvents.Add(new ItemSpawnEvent(p, ItemType.Pistol));
                            break;
                        case BoxBuildType.DoubleFloor:
                            world._spawnEvents.Add(new ItemSpawnEvent(p, ItemType.Granades));
                            break;
                        case BoxBuildType.QuadFloor:
                            world._spawnEvents.Add(new ItemSpawnEvent(p, ItemType.Bazooka));
                            break;
                        case BoxBuildType.QuadStanding:
                            // Like the DoubleStanding case, this looks up the base that owns the
                            // box, not the breaker's base.
                            ref BaseState standingBase = ref world._bases[boxState._baseId - 1];
                            if (standingBase._buddyCount >= standingBase._buddyIds.Length)
                            {
                                world._spawnEvents.Add(new ItemSpawnEvent(p, ItemType.BigHeart));
                            }
                            else
                            {
                                world._spawnEvents.Add(new BuddySpawnEvent(p, standingBase._id - 1, true));
                            }
                            break;
                        case BoxBuildType.FullBox:
                            world._spawnEvents.Add(new VehicleSpawnEvent(p, VehicleType.Tank));
                            break;
                        default:
                            // Build types without a case throw after the box's despawn is already
                            // queued.
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }
        }
    }
}
