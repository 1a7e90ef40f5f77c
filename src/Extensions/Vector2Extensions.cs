/*
 * Vector2 helpers that clamp length, normalize, turn a yaw into a planar direction, and supply
 * axis constants with Up at positive Y.
 */
using System;
using System.Numerics;

namespace Elbevo.Core.ECS.Extensions;

public static class Vector2Extensions
{
    public static Vector2 ClampMagnitude(this Vector2 vector, float maxLength)
    {
        // Compares squared lengths to skip a square root; (3,4) with max 2 becomes (1.2,1.6), and
        // shorter vectors return unchanged.
        if (vector.LengthSquared() > maxLength * maxLength)
        {
            return Vector2.Normalize(vector) * maxLength;
        }

        return vector;
    }

    public static Vector2 Normalized(this Vector2 vector) => Vector2.Normalize(vector);

    /// <summary>
    /// Yaw in radians from +Y toward +X: 0 gives (0,1) and π/2 gives (1,0).
    /// </summary>
    public static Vector2 FromYaw(float yaw) => new Vector2(MathF.Sin(yaw), MathF.Cos(yaw));

    public static Vector2 Up { get => new Vector2(0, 1); }
    public static Vector2 Down { get => new Vector2(0, -1); }
    public static Vector2 Left { get => new Vector2(-1, 0); }
    public static Vector2 Right { get => new Vector2(1, 0); }
    public static Vector2 One { get => new Vector2(1, 1); }
    public static Vector2 Zero { get => new Vector2(0, 0); }
}
