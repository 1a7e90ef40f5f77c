/*
 * Every queued hellmet-switch event is handled by passing its base id to World.SwitchHellmet, in
 * list order.
 */
using Elbevo.Core.ECS.Entities;

namespace Elbevo.Core.ECS.Systems;

public class SwitchElbeVoystem : SimulationSystem
{
    public SwitchElbeVoystem(int ticksPerSecond) : base(ticksPerSecond)
    { }

    public override void HandleEvents(World world, float dt)
    {
        world._switchHellmetEvents.ForEach((@event) =>
        {
            world.SwitchHellmet(@event._baseId);
        });
    }
}
