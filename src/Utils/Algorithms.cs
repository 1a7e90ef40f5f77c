using System;
using System.Numerics;
using Elbevo.Core.ECS.MathTypes;

namespace Elbevo.Core.ECS.Utils;

public static class Algorithms
{
    // Gravity the engine pulls boxes down with, and how long a box's hop lasts.
    private const float Gravity = 9.81f;
    private const float HopTime = 0.5f;

    /// <summary>
    /// Integer mix of the bits of value; callers scale the result by 2^-32 to get a number in [0,
    /// 1) that server and prediction agree on.
    /// </summary>
    public static uint Hash(uint value)
    {
        value ^= value >> 16;
        value *= 0x7feb352du;
        value ^= value >> 15;
        value *= 0x846ca68bu;
        value ^= value >> 16;
        return value;
    }

    /// <summary>
    /// The cell holding the position: the floor of X and Z.
    /// </summary>
    public static SByteVector2 ConvertPositionToGrid(Vector3 position)
    {
        return new SByteVector2((sbyte)MathF.Floor(position.X), (sbyte)MathF.Floor(position.Z));
    }

    /// <summary>
    /// The centre of the cell holding the position; Y is kept.
    /// </summary>
    public static Vector3 SnapToGrid(Vector3 position)
    {
        return new Vector3(MathF.Floor(position.X) + 0.5f, position.Y, MathF.Floor(position.Z) + 0.5f);
    }

    /// <summary>
    /// The launch velocity of a hop from the position that lands on the cell's centre at the same
    /// height.
    /// </summary>
    public static Vector3 CalculateLinearVelocityToGrid(SByteVector2 cell, Vector3 from)
    {
        return new Vector3((cell._x + 0.5f - from.X) / HopTime, Gravity * HopTime / 2f, (cell._y + 0.5f - from.Z) / HopTime);
    }
}
