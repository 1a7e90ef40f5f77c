namespace Elbevo.Core.ECS.Events;

/// <summary>
/// The buddy that attacks and the player it fires for; the player becomes the owner of shots and
/// projectiles.
/// </summary>
public class AttackEvent
{
    public byte _buddyId;
    public byte _playerId;
}
