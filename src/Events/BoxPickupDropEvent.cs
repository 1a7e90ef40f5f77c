namespace Elbevo.Core.ECS.Events;

/// <summary>
/// Lifts the box in range, or lets go of the carried one.
/// </summary>
public class BoxPickupDropEvent
{
    public byte _buddyId;
}
