using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

/// <summary>
/// _buddyIds holds _buddyCount ids; _slots always holds the base's 8 slots.
/// </summary>
public struct BaseModel
{
    public byte _id;
    public byte _buddyCount;
    public byte _activeBuddyIndex;
    public BoxBuildType _boxOrderType;
    public byte[] _buddyIds;
    public byte[] _slots;
}
