/*
 * Snapshot entry for a vehicle: health, driver, position, bottom and top rotation, throttle,
 * steering, and two towed box ids.
 */
using System.Numerics;

namespace Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

public struct VehicleModel
{
    public byte _id;
    public short _health;
    public byte _buddyId;
    public Vector3 _position;
    public float _rotationBottom;
    public Vector2 _rotationTop;
    public float _throttle;
    public float _steering;
    public byte _towedBoxId0;
    public byte _towedBoxId1;
}
