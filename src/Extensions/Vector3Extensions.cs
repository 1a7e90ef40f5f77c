/*
 * Vector3 helpers for the simulation: rotation by quaternion or axis-angle, length clamping,
 * projection onto a plane, distances, indexed component access and a fixed rotation about Y by
 * yaw. Quaternion and axis-angle rotations go through a System.Numerics Matrix4x4, whose
 * axis-angle builder expects a unit-length axis. The direction constants treat +Y as up and +Z as
 * forward.
 */
using System;
using System.Numerics;

namespace Elbevo.Core.ECS.Extensions;

public static class Vector3Extensions
{
    public static Vector3 Rotate(this Vector3 vector, Quaternion rotation)
    {
        Matrix4x4 rotationMatrix = Matrix4x4.CreateFromQuaternion(rotation);
        return Vector3.Transform(vector, rotationMatrix);
    }

    public static Vector3 Rotate(this Vector3 vector, Vector3 axis, float angle)
    {
        Matrix4x4 rotationMatrix = Matrix4x4.CreateFromAxisAngle(axis, angle);
        return Vector3.Transform(vector, rotationMatrix);
    }

    public static Vector3 Rotate(this Vector3 vector, Vector3 axis, Vector3 angle)
    {
        // Only the length of the angle vector is used as the angle in radians, and its direction
        // is ignored, so (0,0,-2) rotates by +2 radians.
        Matrix4x4 rotationMatrix = Matrix4x4.CreateFromAxisAngle(axis, angle.Length());
        return Vector3.Transform(vector, rotationMatrix);
    }

    public static Vector3 ClampMagnitude(this Vector3 vector, float maxLength)
    {
        // Same squared-length test as the Vector2 version, so only vectors longer than maxLength
        // are rescaled.
        if (vector.LengthSquared() > maxLength * maxLength)
        {
            return Vector3.Normalize(vector) * maxLength;
        }

        return vector;
    }

    public static Vector3 Normalized(this Vector3 vector) => Vector3.Normalize(vector);

    public static Vector3 Up { get => new Vector3(0, 1, 0); }
    public static Vector3 Down { get => new Vector3(0, -1, 0); }
    public static Vector3 Left { get => new Vector3(-1, 0, 0); }
    public static Vector3 Right { get => new Vector3(1, 0, 0); }
    public static Vector3 Forward { get => new Vector3(0, 0, 1); }
    public static Vector3 Back { get => new Vector3(0, 0, -1); }
    public static Vector3 One { get => new Vector3(1, 1, 1); }
    public static Vector3 Zero { get => new Vector3(0, 0, 0); }

    /// <summary>
    /// Indices 0, 1 and 2 map to X, Y and Z; any other index throws IndexOutOfRangeException.
    /// </summary>
    public static float Get(this Vector3 v, int index)
    {
        return index switch
        {
            0 => v.X,
            1 => v.Y,
            2 => v.Z,
            _ => throw new IndexOutOfRangeException()
        };
    }

    /// <summary>
    /// Takes the vector by ref and is not an extension, so it writes into the caller's variable;
    /// the index rules match Get.
    /// </summary>
    public static void Set(ref Vector3 v, int index, float value)
    {
        switch (index)
        {
            case 0:
                v.X = value;
                break;
            case 1:
                v.Y = value;
                break;
            case 2:
                v.Z = value;
                break;
            default:
                throw new IndexOutOfRangeException();
        }
    }

    public static Vector3 ProjectOnPlane(this Vector3 move, Vector3 normal)
    {
        // The normal is normalized first, so its length does not matter: move (1,2,0) with normal
        // (0,5,0) gives (1,0,0).
        Vector3 n = Normalized(normal);

        return move - n * Vector3.Dot(move, n);
    }

    public static float GetDistance(Vector3 v1, Vector3 v2)
    {
        return (v1 - v2).Length();
    }

    /// <summary>
    /// Skips the square root, for comparing against squared thresholds.
    /// </summary>
    public static float GetDistanceSquared(Vector3 v1, Vector3 v2)
    {
        return (v1 - v2).LengthSquared();
    }

    /// <summary>
    /// Traced through the formula, UnitZ with yaw π/2 gives (1,0,0) and with yaw 0 gives (0,0,1).
    /// So UnitZ.RotateY(yaw) equals (sin yaw, 0, cos yaw), matching Vector2Extensions.FromYaw laid
    /// into X and Z.
    /// </summary>
    public static Vector3 RotateY(this Vector3 v, float yaw)
    {
        float sin = MathF.Sin(yaw);
        float cos = MathF.Cos(yaw);

        return new Vector3(
            (v.X * cos - v.Z * sin) * -1f,
            v.Y,
            v.X * sin + v.Z * cos
        );
    }
}
