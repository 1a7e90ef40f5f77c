using System.Collections.Generic;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events;
using Elbevo.Core.ECS.Extensions;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.Utils;

namespace Elbevo.Core.ECS.Ai;

/// <summary>
/// Runs a bot: the AiStates step of the task it was given, then its walk along the path, sent as
/// the bot's move event. The task itself is set from outside, as a player's command would.
/// </summary>
public static class BuddyStateMachine
{
    private const float WaypointReachedDistance = 0.5f;

    /// <summary>
    /// One tick of a bot, a buddy that is not its base's active one.
    /// </summary>
    public static void Tick(World world, ref BuddyState buddy, float dt)
    {
        buddy._buddyAi._stateTimer -= dt;
        buddy._buddyAi._buildStepTimer -= dt;
        buddy._buddyAi._moveTimer -= dt;
        buddy._buddyAi._combatTimer -= dt;

        BaseState playerBase = world._bases[buddy._baseId - 1];
        world.GetBuddyById(playerBase._buddyIds[playerBase._activeBuddyIndex], out BuddyState playerBuddy);
        buddy._buddyAi._distanceToPlayer = Vector2.Distance(new Vector2(buddy._position.X, buddy._position.Z), new Vector2(playerBuddy._position.X, playerBuddy._position.Z));
        buddy._buddyAi._boxInRangeToPickupId = buddy._boxInRangeId == buddy._buddyAi._targetBoxId ? buddy._boxInRangeId : (byte)0;

        Vector2 move = Vector2.Zero;
        Vector2 vehicleTop = Vector2.Zero;
        if (buddy._vehicleId != 0)
        {
            AiStates.DoDriveTank(world, ref buddy, playerBuddy, out move, out vehicleTop);
        }
        else
        {
            if (buddy._buddyAi._combatState != CombatState.None)
            {
                AiStates.DoAttack(world, playerBase, ref buddy);
            }
            else
            {
                switch (buddy._buddyAi._buildStep)
                {
                    case BuildStep.None: AiStates.DoFollow(world, ref buddy, playerBuddy); break;
                    case BuildStep.FetchBox: AiStates.DoFetchBox(world, ref buddy); break;
                    case BuildStep.PickUpBox: AiStates.DoPickUpBox(world, ref buddy); break;
                    case BuildStep.CarryToSlot: AiStates.DoCarryToSlot(world, playerBase, ref buddy); break;
                    case BuildStep.PlaceBox: AiStates.DoPlaceBox(world, playerBase, ref buddy); break;
                    case BuildStep.ApproachBox: AiStates.DoApproachBox(world, ref buddy); break;
                    case BuildStep.SmashBox: AiStates.DoSmashBox(world, ref buddy); break;
                    case BuildStep.CollectItem: AiStates.DoCollectItem(world, ref buddy); break;
                    case BuildStep.EnterVehicle: AiStates.DoEnterVehicle(world, ref buddy); break;
                }
            }

            move = WalkPath(ref buddy);
        }

        world._moveEvents.Add(new MoveEvent
        {
            BuddyId = buddy._id,
            Move = move,
            Look = buddy._buddyAi._look,
            VehicleTop = vehicleTop,
        });
    }

    /// <summary>
    /// Waypoints from the buddy's cell to the target over the map's cells, around those too steep
    /// to cross (a breadth-first search); the last is the target itself, the only one when no route
    /// is found.
    /// </summary>
    public static void SetPath(World world, ref BuddyState buddy, Vector2 target)
    {
        SByteVector2 start = Algorithms.ConvertPositionToGrid(buddy._position);
        SByteVector2 goal = Algorithms.ConvertPositionToGrid(new Vector3(target.X, 0f, target.Y));

        // Each reached cell remembers the one it was reached from; the start's is itself.
        var cameFrom = new Dictionary<SByteVector2, SByteVector2> { [start] = start };
        var frontier = new Queue<SByteVector2>();
        frontier.Enqueue(start);
        SByteVector2[] steps = [SByteVector2.Up, SByteVector2.Right, SByteVector2.Down, SByteVector2.Left];

        while (frontier.Count > 0 && !cameFrom.ContainsKey(goal))
        {
            SByteVector2 cell = frontier.Dequeue();
            foreach (SByteVector2 step in steps)
            {
                SByteVector2 next = cell + step;
                if (cameFrom.ContainsKey(next) || (next != goal && world.GetIsTooSteep(next._x, next._y))) continue;
                cameFrom[next] = cell;
                frontier.Enqueue(next);
            }
        }

        var path = new List<Vector2> { target };
        if (cameFrom.ContainsKey(goal))
        {
            for (SByteVector2 cell = cameFrom[goal]; cell != start; cell = cameFrom[cell])
            {
                path.Insert(0, new Vector2(cell._x + 0.5f, cell._y + 0.5f));
            }
        }

        buddy._buddyAi._path = path.ToArray();
        buddy._buddyAi._pathIndex = 0;
        buddy._buddyAi._hasPath = true;
    }

    /// <summary>
    /// The move toward the current waypoint; one within half a unit is reached, and after the last
    /// the path is done.
    /// </summary>
    private static Vector2 WalkPath(ref BuddyState buddy)
    {
        if (!buddy._buddyAi._hasPath) return Vector2.Zero;

        var position = new Vector2(buddy._position.X, buddy._position.Z);
        Vector2[] path = buddy._buddyAi._path;
        while (buddy._buddyAi._pathIndex < path.Length && Vector2.Distance(position, path[buddy._buddyAi._pathIndex]) <= WaypointReachedDistance)
        {
            buddy._buddyAi._pathIndex++;
        }

        if (buddy._buddyAi._pathIndex == path.Length)
        {
            buddy._buddyAi._hasPath = false;
            return Vector2.Zero;
        }

        return (path[buddy._buddyAi._pathIndex] - position).Normalized();
    }
}
