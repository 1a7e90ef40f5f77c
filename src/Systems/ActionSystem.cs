using Elbevo.Core.ECS.Entities;

namespace Elbevo.Core.ECS.Systems;

/// <summary>
/// A buddy on foot gets into the vehicle in its reach when nobody drives it; a buddy in a vehicle
/// gets out.
/// </summary>
public class ActionSystem : SimulationSystem
{
    public ActionSystem(int ticksPerSecond) : base(ticksPerSecond)
    {
    }

    public override void HandleEvents(World world, float dt)
    {
        foreach (var actionEvent in world._actionEvents)
        {
            int buddyIndex = world.GetBuddyById(actionEvent._buddyId, out BuddyState buddy);
            if (buddyIndex == -1) continue;

            if (buddy._vehicleId == 0)
            {
                int vehicleIndex = world.GetVehicleById(buddy._vehicleInRangeId, out VehicleState vehicle);
                if (vehicleIndex == -1 || vehicle._buddyId != 0) continue;

                world._buddies[buddyIndex]._vehicleId = vehicle._id;
                world._vehicles[vehicleIndex]._buddyId = buddy._id;
            }
            else
            {
                int vehicleIndex = world.GetVehicleById(buddy._vehicleId, out _);
                if (vehicleIndex != -1) world._vehicles[vehicleIndex]._buddyId = 0;
                world._buddies[buddyIndex]._vehicleId = 0;
            }
        }
    }
}
