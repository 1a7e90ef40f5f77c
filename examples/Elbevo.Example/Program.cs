// Stands in for the engine and the game's server that host Elbevo.Core, which are not part of this
// repository: it builds a World, turns a scripted player's Intent into events as the server would,
// and after each tick moves things by their velocities, pulls them down, lands them and fills what
// is in reach, as the engine would. Nothing here draws or sends packets.
using System;
using System.Collections.Generic;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events;
using Elbevo.Core.ECS.Events.SpawnEvents;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.RendererEvents;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking;
using Elbevo.Core.Networking.Types.Types;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;
using Elbevo.Core.Serialization;
using Elbevo.Core.Simulation;

const int TickRate = 20;
const float Gravity = 9.81f;

// A 16 x 16 map with a hill, base 1 on cells (2..3, 2..3), base 2 on (12..13, 12..13), the box spawner at (8, 8).
var heights = new float[16, 16];
for (int x = 10; x <= 12; x++)
    for (int z = 9; z <= 11; z++)
        heights[x, z] = x == 11 && z == 10 ? 2 : 1;
var world = new World(TickRate, heights, new Vector2(8, 8), [new SByteVector2(2, 2), new SByteVector2(12, 12)]);

// The player (base 1), its bot and an enemy (base 2); a pistol and ammo where the player starts.
world._spawnEvents.Add(new BuddySpawnEvent(new Vector3(5.5f, 0, 5.5f), 0));
world._spawnEvents.Add(new BuddySpawnEvent(new Vector3(14.5f, 0, 14.5f), 0));
world._spawnEvents.Add(new BuddySpawnEvent(new Vector3(4.5f, 0, 8.5f), 1));
world._spawnEvents.Add(new ItemSpawnEvent(new Vector3(5.5f, 0, 5.5f), ItemType.Pistol));
world._spawnEvents.Add(new ItemSpawnEvent(new Vector3(5.5f, 0, 5.5f), ItemType.Ammo));
const byte Player = 1, Bot = 2, Enemy = 3;

Intent intent = default;
bool placed = false;
var shots = new List<RendererShootEvent>();
var driver = new TickDriver(TickRate);

// The server: the player's input for the tick, turned into events before the world ticks.
driver.OnTick += (tick, dt) =>
{
    if (world.GetBuddyById(Player, out BuddyState me) == -1) return;
    var position = new Vector2(me._position.X, me._position.Z);
    Vector2 target = position, look = Vector2.Zero;
    bool carry = false, attack = false;
    if (me._carryingBoxId == 0 && !placed && world.GetClosestUnusedBox(me, out BoxState box, 0) != -1 && box._position.Y < 1)
    {
        target = new Vector2(box._position.X, box._position.Z);
        carry = me._boxInRangeId == box._id;
    }
    else if (me._carryingBoxId != 0 && world._bases[0].GetClosestPlacementStandingSpot(position, out Vector2 spot, out _) is Vector2 standing)
    {
        target = standing;
        look = spot - position;
        carry = placed = Vector2.Distance(position, standing) < 0.3f;
    }
    else if (placed && world.GetBuddyById(Enemy, out BuddyState enemy) != -1)
    {
        look = new Vector2(enemy._position.X, enemy._position.Z) - position;
        attack = me._linearVelocity.LengthSquared() < 0.01f;
    }

    Vector2 move = Vector2.Distance(target, position) > 0.2f ? Vector2.Normalize(target - position) : Vector2.Zero;
    intent = new Intent(tick, move, look == Vector2.Zero ? move : look, Vector2.Zero, false, carry, attack, false, false, false, false);
    world._moveEvents.Add(new MoveEvent { BuddyId = Player, Move = intent._move, Look = intent._look, Jump = intent._jump });
    if (intent._carry) world._boxPickupDropEvents.Add(new BoxPickupDropEvent { _buddyId = Player });
    if (intent._attack) world._attackEvents.Add(new AttackEvent { _buddyId = Player, _playerId = 1 });
};
driver.OnTick += world.Tick;

// The engine: velocities, gravity, the ground, carried boxes and what each buddy can reach.
driver.PostTick += (tick, dt) =>
{
    for (int i = 0; i < world._buddyCount; i++)
    {
        ref BuddyState buddy = ref world._buddies[i];
        buddy._linearVelocity.Y -= Gravity * dt;
        buddy._position += (buddy._linearVelocity + buddy._externalVelocity) * dt;
        buddy._externalVelocity *= 0.8f;
        float ground = world.GetMapHeight(buddy._position.X, buddy._position.Z);
        buddy._isGrounded = buddy._position.Y <= ground;
        if (buddy._isGrounded) (buddy._position.Y, buddy._linearVelocity.Y) = (ground, 0);
        buddy._boxInRangeId = 0;
        for (int j = 0; j < world._boxCount; j++)
            if (world._boxes[j]._buddyId == 0 && Vector3.Distance(world._boxes[j]._position, buddy._position) < 1.2f)
                buddy._boxInRangeId = world._boxes[j]._id;
    }

    for (int i = 0; i < world._boxCount; i++)
    {
        ref BoxState box = ref world._boxes[i];
        if (world.GetBuddyById(box._buddyId, out BuddyState carrier) != -1) box._position = carrier._position + Vector3.UnitY * 1.5f;
        if (box._buddyId != 0 || box._baseId != 0) continue;
        box._linearVelocity.Y -= Gravity * dt;
        box._position += (box._linearVelocity + box._externalVelocity) * dt;
        float ground = world.GetMapHeight(box._position.X, box._position.Z) + 0.5f;
        if (box._position.Y <= ground) (box._position.Y, box._linearVelocity, box._externalVelocity) = (ground, Vector3.Zero, Vector3.Zero);
    }

    shots.AddRange(world._rendererShootEvents);
    foreach (RendererShootEvent shot in world._rendererShootEvents)
        Console.WriteLine($"tick {tick}: shot from {shot._origin}, {(shot._isHit ? "hit" : "missed")} at {shot._length:0.00}; enemy health {(world.GetBuddyById(Enemy, out BuddyState enemy) == -1 ? 0 : enemy._health)}");
};

// Eight seconds of 60 frames each; on each change of the boxes or the bot, say what happened.
driver.SetRunning(true);
string last = "";
for (int frame = 0; frame < 8 * 60; frame++)
{
    driver.Update(1f / 60);
    world.GetBuddyById(Player, out BuddyState me);
    world.GetBuddyById(Bot, out BuddyState bot);
    string now = $"{world._boxCount} box(es), player carrying {me._carryingBoxId}, base slots [{string.Join(",", world._bases[0]._slots)}], bot {bot._buddyAi._baseStep}";
    if (now != last) Console.WriteLine($"tick {driver.CurrentTick}: {now}, bot {bot._buddyAi._distanceToPlayer:0.0} from the player");
    last = now;
}

// The server's snapshot and the client's last input, written and read back.
var data = new ReconcileData
{
    _baseCount = world._bases.Length,
    _baseModels = Array.ConvertAll(world._bases, b => new BaseModel { _id = b._id, _buddyCount = b._buddyCount, _activeBuddyIndex = b._activeBuddyIndex, _boxOrderType = b._boxOrderType, _buddyIds = b._buddyIds, _slots = b._slots }),
    _boxCount = world._boxCount,
    _boxModels = Array.ConvertAll(world._boxes[..world._boxCount], b => new BoxModel { _id = b._id, _flags = 0b1000_0000, _boxBuildType = b._boxBuildType, _position = b._position, _baseId = b._baseId, _buddyId = b._buddyId }),
    _buddyCount = world._buddyCount,
    _buddyModels = Array.ConvertAll(world._buddies[..world._buddyCount], b => new BuddyModel { _id = b._id, _baseId = b._baseId, _position = b._position, _yaw = b._yaw, _ammo = b._ammo, _health = b._health, _maxHealth = b._maxHealth, _weaponType = b._weaponType }),
    _itemModels = [], _vehicleModels = [], _projectileModels = [],
    _hitScanEvents = shots.ConvertAll(shot => shot.CreateSnapshot()),
};
var writer = new NetBufferWriter(new byte[1024]);
writer.WriteByte((byte)MessageType.Reconcile);
writer.WriteReconcileData(data);
var reader = new NetBufferReader(writer.Span.ToArray(), 1);
ReconcileData read = reader.ReadReconcileData();
Console.WriteLine($"{reader.GetMessageType()}: {read._boxCount} box(es), {read._buddyCount} buddies, {read._hitScanEvents.Count} shot(s); base 1 slots [{string.Join(",", read._baseModels[0]._slots)}]");
foreach (BuddyModel buddy in read._buddyModels)
    Console.WriteLine($"  buddy {buddy._id} of base {buddy._baseId} at {buddy._position}, health {buddy._health}, {buddy._weaponType} with {buddy._ammo} ammo");

writer = new NetBufferWriter(new byte[64]);
writer.WriteByte((byte)MessageType.Replicate);
writer.WriteReplicateData(intent);
reader = new NetBufferReader(writer.Span.ToArray(), 1);
Intent readIntent = reader.ReadReplicateData();
Console.WriteLine($"{reader.GetMessageType()}: tick {readIntent._tick}, move {readIntent._move}, look {readIntent._look}, attack {readIntent._attack}");
