namespace Elbevo.Core.ECS.Entities;

/// <summary>
/// An event that may belong to a player; null means nobody owns it.
/// </summary>
public interface IEvent
{
    byte? _ownerId { get; set; }
}
