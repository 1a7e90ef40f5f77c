/*
 * Reference-type event carrying only the id of the buddy that acts.
 */
namespace Elbevo.Core.ECS.Events;

public class ActionEvent
{
    public byte _buddyId;
}
