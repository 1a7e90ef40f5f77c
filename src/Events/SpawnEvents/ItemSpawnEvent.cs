/*
 * Spawn request placing an item of the given type at a position.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Events.SpawnEvents;

public class ItemSpawnEvent : SpawnEvent
{
    public ItemSpawnEvent(Vector3 position, ItemType type) : base(position)
    {
        Type = type;
    }

    public ItemType Type { get; private set; }
}
