/*
 * Projectiles the Granades and Bazooka weapons launch, stored in one byte.
 */
namespace Elbevo.Core.ECS.Types;

public enum ProjectileType : byte
{
    Granade,
    Rocket
}
