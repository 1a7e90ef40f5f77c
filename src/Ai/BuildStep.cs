namespace Elbevo.Core.ECS.Ai;

/// <summary>
/// The step of the task a bot is on; None means no task, so the bot follows its player.
/// </summary>
public enum BuildStep : byte
{
    None,
    FetchBox,
    PickUpBox,
    CarryToSlot,
    PlaceBox,
    ApproachBox,
    SmashBox,
    CollectItem,
    EnterVehicle
}
