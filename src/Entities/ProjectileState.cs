using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities;

/// <summary>
/// _predictionId._tick is the tick it was fired on, which times the grenade's fuse and the
/// rocket's flight.
/// </summary>
public struct ProjectileState
{
    public byte _id;
    public Vector3 _position;
    public Vector3 _linearVelocity;
    public ProjectileType _projectileType;
    public PredictionId _predictionId;
}
