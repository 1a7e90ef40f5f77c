/*
 * Queues a box spawn near the world's box spawner once every three seconds' worth of ticks, as
 * long as the box array has room.
 */
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events.SpawnEvents;
using Elbevo.Core.ECS.MathTypes;

namespace Elbevo.Core.ECS.Systems;

public class SpawnSystem : SimulationSystem
{
    public SpawnSystem(int ticksPerSecond) : base(ticksPerSecond)
    {
    }

    public override void HandleEvents(World world, float dt)
    {
        // True on the last tick of each 3-second window: at 30 ticks per second that is ticks 89,
        // 179, 269 and so on.
        if (world._tick % (TicksPerSecond * 3) == TicksPerSecond * 3 - 1 && world._boxCount < world._boxes.Length)
        {
            // Spawner coordinates are narrowed to sbyte for GetRandomBoxSpace.
            var boxSpawner = new SByteVector2((sbyte) world._boxSpawner.X, (sbyte) world._boxSpawner.Y);

            var toRandomize = world.GetRandomBoxSpace(boxSpawner);

            if (world._boxCount != world._boxes.Length)
            {
                // 10 units up and centred in the chosen cell by the 0.5 offsets, so cell (3,7)
                // gives (3.5,10,7.5).
                world._spawnEvents.Add(new BoxSpawnEvent(new System.Numerics.Vector3(toRandomize._x, 10, toRandomize._y) + new System.Numerics.Vector3(0.5f, 0, 0.5f)));
            }
        }

    }
}
