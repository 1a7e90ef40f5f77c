/*
 * Compact 2D vector with one signed byte per component, mirroring IntVector2's operators, equality
 * and direction constants. Arithmetic runs in int and is cast back to sbyte, so in an unchecked
 * context a result outside -128..127 keeps only its low eight bits. LengthSquared and
 * ManhattanLength return int and so do not wrap.
 */
using System;

namespace Elbevo.Core.ECS.MathTypes;

public struct SByteVector2 : IEquatable<SByteVector2>
{
    public sbyte _x;
    public sbyte _y;

    public SByteVector2(sbyte x, sbyte y)
    {
        this._x = x;
        this._y = y;
    }

    /// <summary>
    /// The largest value is 2·128² = 32768, well within int.
    /// </summary>
    public int LengthSquared() => _x * _x + _y * _y;
    public int ManhattanLength() => (int)MathF.Abs(_x) + (int)MathF.Abs(_y);

    /// <summary>
    /// Example: 100 + 100 is computed as 200 in int, and the cast yields -56 when unchecked.
    /// </summary>
    public static SByteVector2 operator +(SByteVector2 a, SByteVector2 b) => new SByteVector2((sbyte)(a._x + b._x), (sbyte)(a._y + b._y));
    public static SByteVector2 operator -(SByteVector2 a, SByteVector2 b) => new SByteVector2((sbyte)(a._x - b._x), (sbyte)(a._y - b._y));
    /// <summary>
    /// Negating -128 gives 128 in int, which casts back to -128 when unchecked.
    /// </summary>
    public static SByteVector2 operator -(SByteVector2 v) => new SByteVector2((sbyte)(-v._x), (sbyte)(-v._y));

    /// <summary>
    /// Int, byte and sbyte factors each have an overload; only the int form also exists with the
    /// scalar on the left.
    /// </summary>
    public static SByteVector2 operator *(SByteVector2 v, int scalar) => new SByteVector2((sbyte)(v._x * scalar), (sbyte)(v._y * scalar));
    public static SByteVector2 operator *(SByteVector2 v, byte scalar) => new SByteVector2((sbyte)(v._x * scalar), (sbyte)(v._y * scalar));
    public static SByteVector2 operator *(SByteVector2 v, sbyte scalar) => new SByteVector2((sbyte)(v._x * scalar), (sbyte)(v._y * scalar));
    public static SByteVector2 operator *(int scalar, SByteVector2 v) => v * scalar;


    /// <summary>
    /// Truncates toward zero; a zero divisor throws DivideByZeroException.
    /// </summary>
    public static SByteVector2 operator /(SByteVector2 v, int scalar) => new SByteVector2((sbyte)(v._x / scalar), (sbyte)(v._y / scalar));

    public static bool operator ==(SByteVector2 a, SByteVector2 b) => a._x == b._x && a._y == b._y;
    public static bool operator !=(SByteVector2 a, SByteVector2 b) => !(a == b);

    public bool Equals(SByteVector2 other) => this == other;

    public override bool Equals(object obj) => obj is SByteVector2 other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(_x, _y);

    public override string ToString() => $"({_x}, {_y})";

    public static readonly SByteVector2 Zero = new SByteVector2(0, 0);
    public static readonly SByteVector2 One = new SByteVector2(1, 1);
    /// <summary>
    /// Up is negative Y, matching IntVector2.
    /// </summary>
    public static readonly SByteVector2 Up = new SByteVector2(0, -1);
    public static readonly SByteVector2 Down = new SByteVector2(0, 1);
    public static readonly SByteVector2 Left = new SByteVector2(-1, 0);
    public static readonly SByteVector2 Right = new SByteVector2(1, 0);
}
