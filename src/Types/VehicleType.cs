/*
 * Kinds of vehicle, one byte each; Tank is the only one.
 */
namespace Elbevo.Core.ECS.Types;

public enum VehicleType : byte
{
    Tank
}
