/*
 * Spawn request for a buddy at a position for a player id, optionally flagged as a super buddy.
 */
using System.Numerics;

namespace Elbevo.Core.ECS.Events.SpawnEvents;

public class BuddySpawnEvent : SpawnEvent
{
    public BuddySpawnEvent(Vector3 position, int playerId, bool isSuperBuddy = false) : base(position)
    {
        PlayerId = playerId;
        IsSuperBuddy = isSuperBuddy;
    }
    
    public int PlayerId { get;  }
    public bool IsSuperBuddy { get; }
}
