namespace Elbevo.Core.ECS.Types;

/// <summary>
/// Free is a loose box, Single one placed in a base slot; the others are the structures that
/// BaseMath.TryCombine builds from placed boxes.
/// </summary>
public enum BoxBuildType : byte
{
    Free,
    Single,
    DoubleFloor,
    DoubleStanding,
    QuadFloor,
    QuadStanding,
    FullBox
}
