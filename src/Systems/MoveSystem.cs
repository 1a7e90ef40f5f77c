/*
 * Turns each move event into motion. A buddy on foot has its horizontal velocity eased toward the
 * stick direction times 10, gets jump buffering, coyote time and a cut jump on early release, and
 * turns to face the look stick. A buddy in a vehicle instead has the stick axes copied into the
 * vehicle's throttle, steering, turret and gun inputs. A crushed buddy carrying a box also queues
 * a pickup/drop event.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events;
using Elbevo.Core.ECS.Extensions;

namespace Elbevo.Core.ECS.Systems
{
    public class MoveSystem : SimulationSystem
    {
        public MoveSystem(int ticksPerSecond) : base(ticksPerSecond)
        {
        }

        public override void HandleEvents(World world, float dt)
        {
            for (int i = 0; i < world._moveEvents.Count; i++)
            {
                MoveEvent moveEvent = world._moveEvents[i];
                int index = world.GetBuddyById(moveEvent.BuddyId, out BuddyState buddyState);
                if (buddyState._isCrushed && buddyState._carryingBoxId != 0)
                {
                    world._boxPickupDropEvents.Add(new BoxPickupDropEvent { _buddyId = buddyState._id });
                    
                }
                if (buddyState._vehicleId == 0)
                {
                    Vector3 wishDir = new Vector3(moveEvent.Move.X, 0, moveEvent.Move.Y);
                    float maxSpeed = 10f;
                    Vector3 targetVel = wishDir * maxSpeed;

                    Vector3 currentVel = new Vector3(buddyState._linearVelocity.X, 0, buddyState._linearVelocity.Z);

                    // At dt 1/60 the grounded rate of 80 allows about 1.33 units/s of change per
                    // tick; reversing on the ground raises it to 120, and coasting in the air with
                    // no input lowers 35 to 10.5.
                    float baseAccel = buddyState._isGrounded ? 80f : 35f;

                    if (buddyState._isGrounded &&
                        Vector3.Dot(currentVel, targetVel) < 0)
                    {
                        baseAccel *= 1.5f; 
                    }

                    if (!buddyState._isGrounded && wishDir.LengthSquared() < 0.01f)
                    {
                        baseAccel *= 0.3f; 
                    }

                    Vector3 velocityDelta = targetVel - currentVel;
                    float maxDelta = baseAccel * dt;

                    Vector3 clampedDelta = velocityDelta.ClampMagnitude(maxDelta);
                    currentVel += clampedDelta;
                    
                    if (!buddyState._isGrounded)
                    {
                        // Airborne drag: at dt 1/60 the horizontal velocity is scaled by 0.975
                        // each tick.
                        currentVel *= (1f - 1.5f * dt);
                    }

                    // Top speed is 10, halved to 5 while carrying a box, and 1.5 when crushed
                    // regardless of carrying.
                    float cappedSpeed = maxSpeed / (buddyState._carryingBoxId != 0 ? 2f : 1);
                    if (buddyState._isCrushed)
                    {
                        cappedSpeed = 1.5f;
                    }

                    if (currentVel.LengthSquared() > cappedSpeed * cappedSpeed)
                    {
                        currentVel = currentVel.ClampMagnitude(cappedSpeed);
                    }

                    buddyState._linearVelocity.X = currentVel.X;
                    buddyState._linearVelocity.Z = currentVel.Z;

                    // Only a fresh press, not a held button, opens the 0.1 s jump buffer, and
                    // never while crushed or over a sliding tile.
                    if (moveEvent.Jump && !buddyState._jumpHeldLastFrame && !buddyState._isOverSlidingTile && !buddyState._isCrushed)
                    {
                        buddyState._jumpBuffer = 0.1f;
                    }
                    buddyState._jumpHeldLastFrame = moveEvent.Jump;

                    // The buffer counts down in the same tick it was set, so at dt 1/60 it holds
                    // about 0.083 s afterwards.
                    buddyState._jumpBuffer -= dt;
                    buddyState._jumpBuffer = MathF.Max(0f, buddyState._jumpBuffer);

                    if (buddyState._isGrounded)
                    {
                        // Standing on the ground keeps refreshing a 0.1 s window, so a jump still
                        // works shortly after walking off an edge.
                        buddyState._coyoteTime = 0.1f;
                        buddyState._jumping = false;
                    }
                    else
                    {
                        buddyState._coyoteTime -= dt;
                    }

                    // Both windows open gives an upward speed of 12; clearing both makes one press
                    // produce one jump.
                    if (buddyState._jumpBuffer > 0f && buddyState._coyoteTime > 0f)
                    {
                        buddyState._linearVelocity.Y = 12f;
                        buddyState._jumping = true;
                        buddyState._jumpBuffer = 0f;
                        buddyState._coyoteTime = 0f;
                    }

                    // Each event without Jump while rising scales vertical speed by 0.4, e.g. 12
                    // becomes 4.8 then 1.92, so releasing early gives a lower jump.
                    if (!moveEvent.Jump && buddyState._linearVelocity.Y > 0)
                    {
                        buddyState._linearVelocity.Y *= 0.4f;
                    }

                    Vector3 lookDir = new(moveEvent.Look.X, 0f, moveEvent.Look.Y);
                    // A look stick at rest keeps the previous yaw; with Atan2(X, Y) a look of (0,
                    // 1) gives yaw 0 and (1, 0) gives π/2.
                    if (lookDir.LengthSquared() > 1e-6f)
                    {
                        buddyState._yaw = MathF.Atan2(moveEvent.Look.X, moveEvent.Look.Y);
                    }

                    world._buddies[index] = buddyState;
                }
                else
                {
                    int vehicleIndex = world.GetVehicleById(buddyState._vehicleId, out VehicleState vehicleState);
                    if (vehicleIndex != -1)
                    {
                        // Stick Y drives throttle and stick X drives steering; VehicleTop supplies
                        // turret and gun input.
                        vehicleState._throttle = moveEvent.Move.Y;
                        vehicleState._steering = moveEvent.Move.X;
                        vehicleState._turretInput = moveEvent.VehicleTop.X;
                        vehicleState._gunInput = moveEvent.VehicleTop.Y;
                        world._vehicles[vehicleIndex] = vehicleState;
                    }
                }
            }
        }
    }
}
