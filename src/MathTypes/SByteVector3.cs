/*
 * Three-component vector whose fields and constructor use int despite the type name, so values are
 * not held to the sbyte range and sums do not wrap at eight bits. It offers addition, subtraction,
 * squared length and componentwise equality, with ==, both Equals methods and the hash all
 * consistent.
 */
using System;

namespace Elbevo.Core.ECS.MathTypes;

public struct SByteVector3 : IEquatable<SByteVector3>
{
    public int _x;
    public int _y;
    public int _z;

    public SByteVector3(int x, int y, int z)
    {
        this._x = x;
        this._y = y;
        this._z = z;
    }
    
    public int LengthSquared() => _x * _x + _y * _y + _z * _z;

    public static SByteVector3 operator +(SByteVector3 a, SByteVector3 b) => new SByteVector3(a._x + b._x, a._y + b._y, a._z + b._z);
    public static SByteVector3 operator -(SByteVector3 a, SByteVector3 b) => new SByteVector3(a._x - b._x, a._y - b._y, a._z - b._z);

    public static bool operator ==(SByteVector3 a, SByteVector3 b) => a._x == b._x && a._y == b._y && a._z == b._z;
    public static bool operator !=(SByteVector3 a, SByteVector3 b) => !(a == b);

    public override bool Equals(object obj)
    {
        return obj is SByteVector3 vector && this == vector;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(_x, _y, _z);
    }

    public bool Equals(SByteVector3 other) => _x == other._x && _y == other._y && _z == other._z;
}
