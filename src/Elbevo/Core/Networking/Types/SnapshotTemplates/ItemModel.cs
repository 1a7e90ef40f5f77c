using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

/// <summary>
/// _flags tells which of the optional fields are sent: 0x80 position, 0x40 linear velocity, 0x20
/// item type.
/// </summary>
public struct ItemModel
{
    public byte _id;
    public byte _flags;
    public Vector3 _position;
    public Vector3 _linearVelocity;
    public ItemType _itemType;
}
