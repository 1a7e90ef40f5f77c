using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

/// <summary>
/// _flags tells which of the optional fields are sent: 0x80 position, 0x40 rebounce height, 0x20
/// linear velocity, 0x08 external velocity.
/// </summary>
public struct BoxModel
{
    public byte _id;
    public byte _flags;
    public BoxBuildType _boxBuildType;
    public Vector3 _position;
    public sbyte _maxRebounceHeight;
    public Vector3 _linearVelocity;
    public Vector3 _externalVelocity;
    public byte _baseId;
    public byte _buddyId;
}
