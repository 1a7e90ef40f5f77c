/*
 * Asks to remove the buddy with the given id from the world.
 */
namespace Elbevo.Core.ECS.Events.DespawnEvents;

public class BuddyDespawnEvent : DespawnEvent
{
    public BuddyDespawnEvent(byte id) : base(id)
    {
    }
}
