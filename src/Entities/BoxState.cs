using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities;

/// <summary>
/// A box, loose or placed in a base. _buddyId is the buddy carrying it; _sizeX and _sizeZ mark a
/// combined box that spans two cells along X or Z. A _maxRebounceHeight of 0 or more asks
/// BoxSystem for a hop to a free cell.
/// </summary>
public struct BoxState
{
    public byte _id;
    public Vector3 _position;
    public Vector3 _linearVelocity;
    public Vector3 _externalVelocity;
    public sbyte _maxRebounceHeight;
    public BoxBuildType _boxBuildType;
    public byte _baseId;
    public byte _buddyId;
    public bool _sizeX;
    public bool _sizeZ;
}
