namespace Elbevo.Core.ECS.Events;

/// <summary>
/// Breaks the box in range of the buddy.
/// </summary>
public class BoxDestroyEvent
{
    public byte _buddyId;
}
