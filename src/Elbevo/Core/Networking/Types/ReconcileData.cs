using System.Collections.Generic;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

namespace Elbevo.Core.Networking.Types.Types;

/// <summary>
/// The server's snapshot of a tick: each count says how many entries of its array are sent.
/// </summary>
public class ReconcileData
{
    public int _baseCount;
    public int _boxCount;
    public int _buddyCount;
    public int _itemCount;
    public int _vehicleCount;
    public int _projectileCount;

    public BaseModel[] _baseModels;
    public BoxModel[] _boxModels;
    public BuddyModel[] _buddyModels;
    public ItemModel[] _itemModels;
    public VehicleModel[] _vehicleModels;
    public ProjectileModel[] _projectileModels;

    public List<HitScanEvent> _hitScanEvents;
}
