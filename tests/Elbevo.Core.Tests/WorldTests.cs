/*
 * Exercises the simulation world through public spawn, tick and action helpers, checking the
 * effects they produce on world state. Each test builds a fresh world with Sim.NewWorld, places
 * buddies, boxes, vehicles or projectiles on the grid and queues events into the world's event
 * lists, which take effect on the next Sim.Tick. Assertions then read back entity arrays, counts
 * and per-entity fields. Positions ending in .5 sit at grid-cell centres, and an id of 0 stands
 * for "none" in link fields such as _vehicleId, _carryingBoxId and _buddyId.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events;
using Elbevo.Core.ECS.Events.DespawnEvents;
using Elbevo.Core.ECS.Events.SpawnEvents;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.ECS.Utils;
using Xunit;

namespace Elbevo.Core.Tests;

public class WorldTests
{
    [Fact]
    public void ItemsAreTakenOnFootAndAmmoAndHealthStopAtTheirCaps()
    {
        World world = Sim.NewWorld();
        byte id = Sim.SpawnBuddy(world, 0, 5.5f, 5.5f);
        ref BuddyState buddy = ref Sim.Buddy(world, id);
        buddy._ammo = 90;
        buddy._health = 50;

        // Queues an item on the buddy's own cell, then runs two ticks before the next assertion
        // reads the results.
        void Collect(ItemType type)
        {
            world._spawnEvents.Add(new ItemSpawnEvent(new Vector3(5.5f, 0, 5.5f), type));
            Sim.Tick(world, 2);
        }

        Collect(ItemType.Ammo);
        Collect(ItemType.SimpleHealth);
        // Ammo 90 is capped at 100 rather than exceeding it, and SimpleHealth raises health from
        // 50 to 70, so it is worth 20.
        Assert.Equal((100, 70), (Sim.Buddy(world, id)._ammo, Sim.Buddy(world, id)._health));
        Collect(ItemType.SimpleHealth);
        Collect(ItemType.SimpleHealth);
        // Two more SimpleHealth pickups would give 110, but health stops at 100.
        Assert.Equal(100, Sim.Buddy(world, id)._health);

        Sim.Buddy(world, id)._health = 10;
        Collect(ItemType.BigHeart);
        Assert.Equal(100, Sim.Buddy(world, id)._health);

        // Each weapon item replaces the held weapon, so after the loop the buddy holds a Bazooka.
        foreach (var (item, weapon) in new[] { (ItemType.Pistol, WeaponType.Pistol), (ItemType.Granades, WeaponType.Granades), (ItemType.Bazooka, WeaponType.Bazooka) })
        {
            Collect(item);
            Assert.Equal(weapon, Sim.Buddy(world, id)._weaponType);
        }

        // Every item queued so far was taken, so none remain in the world.
        Assert.Equal(0, world._itemCount);

        // Of two buddies in reach, one takes the item.
        byte other = Sim.SpawnBuddy(world, 1, 5.5f, 6f);
        Sim.Buddy(world, id)._ammo = 0;
        Collect(ItemType.Ammo);
        // Only the sum is checked, so the test passes whichever of the two buddies took the Ammo
        // item.
        Assert.Equal(20, Sim.Buddy(world, id)._ammo + Sim.Buddy(world, other)._ammo);
        // Moving the second buddy to X 9 takes it out of reach, so the next item can only be
        // refused, not taken by it.
        Sim.Buddy(world, other)._position.X = 9;

        // In a vehicle nothing is taken.
        byte vehicleId = Sim.SpawnVehicle(world, 6.5f, 5.5f);
        Sim.Act(world, id, vehicleId);
        Collect(ItemType.Pistol);
        // The Pistol item stays in the world and the weapon is still the Bazooka from the loop.
        Assert.Equal((1, WeaponType.Bazooka), (world._itemCount, Sim.Buddy(world, id)._weaponType));
    }

    [Fact]
    public void AGrenadeExplodesAfterItsFuseWithDamageFallingOffAndKnockback()
    {
        World world = Sim.NewWorld();
        // The grenade lands at (5.5, 5.5), which puts this buddy 3 units away and the far buddy
        // exactly 6 units away, at the edge of the blast.
        byte near = Sim.SpawnBuddy(world, 1, 8.5f, 5.5f);
        byte far = Sim.SpawnBuddy(world, 0, 5.5f, 11.5f);
        world._spawnEvents.Add(new ProjectileSpawnEvent(new Vector3(5.5f, 0, 5.5f), Vector3.Zero, ProjectileType.Granade, 1));
        Sim.Tick(world, 97);
        // After 97 ticks the grenade still exists, so the fuse has not run out yet.
        Assert.Equal(1, world._projectileCount);

        // The 98th tick sets it off.
        Sim.Tick(world);

        BuddyState hit = Sim.Buddy(world, near);
        Assert.Equal(0, world._projectileCount);
        // At 3 of the 6 units: 13 * 0.75 = 9.75, rounded to 10; half the push of 50 and lift of 15.
        Assert.Equal(90, hit._health);
        // The push lands on the external velocity, while the lift of 7.5 lands on the linear
        // velocity's Y.
        Assert.Equal(25f, hit._externalVelocity.X, 4);
        Assert.Equal(7.5f, hit._linearVelocity.Y, 4);
        // The far buddy, at the full 6 units, takes no damage.
        Assert.Equal(100, Sim.Buddy(world, far)._health);
    }

    [Fact]
    public void ARocketExplodesOnTheGroundOffTheMapOrWhenOld()
    {
        World world = Sim.NewWorld();
        byte victim = Sim.SpawnBuddy(world, 1, 9.5f, 2.5f);
        byte vehicleId = Sim.SpawnVehicle(world, 5.5f, 8.5f);
        // The three rockets are one in the air over the map, one off the map at X -0.5, and one on
        // the ground at Y 0.
        world._spawnEvents.Add(new ProjectileSpawnEvent(new Vector3(5.5f, 1, 5.5f), Vector3.Zero, ProjectileType.Rocket, 1));
        world._spawnEvents.Add(new ProjectileSpawnEvent(new Vector3(-0.5f, 5, 2.5f), Vector3.Zero, ProjectileType.Rocket, 1));
        world._spawnEvents.Add(new ProjectileSpawnEvent(new Vector3(5.5f, 0, 2.5f), Vector3.Zero, ProjectileType.Rocket, 1));
        Sim.Tick(world, 2);

        // The one on the ground 4 units away: 20 * (1 - 0.5 * 4 / 6) = 13.33, rounded to 13.
        ProjectileState inFlight = Assert.Single(world._projectiles[..world._projectileCount]);
        Assert.Equal(1f, inFlight._position.Y);
        // The ground rocket explodes 4 units from the victim at (9.5, 2.5), leaving 100 - 13 = 87
        // health.
        Assert.Equal(87, Sim.Buddy(world, victim)._health);

        Sim.Tick(world, 31);
        // Thirty-three ticks after spawning, the airborne rocket still exists, and on the next
        // tick it explodes from age.
        Assert.Equal(1, world._projectileCount);
        Sim.Tick(world);
        Assert.Equal(0, world._projectileCount);
        // The old rocket 3 units from the tank: 20 * 0.75 = 15.
        Assert.Equal(285, Sim.Vehicle(world, vehicleId)._health);
    }

    [Fact]
    public void TheSpawnerDropsABoxIntoAFreeCellEveryThreeSeconds()
    {
        World world = Sim.NewWorld();

        // No box has appeared after 18 ticks; the 19th tick drops the first one.
        Sim.Tick(world, 18);
        Assert.Equal(0, world._boxCount);
        Sim.Tick(world);
        Assert.Equal(1, world._boxCount);
        // The second box appears exactly 60 ticks after the first.
        Sim.Tick(world, 59);
        Assert.Equal(1, world._boxCount);
        Sim.Tick(world);
        Assert.Equal(2, world._boxCount);

        SByteVector2 first = Algorithms.ConvertPositionToGrid(world._boxes[0]._position);
        SByteVector2 second = Algorithms.ConvertPositionToGrid(world._boxes[1]._position);
        // Two boxes never share a cell.
        Assert.NotEqual(first, second);
        foreach (BoxState box in world._boxes[..2])
        {
            // Each box spawns at height 10, in the free state, centred on its cell in X (fraction
            // 0.5), within the 6..11 range in both X and Z.
            Assert.Equal((10f, BoxBuildType.Free, 0.5f), (box._position.Y, box._boxBuildType, box._position.X % 1));
            Assert.InRange(box._position.X, 6, 11);
            Assert.InRange(box._position.Z, 6, 11);
        }
    }

    [Fact]
    public void ABoxIsPickedUpDroppedOnTheGridOrThrownFromTheAir()
    {
        World world = Sim.NewWorld();
        byte id = Sim.SpawnBuddy(world, 0, 5.5f, 5.5f);
        byte boxId = Sim.SpawnBox(world, 5.5f, 6.5f);
        // The downward velocity shows that picking the box up clears its motion.
        Sim.Box(world, boxId)._linearVelocity = new Vector3(0, -3, 0);

        Sim.PickUp(world, id, boxId);
        // Pickup links both ways, with the buddy recording the box and the box recording the
        // buddy, and it zeroes the box's velocity.
        Assert.Equal((boxId, id, Vector3.Zero), (Sim.Buddy(world, id)._carryingBoxId, Sim.Box(world, boxId)._buddyId, Sim.Box(world, boxId)._linearVelocity));

        // Held in front of the buddy: the cell it drops into is the one it came from, which is free.
        Sim.Buddy(world, id)._position = new Vector3(5.2f, 0, 5.3f);
        // A grounded drop snaps the box to the cell centre at height 0.5, clears its owner, and
        // sets _maxRebounceHeight to -1.
        Sim.Drop(world, id);
        BoxState dropped = Sim.Box(world, boxId);
        Assert.Equal((new Vector3(5.5f, 0.5f, 6.5f), 0, -1), (dropped._position, dropped._buddyId, dropped._maxRebounceHeight));
        Assert.Equal(0, Sim.Buddy(world, id)._carryingBoxId);

        Sim.PickUp(world, id, boxId);
        Sim.Buddy(world, id)._isGrounded = false;
        Sim.Buddy(world, id)._linearVelocity = new Vector3(1, 0, 0);
        Sim.Drop(world, id);
        BoxState thrown = Sim.Box(world, boxId);
        // Dropped in the air, the box is thrown: its velocity is the buddy's (1, 0, 0) plus (0, 3,
        // 2), and its position is the buddy's (5.2, 0, 5.3) plus (0, 1.5, 1).
        Assert.Equal((new Vector3(1, 3, 2), new Vector3(5.2f, 1.5f, 6.3f), 0), (thrown._linearVelocity, thrown._position, thrown._buddyId));
    }

    [Fact]
    public void ABoxDroppedOntoAnotherHopsToAFreeCell()
    {
        World world = Sim.NewWorld();
        byte id = Sim.SpawnBuddy(world, 0, 5.5f, 5.5f);
        // This box fills cell (5, 6), the cell in front of the buddy, where the carried box would
        // otherwise drop.
        Sim.SpawnBox(world, 5.5f, 6.5f);
        byte boxId = Sim.SpawnBox(world, 8.5f, 8.5f);
        Sim.PickUp(world, id, boxId);

        Sim.Drop(world, id);

        BoxState box = Sim.Box(world, boxId);
        // Projects the landing point as half a second of straight-line flight from the box's
        // position.
        var landing = box._position + box._linearVelocity * 0.5f;
        SByteVector2 cell = Algorithms.ConvertPositionToGrid(landing);
        Assert.Equal(-1, box._maxRebounceHeight);
        Assert.True(box._linearVelocity.Y > 0);
        Assert.NotEqual(new SByteVector2(5, 6), cell);
        Assert.False(world.HasBoxAt(cell._x, cell._y, out _));
        // The hop lands on a free cell other than the occupied one, 1 to 4 cells away in Manhattan
        // distance, and centred in X.
        Assert.InRange(Math.Abs(cell._x - 5) + Math.Abs(cell._y - 6), 1, 4);
        Assert.Equal(0.5f, landing.X % 1, 4);
    }

    [Fact]
    public void SwitchingHandsThePlayerToTheNextBuddyAndWrapsAround()
    {
        World world = Sim.NewWorld();
        for (int i = 0; i < 3; i++)
        {
            Sim.SpawnBuddy(world, 0, 5.5f + i, 5.5f);
        }

        var indices = new int[3];
        for (int i = 0; i < 3; i++)
        {
            // Base id 1 refers to world._bases[0], so base ids are one-based while the array is
            // zero-based.
            world._switchBuddyEvents.Add(new SwitchBuddyEvent { _baseId = 1 });
            Sim.Tick(world);
            indices[i] = world._bases[0]._activeBuddyIndex;
        }

        // Starting from index 0, three switches walk the active buddy index through 1 and 2, then
        // wrap back to 0.
        Assert.Equal([1, 2, 0], indices);
    }

    [Fact]
    public void AnActionGetsABuddyIntoAFreeVehicleInReachAndOutAgain()
    {
        World world = Sim.NewWorld();
        byte first = Sim.SpawnBuddy(world, 0, 5.5f, 5.5f);
        byte second = Sim.SpawnBuddy(world, 1, 7.5f, 5.5f);
        byte vehicleId = Sim.SpawnVehicle(world, 6.5f, 5.5f);

        Sim.Act(world, first, vehicleId);
        Assert.Equal((vehicleId, first), (Sim.Buddy(world, first)._vehicleId, Sim.Vehicle(world, vehicleId)._buddyId));

        // The vehicle already has a driver, so the second buddy's action leaves it on foot.
        Sim.Act(world, second, vehicleId);
        Assert.Equal(0, Sim.Buddy(world, second)._vehicleId);

        // Acting again on the occupied vehicle takes the driver out and clears both links.
        Sim.Act(world, first, vehicleId);
        Assert.Equal((0, 0), (Sim.Buddy(world, first)._vehicleId, Sim.Vehicle(world, vehicleId)._buddyId));

        Sim.Act(world, second, vehicleId);
        Assert.Equal((vehicleId, second), (Sim.Buddy(world, second)._vehicleId, Sim.Vehicle(world, vehicleId)._buddyId));
    }

    [Fact]
    public void SpawnsTakeTheSmallestFreeIdAndAreDroppedWhenTheArrayIsFull()
    {
        World world = Sim.NewWorld();
        for (int i = 0; i < 3; i++)
        {
            world._spawnEvents.Add(new ItemSpawnEvent(new Vector3(i, 0, 0), ItemType.Ammo));
        }

        Sim.Tick(world);
        world._despawnEvents.Add(new ItemDespawnEvent(2));
        // The duplicate despawn of id 2 does not remove another item.
        world._despawnEvents.Add(new ItemDespawnEvent(2));
        Sim.Tick(world);
        world._spawnEvents.Add(new ItemSpawnEvent(new Vector3(9, 0, 0), ItemType.Ammo));
        Sim.Tick(world);

        // After 2 leaves, 3 fills its slot, and the new item takes the smallest free id, 2, at the
        // end of the array.
        Assert.Equal([1, 3, 2], Array.ConvertAll(world._items[..world._itemCount], item => item._id));
        Assert.Equal(9f, world._items[2]._position.X);

        // Queues one more box than the array holds.
        for (int i = 0; i <= world._boxes.Length; i++)
        {
            world._spawnEvents.Add(new BoxSpawnEvent(new Vector3(1.5f, 0.5f, 1.5f)));
        }

        Sim.Tick(world);
        Assert.Equal(world._boxes.Length, world._boxCount);
        // Ids run from 1 to Length, and the extra spawn is dropped rather than overflowing.
        Assert.Equal(world._boxes.Length, world._boxes[^1]._id);
    }

    [Fact]
    public void ADespawnedEntityLeavesItsBaseAndLetsGoOfWhatItHeld()
    {
        World world = Sim.NewWorld();
        byte first = Sim.SpawnBuddy(world, 0, 2.5f, 5.5f);
        byte carrier = Sim.SpawnBuddy(world, 0, 3.5f, 5.5f);
        byte active = Sim.SpawnBuddy(world, 0, 4.5f, 5.5f);
        byte driver = Sim.SpawnBuddy(world, 1, 12.5f, 5.5f);
        byte boxId = Sim.SpawnBox(world, 3.5f, 6.5f);
        byte otherBoxId = Sim.SpawnBox(world, 12.5f, 6.5f);
        byte vehicleId = Sim.SpawnVehicle(world, 13.5f, 5.5f);
        // Sets up three holds to release: the carrier holds one box, the driver holds another, and
        // the driver is then put into the vehicle by the queued action.
        Sim.PickUp(world, carrier, boxId);
        Sim.PickUp(world, driver, otherBoxId);
        Sim.Buddy(world, driver)._vehicleInRangeId = vehicleId;
        world._actionEvents.Add(new ActionEvent { _buddyId = driver });
        world._switchBuddyEvents.Add(new SwitchBuddyEvent { _baseId = 1 });
        // Two switches move base 0's active index from 0 to 2, onto the third buddy.
        world._switchBuddyEvents.Add(new SwitchBuddyEvent { _baseId = 1 });
        Sim.Tick(world);

        world._despawnEvents.Add(new BuddyDespawnEvent(first));
        world._despawnEvents.Add(new BoxDespawnEvent(otherBoxId));
        world._despawnEvents.Add(new VehicleDespawnEvent(vehicleId));
        Sim.Tick(world);

        // The active buddy stays active as the one before it leaves.
        Assert.Equal(active, world._bases[0]._buddyIds[world._bases[0]._activeBuddyIndex]);

        world._despawnEvents.Add(new BuddyDespawnEvent(carrier));
        Sim.Tick(world);

        BaseState baseState = world._bases[0];
        Assert.Equal((1, (byte)0), (baseState._buddyCount, baseState._activeBuddyIndex));
        // Base 0's buddy id array is compacted, leaving the remaining buddy at slot 0 and zeros
        // after it.
        Assert.Equal([active, 0, 0, 0], baseState._buddyIds);
        Assert.Equal(0, Sim.Box(world, boxId)._buddyId);
        // Despawning the vehicle and the box clears both of the driver's links.
        Assert.Equal((0, 0), (Sim.Buddy(world, driver)._vehicleId, Sim.Buddy(world, driver)._carryingBoxId));
        // The remaining entities are the active buddy, the driver and the carrier's released box.
        Assert.Equal((2, 1, 0), (world._buddyCount, world._boxCount, world._vehicleCount));
    }
}
