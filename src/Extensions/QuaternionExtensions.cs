/*
 * Quaternion helpers that measure the angle between two orientations, build a rotation about +Y
 * from a yaw, and rotate a vector without building a matrix.
 */
using System;
using System.Numerics;

namespace Elbevo.Core.ECS.Extensions;

public static class QuaternionExtensions
{
    public static float Angle(this Quaternion a, Quaternion b)
    {
        var dot = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
        dot = Math.Clamp(dot, -1f, 1f);
        // The absolute dot makes q and -q, which are the same rotation, give the same angle; the
        // clamp keeps rounding inside Acos's domain, and the result is radians in 0..π.
        return (float)(2f * MathF.Acos(MathF.Abs(dot)));
    }

    public static Quaternion FromYaw(float yaw)
    {
        float halfYaw = yaw * 0.5f;
        float sin = MathF.Sin(halfYaw);
        float cos = MathF.Cos(halfYaw);

        // Half-angle form about +Y; yaw π gives (0, 1, 0, 0).
        return new Quaternion(0f, sin, 0f, cos);
    }

    public static Vector3 Multiply(this Quaternion q, Vector3 v)
    {
        // Uses the identity v + w·t + u×t with t = 2(u×v), which is a pure rotation only for unit
        // quaternions.
        var u = new Vector3(q.X, q.Y, q.Z);
        Vector3 t = 2.0f * Vector3.Cross(u, v);
        return v + q.W * t + Vector3.Cross(u, t);
    }
}
