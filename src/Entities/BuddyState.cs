using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities;

/// <summary>
/// A buddy of a base. The engine fills the sensor fields (_isGrounded, _isOverSlidingTile,
/// _isCrushed, _boxInRangeId, _vehicleInRangeId) and moves it by its velocities.
/// </summary>
public struct BuddyState
{
    public byte _id;
    public byte _baseId;
    public Vector3 _position;
    public float _yaw;
    public Vector3 _linearVelocity;
    public Vector3 _externalVelocity;

    public byte _health;
    public byte _maxHealth;
    public byte _ammo;
    public WeaponType _weaponType;
    public int _lastAttackAtTick;

    public byte _carryingBoxId;
    public byte _vehicleId;

    public bool _isGrounded;
    public bool _isOverSlidingTile;
    public bool _isCrushed;
    public byte _boxInRangeId;
    public byte _vehicleInRangeId;

    public float _jumpBuffer;
    public float _coyoteTime;
    public bool _jumpHeldLastFrame;
    public bool _jumping;

    public BuddyAi _buddyAi;
}
