// Stand-in for the PathologicalGames PoolManager object-pooling plugin (written for this project): PoolManager.Pools and SpawnPool's Spawn, Despawn and RepairDeletedSpawn.
using System.Collections.Generic;
using UnityEngine;

namespace PathologicalGames
{
    public static class PoolManager
    {
        /// <summary>The pools by name. The game never creates its named pools in code (they were scene
        /// objects), so a pool is created on first access: a new GameObject of that name with a SpawnPool.</summary>
        public static readonly SpawnPoolsDict Pools = new SpawnPoolsDict();
    }

    public sealed class SpawnPoolsDict
    {
        readonly Dictionary<string, SpawnPool> pools = new Dictionary<string, SpawnPool>();
        internal SpawnPoolsDict() { }

        /// <summary>The live pool of that name, created if there is none (or it was destroyed).</summary>
        public SpawnPool this[string poolName]
        {
            get
            {
                if (pools.TryGetValue(poolName, out var pool) && pool) return pool;
                pool = new GameObject(poolName).AddComponent<SpawnPool>();
                pools[poolName] = pool;
                return pool;
            }
        }
    }

    /// <summary>A pool of instances of prefabs. Spawn reuses a despawned instance of the prefab or
    /// instantiates the prefab, activates it and sends it OnSpawned; Despawn sends OnDespawned and
    /// deactivates the instance, which is kept for reuse.</summary>
    public class SpawnPool : MonoBehaviour
    {
        readonly Dictionary<Transform, Transform> prefabOf = new Dictionary<Transform, Transform>(ReferenceEqualityComparer.Instance);
        readonly Dictionary<Transform, List<Transform>> despawned = new Dictionary<Transform, List<Transform>>(ReferenceEqualityComparer.Instance);

        /// <summary>Spawns an instance of the prefab under the pool's transform.</summary>
        public Transform Spawn(Transform prefab) { return Spawn(prefab, transform); }

        /// <summary>Spawns an instance of the prefab under parent, with the prefab's local position, rotation and scale.</summary>
        public Transform Spawn(Transform prefab, Transform parent)
        {
            Transform inst = null;
            if (despawned.TryGetValue(prefab, out var idle))
            {
                idle.RemoveAll(t => { if (t) return false; prefabOf.Remove(t); return true; });
                if (idle.Count > 0) { inst = idle[idle.Count - 1]; idle.RemoveAt(idle.Count - 1); }
            }
            if (inst != null)
            {
                inst.SetParent(parent, false);
                inst.localPosition = prefab.localPosition;
                inst.localRotation = prefab.localRotation;
                inst.localScale = prefab.localScale;
            }
            else
            {
                inst = Object.Instantiate(prefab, parent);
                prefabOf[inst] = prefab;
            }
            inst.gameObject.SetActive(true);
            inst.gameObject.BroadcastMessage("OnSpawned", this, SendMessageOptions.DontRequireReceiver);
            return inst;
        }

        /// <summary>Sends OnDespawned to the instance and deactivates it, keeping it for reuse.</summary>
        public void Despawn(Transform instance)
        {
            if (!instance) { RepairDeletedSpawn(instance); return; }
            bool known = prefabOf.TryGetValue(instance, out var prefab);
            if (known && despawned.TryGetValue(prefab, out var idle) && idle.Contains(instance))
            {
                Debug.LogWarning(name + ": " + instance.name + " is already despawned");
                return;
            }
            if (!known) Debug.LogWarning(name + ": " + instance.name + " was not spawned by this pool; it is deactivated but not kept");
            if (instance.gameObject.activeInHierarchy)
                instance.gameObject.BroadcastMessage("OnDespawned", this, SendMessageOptions.DontRequireReceiver);
            instance.gameObject.SetActive(false);
            if (!known) return;
            if (!despawned.TryGetValue(prefab, out idle)) despawned[prefab] = idle = new List<Transform>();
            idle.Add(instance);
        }

        /// <summary>Despawns the instance, then moves it under parent.</summary>
        public void Despawn(Transform instance, Transform parent)
        {
            Despawn(instance);
            if (instance) instance.SetParent(parent, true);
        }

        /// <summary>Forgets an instance that is being (or was) destroyed while the pool still held it.</summary>
        public void RepairDeletedSpawn(Transform instance)
        {
            if (ReferenceEquals(instance, null)) return;
            prefabOf.Remove(instance);
            foreach (var idle in despawned.Values) idle.RemoveAll(t => ReferenceEquals(t, instance));
        }
    }
}
