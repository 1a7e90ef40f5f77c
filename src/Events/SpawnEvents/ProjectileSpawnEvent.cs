/*
 * Spawn request for a projectile: the base event holds the start position, and this adds the
 * starting linear velocity, the projectile type and a player id that may be null.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Events.SpawnEvents;

public class ProjectileSpawnEvent : SpawnEvent
{
    public ProjectileSpawnEvent(Vector3 position, Vector3 linearVelocity, ProjectileType type, byte? playerId) : base(position)
    {
        LinearVelocity = linearVelocity;
        Type = type;
        PlayerId = playerId;
    }

    public Vector3 LinearVelocity { get; private set; }
    public ProjectileType Type { get; private set; }
    public byte? PlayerId { get; private set; }
}
