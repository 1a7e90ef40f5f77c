namespace Elbevo.Core.ECS.Events;

/// <summary>
/// Hands the player's control to the next buddy of the base.
/// </summary>
public class SwitchBuddyEvent
{
    public byte _baseId;
}
