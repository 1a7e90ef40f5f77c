/*
 * Hit-scan shot event that is copied field for field to and from the networking snapshot
 * HitScanEvent, with a tolerance test for whether two events differ. CreateSnapshot and BuildEvent
 * carry the same five fields, so a round trip preserves origin, direction, length, hit flag and
 * owner.
 */
using System;
using LiteNetLib.Utils;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.Networking.Types.Types;

namespace Elbevo.Core.ECS.RendererEvents;

public struct RendererShootEvent : IEvent
{
    public System.Numerics.Vector3 _origin;
    public System.Numerics.Vector3 _direction;
    public float _length;
    public bool _isHit;
    public byte? _ownerId {get; set;}

    public SnapshotTemplates.HitScanEvent CreateSnapshot()
    {
        return new SnapshotTemplates.HitScanEvent
        {
            _origin = this._origin,
            _direction = this._direction,
            _length = this._length,
            _isHit = this._isHit,
            _ownerId = this._ownerId
        };
    }

    public static RendererShootEvent BuildEvent(SnapshotTemplates.HitScanEvent snapshot)
    {
        return new RendererShootEvent
        {
            _origin = snapshot._origin,
            _direction = snapshot._direction,
            _length = snapshot._length,
            _isHit = snapshot._isHit,
            _ownerId = snapshot._ownerId
        };
    }

    public bool IsDifferent(RendererShootEvent other)
    {
        // Vectors compare their squared difference against 0.0004, so a shift beyond 0.02 units
        // counts; length compares its plain absolute difference against 0.0004.
        if ((this._origin - other._origin).LengthSquared() > 0.0004f) return true;
        if ((this._direction - other._direction).LengthSquared() > 0.0004f) return true;
        if (System.MathF.Abs(this._length - other._length) > 0.0004f) return true;
        if (this._isHit != other._isHit) return true;
        // Comparing as int? treats two nulls as equal and a null against any id as different.
        if ((int?)this._ownerId != (int?)other._ownerId) return true;


        return false;
    }
}
