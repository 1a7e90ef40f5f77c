/*
 * Checks how attacks resolve through whole ticks of the simulation: each attack queues an
 * AttackEvent and runs one tick through Sim, then the tests read buddies, vehicles, projectiles
 * and the renderer's shoot events. Melee, pistol, grenades, bazooka and the tank's gun are
 * covered, with their cooldowns, ammo costs and which target ends a shot.
 */
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events;
using Elbevo.Core.ECS.RendererEvents;
using Elbevo.Core.ECS.Types;
using Xunit;

namespace Elbevo.Core.Tests;

public class AttackTests
{
    /// <summary>
    /// Player 1 owns every attack here, so shots and projectiles report owner 1.
    /// </summary>
    private static void Attack(World world, byte buddyId)
    {
        world._attackEvents.Add(new AttackEvent { _buddyId = buddyId, _playerId = 1 });
        Sim.Tick(world);
    }

    [Fact]
    public void MeleeHitsTheNearestBuddyInItsConeAndRangeAfterItsCooldown()
    {
        World world = Sim.NewWorld();
        byte attacker = Sim.SpawnBuddy(world, 0, 5.5f, 5.5f);
        // ahead is 1.2 along Z, in front; beside is 1 along X, nearer but outside the cone, so it
        // keeps 100.
        byte ahead = Sim.SpawnBuddy(world, 1, 5.5f, 6.7f);
        byte beside = Sim.SpawnBuddy(world, 1, 6.5f, 5.5f);

        Attack(world, attacker);
        Assert.Equal((97, 100), (Sim.Buddy(world, ahead)._health, Sim.Buddy(world, beside)._health));

        // Repeated on the next tick, the attack is still within the cooldown and does nothing.
        Attack(world, attacker);
        Assert.Equal(97, Sim.Buddy(world, ahead)._health);

        Sim.Tick(world, 15);
        Attack(world, attacker);
        Assert.Equal(94, Sim.Buddy(world, ahead)._health);

        // At 7.1 the target is 1.6 away, past melee range, though the cooldown has run out.
        Sim.Buddy(world, ahead)._position.Z = 7.1f;
        Sim.Tick(world, 16);
        Attack(world, attacker);
        Assert.Equal(94, Sim.Buddy(world, ahead)._health);
    }

    [Fact]
    public void PistolSpendsAmmoAndItsShotEndsAtABuddyAVehicleTheTerrainOrTen()
    {
        var heights = new float[24, 24];
        // A 2-high cell at X 8, Z 10 lies on the shot's line along +X.
        heights[8, 10] = 2;
        World world = Sim.NewWorld(heights);
        byte shooter = Sim.SpawnBuddy(world, 0, 2.5f, 10.5f);
        // The farther buddy comes first in the array; the nearer one still takes the shot.
        byte behind = Sim.SpawnBuddy(world, 1, 7.5f, 10.5f);
        byte target = Sim.SpawnBuddy(world, 1, 6.5f, 10.5f);
        Sim.Face(world, shooter, new Vector2(1, 0));
        Sim.Buddy(world, shooter)._weaponType = WeaponType.Pistol;
        Sim.Buddy(world, shooter)._ammo = 4;

        Attack(world, shooter);
        RendererShootEvent shot = Assert.Single(world._rendererShootEvents);
        Assert.Equal((97, 100, 3), (Sim.Buddy(world, target)._health, Sim.Buddy(world, behind)._health, Sim.Buddy(world, shooter)._ammo));
        // The shot starts at height 1 above the shooter and stops 3.5 along, half a unit short of
        // the target's centre 4 away.
        Assert.Equal((new Vector3(2.5f, 1, 10.5f), 3.5f, true, (byte?)1), (shot._origin, shot._length, shot._isHit, shot._ownerId));

        // Within the cooldown nothing is fired.
        Attack(world, shooter);
        Assert.Empty(world._rendererShootEvents);

        // Turned a quarter, the tank shows its 3-long side: its end is 1.5 from its centre. It
        // shields the buddies behind it.
        byte vehicleId = Sim.SpawnVehicle(world, 5.5f, 10.5f);
        Sim.Vehicle(world, vehicleId)._rotationBottom = 90;
        Sim.Tick(world, 20);
        Attack(world, shooter);
        Assert.Equal(1.5f, world._rendererShootEvents[0]._length, 3);
        // The tank loses 3 like a buddy, and the target behind it keeps 97.
        Assert.Equal((297, 97), (Sim.Vehicle(world, vehicleId)._health, Sim.Buddy(world, target)._health));

        // The hill shields a buddy behind it.
        Sim.Vehicle(world, vehicleId)._position.Z = 20;
        Sim.Buddy(world, behind)._position.Z = 14.5f;
        Sim.Buddy(world, target)._position.X = 9.5f;
        Sim.Tick(world, 21);
        Attack(world, shooter);
        Assert.InRange(world._rendererShootEvents[0]._length, 5.4f, 5.6f);
        Assert.True(world._rendererShootEvents[0]._isHit);
        Assert.Equal(97, Sim.Buddy(world, target)._health);

        // Facing -X nothing is in the way: the shot runs its full 10 and misses, spending the last
        // of the 4 rounds.
        Sim.Face(world, shooter, new Vector2(-1, 0));
        Sim.Tick(world, 21);
        Attack(world, shooter);
        Assert.Equal((10f, false), (world._rendererShootEvents[0]._length, world._rendererShootEvents[0]._isHit));
        Assert.Equal(0, Sim.Buddy(world, shooter)._ammo);

        Sim.Tick(world, 21);
        Attack(world, shooter);
        // With no ammo left nothing is fired.
        Assert.Empty(world._rendererShootEvents);
    }

    [Fact]
    public void GrenadesAndBazookaSpawnTheirProjectileAndSpendAmmo()
    {
        World world = Sim.NewWorld();
        byte shooter = Sim.SpawnBuddy(world, 0, 5.5f, 5.5f);
        Sim.Buddy(world, shooter)._weaponType = WeaponType.Granades;
        Sim.Buddy(world, shooter)._ammo = 7;

        Attack(world, shooter);
        // The grenade starts one unit ahead at height 1, thrown up and forward at 10 each; it
        // costs 3 of the 7 rounds.
        ProjectileState grenade = Assert.Single(world._projectiles[..world._projectileCount]);
        Assert.Equal((ProjectileType.Granade, new Vector3(5.5f, 1, 6.5f), new Vector3(0, 10, 10)), (grenade._projectileType, grenade._position, grenade._linearVelocity));
        Assert.Equal(((byte?)1, world._tick), (grenade._predictionId._ownerId, grenade._predictionId._tick));
        Assert.Equal(4, Sim.Buddy(world, shooter)._ammo);

        Attack(world, shooter);
        Assert.Equal(1, world._projectileCount);

        // Five rounds for a rocket: with four nothing is fired.
        Sim.Buddy(world, shooter)._weaponType = WeaponType.Bazooka;
        Sim.Tick(world, 128);
        Attack(world, shooter);
        // After these ticks the grenade is gone, and 4 rounds are too few for a rocket.
        Assert.Equal((0, 4), (world._projectileCount, (int)Sim.Buddy(world, shooter)._ammo));

        Sim.Buddy(world, shooter)._ammo = 5;
        Attack(world, shooter);
        ProjectileState rocket = Assert.Single(world._projectiles[..world._projectileCount]);
        // The rocket flies flat along the facing at 15 and takes all 5 rounds.
        Assert.Equal((ProjectileType.Rocket, new Vector3(0, 0, 15)), (rocket._projectileType, rocket._linearVelocity));
        Assert.Equal(0, Sim.Buddy(world, shooter)._ammo);
    }

    [Fact]
    public void TheTankFiresAlongHullAndTurretWithoutAmmoOnItsOwnCooldown()
    {
        World world = Sim.NewWorld();
        byte driver = Sim.SpawnBuddy(world, 0, 5.5f, 5.5f);
        byte target = Sim.SpawnBuddy(world, 1, 9.5f, 9.5f);
        byte vehicleId = Sim.SpawnVehicle(world, 5.5f, 9.5f);
        Sim.Act(world, driver, vehicleId);
        Sim.Vehicle(world, vehicleId)._rotationBottom = 60;
        // Hull 60 and turret 30 together point the gun along +X, at the target 4 away.
        Sim.Vehicle(world, vehicleId)._rotationTop = new Vector2(30, 0);

        Attack(world, driver);
        RendererShootEvent shot = Assert.Single(world._rendererShootEvents);
        // The shot starts at the tank's position at height 1 and ends 3.5 along, half a unit
        // before the target's centre.
        Assert.Equal((new Vector3(5.5f, 1, 9.5f), 3.5f, true), (shot._origin, shot._length, shot._isHit));
        Assert.Equal(97, Sim.Buddy(world, target)._health);

        Attack(world, driver);
        Assert.Empty(world._rendererShootEvents);
        // The tank's cooldown has passed after these ticks, so the next shot lands for another 3.
        Sim.Tick(world, 5);
        Attack(world, driver);
        Assert.Equal(94, Sim.Buddy(world, target)._health);

        // A buddy later in the array but nearer takes the shot instead.
        byte nearer = Sim.SpawnBuddy(world, 1, 7.5f, 9.5f);
        Sim.Tick(world, 6);
        Attack(world, driver);
        Assert.Equal((94, 97), (Sim.Buddy(world, target)._health, Sim.Buddy(world, nearer)._health));
    }
}
