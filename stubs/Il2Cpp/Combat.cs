// Stand-in for the game's Il2CppSLZ.Marrow combat types (not the real game): Gun, Attack, ammo data and the spawn effect.
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;

namespace Il2CppSLZ.Marrow.Data
{
    public enum AttackType { None, Piercing, Blunt }

    public class Spawnable
    {
        public SpawnableCrateReference crateRef;
    }

    public class ProjectileData
    {
        public float damageMultiplier = 1f;
        public float angle;
        public int count = 1;
    }

    public class CartridgeData
    {
        public ProjectileData projectile = new ProjectileData();
        public Spawnable cartridgeSpawnable;
    }

    public class MagazineData
    {
        public Spawnable spawnable;
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public class Attack
    {
        public float damage;
        public Vector3 origin, direction, normal;
        public AttackType attackType;
    }
}

namespace Il2CppSLZ.Marrow
{
    public class Gun : MonoBehaviour
    {
        public CartridgeData defaultCartridge = new CartridgeData();
        public MagazineData defaultMagazine = new MagazineData();
        public Transform firePointTransform;
        public float roundsPerSecond, roundsPerMinute = 600f;
        // Rounds left in the loaded magazine, and rounds fired so far.
        public int ammoCount = 30, shotsFired;

        // One shot when a round is left: spends it and counts it (an empty gun only clicks).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            if (ammoCount <= 0) return;
            ammoCount--;
            shotsFired++;
        }
    }
}

namespace Il2CppSLZ.Marrow.VFX
{
    public static class SpawnEffects
    {
        // Host side: how many spawn effects have played.
        public static int Played;

        // Plays the spawn effect of a freshly spawned object.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CallSpawnEffect(Poolee poolee)
        {
            if (poolee == null || poolee.IsInPool) return;
            Played++;
        }
    }
}
