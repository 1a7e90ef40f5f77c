namespace Elbevo.Core.ECS.Types;

/// <summary>
/// Ammo and SimpleHealth must stay 0 and 1: a broken free box alternates between them by casting.
/// </summary>
public enum ItemType : byte
{
    Ammo = 0,
    SimpleHealth = 1,
    BigHeart,
    Pistol,
    Granades,
    Bazooka
}
