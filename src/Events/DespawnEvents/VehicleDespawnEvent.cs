/*
 * Asks to remove the vehicle with the given id from the world.
 */
namespace Elbevo.Core.ECS.Events.DespawnEvents;

public class VehicleDespawnEvent : DespawnEvent
{
    public VehicleDespawnEvent(byte id) : base(id)
    {
    }
}
