/*
 * Handles each queued box pickup/drop request for the buddy it names. A buddy with a box in range
 * and empty hands picks it up, and a buddy already carrying a box drops it. A drop throws the box
 * when the buddy is airborne or the target cell is too steep, snaps it onto the grid, or tries to
 * place it in a base through BaseMath. Edited buddy and box values are stored back into
 * world._buddies and world._boxes at the looked-up indices, and id 0 means "none" throughout.
 */
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Extensions;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.ECS.Utils;

namespace Elbevo.Core.ECS.Systems;

public class PickupDropSystem : SimulationSystem
{
    public PickupDropSystem(int ticksPerSecond) : base(ticksPerSecond)
    {
    }

    public override void HandleEvents(World world, float dt)
    {
        for (int i = 0; i < world._boxPickupDropEvents.Count; i++)
        {
            var @event = world._boxPickupDropEvents[i];

            int buddyIndex = world.GetBuddyById(@event._buddyId, out var buddy);

            // A carrying buddy always falls to the drop branch, even with another box in range; a
            // crushed buddy with empty hands does nothing.
            if (buddy._boxInRangeId != 0 && buddy._carryingBoxId == 0 && !buddy._isCrushed)
            {
                int boxIndex = world.GetBoxById(buddy._boxInRangeId, out var box);

                // Only boxes of build type Free or Single can be lifted; others are left as they
                // are.
                if (boxIndex != -1 && (box._boxBuildType == BoxBuildType.Free || box._boxBuildType == BoxBuildType.Single))
                {
                    // Lifting resets the box to Free, clears both velocities and the rebounce
                    // limit (-1), and records the holder.
                    box._boxBuildType = BoxBuildType.Free;
                    box._linearVelocity = System.Numerics.Vector3.Zero;
                    box._externalVelocity = System.Numerics.Vector3.Zero;
                    box._maxRebounceHeight = -1;
                    box._buddyId = @event._buddyId;

                    // Bases are stored at index id - 1; the box leaves that base's record before
                    // its base id is cleared.
                    if (box._baseId != 0)
                    {
                        var @base = world._bases[box._baseId - 1];
                        @base.RemoveBox(box._id);
                    }

                    box._baseId = 0;

                    buddy._carryingBoxId = box._id;

                    // Stores the edited buddy and box at their indices, so the world arrays hold
                    // the pickup.
                    world._buddies[buddyIndex] = buddy;
                    world._boxes[boxIndex] = box;
                }
            }
            else if (buddy._carryingBoxId != 0)
            {
                int boxIndex = world.GetBoxById(buddy._carryingBoxId, out var box);

                if (boxIndex != -1)
                {
                    // Stays zero unless the throw branch below assigns a new velocity.
                    box._linearVelocity = System.Numerics.Vector3.Zero;
                    // 1.5 units above the buddy and one unit ahead along its yaw, since
                    // UnitZ.RotateY(yaw) is (sin yaw, 0, cos yaw); yaw 0 at (4,0,4) gives
                    // (4,1.5,5).
                    var targetPosition = buddy._position + Vector3Extensions.Up * 1.5f + System.Numerics.Vector3.UnitZ.RotateY(buddy._yaw);
                    var targetGridPosition = Algorithms.ConvertPositionToGrid(targetPosition);

                    if (world.GetIsTooSteep(targetGridPosition._x, targetGridPosition._y) || !buddy._isGrounded)
                    {
                        // The throw inherits the buddy's velocity plus 2 units forward and 3 up,
                        // starting from the target point.
                        box._linearVelocity = buddy._linearVelocity + System.Numerics.Vector3.UnitZ.RotateY(buddy._yaw) * 2 + Vector3Extensions.Up * 3;
                        box._externalVelocity = System.Numerics.Vector3.Zero;

                        box._position = buddy._position + Vector3Extensions.Up * 1.5f + System.Numerics.Vector3.UnitZ.RotateY(buddy._yaw);
                        box._buddyId = 0;

                        world._boxes[boxIndex] = box;
                    }
                    else
                    {
                        // A box that still has a base id snaps to the target cell horizontally but
                        // keeps its current height.
                        if (box._baseId != 0)
                        {
                            var height = box._position.Y;

                            box._buddyId = 0;
                            box._position = Algorithms.SnapToGrid(targetPosition);
                            box._position.Y = height;

                            world._boxes[boxIndex] = box;
                        }
                        else
                        {
                            // IsInsideBase supplies the target's grid cell and base, and
                            // EvaluatePlacement, which takes the box by ref, decides whether the
                            // box may go there.
                            if (world.IsInsideBase(buddy._position + Vector3Extensions.Up * 1.5f + System.Numerics.Vector3.UnitZ.RotateY(buddy._yaw), out var buddyGridPosition, out var buddyBase))
                            {
                                if (BaseMath.EvaluatePlacement(world, ref box, buddyBase, buddyGridPosition, out var neededBuddies))
                                {
                                    // An accepted box becomes Single and is stored before
                                    // TryCombine runs over that base's slots.
                                    box._boxBuildType = BoxBuildType.Single;
                                    box._buddyId = 0;

                                    world._boxes[boxIndex] = box;

                                    BaseMath.TryCombine(world, world._bases[buddyBase._id - 1]._slots);
                                }
                                else
                                {
                                    // A rejected box drops unsnapped at the target point, with the
                                    // rebounce limit set to the map height there cast to sbyte.
                                    box._position = buddy._position + Vector3Extensions.Up * 1.5f + System.Numerics.Vector3.UnitZ.RotateY(buddy._yaw);
                                    box._buddyId = 0;

                                    var limit = world.GetMapHeight(box._position.X, box._position.Z);
                                    box._maxRebounceHeight = (sbyte)limit;

                                    world._boxes[boxIndex] = box;
                                }
                            }
                            else
                            {
                                // Outside any base the box snaps to the target cell and sits half
                                // a unit above the map height. The rebounce limit becomes that
                                // height only when another box already occupies the cell, and -1
                                // otherwise.
                                box._position = Algorithms.SnapToGrid(targetPosition);
                                box._buddyId = 0;

                                var mapHeight = world.GetMapHeight(box._position.X, box._position.Z);
                                if (world.HasBoxAt((int)box._position.X, (int)box._position.Z, out var other))
                                {
                                    box._position.Y = mapHeight + 0.5f;
                                    box._maxRebounceHeight = (sbyte)mapHeight;
                                }
                                else
                                {
                                    box._position.Y = mapHeight + 0.5f;
                                    box._maxRebounceHeight = -1;
                                }

                                world._boxes[boxIndex] = box;
                            }
                        }
                    }

                    // Cleared only when the carried box was found; if no box has that id, the
                    // buddy keeps it.
                    buddy._carryingBoxId = 0;
                    world._buddies[buddyIndex] = buddy;
                }
            }
        }
    }
}
