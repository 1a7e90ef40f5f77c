/*
 * Asks to remove the projectile with the given id from the world.
 */
namespace Elbevo.Core.ECS.Events.DespawnEvents;

public class ProjectileDespawnEvent : DespawnEvent
{
    public ProjectileDespawnEvent(byte id) : base(id)
    {
    }
}
