using System;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.ECS.Utils;

namespace Elbevo.Core.ECS.Ai;

public static class AiStates
{
    private const float LeashDistance = 10.0f;
    private const float MinDistance = 5.0f;

    // Accuracy / miss jitter constants
    private const float AiAccuracy = 0.30f; // 30% chance the shot lands on target
    private const float AiMissAngle = 20.0f; // degrees, max random deviation on a miss

    // Ammo seek thresholds (% out of 255)
    internal const byte AmmoSeekThreshold =
        20; // bot considers ammo "low" when below 20% of any equipped-weapon max

    internal const byte AmmoSeekTarget = 80; // bot wants at least 80% after refilling

    internal static byte GetWeaponAmmoCost(WeaponType weaponType)
    {
        return weaponType switch
        {
            WeaponType.Pistol => 1,
            WeaponType.Granades => 3,
            WeaponType.Bazooka => 5,
            _ => 0
        };
    }

    // Health seek threshold (% out of 255)
    internal const byte HealthSeekThreshold = 30; // bot considers health "low" below 30%

    private const float PickupDelay = 0.2f;
    private const float PlaceDelay = 0.2f;

    // How long the bot idles after reaching a base box before smashing it
    private const float SmashDelay = 1.0f;

    private const float PlaceArrivalRadius =
        0.6f; // lenient threshold so the bot stops at a usable standing spot instead of its exact center

    private const float CollectItemRadius =
        4.0f; // item hunting radius after box destroyed

    private const float CollectItemTimeout = 4.0f; // stop hunting in favor of job after this long

    internal const float StuckTimeout = 2.0f;

    internal const float VehicleSeekRadius = 20.0f;

    public static void DoFollow(World world, ref BuddyState buddy, BuddyState playerBuddy)
    {
        float dist = buddy._buddyAi._distanceToPlayer;

        // Close enough to the player — stop moving
        if (dist < MinDistance)
        {
            buddy._buddyAi._hasPath = false;
            buddy._buddyAi._pathIndex = 0;
            buddy._buddyAi._baseStep = BaseMoveStep.Idle;
            return;
        }

        // Outer threshold check — no job needed if idle and still within the leash
        if (dist <= LeashDistance && buddy._buddyAi._baseStep == BaseMoveStep.Idle) return;

        // Job needed: over leash distance or job already running
        buddy._buddyAi._baseStep = BaseMoveStep.FollowPlayer;

        // Repath once the previous path is consumed so the bot keeps up with a moving target
        if (!buddy._buddyAi._hasPath)
        {
            var target = GetFormationTarget(world, buddy, playerBuddy);
            BuddyStateMachine.SetPath(world, ref buddy, target);
        }
    }

    public static void DoFetchBox(World world, ref BuddyState buddy)
    {
        // Already carrying a box — switch to carry job
        if (buddy._carryingBoxId != 0)
        {
            buddy._buddyAi._targetBoxId = 0;
            buddy._buddyAi._buildStep = BuildStep.CarryToSlot;
            return;
        }

        // Drop the claimed box if it is gone, held by someone, already part of a base or towed
        if (buddy._buddyAi._targetBoxId != 0)
            if (world.GetBoxById(buddy._buddyAi._targetBoxId, out var staleBox) == -1 ||
                staleBox._buddyId != 0 ||
                staleBox._baseId != 0 ||
                world.IsBoxTowed(staleBox._id))
            {
                buddy._buddyAi._targetBoxId = 0;
                buddy._buddyAi._hasPath = false;
            }

        // Claim a box if we don't have one — re-picked naturally as boxes get taken by others
        if (buddy._buddyAi._targetBoxId == 0)
        {
            // The last blacklisted box is excluded so the bot doesn't re-pick the same unreachable
            // box at once. Only one id is remembered.
            if (world.GetClosestUnusedBox(buddy, out var closestBox, buddy._buddyAi._ignoreBoxId) == -1)
            {
                buddy._buddyAi._buildStep = BuildStep.None;
                return;
            }

            buddy._buddyAi._targetBoxId = closestBox._id;
            buddy._buddyAi._hasPath = false;
            // Each new claim restarts the stuck deadline.
            buddy._buddyAi._stateTimer = StuckTimeout;
        }

        // Check target still exists
        if (world.GetBoxById(buddy._buddyAi._targetBoxId, out var box) == -1) return;

        var targetPos = new Vector2(box._position.X, box._position.Z);
        var direction = targetPos - new Vector2(buddy._position.X, buddy._position.Z);
        buddy._buddyAi._look = direction;

        // In pickup range
        if (buddy._buddyAi._boxInRangeToPickupId != 0)
        {
            buddy._buddyAi._hasPath = false;
            buddy._buddyAi._buildStepTimer = PickupDelay;
            buddy._buddyAi._buildStep = BuildStep.PickUpBox;
            return;
        }

        // Deadline expired without reaching the target — likely stuck, blacklist it and re-pick
        if (buddy._buddyAi._stateTimer <= 0f)
        {
            buddy._buddyAi._ignoreBoxId = buddy._buddyAi._targetBoxId;
            buddy._buddyAi._targetBoxId = 0;
            buddy._buddyAi._buildStep = BuildStep.None;
            return;
        }

        // Still walking — set path if needed
        if (!buddy._buddyAi._hasPath && direction.LengthSquared() > 1.0f) BuddyStateMachine.SetPath(world, ref buddy, targetPos);
    }

    public static void DoPickUpBox(World world, ref BuddyState buddy)
    {
        buddy._buddyAi._hasPath = false;

        // Successfully carrying — switch to carry job
        if (buddy._carryingBoxId != 0)
        {
            buddy._buddyAi._targetBoxId = 0;
            buddy._buddyAi._ignoreBoxId = 0; // success — clear the blacklist
            buddy._buddyAi._buildStep = BuildStep.CarryToSlot;
            return;
        }

        // Target evaporated
        if (buddy._buddyAi._boxInRangeToPickupId == 0)
        {
            buddy._buddyAi._targetBoxId = 0;
            buddy._buddyAi._buildStep = BuildStep.FetchBox;
            return;
        }

        // Wait out pickup delay before actually picking up
        if (buddy._buddyAi._buildStepTimer <= 0f)
        {
            // The event is added on every tick until _carryingBoxId is set, so the pickup and drop
            // handler must cope with repeats.
            world._boxPickupDropEvents.Add(new BoxPickupDropEvent { _buddyId = buddy._id });
        }
    }

    public static void DoCarryToSlot(World world, BaseState playerBase, ref BuddyState buddy)
    {
        // Lost our cargo — go fetch another box
        if (buddy._carryingBoxId == 0)
        {
            buddy._buddyAi._buildStep = BuildStep.FetchBox;
            return;
        }

        var buddyPos = new Vector2(buddy._position.X, buddy._position.Z);

        // Ask the base for the best free spot
        var maybeTarget =
            playerBase.GetClosestPlacementStandingSpot(buddyPos, out var spot, out var slot);

        // No valid slot available → drop the box and abort the job
        if (!maybeTarget.HasValue)
        {
            // The same pickup/drop event works as a drop here, because the buddy is carrying a
            // box.
            world._boxPickupDropEvents.Add(new BoxPickupDropEvent { _buddyId = buddy._id });
            buddy._buddyAi._buildStep = BuildStep.None;
            return;
        }

        // At the standing spot — finalize the placement
        if (Vector2.DistanceSquared(buddyPos, maybeTarget.Value) <= PlaceArrivalRadius * PlaceArrivalRadius)
        {
            buddy._buddyAi._hasPath = false;
            buddy._buddyAi._placementSpot = spot;
            buddy._buddyAi._placementSlot = slot;
            buddy._buddyAi._buildStepTimer = PlaceDelay;
            buddy._buddyAi._buildStep = BuildStep.PlaceBox;
            return;
        }

        // Keep walking to the recomputed standing spot — repath when the chosen slot changes mid-walk
        if (slot != buddy._buddyAi._placementSlot || !buddy._buddyAi._hasPath)
        {
            buddy._buddyAi._placementSlot = slot;
            buddy._buddyAi._placementSpot = spot;
            BuddyStateMachine.SetPath(world, ref buddy, maybeTarget.Value);
        }
    }

    public static void DoPlaceBox(World world, BaseState playerBase, ref BuddyState buddy)
    {
        buddy._buddyAi._hasPath = false;

        // Carried box disappeared — restart job
        if (buddy._carryingBoxId == 0)
        {
            buddy._buddyAi._buildStep = BuildStep.FetchBox;
            return;
        }

        // Face the placement spot
        var cellCenter = buddy._buddyAi._placementSpot;
        buddy._buddyAi._look = cellCenter - new Vector2(buddy._position.X, buddy._position.Z);

        if (buddy._buddyAi._buildStepTimer > 0f) return;

        // Delayed placement — drop event performs the actual state transition
        world._boxPickupDropEvents.Add(new BoxPickupDropEvent { _buddyId = buddy._id });

        // Slot -1 marks "no slot", so a later CarryToSlot always repaths on its first tick.
        buddy._buddyAi._placementSpot = Vector2.Zero;
        buddy._buddyAi._placementSlot = -1;
        buddy._buddyAi._buildStep = BuildStep.None;
    }

    // ─── Build Destroy ───────────────────────────────────────────────────────

    public static void DoApproachBox(World world, ref BuddyState buddy)
    {
        // Box gone — give up, restart job
        if (world.GetBoxById(buddy._buddyAi._targetBoxId, out var box) == -1)
        {
            buddy._buddyAi._targetBoxId = 0;
            buddy._buddyAi._buildStep = BuildStep.None;
            return;
        }

        var boxPos = new Vector2(box._position.X, box._position.Z);
        var direction = boxPos - new Vector2(buddy._position.X, buddy._position.Z);
        buddy._buddyAi._look = direction;

        // A free box matches any free box in range. A base box only matches boxes of the same
        // base, so smashing an adjacent block of the same base is accepted.
        bool isFreeBox = box._baseId == 0;

        // A matching box is in range — go smash it
        if (buddy._boxInRangeId != 0 &&
            world.GetBoxById(buddy._boxInRangeId, out var box2) != -1 &&
            (isFreeBox
                ? box2._boxBuildType == BoxBuildType.Free
                : box2._baseId == box._baseId))
        {
            buddy._buddyAi._hasPath = false;
            buddy._buddyAi._targetBoxId = box2._id;
            // Free boxes are smashed at once. Base boxes wait SmashDelay first.
            buddy._buddyAi._buildStepTimer = isFreeBox ? 0f : SmashDelay;
            buddy._buddyAi._buildStep = BuildStep.SmashBox;
            return;
        }

        // Distance from the bot to the box footprint, using its half-extents
        float halfX = box._sizeX ? 1.0f : 0.5f;
        float halfZ = box._sizeZ ? 1.0f : 0.5f;

        float closestX = Math.Clamp(buddy._position.X,
            box._position.X - halfX,
            box._position.X + halfX);
        float closestZ = Math.Clamp(buddy._position.Z,
            box._position.Z - halfZ,
            box._position.Z + halfZ);
        float closX = closestX - buddy._position.X;
        float closZ = closestZ - buddy._position.Z;
        float reachDistSq = closX * closX + closZ * closZ;

        // Deadline expired without reaching the box — likely stuck, blacklist it and re-pick
        if (buddy._buddyAi._stateTimer <= 0f)
        {
            buddy._buddyAi._ignoreBoxId = buddy._buddyAi._targetBoxId;
            buddy._buddyAi._targetBoxId = 0;
            buddy._buddyAi._buildStep = BuildStep.None;
            return;
        }

        // Still walking — refresh the path toward the box
        if (!buddy._buddyAi._hasPath && reachDistSq > 1.0f)
            BuddyStateMachine.SetPath(world, ref buddy, boxPos);
    }

    public static void DoSmashBox(World world, ref BuddyState buddy)
    {
        buddy._buddyAi._hasPath = false;

        if (world.GetBoxById(buddy._buddyAi._targetBoxId, out var box) == -1)
        {
            buddy._buddyAi._targetBoxId = 0;
            buddy._buddyAi._buildStep = BuildStep.None;
            return;
        }

        // Face the box center while smashing
        buddy._buddyAi._look = new Vector2(
            box._position.X - buddy._position.X,
            box._position.Z - buddy._position.Z
        );

        // Wait out smash delay before triggering destroy
        if (buddy._buddyAi._buildStepTimer > 0f) return;

        world._boxDestroyEvents.Add(new BoxDestroyEvent { _buddyId = buddy._id });

        buddy._buddyAi._targetBoxId = 0;
        buddy._buddyAi._ignoreBoxId = 0; // success — clear the blacklist

        // Go collect the freshly spawned item before picking a new box
        buddy._buddyAi._buildStepTimer = CollectItemTimeout;
        buddy._buddyAi._buildStep = BuildStep.CollectItem;
    }

    public static void DoCollectItem(World world, ref BuddyState buddy)
    {
        if (buddy._buddyAi._buildStepTimer <= 0f)
        {
            buddy._buddyAi._buildStep = BuildStep.None;
            return;
        }

        var buddyPos = new Vector2(buddy._position.X, buddy._position.Z);

        // Find closest item within CollectItemRadius
        int closest = -1;
        float maxDist = CollectItemRadius * CollectItemRadius;

        for (int i = 0; i < world._itemCount; i++)
        {
            float dist = Vector2.DistanceSquared(
                new Vector2(world._items[i]._position.X, world._items[i]._position.Z),
                buddyPos);

            // The strict < against the squared radius 16 finds the nearest item within 4 units.
            if (dist < maxDist)
            {
                maxDist = dist;
                closest = i;
            }
        }

        // No item in range — after a short grace period go pick up a new job
        if (closest == -1)
        {
            // Gives up once 0.5 s of the 4 s budget has passed with nothing in range, to leave
            // time for the destroyed box's item to appear.
            if (buddy._buddyAi._buildStepTimer < CollectItemTimeout - 0.5f)
                buddy._buddyAi._buildStep = BuildStep.None;

            return;
        }

        var ownerOfItem = world._items[closest]._position;
        var targetPos = new Vector2(ownerOfItem.X, ownerOfItem.Z);
        var direction = targetPos - buddyPos;
        buddy._buddyAi._look = direction;

        // Walk to the item once the previous path is consumed
        if (!buddy._buddyAi._hasPath && Vector2.DistanceSquared(targetPos, buddyPos) > 0.25f)
            BuddyStateMachine.SetPath(world, ref buddy, targetPos);
    }

    public static void DoEnterVehicle(World world, ref BuddyState buddy)
    {
        // Already in a vehicle — do not start this job
        if (buddy._vehicleId != 0)
        {
            buddy._buddyAi._targetVehicleId = 0;
            buddy._buddyAi._buildStep = BuildStep.None;
            return;
        }

        // Lost our target somehow
        if (world.GetVehicleById(buddy._buddyAi._targetVehicleId, out var vehicle) == -1 ||
            vehicle._buddyId != 0)
        {
            buddy._buddyAi._targetVehicleId = 0;
            buddy._buddyAi._buildStep = BuildStep.None;
            return;
        }

        var vehiclePos = new Vector2(vehicle._position.X, vehicle._position.Z);
        var direction = vehiclePos - new Vector2(buddy._position.X, buddy._position.Z);
        buddy._buddyAi._look = direction;

        // Close enough to interact
        if (buddy._vehicleInRangeId == vehicle._id)
        {
            // The action event is added every tick while in range, until _vehicleId becomes
            // nonzero.
            world._actionEvents.Add(new ActionEvent { _buddyId = buddy._id });
            buddy._buddyAi._hasPath = false;
            return;
        }

        // Deadline expired — bot can't reach it, drop this job
        if (buddy._buddyAi._stateTimer <= 0f)
        {
            buddy._buddyAi._targetVehicleId = 0;
            buddy._buddyAi._buildStep = BuildStep.None;
            return;
        }

        if (!buddy._buddyAi._hasPath && direction.LengthSquared() > 1.0f)
            BuddyStateMachine.SetPath(world, ref buddy, vehiclePos);
    }

    // ── DriveTank ────────────────────────────────────────────────────────────

    private const float TankCombatRange = 8.0f;
    private const float TankFollowDistance = 6.0f;
    private const float TankSteerBand = MathF.PI / 4; // 45° — yaw error that gives full steering
    private const float TankTurretBand = 30.0f; // degrees — yaw error that gives full turret turn

    // Max turret yaw error (degrees) at which the tank fires
    private const float TankFireAngle = 8.0f;

    /// <summary>
    /// Drive a Tank controlled by this bot. Reuses the same enemy-seeking logic as
    /// the foot DoAttack path, but instead of pathfinding, generates steering and
    /// turret inputs each frame.
    /// </summary>
    public static void DoDriveTank(World world, ref BuddyState buddy,
        BuddyState playerBuddy,
        out Vector2 move, out Vector2 vehicleTop)
    {
        move = Vector2.Zero;
        vehicleTop = Vector2.Zero;

        if (world.GetVehicleById(buddy._vehicleId, out var vehicle) == -1) return;

        var vehiclePos = new Vector2(vehicle._position.X, vehicle._position.Z);

        // Step 1: nearest enemy, if any
        bool hasEnemy = TryGetNearestEnemy(world, buddy, out var enemyPos);
        float enemyDist = hasEnemy ? Vector2.Distance(vehiclePos, enemyPos) : float.MaxValue;

        // Step 2: decide who to head toward
        //   - In active combat with a known enemy   → head for that enemy
        //   - Idle / not engaged                    → follow the formation point
        bool shouldEngageEnemy = hasEnemy &&
                                 (buddy._buddyAi._combatTimer > 0f ||
                                  buddy._buddyAi._playerInAggroRange ||
                                  enemyDist <= LeashDistance);

        var leaderPos = shouldEngageEnemy
            ? enemyPos
            : GetFormationTarget(world, buddy, playerBuddy);

        float arrivalRadius = shouldEngageEnemy ? TankCombatRange : TankFollowDistance;

        var towardTarget = leaderPos - vehiclePos;
        float vehicleToLeaderDistance = towardTarget.Length();

        // Step 3: steering. Forward at yaw 0 is (0, 1).
        float yawRad = vehicle._rotationBottom * MathF.PI / 180.0f;
        var fwd = new Vector2(MathF.Sin(yawRad), MathF.Cos(yawRad));

        // This guard avoids dividing by zero when the tank sits on its target. In that case move
        // stays zero.
        if (vehicleToLeaderDistance > 1e-6f)
        {
            var corr = towardTarget / vehicleToLeaderDistance;
            var cross = fwd.X * corr.Y - fwd.Y * corr.X;
            var dot = fwd.X * corr.X + fwd.Y * corr.Y;

            // Continuous steer in [-1,1] from the yaw error — proportional control.
            var steerX = Math.Clamp(-MathF.Atan2(cross, dot) / TankSteerBand, -1f, 1f);

            // Throttle only when far away and roughly facing the target
            var y = vehicleToLeaderDistance > arrivalRadius && dot > 0.5f ? 1f : 0f;

            // Back off when an engaged enemy is too close
            if (shouldEngageEnemy && vehicleToLeaderDistance < arrivalRadius * 0.6f)
                y = -0.6f;

            move = new Vector2(steerX, y);
        }

        // Step 4: turret steer (yaw only) toward the enemy, then fire when aligned.
        if (!hasEnemy) return;

        var toEnemy = enemyPos - vehiclePos;
        // enemyDist is already the length of toEnemy, so this check skips aiming when the enemy
        // overlaps the tank.
        if (enemyDist < 1e-6f) return;

        // Turret yaw error in degrees: enemy bearing minus hull and turret rotation
        var relYaw = NormalizeAngle(
            MathF.Atan2(toEnemy.X, toEnemy.Y) * (float)(180.0 / Math.PI)
            - vehicle._rotationBottom
            - vehicle._rotationTop.X);

        // This is proportional turret control. An error of 15° against a 30° band gives a turn
        // input of 0.5, and any error of 30° or more saturates at ±1.
        vehicleTop = new Vector2(
            MathF.Max(-1f, MathF.Min(1f, relYaw / TankTurretBand)),
            0f
        );

        // Fire — but only if we're close enough to the enemy AND the turret is
        // roughly pointed at them.
        if (enemyDist > LeashDistance) return;
        if (MathF.Abs(relYaw) > TankFireAngle) return;
        if (!HasLineOfSight(world, vehicle._position, enemyPos)) return;

        world._attackEvents.Add(new AttackEvent
        {
            _buddyId = buddy._id,
            _playerId = buddy._baseId
        });
    }

    private static float NormalizeAngle(float degrees)
    {
        // Keep the result in [-180°, 180°].
        while (degrees > 180f) degrees -= 360f;
        while (degrees < -180f) degrees += 360f;
        return degrees;
    }

    public static void DoAttack(World world, BaseState playerBase, ref BuddyState buddy)
    {
        if (!TryGetNearestEnemy(world, buddy, out var enemyPos))
        {
            buddy._buddyAi._combatState = CombatState.None;
            buddy._buddyAi._hasPath = false;
            return;
        }

        var buddyPos = new Vector2(buddy._position.X, buddy._position.Z);
        var toEnemy = enemyPos - buddyPos;
        float dist = toEnemy.Length();
        // Preferred ranges sit below the maximum fire ranges, so a bot standing at its preferred
        // spot can fire.
        float prefRange = GetPreferredRange(buddy._weaponType);

        // Repath while walking — move target is spread across the full circle at prefRange for a natural "dance" around the enemy instead of converging behind them
        if (buddy._buddyAi._moveTimer <= 0f || !buddy._buddyAi._hasPath)
        {
            var dest = GetCombatMoveTarget(world, buddyPos, enemyPos, dist, prefRange);
            // The destination is clamped to [0, width-2] and [0, height-2], so pathing never
            // targets the map edge or beyond it.
            dest.X = Math.Clamp(dest.X, 0f, world._width - 2);
            dest.Y = Math.Clamp(dest.Y, 0f, world._height - 2);
            BuddyStateMachine.SetPath(world, ref buddy, dest);

            // Random-ish jitter (0.5–2.5s) based on current positions only — deterministic across server and prediction.
            float jitterFrac = Algorithms.Hash((uint)(buddyPos.X + dest.X) * 73856093u ^ (uint)(buddyPos.Y + dest.Y) * 19349663u ^ (uint)world._tick) * 2.3283064E-10f;
            buddy._buddyAi._moveTimer = 0.5f + jitterFrac * 2.0f;
        }

        // Ranged attack — aim with inaccuracy then fire
        buddy._buddyAi._look = GetAimDirection(buddy, enemyPos);

        // The bot aims even when out of range. It fires only within the weapon's maximum range and
        // with line of sight.
        if (dist > GetMaxRange(buddy._weaponType)) return;
        if (!HasLineOfSight(world, buddy._position, enemyPos)) return;

        world._attackEvents.Add(new AttackEvent
        {
            _buddyId = buddy._id,
            _playerId = buddy._baseId
        });
    }

    /// <summary>
    /// Scans all buddies and returns the world position of the closest one that is not on the same team as <paramref name="buddy"/>.
    /// </summary>
    private static bool TryGetNearestEnemy(World world, in BuddyState buddy,
        out Vector2 enemyPos)
    {
        enemyPos = Vector2.Zero;
        float maxDist = float.MaxValue;
        bool found = false;
        var buddyPos = new Vector2(buddy._position.X, buddy._position.Z);
        for (int i = 0; i < world._buddyCount; i++)
        {
            var other = world._buddies[i];
            // Teams are identified by _baseId, so buddies of the same base, including the player's
            // own buddy, never count as enemies.
            if (other._id == buddy._id ||
                other._baseId == buddy._baseId) continue;
            var otherPos = new Vector2(other._position.X, other._position.Z);
            float dist = Vector2.DistanceSquared(buddyPos, otherPos);
            // The comparison is strict, so with equal distances the first buddy in the array wins.
            if (dist >= maxDist) continue;
            maxDist = dist;
            enemyPos = otherPos;
            found = true;
        }

        return found;
    }

    /// <summary>Preferred distance from enemy per weapon — higher damage boom weapons stand further.</summary>
    private static float GetPreferredRange(WeaponType weaponType)
    {
        return weaponType switch
        {
            WeaponType.None => 1.2f,
            WeaponType.Pistol => 7.0f,
            WeaponType.Granades => 7.0f,
            WeaponType.Bazooka => 8.0f,
            _ => 6.0f
        };
    }

    /// <summary>Hard maximum fire range per weapon.</summary>
    private static float GetMaxRange(WeaponType weaponType)
    {
        return weaponType switch
        {
            WeaponType.None => 1.5f,
            WeaponType.Pistol => 10f,
            WeaponType.Granades => 12.0f,
            WeaponType.Bazooka => 10f,
            _ => 8.0f
        };
    }

    /// <summary>
    /// Returns a move target that positions the bot at <paramref name="preferredRange"/> from the enemy. Retreats if too close, advances if too far, otherwise picks a point on the circle around the enemy.
    /// </summary>
    private static Vector2 GetCombatMoveTarget(World world, Vector2 buddyPos, Vector2 enemyPos, float distance, float preferredRange)
    {
        var offset = enemyPos - buddyPos;
        float dist = offset.Length();
        // Returns the current position when it overlaps the enemy, because the direction would be
        // undefined.
        if (dist < 1e-6f) return buddyPos;

        // Too far — close in; too close — back off; good spot — move along the orbit circle
        if (distance > preferredRange * 1.3f || distance < preferredRange * 0.6f)
            return enemyPos - (offset / dist) * preferredRange;

        return GetRandomPointOnCircle(enemyPos, buddyPos, world._tick, preferredRange);
    }

    /// <summary>
    /// Marches from <paramref name="from"/> toward <paramref name="target"/> using 0.5-unit steps and returns false as soon as a step lands on a point whose map height exceeds the shooter's muzzle height.
    /// </summary>
    private static bool HasLineOfSight(World world, Vector3 from, Vector2 target)
    {
        var origin = new Vector2(from.X, from.Z);
        var delta = target - origin;
        float distance = delta.Length();
        if (distance < 1e-6f) return true;

        var dir = delta / distance;
        // Terrain must rise more than 1 unit above the shooter's feet to block the shot.
        float muzzleHeight = from.Y + 1.0f;

        // Sampling every 0.5 units can step over terrain narrower than the spacing. The start and
        // end points are never tested.
        for (float t = 0.5f; t < distance; t += 0.5f)
        {
            var sample = origin + dir * t;
            if (world.GetMapHeight(sample.X, sample.Y) > muzzleHeight) return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the direction the bot should aim: straight at the enemy (30%), otherwise rotated by a random angle of up to <see cref="AiMissAngle"/> degrees.
    /// </summary>
    private static Vector2 GetAimDirection(BuddyState buddy, Vector2 enemyPos)
    {
        var buddyPos = new Vector2(buddy._position.X, buddy._position.Z);
        var toEnemy = enemyPos - buddyPos;

        // Deterministic per-shot seed — both the primary roll and the angle roll
        // come from different bit-streams of the same Hash, so server and
        // prediction agree without any timer dependency.
        uint seed = (buddy._id * 0x27D4EB2Du) ^ (uint)((buddy._lastAttackAtTick + 1) * -1640531535);
        float primary = Algorithms.Hash(seed) * 2.3283064E-10f;
        // XOR with a constant gives a second, independent-looking roll from the same seed, so the
        // hit roll and the miss angle don't move in step.
        float angleFrac = Algorithms.Hash(seed ^ 0x9E3779B9) * 2.3283064E-10f;

        // The shot goes straight at the enemy when the roll is under AiAccuracy, so about 30% of
        // rolls are exact.
        if (primary < AiAccuracy) return toEnemy;

        // angleFrac in [0,1) maps to [-1,1) and then to ±AiMissAngle in radians. For example,
        // angleFrac 0.75 gives +10°.
        float randomAngle = (angleFrac * 2.0f - 1.0f) * AiMissAngle * (MathF.PI / 180f);
        float sinA = MathF.Sin(randomAngle);
        float cosA = MathF.Cos(randomAngle);

        // This is a standard 2D rotation of toEnemy by randomAngle, so the aim keeps its length
        // and only its direction changes.
        return new Vector2(
            toEnemy.X * cosA - toEnemy.Y * sinA,
            toEnemy.X * sinA + toEnemy.Y * cosA
        );
    }


    /// <summary>
    /// Returns a pseudo-random point exactly <paramref name="radius"/> from <paramref name="center"/> around a full 360° circle, derived from the current position and tick so server and client prediction agree.
    /// </summary>
    public static Vector2 GetRandomPointOnCircle(Vector2 center,
        Vector2 currentPos, int tick, float radius)
    {
        // Multiplying by 2.3283064E-10 (about 1/2^32) maps the hash to [0,1). Scaled by 2π, that
        // gives the angle. Coordinates are truncated to uint first, so every position inside the
        // same unit cell on the same tick gives the same point.
        float angle = Algorithms.Hash((uint)currentPos.X * 73856093u ^ (uint)currentPos.Y * 19349663u ^ (uint)tick) * 2.3283064E-10f * MathF.PI * 2.0f;
        return center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
    }

    // Per-buddy offsets around the player's buddy — indexed by the buddy's slot in its base's buddy list
    public static readonly Vector2[] SFormationOffsets =
    [
        new(-2f, -2f),
        new(2f, -2f),
        new(-2f, 2f),
        new(2f, 2f)
    ];

    /// <summary>
    /// Returns the formation target for <paramref name="buddy"/> — the position it should walk toward near the player's buddy.
    /// The offset is chosen by the buddy's slot in its own base's buddy list.
    /// </summary>
    public static Vector2 GetFormationTarget(World world, BuddyState buddy, BuddyState target)
    {
        // The return value is ignored, so this assumes the base exists and has a _buddyIds array.
        world.GetBaseById(buddy._baseId, out var playerBase);

        // Look the buddy up in its base's buddy slots by its id
        int buddyIndex = -1;
        for (int i = 0; i < playerBase._buddyIds.Length; i++)
        {
            if (buddy._id != playerBase._buddyIds[i]) continue;
            buddyIndex = i;
            break;
        }

        var targetPos = new Vector2(target._position.X, target._position.Z);

        // When the buddy is missing from its base's slots, it heads straight for the target's
        // position with no offset.
        if (buddyIndex == -1) return targetPos;

        // The modulo keeps the index inside the four offsets if a base has more buddy slots, so
        // slot 4 shares an offset with slot 0.
        return targetPos + SFormationOffsets[buddyIndex % SFormationOffsets.Length];
    }
}
