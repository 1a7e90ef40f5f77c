/*
 * Degree and radian factors; RayVehicle turns hull rotation with Deg2Radians.
 */
using System;

namespace Elbevo.Core.ECS.Utils;

public static class Mathf
{
    public const float Deg2Radians = MathF.PI / 180f;
    public const float Rad2Deg = 180f / MathF.PI;
}
