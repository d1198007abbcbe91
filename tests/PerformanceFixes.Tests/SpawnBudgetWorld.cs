using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;

namespace PerformanceFixes.Tests
{
    // The client world SpawnBudget works in, built after Host.Start(): prefabs first (so no ZDO is made for them),
    // then ZNet (client), ZNetScene, DungeonDB with two rooms, ZoneSystem with the Crypt4 location, Hud, local player,
    // rock ZDOs near the origin and a Crypt4 proxy ZDO at (20,0,20).
    internal sealed class SpawnBudgetWorld
    {
        internal static readonly int RockHash = "Rock".GetStableHashCode();
        internal static readonly int ProxyHash = "LocationProxy".GetStableHashCode();

        internal ZNet Net;
        internal ZNetScene Scene;
        internal ZoneSystem Zones;
        internal ZoneSystem.ZoneLocation Crypt;
        internal Hud Hud;
        internal Player Player;
        internal ZDO Proxy;

        // Host.Start with SpawnBudget's static state as a fresh process has it (the module keeps its state in
        // statics: "budget ENGAGED" once, hitch line cap, phase stamps ...), so tests do not see each other's runs.
        // The reset runs after the earlier start is torn down, before the loader starts.
        internal static string Start(Action<string> beforeStart = null, params Type[] companions)
        {
            return Host.Start(root =>
            {
                Fresh(typeof(SpawnBudget.Plugin));
                Fresh(typeof(ValheimPerformanceFixes.SpawnBudgetPressure));
                Fresh(typeof(ValheimPerformanceFixes.FrameCost));
                Heavy.Ms.Clear();
                beforeStart?.Invoke(root);
            }, companions);
        }

        static readonly Dictionary<Type, MethodInfo> initializers = new Dictionary<Type, MethodInfo>();

        // writable statics to default, then the type's own static initializer replayed (its writes to readonly
        // fields dropped: those keep their object, collections emptied, value arrays zeroed)
        static void Fresh(Type type)
        {
            foreach (FieldInfo f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (f.IsLiteral) continue;
                object v = f.GetValue(null);
                if (!f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                else if (v is Array a) { if (a.GetType().GetElementType().IsValueType) Array.Clear(a); }
                else if (v is IEnumerable && v.GetType().GetMethod("Clear", Type.EmptyTypes) is MethodInfo clear) clear.Invoke(v, null);
            }
            if (type.TypeInitializer == null) return;
            if (!initializers.TryGetValue(type, out MethodInfo init))
            {
                init = Harmony.ReversePatch(type.TypeInitializer, new HarmonyMethod(typeof(SpawnBudgetWorld), nameof(InitializerCopy)),
                    AccessTools.Method(typeof(SpawnBudgetWorld), nameof(DropReadonlyWrites)));
                initializers[type] = init;
            }
            init.Invoke(null, null);
        }

        static void InitializerCopy() => throw new NotImplementedException("replaced by a copy of a static initializer");

        static IEnumerable<CodeInstruction> DropReadonlyWrites(IEnumerable<CodeInstruction> code)
        {
            foreach (CodeInstruction ci in code)
            {
                if (ci.opcode == OpCodes.Stsfld && ci.operand is FieldInfo f && f.IsInitOnly) { ci.opcode = OpCodes.Pop; ci.operand = null; }
                yield return ci;
            }
        }

        // prefabs: extra networked prefabs for ZNetScene, made before with Prefab(...) (before Build, so they get no ZDO);
        // rooms: dungeon rooms RoomA, RoomB, ... in DungeonDB; roomMs > 0: each room takes that long to build;
        // dungeon: the name of a dungeon generator (with its own ZNetView) inside the Crypt4 location
        internal static SpawnBudgetWorld Build(int rocks = 30, bool proxy = true, int rooms = 2, double roomMs = 0, string dungeon = null, params GameObject[] prefabs)
        {
            var w = new SpawnBudgetWorld();
            GameObject rock = Prefab("Rock", 0, typeof(ZNetView));
            GameObject proxyPrefab = Prefab("LocationProxy", 0, typeof(ZNetView), typeof(LocationProxy));
            var roomPrefabs = new List<GameObject>();
            for (int i = 0; i < rooms; i++) roomPrefabs.Add(Prefab("Room" + (char)('A' + i), roomMs, typeof(Room)));
            GameObject crypt = Prefab("Crypt4", 0, typeof(Location));
            if (dungeon != null)
            {
                DungeonGenerator dg = Dungeon(dungeon, new Vector3(0f, -100f, 0f));
                dg.transform.SetParent(crypt.transform, false);
                crypt.GetComponent<Location>().m_generator = dg;
            }
            w.Net = new GameObject("ZNet").AddComponent<ZNet>();
            w.Net.m_isServer = false;
            w.Scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            w.Scene.AddPrefab(rock);
            w.Scene.AddPrefab(proxyPrefab);
            foreach (GameObject p in prefabs) w.Scene.AddPrefab(p);
            var db = new GameObject("DungeonDB").AddComponent<DungeonDB>();
            AssetBundleLoader loader = AssetBundleLoader.Instance;
            foreach (GameObject r in roomPrefabs)
                db.m_rooms.Add(new DungeonDB.RoomData { m_prefab = new SoftReference<GameObject>(loader.Register(r.name, r, "rooms")) });
            w.Zones = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            w.Crypt = new ZoneSystem.ZoneLocation { m_prefabName = "Crypt4", m_prefab = new SoftReference<GameObject>(loader.Register("Crypt4", crypt, "locations")) };
            w.Zones.AddLocation(w.Crypt);
            w.Hud = new GameObject("Hud").AddComponent<Hud>();
            w.Hud.m_loadingScreen.gameObject.SetActive(false);   // in play: the session's loading screen is gone
            w.Player = new GameObject("Player").AddComponent<Player>();
            w.Player.SetLocalPlayer();
            w.Rocks(new Vector3(0f, 0f, 10f), rocks);
            if (proxy)
            {
                w.Proxy = ZDOMan.instance.CreateNewZDO(new Vector3(20f, 0f, 20f), ProxyHash);
                w.Proxy.Set(ZDOVars.s_location, w.Crypt.Hash);
                w.Proxy.Set(ZDOVars.s_seed, 7);
            }
            return w;
        }

        // n rock ZDOs in a row along x, 3 m apart, centred on center
        internal void Rocks(Vector3 center, int n)
        {
            for (int i = 0; i < n; i++)
                ZDOMan.instance.CreateNewZDO(center + new Vector3(i * 3f - n * 1.5f, 0f, 0f), RockHash);
        }

        // a ZDO of a prefab added to ZNetScene
        internal static ZDO Zdo(string prefab, Vector3 position, bool distant = false)
        {
            ZDO z = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
            z.Distant = distant;
            return z;
        }

        // a dungeon generator as a location spawns it: ZNetView then DungeonGenerator; call Generate(seed, mode) on it
        internal static DungeonGenerator Dungeon(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            return go.AddComponent<DungeonGenerator>();
        }

        // a setting of the plug-in, set through its Config (modules read most values at use time)
        internal static void Set(string section, string key, object value) =>
            ValheimPerformanceFixes.PerformanceFixesPlugin.Instance.Config[new ConfigDefinition(section, key)].BoxedValue = value;

        // BepInEx/SpawnBudget.log of this start (the module keeps it open for writing)
        internal static string Log
        {
            get
            {
                using var fs = new FileStream(Path.Combine(Host.Root, "BepInEx", "SpawnBudget.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var r = new StreamReader(fs);
                return r.ReadToEnd();
            }
        }

        // a prefab object; ms > 0: each copy of it takes that long to create (Heavy)
        internal static GameObject Prefab(string name, double ms, params Type[] components)
        {
            var go = new GameObject(name);
            foreach (Type t in components) go.AddComponent(t);
            if (ms > 0) { Heavy.Ms[name] = ms; go.AddComponent<Heavy>(); }
            return go;
        }

        // makes its object slow to create: Awake busy-waits the time set for the object's name
        internal sealed class Heavy : MonoBehaviour
        {
            internal static readonly Dictionary<string, double> Ms = new Dictionary<string, double>();

            void Awake()
            {
                string n = gameObject.name.Replace("(Clone)", "");
                if (!Ms.TryGetValue(n, out double ms)) return;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                while (sw.Elapsed.TotalMilliseconds < ms) { }
            }
        }
    }
}
