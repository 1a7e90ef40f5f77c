/*
 * Snapshot entry for a projectile that carries the same fields as ProjectileState, including its
 * PredictionId.
 */
using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

public struct ProjectileModel
{
    public byte _id;
    public Vector3 _position;
    public Vector3 _linearVelocity;
    public PredictionId _predictionId;
    public ProjectileType _projectileType;
}
