/*
 * Checks how a queued MoveEvent changes a buddy within one World.Tick: ground acceleration and
 * speed caps, jumping and facing, weak air control, coyote time and jump buffering, vehicle input
 * and the crushed state. Each test spawns a buddy through Sim, sets the fields the engine would,
 * ticks, and reads velocity and yaw straight after.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events;
using Xunit;

namespace Elbevo.Core.Tests;

public class MoveTests
{
    [Fact]
    public void OnTheGroundAMoveAcceleratesJumpsAndTurnsTheBuddy()
    {
        World world = Sim.NewWorld();
        byte id = Sim.SpawnBuddy(world, 0, 5.5f, 5.5f);

        world._moveEvents.Add(new MoveEvent { BuddyId = id, Move = new Vector2(1, 0), Look = new Vector2(1, 0), Jump = true });
        Sim.Tick(world);
        BuddyState buddy = Sim.Buddy(world, id);

        // Starting from rest is no reversal: 80 * 0.05 s.
        Assert.Equal(4f, buddy._linearVelocity.X, 4);
        Assert.Equal(12f, buddy._linearVelocity.Y);
        // Looking along +X gives a yaw of π/2.
        Assert.Equal(MathF.PI / 2, buddy._yaw, 4);

        // Holding jump gives no second jump; no look keeps the facing; speed is capped at 10.
        for (int i = 0; i < 2; i++)
        {
            world._moveEvents.Add(new MoveEvent { BuddyId = id, Move = new Vector2(1, 0), Jump = true });
            Sim.Tick(world);
        }

        buddy = Sim.Buddy(world, id);
        // X goes 4, 8, then 12, which is capped to 10. Y is still exactly 12, so the held jump
        // adds nothing.
        Assert.Equal(new Vector3(10, 12, 0), buddy._linearVelocity);
        Assert.Equal(MathF.PI / 2, buddy._yaw, 4);

        // Releasing jump while rising cuts the climb; carrying halves the cap.
        Sim.Buddy(world, id)._carryingBoxId = 1;
        world._moveEvents.Add(new MoveEvent { BuddyId = id, Move = new Vector2(1, 0) });
        Sim.Tick(world);

        // The cap drops to 5. Y becomes 12 × 0.4 = 4.8.
        Assert.Equal(new Vector3(5, 12 * 0.4f, 0), Sim.Buddy(world, id)._linearVelocity);
    }

    [Fact]
    public void InTheAirControlIsWeakAndJumpsRestOnCoyoteTimeAndTheBuffer()
    {
        // A tick length of 1/60 s instead of Sim's 1/20, called through world.Tick directly.
        const float dt = 1f / 60;
        World world = Sim.NewWorld();
        byte id = Sim.SpawnBuddy(world, 0, 5.5f, 5.5f);

        // Grounding is set before every tick, as the engine would report it.
        void Move(bool jump, bool grounded)
        {
            Sim.Buddy(world, id)._isGrounded = grounded;
            world._moveEvents.Add(new MoveEvent { BuddyId = id, Move = new Vector2(1, 0), Jump = jump });
            world.Tick(world._tick + 1, dt);
        }

        Move(false, true);
        // One grounded tick, then velocity is zeroed so the air test starts from rest.
        Sim.Buddy(world, id)._linearVelocity = Vector3.Zero;

        Move(false, false);
        // 35 × dt ≈ 0.583, times (1 − 1.5 × dt) = 0.975, gives ≈ 0.569.
        Assert.Equal(35f * dt * (1 - 1.5f * dt), Sim.Buddy(world, id)._linearVelocity.X, 5);

        // Just off the ledge a press still jumps.
        Move(true, false);
        Assert.Equal(12f, Sim.Buddy(world, id)._linearVelocity.Y);

        // That jump used up the coyote time: a new press in the air does not jump...
        Sim.Buddy(world, id)._linearVelocity.Y = 0;
        Move(false, false);
        Move(true, false);
        Assert.Equal(0f, Sim.Buddy(world, id)._linearVelocity.Y);

        // ...but is buffered, so landing right after jumps.
        Move(true, true);
        Assert.Equal(12f, Sim.Buddy(world, id)._linearVelocity.Y);
    }

    [Fact]
    public void InAVehicleTheMoveBecomesItsInputAndTheDriverStaysPut()
    {
        World world = Sim.NewWorld();
        byte id = Sim.SpawnBuddy(world, 0, 5.5f, 5.5f);
        byte vehicleId = Sim.SpawnVehicle(world, 6.5f, 5.5f);
        Sim.Act(world, id, vehicleId);

        // Move.Y becomes throttle, Move.X steering, VehicleTop.X turret input and VehicleTop.Y gun
        // input. Jump has no effect on the driver.
        world._moveEvents.Add(new MoveEvent { BuddyId = id, Move = new Vector2(-0.5f, 1), VehicleTop = new Vector2(0.25f, -1), Jump = true });
        Sim.Tick(world);

        VehicleState vehicle = Sim.Vehicle(world, vehicleId);
        Assert.Equal((1f, -0.5f, 0.25f, -1f), (vehicle._throttle, vehicle._steering, vehicle._turretInput, vehicle._gunInput));
        Assert.Equal(Vector3.Zero, Sim.Buddy(world, id)._linearVelocity);
    }

    [Fact]
    public void ACrushedBuddyDropsItsBoxAndCrawls()
    {
        World world = Sim.NewWorld();
        byte id = Sim.SpawnBuddy(world, 0, 5.5f, 5.5f);
        byte boxId = Sim.SpawnBox(world, 5.5f, 6.5f);
        Sim.PickUp(world, id, boxId);
        Sim.Buddy(world, id)._isCrushed = true;

        world._moveEvents.Add(new MoveEvent { BuddyId = id, Move = new Vector2(0, 1), Jump = true });
        Sim.Tick(world);

        BuddyState buddy = Sim.Buddy(world, id);
        Assert.Equal(0, buddy._carryingBoxId);
        Assert.Equal(0, Sim.Box(world, boxId)._buddyId);
        // The box is dropped and freed, and the buddy crawls at 1.5 along +Z without jumping.
        Assert.Equal(new Vector3(0, 0, 1.5f), buddy._linearVelocity);
    }
}
