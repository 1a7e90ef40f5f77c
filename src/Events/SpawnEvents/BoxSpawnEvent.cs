/*
 * Spawn request for a box, adding nothing to the base event's position.
 */
using System.Numerics;

namespace Elbevo.Core.ECS.Events.SpawnEvents;

public class BoxSpawnEvent : SpawnEvent
{
    public BoxSpawnEvent(Vector3 position) : base(position)
    {
    }
}
