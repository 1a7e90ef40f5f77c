/*
 * Drives base 1's bot AI through following its player, pathing around steep ground, fetching and
 * placing boxes, breaking a box, entering a vehicle and attacking. Each test spawns the player,
 * then the bot, and sets AI steps plus the positions or in-range ids the engine would report. It
 * then ticks and reads the bot's path, steps, velocity and ammo. TickUntil lets a test wait for an
 * outcome that takes several ticks.
 */
using System;
using System.Linq;
using System.Numerics;
using Elbevo.Core.ECS.Ai;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events.DespawnEvents;
using Elbevo.Core.ECS.Types;
using Xunit;

namespace Elbevo.Core.Tests;

/// <summary>
/// Base 1's first buddy is its player; the second, a bot. The tests move the bot and fill what is
/// in its reach, as the engine would.
/// </summary>
public class BotTests
{
    /// <summary>
    /// A ref return, so tests write the AI fields inside the world.
    /// </summary>
    private static ref BuddyAi Ai(World world, byte bot) => ref Sim.Buddy(world, bot)._buddyAi;

    private static void TickUntil(World world, Func<bool> done)
    {
        // The condition is checked before each tick, with at most 20 ticks in all.
        for (int i = 0; i < 20 && !done(); i++)
        {
            Sim.Tick(world);
        }

        // The test fails if the condition still does not hold after the cap.
        Assert.True(done());
    }

    [Fact]
    public void ABotFarFromItsPlayerWalksToItsFormationPlaceAndOneNearStops()
    {
        World world = Sim.NewWorld();
        Sim.SpawnBuddy(world, 0, 3.5f, 3.5f);
        byte bot = Sim.SpawnBuddy(world, 0, 15.5f, 15.5f);

        Sim.Tick(world);

        BuddyState far = Sim.Buddy(world, bot);
        Assert.Equal((BaseMoveStep.FollowPlayer, true), (far._buddyAi._baseStep, far._buddyAi._hasPath));
        // About 17 from the player, the bot follows. Its path ends at (5.5, 1.5), which is the
        // player's (3.5, 3.5) plus (2, −2).
        Assert.Equal(new Vector2(5.5f, 1.5f), far._buddyAi._path[^1]);
        Vector2 toWaypoint = Vector2.Normalize(far._buddyAi._path[0] - new Vector2(15.5f, 15.5f));
        // The XZ velocity points at the first waypoint: the dot product of the two unit vectors is
        // 1, to 4 decimals.
        Assert.Equal(1f, Vector2.Dot(toWaypoint, Vector2.Normalize(new Vector2(far._linearVelocity.X, far._linearVelocity.Z))), 4);

        // At distance 3 from the player, the bot goes idle and drops its path.
        Sim.Buddy(world, bot)._position = new Vector3(6.5f, 0, 3.5f);
        Sim.Tick(world);

        Assert.Equal((BaseMoveStep.Idle, false), (Ai(world, bot)._baseStep, Ai(world, bot)._hasPath));
    }

    [Fact]
    public void APathGoesAroundCellsTooSteepToCross()
    {
        // A wall of height 3 at x 6 over z 0 to 12 blocks the straight line along z 2.5.
        var heights = new float[24, 24];
        for (int z = 0; z <= 12; z++)
        {
            heights[6, z] = 3;
        }

        World world = Sim.NewWorld(heights);
        Sim.SpawnBuddy(world, 0, 12.5f, 2.5f);
        byte bot = Sim.SpawnBuddy(world, 0, 1.5f, 2.5f);

        Sim.Tick(world);

        Vector2[] path = Ai(world, bot)._path;
        // The end is again the player's (12.5, 2.5) plus (2, −2).
        Assert.Equal(new Vector2(14.5f, 0.5f), path[^1]);
        // The path passes z 14, clear of the wall's end at z 12.
        Assert.Contains(path, waypoint => waypoint.Y > 14);
        Assert.DoesNotContain(path, waypoint => world.GetIsTooSteep((int)waypoint.X, (int)waypoint.Y));
    }

    [Fact]
    public void ABotToldToBuildFetchesTheNearestBoxAndPlacesItInItsBase()
    {
        World world = Sim.NewWorld();
        Sim.SpawnBuddy(world, 0, 8.5f, 2.5f);
        byte bot = Sim.SpawnBuddy(world, 0, 8.5f, 4.5f);
        Sim.SpawnBox(world, 12.5f, 8.5f);
        byte boxId = Sim.SpawnBox(world, 8.5f, 6.5f);
        Ai(world, bot)._buildStep = BuildStep.FetchBox;

        Sim.Tick(world);
        // The box at (8.5, 6.5) is 2 away, against about 5.7 for the other, so it is the one
        // chosen and the path ends on it.
        Assert.Equal((boxId, new Vector2(8.5f, 6.5f)), (Ai(world, bot)._targetBoxId, Ai(world, bot)._path[^1]));

        // The bot stands one cell short with the box reported in reach.
        Sim.Buddy(world, bot)._position = new Vector3(8.5f, 0, 5.5f);
        Sim.Buddy(world, bot)._boxInRangeId = boxId;
        TickUntil(world, () => Sim.Buddy(world, bot)._carryingBoxId == boxId);
        // Reset to 0 once held, as Sim.PickUp does after a lift.
        Sim.Buddy(world, bot)._boxInRangeId = 0;

        // Slot 3 is nearest; the bot, coming from the east, stops 0.55 short of its standing spot.
        TickUntil(world, () => Ai(world, bot)._hasPath);
        Vector2 standing = Ai(world, bot)._path[^1];
        Sim.Buddy(world, bot)._position = new Vector3(standing.X + 0.55f, 0, standing.Y);
        TickUntil(world, () => world._bases[0]._slots[3] == boxId);

        // Once placed, the box is a Single and the build step ends.
        Assert.Equal((BoxBuildType.Single, BuildStep.None), (Sim.Box(world, boxId)._boxBuildType, Ai(world, bot)._buildStep));
    }

    [Fact]
    public void ABotToldToDestroyABoxSmashesItAndGoesForTheItem()
    {
        World world = Sim.NewWorld();
        Sim.SpawnBuddy(world, 0, 8.5f, 2.5f);
        byte bot = Sim.SpawnBuddy(world, 0, 8.5f, 4.5f);
        byte boxId = Sim.SpawnBox(world, 8.5f, 8.5f);
        Ai(world, bot)._buildStep = BuildStep.ApproachBox;
        Ai(world, bot)._targetBoxId = boxId;
        Ai(world, bot)._stateTimer = 5;

        Sim.Tick(world);
        // The path ends on the box.
        Assert.Equal(new Vector2(8.5f, 8.5f), Ai(world, bot)._path[^1]);

        Sim.Buddy(world, bot)._position = new Vector3(8.5f, 0, 7.5f);
        Sim.Buddy(world, bot)._boxInRangeId = boxId;
        // In reach, the bot breaks the box with no further input. The test waits for the dropped
        // item.
        TickUntil(world, () => world._itemCount == 1);
        Assert.Equal((0, BuildStep.CollectItem), (world._boxCount, Ai(world, bot)._buildStep));

        Sim.Tick(world);
        // The item appears where the box was, so the new path ends at the same point.
        Assert.Equal(new Vector2(8.5f, 8.5f), Ai(world, bot)._path[^1]);
    }

    [Fact]
    public void ABotToldToEnterAVehicleGetsInThenDrivesAndFiresAtTheEnemyItFaces()
    {
        World world = Sim.NewWorld();
        Sim.SpawnBuddy(world, 0, 2.5f, 2.5f);
        byte bot = Sim.SpawnBuddy(world, 0, 8.5f, 2.5f);
        byte enemy = Sim.SpawnBuddy(world, 1, 8.5f, 16f);
        byte vehicleId = Sim.SpawnVehicle(world, 8.5f, 6.5f);
        Ai(world, bot)._buildStep = BuildStep.EnterVehicle;
        Ai(world, bot)._targetVehicleId = vehicleId;
        Ai(world, bot)._stateTimer = 5;

        Sim.Tick(world);
        Assert.Equal(new Vector2(8.5f, 6.5f), Ai(world, bot)._path[^1]);

        Sim.Buddy(world, bot)._vehicleInRangeId = vehicleId;
        Sim.Tick(world);
        // With the vehicle in reach, the bot gets in on the next tick.
        Assert.Equal(vehicleId, Sim.Buddy(world, bot)._vehicleId);

        // The enemy is 9.5 ahead: past the combat range of 8, within the firing range of 10.
        Sim.Tick(world);
        VehicleState vehicle = Sim.Vehicle(world, vehicleId);
        Assert.Equal((1f, 0f), (vehicle._throttle, vehicle._steering));
        // The enemy's health falls to 97, and exactly one shot is reported.
        Assert.Equal(97, Sim.Buddy(world, enemy)._health);
        Assert.Equal((byte?)1, Assert.Single(world._rendererShootEvents)._ownerId);
    }

    [Fact]
    public void ABotToldToAttackFiresInRangeAndSightAndStopsWithNoEnemyLeft()
    {
        // A wall of height 3 along z 8 for x 6 to 10.
        var heights = new float[24, 24];
        for (int x = 6; x <= 10; x++)
        {
            heights[x, 8] = 3;
        }

        World world = Sim.NewWorld(heights);
        Sim.SpawnBuddy(world, 0, 2.5f, 2.5f);
        byte bot = Sim.SpawnBuddy(world, 0, 8.5f, 4.5f);
        byte enemy = Sim.SpawnBuddy(world, 1, 14.5f, 4.5f);
        Sim.Buddy(world, bot)._weaponType = WeaponType.Pistol;
        Sim.Buddy(world, bot)._ammo = 10;
        Ai(world, bot)._combatState = CombatState.Attack;

        Sim.Tick(world);
        // The enemy is 6 away with a clear line, so one pistol shot uses 1 of 10 ammo. The bot
        // also takes a path.
        Assert.Equal((9, true), (Sim.Buddy(world, bot)._ammo, Ai(world, bot)._hasPath));
        Assert.Single(world._rendererShootEvents);

        // Behind the wall, then out of range: no shot.
        foreach (var position in new[] { new Vector3(8.5f, 0, 12.5f), new Vector3(20.5f, 0, 4.5f) })
        {
            Sim.Buddy(world, enemy)._position = position;
            // 25 ticks is 1.25 s at 20 per second. The second position is 12 from the bot.
            Sim.Tick(world, 25);
            Assert.Equal(9, Sim.Buddy(world, bot)._ammo);
        }

        world._despawnEvents.Add(new BuddyDespawnEvent(enemy));
        Sim.Tick(world, 2);
        // With no enemy left, the bot stops attacking and drops its path.
        Assert.Equal((CombatState.None, false), (Ai(world, bot)._combatState, Ai(world, bot)._hasPath));
    }
}
