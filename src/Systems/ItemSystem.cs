/*
 * Applies item pickups by distance each tick. Every item is checked against buddies on foot, and
 * the first one found within one unit takes it: the item's despawn is queued and that buddy's
 * ammo, health or weapon changes at once.
 */
using System;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events.DespawnEvents;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Systems
{
    public class ItemSystem : SimulationSystem
    {
        public ItemSystem(int ticksPerSecond) : base(ticksPerSecond)
        {
        }

        public override void HandleEvents(World world, float dt)
        {
            for (int i = 0; i < world._itemCount; i++)
            {
                ItemState itemState = world._items[i];
                for (int j = 0; j < world._buddyCount; j++)
                {
                    // The ref makes every change land in world._buddies directly, with no
                    // write-back needed.
                    ref BuddyState buddyState = ref world._buddies[j];
                    // A squared distance of at most 1 means within one unit; buddies in vehicles
                    // never pick items up.
                    if ((buddyState._position - itemState._position).LengthSquared() <= 1f && buddyState._vehicleId == 0)
                    {
                        ItemType itemType = itemState._itemType;
                        // The despawn is only queued, so the loop stops below: one buddy, the
                        // first in range, gets the item's effect.
                        world._despawnEvents.Add(new ItemDespawnEvent(itemState._id));
                        switch (itemType)
                        {
                            case ItemType.Ammo:
                                // Adds 20 capped at 100, e.g. 90 becomes 100.
                                buddyState._ammo = (byte)Math.Min(100, buddyState._ammo + 20);
                                break;
                            case ItemType.SimpleHealth:
                                // Capped at the buddy's _maxHealth, whereas a big heart sets 100
                                // without that cap.
                                buddyState._health = (byte)Math.Min(buddyState._maxHealth, buddyState._health + 20);
                                break;
                            case ItemType.BigHeart:
                                buddyState._health = 100;
                                break;
                            case ItemType.Pistol:
                                // Weapon items replace the current weapon and leave ammo as it is.
                                buddyState._weaponType = WeaponType.Pistol;
                                break;
                            case ItemType.Bazooka:
                                buddyState._weaponType = WeaponType.Bazooka;
                                break;
                            case ItemType.Granades:
                                buddyState._weaponType = WeaponType.Granades;
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }

                        break;
                    }
                }
            }
        }
    }
}
