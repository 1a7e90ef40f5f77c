namespace Elbevo.Core.ECS.Ai;

/// <summary>
/// Whether a bot with no task stays put or walks after its player.
/// </summary>
public enum BaseMoveStep : byte
{
    Idle,
    FollowPlayer
}
