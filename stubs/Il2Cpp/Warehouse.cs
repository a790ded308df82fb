// Stand-in for the game's Il2CppSLZ.Marrow warehouse and pool (not the real game): crates by barcode, their prefabs, spawned Poolees.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public string ID;
        public Barcode(string id) { ID = id; }
    }

    public class MarrowAsset
    {
        public UnityEngine.Object Asset;
    }

    public class SpawnableCrate
    {
        private static readonly Dictionary<string, SpawnableCrate> warehouse = new Dictionary<string, SpawnableCrate>();
        public Barcode Barcode;
        public string Title;
        public Il2CppSystem.Collections.Generic.List<string> Tags = new Il2CppSystem.Collections.Generic.List<string>();
        public MarrowAsset MainAsset;
        private bool fx;

        internal static SpawnableCrate Find(string barcode)
        {
            return barcode != null && warehouse.TryGetValue(barcode, out SpawnableCrate crate) ? crate : null;
        }

        // Host side: puts a crate in the warehouse (replacing one of the same barcode). fx gives its prefab a
        // ParticleSystem; a tag "Gun" makes its spawns guns.
        public static SpawnableCrate Register(string barcode, string title, IEnumerable<string> tags, bool fx)
        {
            var crate = new SpawnableCrate { Barcode = new Barcode(barcode), Title = title, fx = fx };
            if (tags != null) crate.Tags.AddRange(tags);
            var prefab = new GameObject(title);
            if (fx) prefab.AddComponent<ParticleSystem>();
            prefab.SetActive(false);
            crate.MainAsset = new MarrowAsset { Asset = prefab };
            warehouse[barcode] = crate;
            return crate;
        }

        // Host side: a live instance at position. Effects are a bare particle system; items are a small solid
        // cube with a rigidbody and a grip, and guns also get a Gun with a fire point.
        public Poolee Spawn(Vector3 position)
        {
            GameObject go = fx ? new GameObject(Title) : GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = Title;
            go.transform.position = position;
            if (fx) go.AddComponent<ParticleSystem>();
            else
            {
                go.transform.localScale = Vector3.one * 0.2f;
                go.AddComponent<Rigidbody>();
                go.AddComponent<Grip>();
            }
            if (!fx && Tags.Any(t => string.Equals(t, "Gun", StringComparison.OrdinalIgnoreCase)))
            {
                var gun = go.AddComponent<Gun>();
                gun.firePointTransform = new GameObject("FirePoint").transform;
                gun.firePointTransform.SetParent(go.transform, false);
                gun.firePointTransform.localPosition = new Vector3(0f, 0f, 1f);
            }
            var poolee = go.AddComponent<Poolee>();
            poolee.SpawnableCrate = this;
            return poolee;
        }
    }

    public class SpawnableCrateReference
    {
        public Barcode Barcode;
        public SpawnableCrateReference(string barcode) { Barcode = new Barcode(barcode); }
        public SpawnableCrate Crate => SpawnableCrate.Find(Barcode.ID);
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        // Host side: told of every despawn.
        public static event Action<Poolee> Despawned;
        public SpawnableCrate SpawnableCrate;
        public bool IsInPool;

        // Returns the object to its pool: dropped by any hand holding it, hidden and marked as pooled.
        public void Despawn()
        {
            if (IsInPool) return;
            IsInPool = true;
            foreach (Hand hand in Resources.FindObjectsOfTypeAll<Hand>())
                if (hand.m_CurrentAttachedGO != null && hand.m_CurrentAttachedGO.transform.IsChildOf(transform)) hand.DetachObject();
            gameObject.SetActive(false);
            Despawned?.Invoke(this);
        }
    }
}
