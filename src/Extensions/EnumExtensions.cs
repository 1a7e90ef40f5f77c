/*
 * Steps an enum value to the next declared value, wrapping from the last back to the first.
 */
using System;

namespace Elbevo.Core.ECS.Extensions;

public static class EnumExtensions
{
    public static T Next<T>(this T value) where T : struct, Enum
    {
        T[] values = (T[])Enum.GetValues(typeof(T));
        // A value not among the declared ones gives index -1, so the result is the first declared
        // value.
        int index = Array.IndexOf(values, value);
        return values[(index + 1) % values.Length];
    }
}
