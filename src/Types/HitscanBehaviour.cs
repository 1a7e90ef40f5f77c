/*
 * Resolves instant shots along a ray. Resolve asks four finders in turn for the closest hellmet,
 * vehicle, tower and house hit, each narrowing one shared hitLength. It then samples terrain along
 * what remains and applies falloff damage to whichever target survives this chain. Finally it
 * queues one HitScanEvent describing the ray. Shoot supplies the muzzle point and facing from the
 * shooting hellmet, and ShotgunBehaviour reuses ApplyFalloff.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events;
using Elbevo.Core.ECS.Events.DespawnEvents;
using Elbevo.Core.ECS.Extensions;
using Elbevo.Core.ECS.Utils;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

namespace Elbevo.Core.ECS.Types;

public sealed class HitscanBehaviour : WeaponBehaviour
{
    /// <summary>
    /// Leaving both falloff bounds at 0 disables falloff, since ApplyFalloff returns full damage
    /// whenever falloffEnd is not above falloffStart.
    /// </summary>
    public HitscanBehaviour(byte damage, float range, float falloffStart = 0f, float falloffEnd = 0f)
    {
        Damage = damage;
        Range = range;
        FalloffStart = falloffStart;
        FalloffEnd = falloffEnd;
    }

    public byte Damage { get; }
    public float Range { get; }
    public float FalloffStart { get; }
    public float FalloffEnd { get; }

    public override void Shoot(World world, ref ElbeVotate hellmet, AttackEvent attackEvent)
    {
        Vector3 forward = Vector3Extensions.RotateY(Vector3.UnitZ, hellmet._yaw);
        // The ray starts 1.08 units above the hellmet's position, offset by 1.1 times the rotated
        // forward vector. Damage goes through World.ScaleDamage with the shooter's _isSuper flag.
        Resolve(world, hellmet._id, hellmet._vehicleId,
            hellmet._position + Vector3.UnitY * HellmetFireHeight + Vector3.UnitY * 0.08f + forward * 1.1f,
            forward, Range, world.ScaleDamage(Damage, hellmet._isSuper), attackEvent._playerId, FalloffStart, FalloffEnd);
    }

    /// <summary>
    /// Step between terrain samples; a 10-unit ray takes up to 100 samples.
    /// </summary>
    private const float RaycastHitSampling = 0.1f;
    private const float CapsuleRadius = 0.5f;
    private const float HellmetFireHeight = 1.0f;

    private enum HitTarget { None, Hellmet, Vehicle, Tower, House, Terrain }

    /// <summary>
    /// ownerId may be null and is then treated as 0 in every permission and alliance check.
    /// shooterId excludes the shooter's own body, and shooterVehicleId excludes its own vehicle.
    /// </summary>
    public static void Resolve(World world, byte shooterId, byte shooterVehicleId,
        Vector3 origin, Vector3 direction, float range, int damage, byte? ownerId,
        float falloffStart = 0f, float falloffEnd = 0f)
    {
        // hitLength starts at range and is passed by ref to each finder in turn. Every accepted
        // hit becomes the new limit, so a later finder overrides the target only with a hit
        // reported within the shorter length, and terrain sampling stops at the remaining length.
        float hitLength = range;
        HitTarget hitTarget = HitTarget.None;
        int targetIndex = -1;

        int hellmetIdx = FindClosestHitHellmet(world, shooterId, origin, direction, CapsuleRadius, ref hitLength);
        if (hellmetIdx != -1) { hitTarget = HitTarget.Hellmet; targetIndex = hellmetIdx; }

        int vehicleIdx = FindClosestHitVehicle(world, shooterVehicleId, origin, direction, ref hitLength);
        if (vehicleIdx != -1) { hitTarget = HitTarget.Vehicle; targetIndex = vehicleIdx; }

        int towerIdx = FindClosestHitTower(world, origin, direction, ref hitLength);
        if (towerIdx != -1) { hitTarget = HitTarget.Tower; targetIndex = towerIdx; }

        int houseIdx = FindClosestHitHouse(world, origin, direction, ref hitLength);
        if (houseIdx != -1) { hitTarget = HitTarget.House; targetIndex = houseIdx; }

        // Terrain, das hoeher als der Strahlursprung liegt, stoppt den Strahl
        for (float samplingLength = 0f; samplingLength < hitLength; samplingLength += RaycastHitSampling)
        {
            Vector3 position = origin + direction * samplingLength;

            // Samples outside the map rectangle are skipped rather than ending the ray, so a shot
            // can leave the map and re-enter it.
            if (position.X is < 0 || position.X > world._width || position.Z is < 0 || position.Z > world._height) continue;
            // The first such sample sets hitLength and replaces any target found earlier, so that
            // target takes no damage.
            if (world.GetMapHeight(position.X, position.Z) > origin.Y) { hitTarget = HitTarget.Terrain; hitLength = samplingLength; break; }
        }

        bool isHit = hitTarget is not HitTarget.None;
        // Every hit except on a hellmet, terrain included, counts as a surface hit. Terrain and
        // None fall through the switch below without damage.
        bool isSurfaceHit = isHit && hitTarget is not HitTarget.Hellmet;

        switch (hitTarget)
        {
            case HitTarget.Hellmet: ApplyHellmetDamage(world, shooterId, ownerId, damage, falloffStart, falloffEnd, hitLength, targetIndex); break;
            case HitTarget.Vehicle: ApplyVehicleDamage(world, ownerId, damage, falloffStart, falloffEnd, hitLength, targetIndex); break;
            case HitTarget.Tower: ApplyTowerDamage(world, ownerId, damage, falloffStart, falloffEnd, hitLength, targetIndex); break;
            case HitTarget.House: ApplyHouseDamage(world, ownerId, damage, falloffStart, falloffEnd, hitLength, targetIndex); break;
        }

        // Queued for every shot, hit or miss, with hitLength as the drawn ray length.
        world._hitScanEvents.Add(new HitScanEvent()
        {
            _origin = origin,
            _direction = direction,
            _length = hitLength,
            _isHit = isHit,
            _isSurfaceHit = isSurfaceHit,
            _sourceVehicleId = shooterVehicleId,
            _ownerId = ownerId,
        });
    }

    private static void ApplyHellmetDamage(World world, byte shooterId, byte? ownerId, int damage,
        float falloffStart, float falloffEnd, float hitDistance, int hellmetIndex)
    {
        ElbeVotate candidate = world._elbevo[hellmetIndex];

        int effectiveDamage = ApplyFalloff(damage, falloffStart, falloffEnd, hitDistance);

        // The permission check comes before any change, and falloff down to 0 leaves the target
        // untouched.
        if (!world.CanDamage(ownerId ?? 0, candidate._baseId)) return;
        if (effectiveDamage <= 0) return;

        // Damage at or above current health kills through World.KillHellmet, credited to
        // shooterId. Otherwise health drops, the updated value is stored back at hellmetIndex, and
        // a combat alarm is raised for the target's base.
        if (candidate._health <= effectiveDamage)
        {
            world.KillHellmet(shooterId, candidate);
        }

        else
        {
            candidate._health -= (byte)effectiveDamage;
            world._elbevo[hellmetIndex] = candidate;
            world.RaiseCombatAlarm(candidate._baseId, ownerId ?? 0);
        }
    }

    private static void ApplyVehicleDamage(World world, byte? ownerId, int damage,
        float falloffStart, float falloffEnd, float hitDistance, int vehicleIndex)
    {
        VehicleState candidate = world._vehicles[vehicleIndex];

        // A vehicle is protected only when its driver exists and the owner may not damage that
        // driver. Driverless vehicles, or ones whose driver id is not found, take damage from
        // anyone.
        if (candidate._hellmetId != 0 && world.GetHellmetById(candidate._hellmetId, out ElbeVotate driver) != -1
            && !world.CanDamage(ownerId ?? 0, driver._baseId)) return;

        candidate._health -= (short)ApplyFalloff(damage, falloffStart, falloffEnd, hitDistance);

        // At 0 health or below, a despawn event is queued and the reduced value is not written
        // back; e.g. 3 health hit for 3 drops to 0 and despawns.
        if (candidate._health <= 0) world._despawnEvents.Add(new VehicleDespawnEvent(candidate._id));
        else world._vehicles[vehicleIndex] = candidate;
    }

    private static void ApplyTowerDamage(World world, byte? ownerId, int damage,
        float falloffStart, float falloffEnd, float hitDistance, int towerIndex)
    {
        TowerState candidate = world._towers[towerIndex];

        // Allied owners cannot damage a tower; destruction then works as for vehicles.
        if (world.AreAllied(ownerId ?? 0, candidate._ownerId)) return;

        candidate._health -= (short)ApplyFalloff(damage, falloffStart, falloffEnd, hitDistance);

        if (candidate._health <= 0) world._despawnEvents.Add(new TowerDespawnEvent(candidate._id));
        else world._towers[towerIndex] = candidate;
    }

    private static void ApplyHouseDamage(World world, byte? ownerId, int damage,
        float falloffStart, float falloffEnd, float hitDistance, int baseIndex)
    {
        if (!world.CanDamage(ownerId ?? 0, world._bases[baseIndex]._id)) return;

        world.DamageHouse(world._bases[baseIndex]._id, ApplyFalloff(damage, falloffStart, falloffEnd, hitDistance));
    }

    /// <summary>
    /// Tests each hellmet as a vertical capsule from 0.5 to 1.5 units above its position. Any
    /// reported hit replaces hitDistance, which becomes the limit for the remaining candidates and
    /// for the finders after this one.
    /// </summary>
    private static int FindClosestHitHellmet(World world, byte shooterId, Vector3 origin, Vector3 direction, float capsuleRadius, ref float hitDistance)
    {
        int hellmetIndex = -1;

        for (int i = 0; i < world._hellmetCount; i++)
        {
            ElbeVotate hellmet = world._elbevo[i];

            // Elbevo inside vehicles cannot be hit directly; shots go to the vehicle instead.
            if (hellmet._id == shooterId || hellmet._vehicleId != 0) continue;

            Vector3 capsuleStart = hellmet._position + Vector3.UnitY * 0.5f;
            Vector3 capsuleEnd = hellmet._position + Vector3.UnitY * 1.5f;

            if (Physics.RayCapsule(origin, direction, capsuleStart, capsuleEnd, capsuleRadius, hitDistance, out float distance))
            { hitDistance = distance; hellmetIndex = i; }
        }

        return hellmetIndex;
    }

    private static int FindClosestHitVehicle(World world, byte ownVehicleId, Vector3 origin, Vector3 direction, ref float hitDistance)
    {
        int vehicleIndex = -1;

        for (int i = 0; i < world._vehicleCount; i++)
        {
            VehicleState vehicle = world._vehicles[i];

            if (vehicle._id == ownVehicleId) continue;

            // Vehicles use their own shape test from position and _rotationBottom. The shooter's
            // current vehicle is excluded by id.
            if (Physics.RayVehicle(origin, direction, vehicle._position, vehicle._rotationBottom, hitDistance, out float distance))
            { hitDistance = distance; vehicleIndex = i; }
        }

        return vehicleIndex;
    }

    private static int FindClosestHitTower(World world, Vector3 origin, Vector3 direction, ref float hitDistance)
    {
        int towerIndex = -1;

        for (int i = 0; i < world._towerCount; i++)
        {
            TowerState tower = world._towers[i];

            // Towers are tested as capsules from their base up to 3 units, with radius 1.5.
            const float towerRadius = 1.5f;
            const float towerHeight = 3.0f;

            Vector3 towerStart = tower._position;
            Vector3 towerEnd = tower._position + Vector3.UnitY * towerHeight;

            if (Physics.RayCapsule(origin, direction, towerStart, towerEnd, towerRadius, hitDistance, out float distance))
            { hitDistance = distance; towerIndex = i; }
        }

        return towerIndex;
    }

    private static int FindClosestHitHouse(World world, Vector3 origin, Vector3 direction, ref float hitDistance)
    {
        int baseIndex = -1;

        for (int i = 0; i < world._baseCount; i++)
        {
            // Bases without house bounds are skipped. The returned index is the base index that
            // ApplyHouseDamage reads from world._bases.
            if (!world.TryGetHouseBounds(i, out Vector3 boundsMin, out Vector3 boundsMax)) continue;
            if (Physics.RayAABB(origin, direction, boundsMin, boundsMax, hitDistance, out float distance))
            { hitDistance = distance; baseIndex = i; }
        }

        return baseIndex;
    }

    internal static int ApplyFalloff(int damage, float falloffStart, float falloffEnd, float distance)
    {
        if (falloffEnd <= falloffStart) return damage;
        if (distance <= falloffStart) return damage;
        if (distance >= falloffEnd) return 0;

        // Linear fallend: volle damage am Start, 0 am End, lineare Interpolation dazwischen
        float halfIncorrectDamageRate = (distance - falloffStart) / (falloffEnd - falloffStart);
        // Example: damage 20, start 1, end 8.5 and distance 4.75 give (4.75 - 1) / 7.5 = 0.5,
        // which returns 10. MathF.Round rounds halves to even, so half of 5 gives 2.
        return (int)MathF.Round(damage * (1f - halfIncorrectDamageRate));
    }
}
