/*
 * A simulation system whose per-tick handler is empty, so it changes no world state.
 */
using Elbevo.Core.ECS.Entities;

namespace Elbevo.Core.ECS.Systems
{
    public class CombatSystem : SimulationSystem
    {
        public CombatSystem(int ticksPerSecond) : base(ticksPerSecond)
        {
        }

        public override void HandleEvents(World world, float dt)
        {
        }
    }
}
