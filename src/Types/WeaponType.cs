namespace Elbevo.Core.ECS.Types;

/// <summary>
/// The weapon a buddy holds; None attacks in melee. Sent on the wire as one byte.
/// </summary>
public enum WeaponType : byte
{
    None,
    Pistol,
    Granades,
    Bazooka
}
