using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events;
using Elbevo.Core.ECS.Events.SpawnEvents;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.Tests;

/// <summary>
/// Builds worlds for the tests and plays the host: it queues events, spawns through World.Tick and
/// sets the fields the engine fills.
/// </summary>
internal static class Sim
{
    public const int TicksPerSecond = 20;
    public const float Dt = 1f / TicksPerSecond;

    /// <summary>
    /// A flat map with base 1 on cells (2..3, 2..3), base 2 on (12..13, 12..13) and the box spawner
    /// at (8, 8). Ticks start at 100, clear of every cooldown.
    /// </summary>
    public static World NewWorld(float[,] heights = null)
    {
        var world = new World(TicksPerSecond, heights ?? new float[24, 24], new Vector2(8, 8), [new SByteVector2(2, 2), new SByteVector2(12, 12)]);
        world._tick = 100;
        return world;
    }

    public static void Tick(World world, int ticks = 1)
    {
        for (int i = 0; i < ticks; i++)
        {
            world.Tick(world._tick + 1, Dt);
        }
    }

    public static byte SpawnBuddy(World world, int baseIndex, float x, float z)
    {
        world._spawnEvents.Add(new BuddySpawnEvent(new Vector3(x, 0, z), baseIndex));
        Tick(world);
        ref BuddyState buddy = ref world._buddies[world._buddyCount - 1];
        buddy._isGrounded = true;
        return buddy._id;
    }

    public static byte SpawnBox(World world, float x, float z)
    {
        world._spawnEvents.Add(new BoxSpawnEvent(new Vector3(x, 0.5f, z)));
        Tick(world);
        return world._boxes[world._boxCount - 1]._id;
    }

    public static byte SpawnVehicle(World world, float x, float z)
    {
        world._spawnEvents.Add(new VehicleSpawnEvent(new Vector3(x, 0, z), VehicleType.Tank));
        Tick(world);
        return world._vehicles[world._vehicleCount - 1]._id;
    }

    public static ref BuddyState Buddy(World world, byte id) => ref world._buddies[world.GetBuddyById(id, out _)];
    public static ref BoxState Box(World world, byte id) => ref world._boxes[world.GetBoxById(id, out _)];
    public static ref VehicleState Vehicle(World world, byte id) => ref world._vehicles[world.GetVehicleById(id, out _)];

    /// <summary>
    /// Turns the buddy toward look with an empty move, as a player would.
    /// </summary>
    public static void Face(World world, byte buddyId, Vector2 look)
    {
        world._moveEvents.Add(new MoveEvent { BuddyId = buddyId, Look = look });
        Tick(world);
    }

    /// <summary>
    /// An action with the vehicle in the buddy's reach: in when on foot and it is free, out when in.
    /// </summary>
    public static void Act(World world, byte buddyId, byte vehicleId)
    {
        Buddy(world, buddyId)._vehicleInRangeId = vehicleId;
        world._actionEvents.Add(new ActionEvent { _buddyId = buddyId });
        Tick(world);
    }

    /// <summary>
    /// The buddy lifts the box, which the engine reports in its reach.
    /// </summary>
    public static void PickUp(World world, byte buddyId, byte boxId)
    {
        Buddy(world, buddyId)._boxInRangeId = boxId;
        world._boxPickupDropEvents.Add(new BoxPickupDropEvent { _buddyId = buddyId });
        Tick(world);
        Buddy(world, buddyId)._boxInRangeId = 0;
    }

    public static void Drop(World world, byte buddyId)
    {
        world._boxPickupDropEvents.Add(new BoxPickupDropEvent { _buddyId = buddyId });
        Tick(world);
    }

    /// <summary>
    /// A new box carried into base 1 and dropped into the floor cell of the slot, from the cell
    /// south of it, facing north (+Z).
    /// </summary>
    public static byte PlaceInBase(World world, byte buddyId, int slot)
    {
        byte boxId = SpawnBox(world, 8.5f, 8.5f);
        PickUp(world, buddyId, boxId);
        Buddy(world, buddyId)._position = new Vector3(2.5f + slot % 2, 0, 1.5f + slot / 2 % 2);
        Face(world, buddyId, new Vector2(0, 1));
        Drop(world, buddyId);
        return boxId;
    }
}
