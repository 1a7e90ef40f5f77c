/*
 * One shot's ray in a snapshot: origin, direction, length, hit flag and optional owner.
 */
using System.Numerics;

namespace Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

public struct HitScanEvent
{
    public Vector3 _origin;
    public Vector3 _direction;
    public float _length;
    public bool _isHit;
    public byte? _ownerId;
}
