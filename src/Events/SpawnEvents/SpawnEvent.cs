using System.Numerics;

namespace Elbevo.Core.ECS.Events.SpawnEvents;

/// <summary>
/// A request to add an entity at the position; World applies it at the end of the tick.
/// </summary>
public abstract class SpawnEvent
{
    protected SpawnEvent(Vector3 position)
    {
        Position = position;
    }

    public Vector3 Position { get; }
}
