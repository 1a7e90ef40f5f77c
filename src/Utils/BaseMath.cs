using System;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events.DespawnEvents;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Utils;

/// <summary>
/// Placing boxes into a base's slots (slot = level * 4 + z * 2 + x) and combining them into
/// structures.
/// </summary>
public static class BaseMath
{
    // The groups of slots each structure takes, largest first, as TryCombine checks them.
    private static readonly (BoxBuildType type, int[] slots)[] Groups =
    [
        (BoxBuildType.FullBox, [0, 1, 2, 3, 4, 5, 6, 7]),
        (BoxBuildType.QuadStanding, [0, 1, 4, 5]),
        (BoxBuildType.QuadStanding, [2, 3, 6, 7]),
        (BoxBuildType.QuadStanding, [0, 2, 4, 6]),
        (BoxBuildType.QuadStanding, [1, 3, 5, 7]),
        (BoxBuildType.QuadFloor, [0, 1, 2, 3]),
        (BoxBuildType.DoubleStanding, [0, 4]),
        (BoxBuildType.DoubleStanding, [1, 5]),
        (BoxBuildType.DoubleStanding, [2, 6]),
        (BoxBuildType.DoubleStanding, [3, 7]),
        (BoxBuildType.DoubleFloor, [0, 1]),
        (BoxBuildType.DoubleFloor, [2, 3]),
        (BoxBuildType.DoubleFloor, [0, 2]),
        (BoxBuildType.DoubleFloor, [1, 3]),
    ];

    /// <summary>
    /// Puts the box into the cell's lowest empty slot, still, at the cell centre on the ground (one
    /// higher on the upper level), as part of the base. False when both of the cell's slots are
    /// taken. neededBuddies is how many boxes stand in the cell once it is placed.
    /// </summary>
    public static bool EvaluatePlacement(World world, ref BoxState box, BaseState baseState, SByteVector2 cell, out int neededBuddies)
    {
        int floorSlot = (cell._y - baseState._corner._y) * 2 + cell._x - baseState._corner._x;
        int level = baseState._slots[floorSlot] == 0 ? 0 : baseState._slots[floorSlot + 4] == 0 ? 1 : -1;
        neededBuddies = level + 1;
        if (level == -1) return false;

        baseState._slots[level * 4 + floorSlot] = box._id;

        float ground = world.GetMapHeight(cell._x + 0.5f, cell._y + 0.5f);
        box._position = new Vector3(cell._x + 0.5f, ground + 0.5f + level, cell._y + 0.5f);
        box._linearVelocity = Vector3.Zero;
        box._externalVelocity = Vector3.Zero;
        box._maxRebounceHeight = -1;
        box._baseId = baseState._id;
        return true;
    }

    /// <summary>
    /// Turns the largest complete group of slots whose boxes lie wholly inside it, and are not one
    /// box of that structure already, into one box: the first stays, takes the structure's type,
    /// stands at the group's centre and fills its slots; the others are despawned.
    /// </summary>
    public static void TryCombine(World world, byte[] slots)
    {
        foreach (var (type, group) in Groups)
        {
            if (!CanCombine(world, slots, type, group)) continue;

            int keptIndex = world.GetBoxById(slots[group[0]], out BoxState kept);
            world.GetBaseById(kept._baseId, out BaseState baseState);

            var centre = Vector3.Zero;
            foreach (int slot in group)
            {
                // A box in two of the group's slots is despawned twice; World skips the second.
                if (slots[slot] != kept._id)
                {
                    world._despawnEvents.Add(new BoxDespawnEvent(slots[slot]));
                }

                slots[slot] = kept._id;
                centre += new Vector3(slot % 2, slot / 4, slot / 2 % 2);
            }

            centre /= group.Length;
            float ground = world.GetMapHeight(baseState._corner._x + centre.X + 0.5f, baseState._corner._y + centre.Z + 0.5f);
            kept._position = new Vector3(baseState._corner._x + centre.X + 0.5f, ground + centre.Y + 0.5f, baseState._corner._y + centre.Z + 0.5f);
            kept._boxBuildType = type;
            kept._sizeX = centre.X % 1f != 0f;
            kept._sizeZ = centre.Z % 1f != 0f;
            world._boxes[keptIndex] = kept;
            return;
        }
    }

    private static bool CanCombine(World world, byte[] slots, BoxBuildType type, int[] group)
    {
        bool isOneBox = true;
        foreach (int slot in group)
        {
            if (slots[slot] == 0) return false;
            if (slots[slot] != slots[group[0]]) isOneBox = false;
        }

        // A box that also fills a slot outside the group would be split.
        for (int slot = 0; slot < slots.Length; slot++)
        {
            if (slots[slot] == 0 || Array.IndexOf(group, slot) != -1) continue;
            foreach (int inside in group)
            {
                if (slots[inside] == slots[slot]) return false;
            }
        }

        return !isOneBox || world.GetBoxById(slots[group[0]], out BoxState box) == -1 || box._boxBuildType != type;
    }
}
