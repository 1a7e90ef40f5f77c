/*
 * Applies every queued switch-buddy request in queue order by passing its base id to
 * World.SwitchBuddy.
 */
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events;

namespace Elbevo.Core.ECS.Systems;

public class SwitchBuddySystem : SimulationSystem
{
    public SwitchBuddySystem(int ticksPerSecond) : base(ticksPerSecond)
    {
    }

    public override void HandleEvents(World world, float dt)
    {
        world._switchBuddyEvents.ForEach((@event) =>
        {
            world.SwitchBuddy(@event._baseId);
        });
    }
}
