using System;
using System.Numerics;

namespace Elbevo.Core.ECS.Utils;

/// <summary>
/// Ray tests for hit-scan shots. Directions are unit length; a hit reports its distance along the
/// ray, 0 when the ray starts inside the shape.
/// </summary>
public static class Physics
{
    // The tank's box around its position: half width (X), half height (Y, above the ground) and
    // half length (Z) before the hull's rotation.
    private const float VehicleHalfWidth = 1f;
    private const float VehicleHalfHeight = 0.75f;
    private const float VehicleHalfLength = 1.5f;

    public static bool RayCapsule(Vector3 origin, Vector3 direction, Vector3 p0, Vector3 p1, float radius, float maxDistance, out float distance)
    {
        distance = float.MaxValue;

        // The side of the capsule is the cylinder around p0..p1; s is the hit's place along it, in
        // units of the axis length squared.
        Vector3 axis = p1 - p0;
        Vector3 m = origin - p0;
        float axisLengthSquared = axis.LengthSquared();
        float md = Vector3.Dot(m, axis);
        float nd = Vector3.Dot(direction, axis);
        float a = axisLengthSquared - nd * nd;
        float b = axisLengthSquared * Vector3.Dot(m, direction) - nd * md;
        float c = axisLengthSquared * (m.LengthSquared() - radius * radius) - md * md;

        if (c <= 0f && md >= 0f && md <= axisLengthSquared)
        {
            distance = 0f;
        }
        else if (a > 1e-6f && b * b - a * c >= 0f)
        {
            float t = (-b - MathF.Sqrt(b * b - a * c)) / a;
            float s = md + t * nd;
            if (t >= 0f && s >= 0f && s <= axisLengthSquared)
            {
                distance = t;
            }
        }

        // The rounded ends are spheres around p0 and p1.
        if (RaySphere(origin, direction, p0, radius, out float t0)) distance = MathF.Min(distance, t0);
        if (RaySphere(origin, direction, p1, radius, out float t1)) distance = MathF.Min(distance, t1);

        return distance <= maxDistance;
    }

    public static bool RayVehicle(Vector3 origin, Vector3 direction, Vector3 vehiclePosition, float rotationBottomDegrees, float maxDistance, out float distance)
    {
        // Into the hull's frame: forward is +Z at rotation 0, as the tank's aim uses.
        float yaw = rotationBottomDegrees * Mathf.Deg2Radians;
        var forward = new Vector3(MathF.Sin(yaw), 0f, MathF.Cos(yaw));
        var right = new Vector3(MathF.Cos(yaw), 0f, -MathF.Sin(yaw));
        Vector3 offset = origin - (vehiclePosition + Vector3.UnitY * VehicleHalfHeight);

        var localOrigin = new Vector3(Vector3.Dot(offset, right), offset.Y, Vector3.Dot(offset, forward));
        var localDirection = new Vector3(Vector3.Dot(direction, right), direction.Y, Vector3.Dot(direction, forward));
        var halfExtents = new Vector3(VehicleHalfWidth, VehicleHalfHeight, VehicleHalfLength);

        float near = 0f;
        float far = maxDistance;
        for (int axis = 0; axis < 3; axis++)
        {
            float o = localOrigin[axis];
            float d = localDirection[axis];
            float h = halfExtents[axis];

            if (MathF.Abs(d) < 1e-6f)
            {
                if (o < -h || o > h)
                {
                    distance = float.MaxValue;
                    return false;
                }

                continue;
            }

            float tA = (-h - o) / d;
            float tB = (h - o) / d;
            near = MathF.Max(near, MathF.Min(tA, tB));
            far = MathF.Min(far, MathF.Max(tA, tB));
        }

        distance = near;
        return near <= far;
    }

    private static bool RaySphere(Vector3 origin, Vector3 direction, Vector3 centre, float radius, out float distance)
    {
        Vector3 m = origin - centre;
        float b = Vector3.Dot(m, direction);
        float c = m.LengthSquared() - radius * radius;
        float discriminant = b * b - c;

        distance = MathF.Max(0f, -b - MathF.Sqrt(MathF.Max(0f, discriminant)));
        return discriminant >= 0f && (c <= 0f || b < 0f);
    }
}
