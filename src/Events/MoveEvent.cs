/*
 * Per-buddy input for a tick: planar move and look vectors, a vehicle-top vector and a jump flag.
 */
using System.Numerics;

namespace Elbevo.Core.ECS.Events;

public struct MoveEvent
{
    public byte BuddyId { get; set; }
    public Vector2 Move { get; set; }
    public Vector2 Look { get; set; }
    public Vector2 VehicleTop { get; set; }
    public bool Jump { get; set; }
}
