/*
 * Asks to remove a box by id; TryCombine queues these when merging.
 */
namespace Elbevo.Core.ECS.Events.DespawnEvents;

public class BoxDespawnEvent : DespawnEvent
{
    public BoxDespawnEvent(byte id) : base(id)
    {
    }
}
