// Stand-in for the game's soft-referenced asset system (namespace SoftReferenceableAssets): reference-counted loads by asset id.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SoftReferenceableAssets
{
    public enum LoadResult { Success, Canceled }

    public delegate void LoadedHandler(AssetID assetID, LoadResult result);

    public interface IReferenceCounted
    {
        void HoldReference();
        void Release();
    }

    public partial struct AssetID : IEquatable<AssetID>
    {
        public uint m_a, m_b, m_c, m_d;

        public AssetID(uint a, uint b, uint c, uint d) { m_a = a; m_b = b; m_c = c; m_d = d; }
        public bool IsValid => m_a != 0 || m_b != 0 || m_c != 0 || m_d != 0;
        public bool Equals(AssetID o) => m_a == o.m_a && m_b == o.m_b && m_c == o.m_c && m_d == o.m_d;
        public override bool Equals(object obj) => obj is AssetID o && Equals(o);
        public override int GetHashCode() => (int)(m_a ^ m_b * 31 ^ m_c * 131 ^ m_d * 1031);
        public static bool operator ==(AssetID a, AssetID b) => a.Equals(b);
        public static bool operator !=(AssetID a, AssetID b) => !a.Equals(b);
        public override string ToString() => m_a.ToString("x8") + m_b.ToString("x8") + m_c.ToString("x8") + m_d.ToString("x8");
    }

    /// <summary>Keeps the registered assets, loads them from their bundles and counts who holds them.</summary>
    public partial class AssetBundleLoader
    {
        public struct BundleLoader
        {
            public string m_bundlePath;
            public int m_loadedAssets;
        }

        public struct AssetLoader
        {
            public AssetID m_assetID;
            public int m_bundleLoaderIndex;
            public string m_name;
            public UnityEngine.Object m_source;
            public UnityEngine.Object m_asset;
            public int m_referenceCount;
        }

        private static AssetBundleLoader s_instance;
        public static AssetBundleLoader Instance => s_instance ?? (s_instance = new AssetBundleLoader());

        public BundleLoader[] m_bundleLoaders = new BundleLoader[0];
        public AssetLoader[] m_assetLoaders = new AssetLoader[0];
        public Dictionary<AssetID, int> m_assetIDToLoaderIndex = new Dictionary<AssetID, int>();
        public Dictionary<string, int> m_bundleNameToLoaderIndex = new Dictionary<string, int>();
        private readonly List<KeyValuePair<AssetID, LoadedHandler>> m_pending = new List<KeyValuePair<AssetID, LoadedHandler>>();

        /// <summary>Registers an asset under an id in the named bundle; the asset object is its content on load.</summary>
        public AssetID Register(string name, UnityEngine.Object source, string bundlePath)
        {
            if (!m_bundleNameToLoaderIndex.TryGetValue(bundlePath, out int bi))
            {
                bi = m_bundleLoaders.Length;
                Array.Resize(ref m_bundleLoaders, bi + 1);
                m_bundleLoaders[bi] = new BundleLoader { m_bundlePath = bundlePath };
                m_bundleNameToLoaderIndex[bundlePath] = bi;
            }
            int h = name.GetStableHashCode();
            var id = new AssetID((uint)h, (uint)bi + 1u, (uint)name.Length, (uint)m_assetLoaders.Length + 1u);
            int ai = m_assetLoaders.Length;
            Array.Resize(ref m_assetLoaders, ai + 1);
            m_assetLoaders[ai] = new AssetLoader { m_assetID = id, m_bundleLoaderIndex = bi, m_name = name, m_source = source };
            m_assetIDToLoaderIndex[id] = ai;
            return id;
        }

        private int Index(AssetID id) => m_assetIDToLoaderIndex.TryGetValue(id, out int i) ? i : -1;

        public bool IsValid(AssetID id) => Index(id) >= 0;
        public bool IsLoaded(AssetID id) { int i = Index(id); return i >= 0 && m_assetLoaders[i].m_asset != null; }
        public string GetName(AssetID id) { int i = Index(id); return i >= 0 ? m_assetLoaders[i].m_name : ""; }
        public UnityEngine.Object GetAsset(AssetID id) { int i = Index(id); return i >= 0 ? m_assetLoaders[i].m_asset : null; }

        public void HoldReference(AssetID id)
        {
            int i = Index(id);
            if (i < 0) return;
            // The first reference makes the registered object the asset without reading any file,
            // while the game's loader reads the asset from its asset bundle on disk.
            if (m_assetLoaders[i].m_referenceCount++ == 0)
            {
                m_assetLoaders[i].m_asset = m_assetLoaders[i].m_source;
                m_bundleLoaders[m_assetLoaders[i].m_bundleLoaderIndex].m_loadedAssets++;
            }
        }

        public void Release(AssetID id)
        {
            int i = Index(id);
            if (i < 0 || m_assetLoaders[i].m_referenceCount == 0) return;
            if (--m_assetLoaders[i].m_referenceCount == 0)
            {
                m_assetLoaders[i].m_asset = null;
                m_bundleLoaders[m_assetLoaders[i].m_bundleLoaderIndex].m_loadedAssets--;
            }
        }

        public LoadResult Load(AssetID id)
        {
            if (Index(id) < 0) return LoadResult.Canceled;
            HoldReference(id);
            return LoadResult.Success;
        }

        /// <summary>Holds the asset and reports it loaded on the next frame.</summary>
        public void LoadAsync(AssetID id, LoadedHandler onLoaded)
        {
            if (Index(id) >= 0) HoldReference(id);
            m_pending.Add(new KeyValuePair<AssetID, LoadedHandler>(id, onLoaded));
            if (m_updater == null)
            {
                var go = new GameObject("_AssetBundleLoader");
                UnityEngine.Object.DontDestroyOnLoad(go);
                m_updater = go.AddComponent<AssetBundleLoaderUpdater>();
            }
        }

        private AssetBundleLoaderUpdater m_updater;

        /// <summary>Finishes the async loads started before this call.</summary>
        public void Update()
        {
            if (m_pending.Count == 0) return;
            var done = m_pending.ToArray();
            m_pending.Clear();
            foreach (var kv in done) kv.Value?.Invoke(kv.Key, Index(kv.Key) >= 0 ? LoadResult.Success : LoadResult.Canceled);
        }
    }

    /// <summary>Finishes the async loads once per frame.</summary>
    public partial class AssetBundleLoaderUpdater : MonoBehaviour
    {
        public void Update() { AssetBundleLoader.Instance.Update(); }
    }

    /// <summary>A reference to an asset by id; loading it holds a reference until Release.</summary>
    [Serializable]
    public partial struct SoftReference<T> : IReferenceCounted where T : UnityEngine.Object
    {
        public AssetID m_assetID;

        public SoftReference(AssetID assetID) { m_assetID = assetID; }

        public bool IsValid => AssetBundleLoader.Instance.IsValid(m_assetID);
        public bool IsLoaded => AssetBundleLoader.Instance.IsLoaded(m_assetID);
        public T Asset => AssetBundleLoader.Instance.GetAsset(m_assetID) as T;
        public string Name => AssetBundleLoader.Instance.GetName(m_assetID);

        public LoadResult Load() => AssetBundleLoader.Instance.Load(m_assetID);
        public void LoadAsync(LoadedHandler onLoaded = null) => AssetBundleLoader.Instance.LoadAsync(m_assetID, onLoaded);
        public void HoldReference() => AssetBundleLoader.Instance.HoldReference(m_assetID);
        public void Release() => AssetBundleLoader.Instance.Release(m_assetID);
        public override string ToString() => Name;
    }

    public static partial class Utils
    {
        /// <summary>Loads the asset and instantiates it; the instance holds that load until it is destroyed.</summary>
        public static GameObject Instantiate(SoftReference<GameObject> original, Vector3 position, Quaternion rotation)
        {
            if (original.Load() != LoadResult.Success) throw new InvalidOperationException("SoftReference " + original.m_assetID + " is not valid");
            GameObject go = UnityEngine.Object.Instantiate(original.Asset, position, rotation);
            go.TransferReference(original);
            return go;
        }

        public static GameObject Instantiate(SoftReference<GameObject> original, Transform parent)
        {
            if (original.Load() != LoadResult.Success) throw new InvalidOperationException("SoftReference " + original.m_assetID + " is not valid");
            GameObject go = UnityEngine.Object.Instantiate(original.Asset, parent);
            go.TransferReference(original);
            return go;
        }
    }

    /// <summary>Lets an instance hold a reference to its source asset until it is destroyed.</summary>
    public partial class ReferenceHolder : MonoBehaviour
    {
        public List<IReferenceCounted> m_references = new List<IReferenceCounted>();

        public void OnDestroy()
        {
            foreach (IReferenceCounted r in m_references) r.Release();
            m_references.Clear();
        }
    }

    public static partial class GameObjectExtentions
    {
        /// <summary>Hands a reference the caller holds over to the instance, which releases it when destroyed.</summary>
        public static void TransferReference(this GameObject go, IReferenceCounted reference)
        {
            ReferenceHolder h = go.GetComponent<ReferenceHolder>() ?? go.AddComponent<ReferenceHolder>();
            h.m_references.Add(reference);
        }
    }
}
