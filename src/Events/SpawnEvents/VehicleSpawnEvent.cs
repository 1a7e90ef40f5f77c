/*
 * Asks to add a vehicle of the given type at the position; VehicleType has only Tank.
 */
using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Events.SpawnEvents;

public class VehicleSpawnEvent : SpawnEvent
{
    public VehicleSpawnEvent(Vector3 position, VehicleType type) : base(position)
    {
        Type = type;
    }

    public VehicleType Type { get; }
}
