/*
 * Integer 2D vector for grid math with componentwise arithmetic, value equality and direction
 * constants. The equality operators, both Equals methods and the hash all use only _x and _y, so
 * equal vectors hash equally and can act as dictionary keys. Up is negative Y and Down positive Y,
 * the opposite of Vector2Extensions.Up.
 */
using System;

namespace Elbevo.Core.ECS.MathTypes;

public struct IntVector2 : IEquatable<IntVector2>
{
    public int _x;
    public int _y;

    public IntVector2(int x, int y)
    {
        this._x = x;
        this._y = y;
    }

    public int LengthSquared() => _x * _x + _y * _y;
    /// <summary>
    /// Sum of absolute components, e.g. (-3,4) gives 7; the absolute values go through float before
    /// the int cast.
    /// </summary>
    public int ManhattanLength() => (int)MathF.Abs(_x) + (int)MathF.Abs(_y);

    public static IntVector2 operator +(IntVector2 a, IntVector2 b) => new IntVector2(a._x + b._x, a._y + b._y);
    public static IntVector2 operator -(IntVector2 a, IntVector2 b) => new IntVector2(a._x - b._x, a._y - b._y);
    public static IntVector2 operator -(IntVector2 v) => new IntVector2(-v._x, -v._y);
    public static IntVector2 operator *(IntVector2 v, int scalar) => new IntVector2(v._x * scalar, v._y * scalar);
    public static IntVector2 operator *(int scalar, IntVector2 v) => v * scalar;
    /// <summary>
    /// Integer division truncates toward zero, so (-3,5)/2 gives (-1,2); a zero scalar throws
    /// DivideByZeroException.
    /// </summary>
    public static IntVector2 operator /(IntVector2 v, int scalar) => new IntVector2(v._x / scalar, v._y / scalar);

    public static bool operator ==(IntVector2 a, IntVector2 b) => a._x == b._x && a._y == b._y;
    public static bool operator !=(IntVector2 a, IntVector2 b) => !(a == b);

    public bool Equals(IntVector2 other) => this == other;

    public override bool Equals(object obj) => obj is IntVector2 other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(_x, _y);

    public override string ToString() => $"({_x}, {_y})";

    public static readonly IntVector2 Zero = new IntVector2(0, 0);
    public static readonly IntVector2 One = new IntVector2(1, 1);
    public static readonly IntVector2 Up = new IntVector2(0, -1);
    public static readonly IntVector2 Down = new IntVector2(0, 1);
    public static readonly IntVector2 Left = new IntVector2(-1, 0);
    public static readonly IntVector2 Right = new IntVector2(1, 0);
}
