/*
 * A spawned item, holding only its byte id, position and ItemType.
 */
using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities;

public struct ItemState
{
    public byte _id;
    public Vector3 _position;
    public ItemType _itemType;
}
