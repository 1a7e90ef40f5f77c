/*
 * Base for simulation systems: keeps the tick rate for subclasses and requires a HandleEvents step
 * over the world.
 */
using Elbevo.Core.ECS.Entities;

namespace Elbevo.Core.ECS.Systems;

public abstract class SimulationSystem
{
    protected int TicksPerSecond { get; private set; }

    public SimulationSystem(int ticksPerSecond)
    {
        TicksPerSecond = ticksPerSecond;
    }

    public abstract void HandleEvents(World world, float dt);
}
