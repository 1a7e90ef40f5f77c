/*
 * Integer 3D vector with addition, subtraction, squared length and value equality over all three
 * components. The == operator, both Equals methods and the hash agree, so it can serve as a hash
 * key.
 */
using System;

namespace Elbevo.Core.ECS.MathTypes;

public struct IntVector3 : IEquatable<IntVector3>
{
    public int _x;
    public int _y;
    public int _z;

    public IntVector3(int x, int y, int z)
    {
        this._x = x;
        this._y = y;
        this._z = z;
    }

    /// <summary>
    /// Stays an integer, e.g. (1,2,2) gives 9, for distance comparisons without a square root.
    /// </summary>
    public int LengthSquared() => _x * _x + _y * _y + _z * _z;

    public static IntVector3 operator +(IntVector3 a, IntVector3 b) => new IntVector3(a._x + b._x, a._y + b._y, a._z + b._z);
    public static IntVector3 operator -(IntVector3 a, IntVector3 b) => new IntVector3(a._x - b._x, a._y - b._y, a._z - b._z);

    public static bool operator ==(IntVector3 a, IntVector3 b) => a._x == b._x && a._y == b._y && a._z == b._z;
    public static bool operator !=(IntVector3 a, IntVector3 b) => !(a == b);

    public override bool Equals(object obj)
    {
        return obj is IntVector3 vector && this == vector;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(_x, _y, _z);
    }

    public bool Equals(IntVector3 other) => _x == other._x && _y == other._y && _z == other._z;
}
