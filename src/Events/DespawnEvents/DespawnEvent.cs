namespace Elbevo.Core.ECS.Events.DespawnEvents;

/// <summary>
/// A request to remove the entity with this id; World applies it at the end of the tick.
/// </summary>
public abstract class DespawnEvent
{
    protected DespawnEvent(byte id)
    {
        Id = id;
    }

    public byte Id { get; }
}
