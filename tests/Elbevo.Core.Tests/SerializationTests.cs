/*
 * Round-trips network messages through NetBufferWriter and NetBufferReader, and checks the vehicle
 * and shoot-event snapshots. Message tests write a type byte and then the payload, read the
 * payload from offset 1, and get the type back with GetMessageType. Packed vectors are compared
 * within one step and other fields exactly. Optional box and item fields read back as defaults
 * when their flags leave them out. Snapshot tests apply a snapshot to a default state and probe
 * IsDifferent just inside and past its tolerance.
 */
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.RendererEvents;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking;
using Elbevo.Core.Networking.Types.Types;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;
using Elbevo.Core.Serialization;
using Xunit;

namespace Elbevo.Core.Tests;

public class SerializationTests
{
    // One step of a packed float.
    private const float PackedStep = 1f / 327.67f;

    /// <summary>
    /// Each axis may be off by up to one step either way.
    /// </summary>
    private static void AssertPacked(Vector3 expected, Vector3 actual)
    {
        Assert.InRange(actual.X, expected.X - PackedStep, expected.X + PackedStep);
        Assert.InRange(actual.Y, expected.Y - PackedStep, expected.Y + PackedStep);
        Assert.InRange(actual.Z, expected.Z - PackedStep, expected.Z + PackedStep);
    }

    [Fact]
    public void ReconcileDataIsWrittenAndReadBack()
    {
        var data = new ReconcileData
        {
            _baseCount = 1, _boxCount = 2, _buddyCount = 1, _itemCount = 1, _vehicleCount = 1, _projectileCount = 1,
            _baseModels = [new BaseModel { _id = 1, _buddyCount = 2, _activeBuddyIndex = 1, _boxOrderType = BoxBuildType.QuadFloor, _buddyIds = [3, 4, 0, 0], _slots = [5, 6, 0, 0, 0, 0, 0, 7] }],
            _boxModels =
            [
                new BoxModel { _id = 5, _flags = 0b1110_1000, _boxBuildType = BoxBuildType.Single, _position = new(1.5f, 2.25f, -3.75f), _maxRebounceHeight = -1, _linearVelocity = new(0, -4, 0), _externalVelocity = new(30, 0, 0), _baseId = 1 },
                new BoxModel { _id = 6, _flags = 0, _position = new(9, 9, 9), _maxRebounceHeight = 3, _linearVelocity = new(1, 1, 1), _baseId = 1, _buddyId = 3 },
            ],
            _buddyModels = [new BuddyModel { _id = 3, _baseId = 1, _position = new(4.2f, 0.5f, 7.7f), _yaw = 1.25f, _linearVelocity = new(9.9f, 12, 0), _externalVelocity = new(-150, 0, 0), _carryingBoxId = 6, _ammo = 80, _health = 97, _maxHealth = 150, _weaponType = WeaponType.Bazooka, _vehicleId = 2, _isCrushed = true }],
            _itemModels = [new ItemModel { _id = 2, _flags = 0b1010_0000, _position = new(3, 0.5f, 3), _linearVelocity = new(1, 1, 1), _itemType = ItemType.BigHeart }],
            _vehicleModels = [new VehicleModel { _id = 2, _health = 297, _buddyId = 3, _position = new(10, 0, 10), _rotationBottom = 270.5f, _rotationTop = new(-30, 5), _throttle = 1, _steering = -0.5f, _towedBoxId0 = 8, _towedBoxId1 = 9 }],
            _projectileModels = [new ProjectileModel { _id = 4, _position = new(5, 2, 5), _linearVelocity = new(0, 10, 10), _predictionId = new PredictionId { _ownerId = 3, _predictionId = 63, _tick = 0xFFFFFF }, _projectileType = ProjectileType.Rocket }],
            _hitScanEvents = [new HitScanEvent { _origin = new(1, 1, 1), _direction = new(0, 0, 1), _length = 7.5f, _isHit = true, _ownerId = 2 }, new HitScanEvent { _length = 10 }],
        };

        var writer = new NetBufferWriter(new byte[512]);
        writer.WriteByte((byte)MessageType.Reconcile);
        writer.WriteReconcileData(data);
        // Offset 1 skips the type byte written first.
        var reader = new NetBufferReader(writer.Span.ToArray(), 1);
        ReconcileData read = reader.ReadReconcileData();

        Assert.Equal(MessageType.Reconcile, reader.GetMessageType());
        // The read consumes the whole payload, leaving nothing extra.
        Assert.True(reader.EndOfBuffer);

        BaseModel readBase = read._baseModels[0];
        // Only the first _buddyCount ids are sent: [3, 4, 0, 0] comes back as [3, 4].
        Assert.Equal([3, 4], readBase._buddyIds);
        Assert.Equal(data._baseModels[0]._slots, readBase._slots);
        Assert.Equal((1, 2, 1, BoxBuildType.QuadFloor), (readBase._id, readBase._buddyCount, readBase._activeBuddyIndex, readBase._boxOrderType));

        // The first box sends every optional field; the second none, so those read back as defaults.
        BoxModel flagged = read._boxModels[0];
        AssertPacked(data._boxModels[0]._position, flagged._position);
        AssertPacked(data._boxModels[0]._linearVelocity, flagged._linearVelocity);
        AssertPacked(data._boxModels[0]._externalVelocity, flagged._externalVelocity);
        Assert.Equal((5, BoxBuildType.Single, -1, 1, 0), (flagged._id, flagged._boxBuildType, flagged._maxRebounceHeight, flagged._baseId, flagged._buddyId));
        BoxModel bare = read._boxModels[1];
        // The bare box still carries its base and buddy ids.
        Assert.Equal((Vector3.Zero, Vector3.Zero, 0, 1, 3), (bare._position, bare._linearVelocity, bare._maxRebounceHeight, bare._baseId, bare._buddyId));

        // Packed values past 100 are clamped to it.
        BuddyModel buddy = read._buddyModels[0];
        AssertPacked(new Vector3(4.2f, 0.5f, 7.7f), buddy._position);
        AssertPacked(new Vector3(9.9f, 12, 0), buddy._linearVelocity);
        // −150 comes back clamped to −100.
        AssertPacked(new Vector3(-100, 0, 0), buddy._externalVelocity);
        Assert.Equal((3, 1, 1.25f, 6, 80, 97, 150, WeaponType.Bazooka, 2, true),
            (buddy._id, buddy._baseId, buddy._yaw, buddy._carryingBoxId, buddy._ammo, buddy._health, buddy._maxHealth, buddy._weaponType, buddy._vehicleId, buddy._isCrushed));

        ItemModel item = read._itemModels[0];
        AssertPacked(new Vector3(3, 0.5f, 3), item._position);
        // Under these flags the item's velocity is not sent and reads back as zero.
        Assert.Equal((Vector3.Zero, ItemType.BigHeart), (item._linearVelocity, item._itemType));

        VehicleModel vehicle = read._vehicleModels[0];
        Assert.Equal((2, 297, 3, 270.5f, new Vector2(-30, 5), 1f, -0.5f, 8, 9),
            (vehicle._id, vehicle._health, vehicle._buddyId, vehicle._rotationBottom, vehicle._rotationTop, vehicle._throttle, vehicle._steering, vehicle._towedBoxId0, vehicle._towedBoxId1));

        ProjectileModel projectile = read._projectileModels[0];
        AssertPacked(new Vector3(0, 10, 10), projectile._linearVelocity);
        // 63 and 0xFFFFFF are the largest values that survive unchanged, as the next test shows.
        Assert.Equal(((byte?)3, 63, 0xFFFFFF, ProjectileType.Rocket), (projectile._predictionId._ownerId, projectile._predictionId._predictionId, projectile._predictionId._tick, projectile._projectileType));

        Assert.Equal(2, read._hitScanEvents.Count);
        Assert.Equal((7.5f, true, (byte?)2), (read._hitScanEvents[0]._length, read._hitScanEvents[0]._isHit, read._hitScanEvents[0]._ownerId));
        // An event with only a length set comes back with no hit and no owner.
        Assert.Equal((10f, false, (byte?)null), (read._hitScanEvents[1]._length, read._hitScanEvents[1]._isHit, read._hitScanEvents[1]._ownerId));
    }

    [Fact]
    public void PredictionIdWithoutOwnerOrPastItsBitsIsMasked()
    {
        var writer = new NetBufferWriter(new byte[8]);
        // 69 reads back as 5 and 0x100002A as 42: values wrap at 64 and at 2^24. A null owner
        // stays null.
        writer.WritePredictionId(new PredictionId { _ownerId = null, _predictionId = 64 + 5, _tick = 0x1000000 + 42 });
        // No type byte was written, so reading starts at 0.
        var reader = new NetBufferReader(writer.Span.ToArray());
        PredictionId read = reader.ReadPredictionId();

        Assert.Equal(((byte?)null, 5, 42), (read._ownerId, read._predictionId, read._tick));
    }

    [Fact]
    public void IntentFlagsAreWrittenAndReadBackEachOnItsOwnBit()
    {
        // Seven passes, each with a single flag set.
        for (int flag = 0; flag < 7; flag++)
        {
            bool[] flags = new bool[7];
            flags[flag] = true;
            // The constructor's flag order matches the order of the read fields checked below.
            var intent = new Intent(4242, new Vector2(0.5f, -1), new Vector2(1, 0), new Vector2(-0.25f, 0.75f), flags[0], flags[1], flags[2], flags[3], flags[4], flags[5], flags[6]);

            var writer = new NetBufferWriter(new byte[64]);
            writer.WriteByte((byte)MessageType.Replicate);
            writer.WriteReplicateData(intent);
            var reader = new NetBufferReader(writer.Span.ToArray(), 1);
            Intent read = reader.ReadReplicateData();

            Assert.Equal(MessageType.Replicate, reader.GetMessageType());
            // 30 bytes including the type byte, whichever flag is set.
            Assert.Equal(30, writer.Position);
            Assert.Equal((4242, intent._move, intent._look, intent._vehicleTop), (read._tick, read._move, read._look, read._vehicleTop));
            // Each flag comes back alone, so no two share a bit.
            Assert.Equal(flags, new[] { read._jump, read._carry, read._attack, read._switchBuddy, read._destroy, read._action, read._switchTask });
        }
    }

    [Fact]
    public void VehicleSnapshotCarriesItsFieldsAndIsDifferentPastTheTolerance()
    {
        VehicleState vehicle = VehicleState.GetInitVehicleState(3);
        vehicle._position = new Vector3(4, 1, 6);
        vehicle._rotationBottom = 45;
        vehicle._rotationTop = new Vector2(10, 2);
        vehicle._buddyId = 7;
        vehicle._throttle = 1;
        vehicle._steering = -1;
        vehicle._towedBoxId1 = 9;

        VehicleState client = VehicleState.GetDefault();
        client._turretInput = 0.5f;
        // _turretInput is set before the apply to show that the snapshot leaves it alone.
        client.ApplyDeltaSnapshot(vehicle.CreateSnapshot());

        Assert.False(client.IsDifferent(vehicle));
        // The initial state's health of 300 arrives, and turret input stays 0.5.
        Assert.Equal((300, 0.5f), (client._health, client._turretInput));

        client._position.X += 0.01f;
        // An offset of 0.01 is within tolerance; 0.03 in all is not.
        Assert.False(client.IsDifferent(vehicle));
        client._position.X += 0.02f;
        Assert.True(client.IsDifferent(vehicle));

        client.ApplyDeltaSnapshot(vehicle.CreateSnapshot());
        client._health -= 3;
        // Health is compared too, so a loss of 3 counts as a difference.
        Assert.True(client.IsDifferent(vehicle));
    }

    [Fact]
    public void RendererShootEventGoesToItsSnapshotAndBack()
    {
        var shot = new RendererShootEvent { _origin = new Vector3(1, 2, 3), _direction = Vector3.UnitX, _length = 4.5f, _isHit = true, _ownerId = 2 };

        // BuildEvent rebuilds an event from its snapshot alone.
        RendererShootEvent back = RendererShootEvent.BuildEvent(shot.CreateSnapshot());

        Assert.False(back.IsDifferent(shot));
        back._ownerId = null;
        // The owner is compared, and so is a change of only 0.001 in length.
        Assert.True(back.IsDifferent(shot));
        back._ownerId = 2;
        back._length += 0.001f;
        Assert.True(back.IsDifferent(shot));
    }
}
