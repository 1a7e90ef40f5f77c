using System.Numerics;
using Elbevo.Core.ECS.Ai;

namespace Elbevo.Core.ECS.Entities;

/// <summary>
/// A bot's memory: its task, its timers (seconds, counted down by BuddyStateMachine), what it
/// aims at and the path it walks.
/// </summary>
public struct BuddyAi
{
    public BaseMoveStep _baseStep;
    public BuildStep _buildStep;
    public CombatState _combatState;

    public float _stateTimer;
    public float _buildStepTimer;
    public float _moveTimer;
    public float _combatTimer;

    public float _distanceToPlayer;
    public bool _playerInAggroRange;
    public Vector2 _look;

    public byte _targetBoxId;
    public byte _ignoreBoxId;
    public byte _boxInRangeToPickupId;
    public byte _targetVehicleId;

    public Vector2 _placementSpot;
    public int _placementSlot;

    public Vector2[] _path;
    public int _pathIndex;
    public bool _hasPath;
}
