/*
 * Firing only queues a ProjectileSpawnEvent with a yaw-rotated start point and velocity, then
 * optionally pushes the shooter back; no hit is resolved here.
 */
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events;
using Elbevo.Core.ECS.Events.SpawnEvents;
using Elbevo.Core.ECS.Extensions;

namespace Elbevo.Core.ECS.Types;

public sealed class ProjectileBehaviour : WeaponBehaviour
{
    public ProjectileBehaviour(ProjectileType projectile, float muzzleUpVelocity, float muzzleForwardVelocity, float recoil)
    {
        Projectile = projectile;
        MuzzleUpVelocity = muzzleUpVelocity;
        MuzzleForwardVelocity = muzzleForwardVelocity;
        Recoil = recoil;
    }

    public ProjectileType Projectile { get; }

    public float MuzzleUpVelocity { get; }
    public float MuzzleForwardVelocity { get; }

    public float Recoil { get; }

    /// <summary>
    /// Refuses to fire while at most one projectile slot is free, the same limit TowerSystem checks
    /// before its rockets.
    /// </summary>
    public override bool CanFire(World world) => world._projectileCount < world._projectiles.Length - 1;

    public override void Shoot(World world, ref ElbeVotate hellmet, AttackEvent attackEvent)
    {
        Vector3 position = hellmet._position + Vector3Extensions.RotateY(Vector3Extensions.Forward, hellmet._yaw) + Vector3Extensions.Up;
        // Muzzle velocity is given as an up (Y) part and a forward (Z) part, then turned by the
        // shooter's yaw; the Granades entry uses 10 for both.
        Vector3 velocity = Vector3Extensions.RotateY(new Vector3(0, MuzzleUpVelocity, MuzzleForwardVelocity), hellmet._yaw);

        world._spawnEvents.Add(new ProjectileSpawnEvent(position, velocity, Projectile, attackEvent._playerId, hellmet._isSuper, false));

        if (Recoil == 0f) return;

        // Recoil pushes against the facing through _externalVelocity. Since hellmet is passed by
        // ref, the change reaches the caller's value.
        hellmet._externalVelocity -= Vector3Extensions.RotateY(Vector3Extensions.Forward, hellmet._yaw) * Recoil;
    }
}
