/*
 * Relaunches boxes flagged for a rebound: any box with _maxRebounceHeight of zero or more gets a
 * velocity aimed at a grid space picked by GetRandomBoxSpace from its current cell.
 */
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Extensions;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.Utils;

namespace Elbevo.Core.ECS.Systems
{
    public class BoxSystem : SimulationSystem
    {
        public BoxSystem(int ticksPerSecond) : base(ticksPerSecond)
        {
        }

        public override void HandleEvents(World world, float dt)
        {
            for (int i = 0; i < world._boxCount; i++)
            {
                if (world._boxes[i]._maxRebounceHeight >= 0)
                {
                    BoxState boxState = world._boxes[i];
                    // Resetting to -1 makes the relaunch one-shot, so later ticks skip the box
                    // until the field is set again.
                    boxState._maxRebounceHeight = -1;

                    SByteVector2 boxGridPosition = Algorithms.ConvertPositionToGrid(boxState._position);
                    SByteVector2 newGridPosition = world.GetRandomBoxSpace(boxGridPosition);
                    boxState._linearVelocity = Algorithms.CalculateLinearVelocityToGrid(newGridPosition, boxState._position);

                    world._boxes[i] = boxState;
                }
            }
        }
    }
}
