/*
 * Tests how boxes dropped into base 1 become singles or merged structures, what breaking each kind
 * rewards, how blasts and lifting treat a single versus a structure, and where a buddy stands to
 * place a box. Each test builds a fresh world through Sim and checks base 1's slot array, where 0
 * marks an empty slot. A merged structure keeps the id of the first box placed, and every slot it
 * fills holds that id. The other boxes of the structure disappear.
 */
using System;
using System.Linq;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events;
using Elbevo.Core.ECS.Events.SpawnEvents;
using Elbevo.Core.ECS.Types;
using Xunit;

namespace Elbevo.Core.Tests;

public class BaseTests
{
    /// <summary>
    /// Base 1 is index 0 of _bases. Floor slots 0 to 3 run x first, then z, over cells (2..3,
    /// 2..3), so slot 1 is cell (3, 2) and slot 3 is cell (3, 3). Slot 4 is the place above slot 0.
    /// </summary>
    private static byte[] Slots(World world) => world._bases[0]._slots;

    /// <summary>
    /// A DoubleFloor on slots 2 and 3 and a Single on slot 0, placed by a buddy of base 1.
    /// </summary>
    private static (byte id, byte structure, byte single) PlaceStructureAndSingle(World world)
    {
        byte id = Sim.SpawnBuddy(world, 0, 5.5f, 5.5f);
        // The pair merges under this first box's id, so structure names the whole pair.
        byte structure = Sim.PlaceInBase(world, id, 2);
        Sim.PlaceInBase(world, id, 3);
        return (id, structure, Sim.PlaceInBase(world, id, 0));
    }

    [Fact]
    public void ABoxGoesOnTheFloorThenOnTopAndAFullCellRefusesIt()
    {
        World world = Sim.NewWorld();
        byte id = Sim.SpawnBuddy(world, 0, 5.5f, 5.5f);

        // The single sits at the center of cell (2, 2), 0.5 up. A _buddyId of 0 means no buddy
        // holds it after the drop.
        byte floor = Sim.PlaceInBase(world, id, 0);
        BoxState placed = Sim.Box(world, floor);
        Assert.Equal((BoxBuildType.Single, new Vector3(2.5f, 0.5f, 2.5f), 1, 0), (placed._boxBuildType, placed._position, placed._baseId, placed._buddyId));
        Assert.Equal([floor, 0, 0, 0, 0, 0, 0, 0], Slots(world));

        // The box on top takes slot 4, and the two stand as one.
        byte top = Sim.PlaceInBase(world, id, 0);
        Assert.Equal([floor, 0, 0, 0, floor, 0, 0, 0], Slots(world));
        // GetBoxById gives -1 for the upper box's id because the merge removed it.
        Assert.Equal(-1, world.GetBoxById(top, out _));

        // With slots 0 and 4 both taken, the third drop is refused. The box falls free one level
        // up at y 1.5, belongs to no base and keeps moving, and the buddy no longer carries it.
        byte refused = Sim.PlaceInBase(world, id, 0);
        BoxState dropped = Sim.Box(world, refused);
        Assert.Equal((BoxBuildType.Free, new Vector3(2.5f, 1.5f, 2.5f), 0, 0), (dropped._boxBuildType, dropped._position, dropped._baseId, dropped._buddyId));
        Assert.NotEqual(Vector3.Zero, dropped._linearVelocity);
        Assert.Equal(0, Sim.Buddy(world, id)._carryingBoxId);
    }

    /// <summary>
    /// Each row gives the cells in drop order, the expected type, center and axis flags. The center
    /// is the mean of the boxes: {0, 1} spans x 2.5 and 3.5, giving x 3, and {0, 0} stacks y 0.5
    /// and 1.5, giving y 1. sizeX and sizeZ are true just where the cells span two columns on that
    /// axis.
    /// </summary>
    [Theory]
    [InlineData(new[] { 0, 1 }, BoxBuildType.DoubleFloor, 3f, 0.5f, 2.5f, true, false)]
    [InlineData(new[] { 0, 0 }, BoxBuildType.DoubleStanding, 2.5f, 1f, 2.5f, false, false)]
    [InlineData(new[] { 0, 1, 2, 3 }, BoxBuildType.QuadFloor, 3f, 0.5f, 3f, true, true)]
    [InlineData(new[] { 0, 2, 0, 2 }, BoxBuildType.QuadStanding, 2.5f, 1f, 3f, false, true)]
    [InlineData(new[] { 0, 1, 2, 3, 0, 1, 2, 3 }, BoxBuildType.FullBox, 3f, 1f, 3f, true, true)]
    public void PlacedBoxesCombineIntoOneBoxOfTheirStructure(int[] cells, BoxBuildType type, float x, float y, float z, bool sizeX, bool sizeZ)
    {
        World world = Sim.NewWorld();
        byte id = Sim.SpawnBuddy(world, 0, 5.5f, 5.5f);
        byte first = 0;
        foreach (int cell in cells)
        {
            byte boxId = Sim.PlaceInBase(world, id, cell);
            // Ids are nonzero, since 0 means an empty slot, so 0 here also means no box has been
            // recorded yet.
            if (first == 0) first = boxId;
        }

        // Only the live part of _boxes, up to _boxCount, is searched, and exactly one box there
        // may belong to base 1.
        BoxState structure = Assert.Single(world._boxes[..world._boxCount], box => box._baseId == 1);
        Assert.Equal((first, type, new Vector3(x, y, z), sizeX, sizeZ), (structure._id, structure._boxBuildType, structure._position, structure._sizeX, structure._sizeZ));
        // Every filled slot, and only those, points at the structure, so both counts equal the
        // number of boxes dropped.
        Assert.Equal(cells.Length, Slots(world).Count(slot => slot == first));
        Assert.Equal(cells.Length, Slots(world).Count(slot => slot != 0));
    }

    [Fact]
    public void AStructureAlreadyStandingLeavesRoomForANewOneBesideIt()
    {
        World world = Sim.NewWorld();
        byte id = Sim.SpawnBuddy(world, 0, 5.5f, 5.5f);
        // ToArray runs every placement in order before [0] takes the first id.
        byte standing = new[] { 0, 0 }.Select(cell => Sim.PlaceInBase(world, id, cell)).ToArray()[0];
        byte floor = new[] { 1, 3 }.Select(cell => Sim.PlaceInBase(world, id, cell)).ToArray()[0];

        // The standing pair fills slots 0 and 4. The second pair goes into slots 1 and 3, cells
        // (3, 2) and (3, 3), and merges on its own instead of joining the pair beside it.
        Assert.Equal([standing, floor, 0, floor, standing, 0, 0, 0], Slots(world));
        Assert.Equal((BoxBuildType.DoubleStanding, BoxBuildType.DoubleFloor), (Sim.Box(world, standing)._boxBuildType, Sim.Box(world, floor)._boxBuildType));
    }

    /// <summary>
    /// No cells means a free box from the spawner. Each other row builds one kind in base 1 and
    /// names the reward its break should give.
    /// </summary>
    [Theory]
    [InlineData(new int[0], "item")]
    [InlineData(new[] { 0 }, "Pistol")]
    [InlineData(new[] { 0, 1 }, "Granades")]
    [InlineData(new[] { 0, 1, 2, 3 }, "Bazooka")]
    [InlineData(new[] { 0, 0 }, "buddy")]
    [InlineData(new[] { 0, 2, 0, 2 }, "super buddy")]
    [InlineData(new[] { 0, 1, 2, 3, 0, 1, 2, 3 }, "tank")]
    public void BreakingABoxGivesTheRewardOfItsKind(int[] cells, string reward)
    {
        World world = Sim.NewWorld();
        // A buddy of base 2 builds in base 1 and breaks it: the reward and the order are base 1's.
        byte id = Sim.SpawnBuddy(world, 1, 5.5f, 5.5f);
        // A free box comes from the spawner at (8.5, 8.5), outside both bases.
        byte boxId = cells.Length == 0 ? Sim.SpawnBox(world, 8.5f, 8.5f) : cells.Select(cell => Sim.PlaceInBase(world, id, cell)).ToArray()[0];
        Vector3 position = Sim.Box(world, boxId)._position;
        // Both bases get an order so the test can show that only the base holding the box has its
        // order reset.
        world._bases[0]._boxOrderType = BoxBuildType.QuadFloor;
        world._bases[1]._boxOrderType = BoxBuildType.QuadFloor;

        Sim.Buddy(world, id)._boxInRangeId = boxId;
        world._boxDestroyEvents.Add(new BoxDestroyEvent { _buddyId = id });
        Sim.Tick(world);

        Assert.Equal(-1, world.GetBoxById(boxId, out _));
        Assert.All(Slots(world), slot => Assert.Equal(0, slot));
        // A free box lies in no base, so base 1 keeps QuadFloor. A placed box resets base 1's
        // order to Free.
        Assert.Equal(cells.Length == 0 ? BoxBuildType.QuadFloor : BoxBuildType.Free, world._bases[0]._boxOrderType);
        Assert.Equal(BoxBuildType.QuadFloor, world._bases[1]._boxOrderType);
        switch (reward)
        {
            case "buddy":
            case "super buddy":
                // The new buddy is last in _buddies and appears at the box's position. It joins
                // base 1, where the box stood, not the breaker's base 2. The count of 2 is the
                // breaker plus the new buddy.
                BuddyState spawned = world._buddies[world._buddyCount - 1];
                Assert.Equal((2, 1, position), (world._buddyCount, spawned._baseId, spawned._position));
                Assert.Equal(reward == "buddy" ? 100 : 150, spawned._maxHealth);
                break;
            case "tank":
                Assert.Equal((1, position), (world._vehicleCount, world._vehicles[0]._position));
                break;
            default:
                // A free box gives SimpleHealth on an even tick and Ammo on an odd one, judged by
                // the tick that broke it. The other item rows name their ItemType directly.
                ItemType expected = reward == "item" ? (world._tick % 2 == 0 ? ItemType.SimpleHealth : ItemType.Ammo) : Enum.Parse<ItemType>(reward);
                Assert.Equal((1, expected, position), (world._itemCount, world._items[0]._itemType, world._items[0]._position));
                break;
        }
    }

    [Fact]
    public void BreakingAStandingStructureOfAFullBaseGivesABigHeart()
    {
        World world = Sim.NewWorld();
        byte id = Sim.SpawnBuddy(world, 0, 5.5f, 5.5f);
        // Together with the first buddy, base 1 holds four.
        for (int i = 0; i < 3; i++)
        {
            Sim.SpawnBuddy(world, 0, 6.5f, 5.5f);
        }

        // Each standing structure would give a buddy in base 1. With four already there, it gives
        // a BigHeart and the count stays at 4.
        foreach (int[] cells in new[] { new[] { 0, 0 }, new[] { 0, 2, 0, 2 } })
        {
            byte boxId = cells.Select(cell => Sim.PlaceInBase(world, id, cell)).ToArray()[0];
            Sim.Buddy(world, id)._boxInRangeId = boxId;
            world._boxDestroyEvents.Add(new BoxDestroyEvent { _buddyId = id });
            Sim.Tick(world);

            Assert.Equal(4, world._buddyCount);
            Assert.Equal(ItemType.BigHeart, world._items[world._itemCount - 1]._itemType);
        }
    }

    [Fact]
    public void ABlastPushesASingleOutOfItsBaseButNotAStructure()
    {
        World world = Sim.NewWorld();
        // The structure sits on slots 2 and 3, and the single on slot 0 at (2.5, 0.5, 2.5).
        var (id, structure, single) = PlaceStructureAndSingle(world);

        // A rocket appears with no speed, 2 south of the single's center and 0.5 below it.
        world._spawnEvents.Add(new ProjectileSpawnEvent(new Vector3(2.5f, 0, 0.5f), Vector3.Zero, ProjectileType.Rocket, 2));
        Sim.Tick(world, 2);

        BoxState pushed = Sim.Box(world, single);
        Assert.Equal(0, pushed._baseId);
        // The box is 2 across and 0.5 up from the blast: pushed away from it in proportion to 6 - distance.
        float factor = (6 - MathF.Sqrt(4.25f)) / 6;
        // Distance is √(0² + 0.5² + 2²) = √4.25 ≈ 2.06, so factor ≈ 0.656: about 3.28 up and 19.7
        // along +Z. The sum gathers linear Y and external velocity into one vector.
        Assert.Equal(new Vector3(0, 5 * factor, 30 * factor), pushed._linearVelocity * Vector3.UnitY + pushed._externalVelocity);
        // The structure keeps its slots and its base.
        Assert.Equal([0, 0, structure, structure, 0, 0, 0, 0], Slots(world));
        Assert.Equal(1, Sim.Box(world, structure)._baseId);
    }

    [Fact]
    public void ALiftedSingleLeavesItsSlotWhileAStructureCannotBeLifted()
    {
        World world = Sim.NewWorld();
        var (id, structure, single) = PlaceStructureAndSingle(world);

        // Lifting the merged pair fails, and the buddy carries nothing.
        Sim.PickUp(world, id, structure);
        Assert.Equal(0, Sim.Buddy(world, id)._carryingBoxId);

        Sim.PickUp(world, id, single);
        BoxState lifted = Sim.Box(world, single);
        Assert.Equal((single, BoxBuildType.Free, 0), (Sim.Buddy(world, id)._carryingBoxId, lifted._boxBuildType, lifted._baseId));
        Assert.Equal([0, 0, structure, structure, 0, 0, 0, 0], Slots(world));
    }

    [Fact]
    public void TheStandingSpotIsOnTheBaseSideTowardTheBuddyAndNoneWhenFull()
    {
        BaseState baseState = Sim.NewWorld()._bases[0];

        // From x 0, west of cell (2, 2), the returned spot is the cell's west edge (x 2, same z).
        // The out values give the cell center and slot 0.
        Assert.Equal(new Vector2(2f, 2.5f), baseState.GetClosestPlacementStandingSpot(new Vector2(0, 2.6f), out Vector2 spot, out int slot));
        Assert.Equal((new Vector2(2.5f, 2.5f), 0), (spot, slot));
        // From the south, the spot is the south edge, z 2.
        Assert.Equal(new Vector2(2.5f, 2f), baseState.GetClosestPlacementStandingSpot(new Vector2(2.6f, 0), out _, out _));
        // From (3.6, 6) the nearest cell is (3, 3). Its north edge is at z 4, and its slot is 3.
        Assert.Equal(new Vector2(3.5f, 4f), baseState.GetClosestPlacementStandingSpot(new Vector2(3.6f, 6), out _, out slot));
        Assert.Equal(3, slot);

        // Over a filled floor slot the upper one is next.
        baseState._slots[0] = 1;
        // The same query now returns slot 4, above the filled cell.
        baseState.GetClosestPlacementStandingSpot(new Vector2(0, 2.6f), out _, out slot);
        Assert.Equal(4, slot);

        // With every slot filled, no spot is returned.
        Array.Fill(baseState._slots, (byte)1);
        Assert.Null(baseState.GetClosestPlacementStandingSpot(new Vector2(0, 2.6f), out _, out _));
    }
}
