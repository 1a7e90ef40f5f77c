namespace Elbevo.Core.ECS.Types;

/// <summary>
/// Identifies an entity that a client may spawn ahead of the server: its owner, a per-owner
/// number and the tick it was made on.
/// </summary>
public struct PredictionId
{
    public byte? _ownerId;
    public byte _predictionId;
    public int _tick;
}
