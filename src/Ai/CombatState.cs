namespace Elbevo.Core.ECS.Ai;

/// <summary>
/// Attack makes the bot fight the nearest enemy before any build step.
/// </summary>
public enum CombatState : byte
{
    None,
    Attack
}
