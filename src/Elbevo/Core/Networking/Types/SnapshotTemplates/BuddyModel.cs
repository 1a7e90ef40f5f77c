/*
 * Snapshot entry for one buddy that carries BuddyState's physical, combat, carry and vehicle
 * fields, with _isCrushed as its only sensor flag and no AI memory.
 */
using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

public struct BuddyModel
{
    public byte _id;
    public byte _baseId;
    public Vector3 _position;
    public float _yaw;
    public Vector3 _linearVelocity;
    public Vector3 _externalVelocity;
    public byte _carryingBoxId;
    public byte _ammo;
    public byte _health;
    public byte _maxHealth;
    public WeaponType _weaponType;
    public byte _vehicleId;
    public bool _isCrushed;
}
