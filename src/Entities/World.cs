/*
 * Holds the whole simulation in fixed-size arrays and advances it one tick at a time. Tick first
 * runs the bot state machine for each buddy that is not its base's active one. It then hands the
 * world to each simulation system in a fixed order, applies the queued despawns before the spawns,
 * and finally clears the input event lists. The lookup helpers scan only the live range [0, count)
 * and return an index or -1, so callers write changes back through that index. Removal shifts
 * later entries down, so an index stays valid only until the next removal.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Elbevo.Core.ECS.Ai;
using Elbevo.Core.ECS.Events;
using Elbevo.Core.ECS.Events.DespawnEvents;
using Elbevo.Core.ECS.Events.SpawnEvents;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.RendererEvents;
using Elbevo.Core.ECS.Systems;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.ECS.Utils;

namespace Elbevo.Core.ECS.Entities;

/// <summary>
/// Everything in play, the map it stands on and the event lists of the current tick. Each array
/// holds its entities in [0, count); ids are bytes from 1, 0 meaning none. Bases are indexed by id
/// - 1.
/// </summary>
public class World
{
    /// <summary>
    /// Capacities of the entity arrays; ApplySpawns drops a spawn whose array is already full.
    /// </summary>
    private const int MaxBuddies = 32;
    private const int MaxVehicles = 8;
    private const int MaxBoxes = 64;
    private const int MaxItems = 32;
    private const int MaxProjectiles = 32;
    /// <summary>
    /// Length of each base's _buddyIds; a BuddySpawnEvent for a full base is skipped.
    /// </summary>
    private const int MaxBuddiesPerBase = 4;
    /// <summary>
    /// Starting and maximum health of a spawned buddy; a super buddy gets the higher value.
    /// </summary>
    private const byte BuddyHealth = 100;
    private const byte SuperBuddyHealth = 150;
    // How far from the cell asked for GetRandomBoxSpace looks for a free one.
    private const int BoxSpaceRadius = 2;

    /// <summary>
    /// Set at the start of Tick; GetRandomBoxSpace hashes it, and each new projectile stores it in
    /// its PredictionId.
    /// </summary>
    public int _tick;
    /// <summary>
    /// Cell counts along x and z, taken from the two dimensions of the heights array.
    /// </summary>
    public int _width;
    public int _height;
    public Vector2 _boxSpawner;

    /// <summary>
    /// Each array is allocated once at full capacity; entries past the count hold default values
    /// left by RemoveAt.
    /// </summary>
    public BuddyState[] _buddies = new BuddyState[MaxBuddies];
    public int _buddyCount;
    public VehicleState[] _vehicles = new VehicleState[MaxVehicles];
    public int _vehicleCount;
    public BoxState[] _boxes = new BoxState[MaxBoxes];
    public int _boxCount;
    public ItemState[] _items = new ItemState[MaxItems];
    public int _itemCount;
    public ProjectileState[] _projectiles = new ProjectileState[MaxProjectiles];
    public int _projectileCount;
    /// <summary>
    /// Holds one base per corner given to the constructor; a base's index is its id minus 1.
    /// </summary>
    public BaseState[] _bases;

    /// <summary>
    /// Input events for the current tick, queued by the host before Tick and by bots during it, and
    /// cleared at the end of Tick.
    /// </summary>
    public List<MoveEvent> _moveEvents = new();
    public List<AttackEvent> _attackEvents = new();
    public List<BoxPickupDropEvent> _boxPickupDropEvents = new();
    public List<BoxDestroyEvent> _boxDestroyEvents = new();
    public List<SwitchBuddyEvent> _switchBuddyEvents = new();
    public List<ActionEvent> _actionEvents = new();
    /// <summary>
    /// Applied after all systems have run, so an entity spawned this tick is first seen by the
    /// systems on the next tick.
    /// </summary>
    public List<SpawnEvent> _spawnEvents = new();
    public List<DespawnEvent> _despawnEvents = new();
    /// <summary>
    /// Cleared at the start of Tick rather than at the end, so the host can still read this tick's
    /// shots after Tick returns.
    /// </summary>
    public List<RendererShootEvent> _rendererShootEvents = new();

    /// <summary>
    /// Holds a reference to the caller's array, not a copy, so any later change to that array
    /// changes the map.
    /// </summary>
    private readonly float[,] _heights;
    /// <summary>
    /// The systems, in the order Tick calls them.
    /// </summary>
    private readonly SimulationSystem[] _systems;

    /// <summary>
    /// heights holds the ground height of each cell, [x, z]; the map is as wide and high as that
    /// array. Each base gets id index + 1 and stands on its corner cell and the three cells after
    /// it in X and Z.
    /// </summary>
    public World(int ticksPerSecond, float[,] heights, Vector2 boxSpawner, SByteVector2[] baseCorners)
    {
        // The first dimension is x and the second is z; the example's 16 x 16 array gives a width
        // and height of 16.
        _heights = heights;
        _width = heights.GetLength(0);
        _height = heights.GetLength(1);
        _boxSpawner = boxSpawner;

        _bases = new BaseState[baseCorners.Length];
        for (int i = 0; i < baseCorners.Length; i++)
        {
            _bases[i] = new BaseState
            {
                _id = (byte)(i + 1),
                _corner = baseCorners[i],
                _buddyIds = new byte[MaxBuddiesPerBase],
                _slots = new byte[8],
            };
        }

        // Every system gets the same tick rate; a system later in this list runs after the earlier
        // ones within the same tick.
        _systems =
        [
            new MoveSystem(ticksPerSecond),
            new AttackSystem(ticksPerSecond),
            new PickupDropSystem(ticksPerSecond),
            new BoxDestroySystem(ticksPerSecond),
            new ItemSystem(ticksPerSecond),
            new ProjectileSystem(ticksPerSecond),
            new BoxSystem(ticksPerSecond),
            new SpawnSystem(ticksPerSecond),
            new SwitchBuddySystem(ticksPerSecond),
            new ActionSystem(ticksPerSecond),
            new CombatSystem(ticksPerSecond),
        ];
    }

    /// <summary>
    /// One simulation step, shaped for TickDriver.OnTick. The host queues the players' events
    /// before it; the shots fired stay in _rendererShootEvents until the next tick.
    /// </summary>
    public void Tick(int tick, float dt)
    {
        _tick = tick;
        // Keeping the previous tick's shots until this point lets the example's PostTick read them
        // between ticks.
        _rendererShootEvents.Clear();

        // Bots run before the systems, so the MoveEvents they add are already in the list when the
        // systems handle events. A buddy's _baseId must be between 1 and the base count, or the
        // lookup throws.
        for (int i = 0; i < _buddyCount; i++)
        {
            BaseState buddyBase = _bases[_buddies[i]._baseId - 1];
            // A buddy is a bot when its id is not the one at its base's active index. In the
            // example, base 1 holds [1, 2] with index 0, so buddy 2 runs as a bot.
            if (buddyBase._buddyIds[buddyBase._activeBuddyIndex] != _buddies[i]._id)
            {
                BuddyStateMachine.Tick(this, ref _buddies[i], dt);
            }
        }

        foreach (SimulationSystem system in _systems)
        {
            system.HandleEvents(this, dt);
        }

        // Despawns go first, so GetFreeId can hand a freed id to an entity spawned in the same
        // tick.
        ApplyDespawns();
        ApplySpawns();

        // Any event a system adds to these lists during the tick is cleared here and not carried
        // into the next one.
        _moveEvents.Clear();
        _attackEvents.Clear();
        _boxPickupDropEvents.Clear();
        _boxDestroyEvents.Clear();
        _switchBuddyEvents.Clear();
        _actionEvents.Clear();
        _spawnEvents.Clear();
        _despawnEvents.Clear();
    }

    /// <summary>
    /// The out value is a copy, so changes must be written through the returned index. Ids handed
    /// out by GetFreeId start at 1, so asking for id 0 returns -1; the despawn code relies on this
    /// for "no carrier" and "no vehicle".
    /// </summary>
    public int GetBuddyById(byte id, out BuddyState buddy) => Find(_buddies, _buddyCount, id, b => b._id, out buddy);
    public int GetVehicleById(byte id, out VehicleState vehicle) => Find(_vehicles, _vehicleCount, id, v => v._id, out vehicle);
    public int GetBoxById(byte id, out BoxState box) => Find(_boxes, _boxCount, id, b => b._id, out box);

    /// <summary>
    /// Looks the base up by index rather than by scanning: id 1 is index 0, and 0 or any id past
    /// the base count returns -1.
    /// </summary>
    public int GetBaseById(byte id, out BaseState baseState)
    {
        if (id >= 1 && id <= _bases.Length)
        {
            baseState = _bases[id - 1];
            return id - 1;
        }

        baseState = default;
        return -1;
    }

    /// <summary>
    /// The height of the cell holding the point; points off the map take the nearest edge cell.
    /// </summary>
    public float GetMapHeight(float x, float z)
    {
        // Floors before clamping, so x = -0.3 reads column 0 and x = 15.9 on a 16-wide map reads
        // column 15; the height is flat across a cell.
        return _heights[Math.Clamp((int)MathF.Floor(x), 0, _width - 1), Math.Clamp((int)MathF.Floor(z), 0, _height - 1)];
    }

    /// <summary>
    /// True off the map, and for a cell whose height differs from a neighbour's by more than one.
    /// </summary>
    public bool GetIsTooSteep(int x, int y)
    {
        // Treating off-map cells as too steep keeps BuddyStateMachine.SetPath's search and
        // GetRandomBoxSpace on the map.
        if (x < 0 || y < 0 || x >= _width || y >= _height) return true;

        // Neighbours past the edge are skipped, and a difference of exactly 1 is allowed. A cell
        // at height 2.5 next to one at 1 marks both cells as too steep.
        float h = _heights[x, y];
        return (x > 0 && MathF.Abs(_heights[x - 1, y] - h) > 1f) ||
               (x < _width - 1 && MathF.Abs(_heights[x + 1, y] - h) > 1f) ||
               (y > 0 && MathF.Abs(_heights[x, y - 1] - h) > 1f) ||
               (y < _height - 1 && MathF.Abs(_heights[x, y + 1] - h) > 1f);
    }

    /// <summary>
    /// A box lying in the cell; a carried box lies nowhere.
    /// </summary>
    public bool HasBoxAt(int x, int z, out BoxState box)
    {
        // Matches on the grid cell of the box's position, so a box placed in a base also counts;
        // the first match in array order is returned.
        for (int i = 0; i < _boxCount; i++)
        {
            SByteVector2 cell = Algorithms.ConvertPositionToGrid(_boxes[i]._position);
            if (_boxes[i]._buddyId == 0 && cell._x == x && cell._y == z)
            {
                box = _boxes[i];
                return true;
            }
        }

        box = default;
        return false;
    }

    /// <summary>
    /// A cell near around that is on the map, not too steep, empty and in no base, picked by a hash
    /// of the tick so server and prediction agree; around itself when there is none.
    /// </summary>
    public SByteVector2 GetRandomBoxSpace(SByteVector2 around)
    {
        // Scans a 5 x 5 square around the cell, row by row in z and then x; this order fixes which
        // cell each hash value picks.
        var freeCells = new List<SByteVector2>();
        for (int z = around._y - BoxSpaceRadius; z <= around._y + BoxSpaceRadius; z++)
        {
            for (int x = around._x - BoxSpaceRadius; x <= around._x + BoxSpaceRadius; x++)
            {
                // GetIsTooSteep is checked first, so an off-map cell is rejected before its
                // coordinates are cast to sbyte.
                if (GetIsTooSteep(x, z) || HasBoxAt(x, z, out _) || IsInsideBase(new Vector3(x + 0.5f, 0f, z + 0.5f), out _, out _)) continue;
                freeCells.Add(new SByteVector2((sbyte)x, (sbyte)z));
            }
        }

        // With no free cell, the given cell is returned even if a box already lies there.
        if (freeCells.Count == 0) return around;
        // The same tick gives the same hash. For example, with 7 free cells and a hash of 20, the
        // cell at index 20 % 7 = 6 is picked.
        return freeCells[(int)(Algorithms.Hash((uint)_tick) % (uint)freeCells.Count)];
    }

    /// <summary>
    /// Tests the position's cell against each base's 2 x 2 footprint, with the corner as its lowest
    /// x and z, and returns the first base that matches. Base 1 at corner (2, 2) covers x 2..3 and
    /// z 2..3.
    /// </summary>
    public bool IsInsideBase(Vector3 position, out SByteVector2 cell, out BaseState baseState)
    {
        cell = Algorithms.ConvertPositionToGrid(position);
        foreach (BaseState candidate in _bases)
        {
            int x = cell._x - candidate._corner._x;
            int z = cell._y - candidate._corner._y;
            if (x is 0 or 1 && z is 0 or 1)
            {
                baseState = candidate;
                return true;
            }
        }

        baseState = default;
        return false;
    }

    /// <summary>
    /// Hands the player's control to the base's next buddy, back to the first after the last.
    /// </summary>
    public void SwitchBuddy(byte baseId)
    {
        // Changes the stored base by reference; a baseId of 0 or one past the base count throws.
        ref BaseState baseState = ref _bases[baseId - 1];
        if (baseState._buddyCount > 0)
        {
            // Wraps around: with 3 buddies and index 2, the next index is (2 + 1) % 3 = 0. A base
            // with no buddies is left unchanged, which avoids a modulo by zero.
            baseState._activeBuddyIndex = (byte)((baseState._activeBuddyIndex + 1) % baseState._buddyCount);
        }
    }

    public bool IsBoxTowed(byte boxId)
    {
        // Checks both tow slots of every live vehicle.
        for (int i = 0; i < _vehicleCount; i++)
        {
            if (_vehicles[i]._towedBoxId0 == boxId || _vehicles[i]._towedBoxId1 == boxId) return true;
        }

        return false;
    }

    /// <summary>
    /// The loose box nearest the buddy on the ground plane that nobody carries or tows, other than
    /// ignoreBoxId.
    /// </summary>
    public int GetClosestUnusedBox(BuddyState buddy, out BoxState box, byte ignoreBoxId)
    {
        int closest = -1;
        float closestDistanceSquared = float.MaxValue;
        var buddyPosition = new Vector2(buddy._position.X, buddy._position.Z);
        for (int i = 0; i < _boxCount; i++)
        {
            BoxState candidate = _boxes[i];
            // Only Free boxes that are in no base and not carried qualify. Distance ignores
            // height, so a box on a hill counts as just as near as one on the ground below it.
            if (candidate._boxBuildType != BoxBuildType.Free || candidate._baseId != 0 || candidate._buddyId != 0 ||
                candidate._id == ignoreBoxId || IsBoxTowed(candidate._id)) continue;

            float distanceSquared = Vector2.DistanceSquared(buddyPosition, new Vector2(candidate._position.X, candidate._position.Z));
            // The strict comparison keeps the first of two equally near boxes in array order.
            if (distanceSquared >= closestDistanceSquared) continue;

            closestDistanceSquared = distanceSquared;
            closest = i;
        }

        // Returns the array index, not the box id.
        box = closest == -1 ? default : _boxes[closest];
        return closest;
    }

    /// <summary>
    /// Each despawn removes the entity and then clears the links others hold to it, so no carrier,
    /// driver or base slot keeps its id. A despawn whose id has no live entity is skipped.
    /// </summary>
    private void ApplyDespawns()
    {
        foreach (DespawnEvent despawn in _despawnEvents)
        {
            switch (despawn)
            {
                case BuddyDespawnEvent:
                {
                    // The copy is taken before removal, so the buddy's base, carried box and
                    // vehicle are still known after RemoveAt.
                    int index = GetBuddyById(despawn.Id, out BuddyState buddy);
                    if (index == -1) break;
                    RemoveAt(_buddies, ref _buddyCount, index);

                    ref BaseState buddyBase = ref _bases[buddy._baseId - 1];
                    // Searches only the live ids. With ids [1, 2, 5] and buddy 2 removed, 5 shifts
                    // down to give [1, 5, 0] and the count drops to 2.
                    int slot = Array.IndexOf(buddyBase._buddyIds, buddy._id, 0, buddyBase._buddyCount);
                    if (slot != -1)
                    {
                        Array.Copy(buddyBase._buddyIds, slot + 1, buddyBase._buddyIds, slot, buddyBase._buddyCount - slot - 1);
                        buddyBase._buddyIds[--buddyBase._buddyCount] = 0;
                        // The same buddy stays active; when that was the one removed, the next one takes over.
                        if (slot < buddyBase._activeBuddyIndex) buddyBase._activeBuddyIndex--;
                        // For example, with ids [1, 2] and index 1, removing buddy 2 leaves a
                        // count of 1, so the index wraps to 0.
                        if (buddyBase._activeBuddyIndex >= buddyBase._buddyCount) buddyBase._activeBuddyIndex = 0;
                    }

                    // A carried box becomes loose and a driven vehicle loses its driver; an id of
                    // 0 finds nothing, so these steps do nothing for a buddy with no box or
                    // vehicle.
                    int boxIndex = GetBoxById(buddy._carryingBoxId, out _);
                    if (boxIndex != -1) _boxes[boxIndex]._buddyId = 0;
                    int vehicleIndex = GetVehicleById(buddy._vehicleId, out _);
                    if (vehicleIndex != -1) _vehicles[vehicleIndex]._buddyId = 0;
                    break;
                }
                case VehicleDespawnEvent:
                {
                    int index = GetVehicleById(despawn.Id, out VehicleState vehicle);
                    if (index == -1) break;
                    RemoveAt(_vehicles, ref _vehicleCount, index);

                    // Clears the driver's _vehicleId so it no longer points at the removed
                    // vehicle.
                    int driverIndex = GetBuddyById(vehicle._buddyId, out _);
                    if (driverIndex != -1) _buddies[driverIndex]._vehicleId = 0;
                    break;
                }
                case BoxDespawnEvent:
                {
                    int index = GetBoxById(despawn.Id, out BoxState box);
                    if (index == -1) break;
                    RemoveAt(_boxes, ref _boxCount, index);

                    // Empties the placed box's base slot, and clears the carrier's _carryingBoxId
                    // only if it still names this box.
                    if (box._baseId != 0) _bases[box._baseId - 1].RemoveBox(box._id);
                    int carrierIndex = GetBuddyById(box._buddyId, out _);
                    if (carrierIndex != -1 && _buddies[carrierIndex]._carryingBoxId == box._id) _buddies[carrierIndex]._carryingBoxId = 0;
                    break;
                }
                case ItemDespawnEvent:
                {
                    // Items and projectiles have no typed lookup, so they use Find directly.
                    int index = Find(_items, _itemCount, despawn.Id, item => item._id, out _);
                    if (index != -1) RemoveAt(_items, ref _itemCount, index);
                    break;
                }
                case ProjectileDespawnEvent:
                {
                    int index = Find(_projectiles, _projectileCount, despawn.Id, projectile => projectile._id, out _);
                    if (index != -1) RemoveAt(_projectiles, ref _projectileCount, index);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Each spawn fills the next array entry and takes the smallest unused id, in queue order. In
    /// the example, the player gets id 1, the bot 2 and the enemy 3, while the pistol gets item id
    /// 1 and the ammo item id 2.
    /// </summary>
    private void ApplySpawns()
    {
        foreach (SpawnEvent spawn in _spawnEvents)
        {
            switch (spawn)
            {
                // A new box is Free, in no base and not carried; its _maxRebounceHeight of -1 asks
                // BoxSystem for no hop.
                case BoxSpawnEvent when _boxCount < _boxes.Length:
                    _boxes[_boxCount] = new BoxState
                    {
                        _id = GetFreeId(_boxes, _boxCount, box => box._id),
                        _position = spawn.Position,
                        _boxBuildType = BoxBuildType.Free,
                        _maxRebounceHeight = -1,
                    };
                    _boxCount++;
                    break;
                case BuddySpawnEvent buddySpawn when _buddyCount < _buddies.Length:
                {
                    // PlayerId is the base's index, not its id: PlayerId 0 joins base 1, and the
                    // buddy's _baseId is PlayerId + 1. A PlayerId at or past the base count
                    // throws.
                    ref BaseState buddyBase = ref _bases[buddySpawn.PlayerId];
                    // A full base drops the spawn before any id is taken.
                    if (buddyBase._buddyCount == buddyBase._buddyIds.Length) break;

                    byte health = buddySpawn.IsSuperBuddy ? SuperBuddyHealth : BuddyHealth;
                    byte id = GetFreeId(_buddies, _buddyCount, buddy => buddy._id);
                    // The new id is appended to its base's list; it becomes active only if it is
                    // the base's first buddy, since the active index starts at 0.
                    _buddies[_buddyCount++] = new BuddyState
                    {
                        _id = id,
                        _baseId = (byte)(buddySpawn.PlayerId + 1),
                        _position = spawn.Position,
                        _health = health,
                        _maxHealth = health,
                    };
                    buddyBase._buddyIds[buddyBase._buddyCount++] = id;
                    break;
                }
                case ItemSpawnEvent itemSpawn when _itemCount < _items.Length:
                    _items[_itemCount] = new ItemState
                    {
                        _id = GetFreeId(_items, _itemCount, item => item._id),
                        _position = spawn.Position,
                        _itemType = itemSpawn.Type,
                    };
                    _itemCount++;
                    break;
                case VehicleSpawnEvent vehicleSpawn when _vehicleCount < _vehicles.Length:
                {
                    // Starts from GetInitVehicleState for the new id, then takes its position and
                    // type from the event.
                    VehicleState vehicle = VehicleState.GetInitVehicleState(GetFreeId(_vehicles, _vehicleCount, v => v._id));
                    vehicle._position = spawn.Position;
                    vehicle._type = vehicleSpawn.Type;
                    _vehicles[_vehicleCount++] = vehicle;
                    break;
                }
                case ProjectileSpawnEvent projectileSpawn when _projectileCount < _projectiles.Length:
                    // The owner and the current tick are stored in the PredictionId, marking the
                    // tick the projectile was fired on.
                    _projectiles[_projectileCount] = new ProjectileState
                    {
                        _id = GetFreeId(_projectiles, _projectileCount, projectile => projectile._id),
                        _position = spawn.Position,
                        _linearVelocity = projectileSpawn.LinearVelocity,
                        _projectileType = projectileSpawn.Type,
                        _predictionId = new PredictionId { _ownerId = projectileSpawn.PlayerId, _tick = _tick },
                    };
                    _projectileCount++;
                    break;
            }
        }
    }

    /// <summary>
    /// Returns the first match; entries past count are never read.
    /// </summary>
    private static int Find<T>(T[] array, int count, byte id, Func<T, byte> getId, out T found)
    {
        for (int i = 0; i < count; i++)
        {
            if (getId(array[i]) == id)
            {
                found = array[i];
                return i;
            }
        }

        found = default;
        return -1;
    }

    /// <summary>
    /// The smallest id from 1 that none of the first count entries has.
    /// </summary>
    private static byte GetFreeId<T>(T[] array, int count, Func<T, byte> getId)
    {
        // Counts up from 1: with live ids [1, 2, 4], 1 and 2 are found and 3 is returned. Every
        // array holds at most 64 entries, so the result always fits in a byte.
        byte id = 1;
        while (Find(array, count, id, getId, out _) != -1) id++;
        return id;
    }

    private static void RemoveAt<T>(T[] array, ref int count, int index)
    {
        // Shifts later entries down one place and clears the freed last entry. Removing index 1 of
        // [a, b, c] leaves [a, c, default] with a count of 2, so each later index drops by one.
        Array.Copy(array, index + 1, array, index, count - index - 1);
        array[--count] = default;
    }
}
