/*
 * Defines the weapon interface and builds a fixed table of weapon definitions indexed by
 * WeaponType value. The static constructor checks that the highest enum value fits the 4-bit
 * snapshot field, fills the table through Add, and then requires an entry for every enum value. A
 * gap or an oversized value therefore fails on first use of the class. Get, CanPickUp and
 * TryGetByPickupItem only read the table afterwards.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events;

namespace Elbevo.Core.ECS.Types;

public abstract class WeaponBehaviour
{
    public abstract void Shoot(World world, ref ElbeVotate hellmet, AttackEvent attackEvent);

    /// <summary>
    /// ProjectileBehaviour overrides this to limit firing; the other behaviours shown keep the
    /// default.
    /// </summary>
    public virtual bool CanFire(World world) => true;
}

public readonly struct WeaponDefinition
{
    /// <summary>
    /// Rank decides pickups in CanPickUp. PickupItem is null for the bare-hand entry, so no item
    /// maps to it.
    /// </summary>
    public WeaponDefinition(WeaponType type, WeaponBehaviour behaviour, int cooldownTicks, byte ammoCost, float aiPreferredRange, float aiMaxRange, ItemType? pickupItem, byte rank)
    {
        Type = type;
        Behaviour = behaviour;
        CooldownTicks = cooldownTicks;
        AmmoCost = ammoCost;
        AiPreferredRange = aiPreferredRange;
        AiMaxRange = aiMaxRange;
        PickupItem = pickupItem;
        Rank = rank;
    }

    public WeaponType Type { get; }
    public WeaponBehaviour Behaviour { get; }

    public int CooldownTicks { get; }
    public byte AmmoCost { get; }

    public float AiPreferredRange { get; }
    public float AiMaxRange { get; }

    public ItemType? PickupItem { get; }
    public byte Rank { get; }
}

public static class WeaponCatalog
{
    /// <summary>
    /// Der Schnappschuss (ElbeVotate.WritePosition) legt den aktuellen Waffentyp in 4 Bit ab -- passt
    /// also genau 0..15. Liegt ein WeaponType dahinter, kommt er beim Gegenueber als WeaponType.None an:
    /// kein Fehler, nur die Waffe existiert dann drueben nicht. Das ist ein stiller Protokollfehler, also
    /// wird er hier laut angelegt statt erst beim Live-Test zufaellig aufzufallen.
    /// </summary>
    public const int MaxEncodableWeaponValue = 15;

    static WeaponCatalog()
    {
        WeaponType[] values = (WeaponType[])Enum.GetValues(typeof(WeaponType));

        int highestValue = 0;
        for (int i = 0; i < values.Length; i++)
        {
            // Values are read through a byte cast, matching the indexing in Add and Get.
            int value = (byte)values[i];
            if (value > highestValue) highestValue = value;
        }

        if (highestValue > MaxEncodableWeaponValue)
        {
            // A throw here escapes the static constructor, so the first use of WeaponCatalog fails
            // with a TypeInitializationException.
            throw new InvalidOperationException(
                $"WeaponType hat den Wert {highestValue}, der Schnappschuss traegt aber nur bis " +
                $"{MaxEncodableWeaponValue}. Entweder die Bitbreite in NetworkExtensions erweitern " +
                "(und die Waffe dort in ein eigenes Byte legen) oder die Waffe streichen -- sonst " +
                "kommt sie beim Gegenueber als None an.");
        }

        // Arrays are sized to the highest enum value plus one, so unused values in between stay
        // unfilled and are caught by the check below.
        s_definitions = new WeaponDefinition[highestValue + 1];
        s_filled = new bool[highestValue + 1];

        // Werte wie folgt:
        // Feld: | Typ | Verhalten | Cooldown (Tick) | AmmoCost | AIRange | AIMAxRange | ItemType | Rang

        Add(new WeaponDefinition(WeaponType.None, new MeleeBehaviour(3, 1.5f, 45), 16, 0, 1.2f, 1.5f, null, 0));
        Add(new WeaponDefinition(WeaponType.Pistol, new HitscanBehaviour(3, 10f), 12, 1, 7f, 10f, ItemType.Pistol, 1));
        Add(new WeaponDefinition(WeaponType.Granades, new ProjectileBehaviour(ProjectileType.Granade, 10f, 10f, 0), 64, 3, 7f, 12f, ItemType.Granades, 2));
        // AI max ranges work out to 9 * 1.25 = 11.25 here and 7.6 * 1.25 = 9.5 for the Mortar.
        Add(new WeaponDefinition(WeaponType.Bazooka, new ProjectileBehaviour(ProjectileType.Rocket, 0, 30f, 30f), 128, 5, 8, 9f * 1.25f, ItemType.Bazooka, 3));
        Add(new WeaponDefinition(WeaponType.Rifle, new HitscanBehaviour(3, 12f), 10, 2, 8f, 12f, ItemType.Rifle, 1));
        Add(new WeaponDefinition(WeaponType.Mortar, new ProjectileBehaviour(ProjectileType.Mortar, 16f, 7f, 0), 96, 4, 5.5f, 7.6f * 1.25f, ItemType.Mortar, 3));
        Add(new WeaponDefinition(WeaponType.Shotgun, new ShotgunBehaviour(20, 8.5f, 1f, 8.5f, 30f, 15f, 6), 44, 3, 2.5f, 8.5f, ItemType.Shotgun, 2));

        for (int i = 0; i < values.Length; i++)
        {
            if (s_filled[(int)(byte)values[i]]) continue;

            throw new InvalidOperationException($"WeaponType.{values[i]} hat keinen Eintrag im WeaponCatalog.");
        }
    }

    private static void Add(WeaponDefinition definition)
    {
        // A second Add for the same type overwrites the first without error.
        s_definitions[(byte)definition.Type] = definition;
        s_filled[(byte)definition.Type] = true;
    }

    public static WeaponDefinition Get(WeaponType weaponType)
    {
        int index = (byte)weaponType;
        // Values past the table throw; every value inside it was filled by the static constructor.
        if (index >= s_definitions.Length)
            throw new ArgumentOutOfRangeException(nameof(weaponType), weaponType, "Keine WeaponDefinition hinterlegt.");

        return s_definitions[index];
    }

    /// <summary>
    /// Aufsammeln ist nach Rang entschieden, nicht nach "ist es ueberhaupt eine Waffe". Fehlt der
    /// Eintrag, was nicht passieren darf, dann lieber erlauben als den Hellmet wehrlos machen.
    /// </summary>
    public static bool CanPickUp(WeaponType current, ItemType item)
    {
        // Example: while holding a Pistol (rank 1), a Granades item (rank 2) can be picked up and
        // a Rifle item (also rank 1) cannot. An item mapped to no weapon is always allowed.
        if (!TryGetByPickupItem(item, out WeaponType candidate)) return true;

        return Get(candidate).Rank > Get(current).Rank;
    }

    public static bool TryGetByPickupItem(ItemType itemType, out WeaponType weaponType)
    {
        // Linear scan returning the first definition with a matching PickupItem; the None entry's
        // null never equals a real item.
        for (int i = 0; i < s_definitions.Length; i++)
        {
            WeaponDefinition definition = s_definitions[i];
            if (definition.PickupItem != itemType) continue;

            weaponType = definition.Type;
            return true;
        }

        weaponType = WeaponType.None;
        return false;
    }

    private static readonly WeaponDefinition[] s_definitions;
    private static readonly bool[] s_filled;
}
