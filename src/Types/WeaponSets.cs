/*
 * Each weapon set maps every BoxBuildType to the BoxReward a box of that build gives, stored in an
 * array indexed by the build type's byte value. WeaponSets holds the two fixed sets and looks them
 * up by id, either strictly with Get or with a fallback to Standard.
 */
using System;

namespace Elbevo.Core.ECS.Types;

/// <summary>
/// Keeps the rewards array it is given without copying it. The constructor is internal, so sets are
/// only built inside this assembly.
/// </summary>
public sealed class WeaponSet
{
    private readonly BoxReward[] _rewards;

    internal WeaponSet(WeaponSetId id, string displayName, BoxReward[] rewards)
    {
        Id = id;
        DisplayName = displayName;
        _rewards = rewards;
    }

    public WeaponSetId Id { get; }
    public string DisplayName { get; }

    /// <summary>
    /// A build type past the array throws; with the seven rewards from BuildRewards, byte values 0
    /// to 6 are valid.
    /// </summary>
    public BoxReward GetReward(BoxBuildType buildType)
    {
        int index = (byte)buildType;
        if (index >= _rewards.Length)
            throw new ArgumentOutOfRangeException(nameof(buildType), buildType, $"Das Set '{DisplayName}' hat fuer diese Bauform keinen Eintrag.");

        return _rewards[index];
    }
}

public static class WeaponSets
{
    // Reihenfolge wie bei BoxBuildType: Free, Single, DoubleFloor, DoubleStanding, QuadFloor, QuadStanding, FullBox.
    private static BoxReward[] StandardRewards() => BuildRewards(
        free: BoxReward.OfAlternatingItems(ItemType.SimpleHealth, ItemType.Ammo),
        single: BoxReward.OfItem(ItemType.Pistol),
        doubleFloor: BoxReward.OfItem(ItemType.Granades),
        doubleStanding: BoxReward.OfHellmet(isSuper: false, upgradeItem: ItemType.BigHeart),
        quadFloor: BoxReward.OfItem(ItemType.Bazooka),
        quadStanding: BoxReward.OfHellmet(isSuper: true, upgradeItem: ItemType.BigHeart),
        fullBox: BoxReward.OfVehicle(VehicleType.Tank)
    );

    public static readonly WeaponSet Standard = new(WeaponSetId.Standard, "Standard", StandardRewards());

    public static readonly WeaponSet AssaultSquad = new(
        id: WeaponSetId.AssaultSquad,
        displayName: "AssaultSquad",
        rewards: BuildRewards(
            free: BoxReward.OfAlternatingItems(ItemType.Ammo, ItemType.SimpleHealth),
            single: BoxReward.OfItem(ItemType.Rifle),
            doubleFloor: BoxReward.OfItem(ItemType.Shotgun),
            doubleStanding: BoxReward.OfHellmet(isSuper: false, upgradeItem: ItemType.BigHeart),
            quadFloor: BoxReward.OfItem(ItemType.Mortar),
            quadStanding: BoxReward.OfHellmet(isSuper: true, upgradeItem: ItemType.BigHeart),
            fullBox: BoxReward.OfVehicle(VehicleType.Tank)
        )
    );

    /// <summary>
    /// Returns the backing array itself, not a copy.
    /// </summary>
    public static WeaponSet[] All => s_all;

    public static WeaponSet Get(WeaponSetId id)
    {
        for (int i = 0; i < s_all.Length; i++)
        {
            if (s_all[i].Id == id) return s_all[i];
        }

        // Unknown ids throw here, unlike GetOrStandard, which returns Standard.
        throw new ArgumentOutOfRangeException(nameof(id), id, "Kein solches Waffenset.");
    }

    /// <summary>
    /// Fuer Faelle, in denen ein unbekannter Wert wirklich jeden Wert darstellen muss -- z.B. ein
    /// Tastendruck vom Client. Bei einem festgelegten Wert (Map-Datei) ist Get die richtige Wahl.
    /// </summary>
    public static WeaponSet GetOrStandard(WeaponSetId id)
    {
        for (int i = 0; i < s_all.Length; i++)
        {
            if (s_all[i].Id == id) return s_all[i];
        }

        return Standard;
    }

    /// <summary>
    /// Same linear scan over s_all as Get, returning whether a match exists.
    /// </summary>
    public static bool Exists(WeaponSetId id)
    {
        for (int i = 0; i < s_all.Length; i++)
        {
            if (s_all[i].Id == id) return true;
        }

        return false;
    }

    /// <summary>
    /// Parameter order fixes the array index of each reward, so it must match the BoxBuildType
    /// order listed above.
    /// </summary>
    private static BoxReward[] BuildRewards(BoxReward free, BoxReward single, BoxReward doubleFloor, BoxReward doubleStanding, BoxReward quadFloor, BoxReward quadStanding, BoxReward fullBox)
    {
        return new BoxReward[] { free, single, doubleFloor, doubleStanding, quadFloor, quadStanding, fullBox };
    }

    /// <summary>
    /// Static field initializers run in textual order, so Standard and AssaultSquad are already
    /// built here; declaring s_all above them would fill it with nulls.
    /// </summary>
    private static readonly WeaponSet[] s_all = { Standard, AssaultSquad };
}
