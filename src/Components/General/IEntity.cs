/*
 * Requires an entity to expose a byte id and a PredictionId.
 */
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Components.General;

public interface IEntity
{
    byte _id { get; set; }
    PredictionId _predictionId { get; set; }
}
