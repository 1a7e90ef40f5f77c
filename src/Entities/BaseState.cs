using System.Numerics;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities;

/// <summary>
/// A base is 2 x 2 cells from its corner cell and two boxes high. Slot = level * 4 + z * 2 + x,
/// holding a box id or 0. The arrays are shared by every copy of the state, so a copy can change
/// the slots.
/// </summary>
public struct BaseState
{
    public byte _id;
    public SByteVector2 _corner;
    public byte[] _buddyIds;
    public byte _buddyCount;
    public byte _activeBuddyIndex;
    public BoxBuildType _boxOrderType;
    public byte[] _slots;

    public void RemoveBox(byte boxId)
    {
        for (int i = 0; i < _slots.Length; i++)
        {
            if (_slots[i] == boxId)
            {
                _slots[i] = 0;
            }
        }
    }

    /// <summary>
    /// Of the slots a box can go into now (an empty floor slot, or an empty upper slot over a filled
    /// one), picks the one whose cell centre is nearest from. Returns where a buddy stands to drop
    /// into it: half a unit from that centre, on the base's side toward from, so a bot that stops up
    /// to 0.6 short of it and drops one unit ahead still lands the box in the cell. Null when the
    /// base is full.
    /// </summary>
    public Vector2? GetClosestPlacementStandingSpot(Vector2 from, out Vector2 spot, out int slot)
    {
        spot = Vector2.Zero;
        slot = -1;
        float closestDistanceSquared = float.MaxValue;

        for (int i = 0; i < _slots.Length; i++)
        {
            if (_slots[i] != 0 || (i >= 4 && _slots[i - 4] == 0)) continue;

            var centre = new Vector2(_corner._x + i % 2 + 0.5f, _corner._y + i / 2 % 2 + 0.5f);
            float distanceSquared = Vector2.DistanceSquared(from, centre);
            if (distanceSquared >= closestDistanceSquared) continue;

            closestDistanceSquared = distanceSquared;
            spot = centre;
            slot = i;
        }

        if (slot == -1) return null;

        // Each cell touches two outer sides of the base; the buddy stands at the one facing from.
        var outwardX = new Vector2(slot % 2 == 0 ? -1 : 1, 0);
        var outwardZ = new Vector2(0, slot / 2 % 2 == 0 ? -1 : 1);
        var toFrom = from - spot;
        return spot + 0.5f * (Vector2.Dot(toFrom, outwardX) >= Vector2.Dot(toFrom, outwardZ) ? outwardX : outwardZ);
    }
}
