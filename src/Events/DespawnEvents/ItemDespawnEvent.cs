/*
 * Asks to remove the item with the given id from the world.
 */
namespace Elbevo.Core.ECS.Events.DespawnEvents;

public class ItemDespawnEvent : DespawnEvent
{
    public ItemDespawnEvent(byte id) : base(id)
    {
    }
}
