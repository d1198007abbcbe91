/*
 * Warms up rendering for prefabs the player is about to meet by drawing their mesh/material pairs
 * into a hidden camera, spread over many frames. Tick is called every frame with whether the
 * screen is black; it fills a prefab queue once at load and then from periodic biome scans, and
 * hands the queue to Work under a time and item budget. Prefabs get into the queue through
 * QueueBiome, CollectItem, CollectCreature and CollectEffects, and each of these goes through Add,
 * which drops repeats by instance ID. Work turns queued prefabs into mesh/material items with
 * Expand, draws them into the lazily built camera and renders once per call. All state is static
 * and Reset clears the session part of it when the local player goes away.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace RenderTrim;

// =====================================================================
// Out-of-frame prewarm: draw a queue of prefab meshes into a camera that
// renders into a small RenderTexture (layer 31 only, cleared to black).
// Actually drawing (vs Shader.WarmupAllShaders, which only compiles what
// Unity already knows about) is what makes the renderer prepare every
// mesh/material combination; rendering off-screen means there is no
// visible flicker.
//
// Driven two ways:
//   * loading-warmup: queued while the loading screen is black; anything
//     left after the fade continues at the biome-prewarm budget.
//   * biome-prewarm: scans around and ahead of the player every 0.5s;
//     when a biome comes within LookaheadDistance that has not been seen
//     this session, its plants/creatures/weather effects are queued and
//     drained at a small per-frame budget. Each biome is done once per
//     session.
// =====================================================================
internal static class Prewarm
{
    // Settings: [9b. Loading Warm-up] and [9c. Biome Prewarm]
    internal static ConfigEntry<bool> lwOn, lwEquip, lwPlayerFx, lwContainer, lwBiomeNow, lwAllShaders;
    internal static ConfigEntry<float> lwBudget;                                        // ms/frame while black
    internal static ConfigEntry<bool> bpOn;
    internal static ConfigEntry<float> bpBudget, bpLook;                                // ms/frame, lookahead m
    internal static ConfigEntry<int> bpMax;                                             // items/frame cap
    /// <summary>
    /// Registers the settings in two config sections; Tick and Work read the .Value of these
    /// entries every frame, so changes made while the game runs take effect on the next tick.
    /// </summary>
    internal static void Bind(BepInEx.Configuration.ConfigFile c)
    {
        lwOn = c.Bind("9b. Loading Warm-up", "Enabled", true, "Do first-time graphics prep while the loading screen is still black, so the first swing, hit or chest does not stutter.");
        lwBudget = c.Bind("9b. Loading Warm-up", "BudgetMsPerFrame", 25f, new ConfigDescription("How many milliseconds per frame the warm-up may use while the screen is black. Anything left when the screen fades continues at the Biome Prewarm budget.", new AcceptableValueRange<float>(5f, 100f)));
        lwEquip = c.Bind("9b. Loading Warm-up", "EquippedWeaponEffects", true, "Prepare the swing/hit/block effects (sparks, blood, trails) of the weapons and tools you have equipped.");
        lwPlayerFx = c.Bind("9b. Loading Warm-up", "PlayerEffects", true, "Prepare your character's own effects (getting hit, dodging, jumping, etc.).");
        lwContainer = c.Bind("9b. Loading Warm-up", "ContainerGrid", true, "Build the chest window's slot grid once in the background, so the first chest you open is quicker.");
        lwBiomeNow = c.Bind("9b. Loading Warm-up", "CurrentBiome", true, "Prepare the plants, creatures and weather effects of the biome you spawn in.");
        lwAllShaders = c.Bind("9b. Loading Warm-up", "WarmupAllShaders", false, "Brute force: compile every loaded shader at once (Shader.WarmupAllShaders). Can add several seconds to loading. Off unless you still see first-time hitches.");

        bpOn = c.Bind("9c. Biome Prewarm", "Enabled", true, "Prepare a biome's plants, creatures and weather effects as soon as that biome comes within LookaheadDistance, before you can see it. Each biome is done once per session.");
        bpBudget = c.Bind("9c. Biome Prewarm", "BudgetMsPerFrame", 2f, new ConfigDescription("Milliseconds per frame the background prep may use. Lower = smoother but slower to finish. (A single new shader can take longer than this; it cannot be split.)", new AcceptableValueRange<float>(0.5f, 10f)));
        bpLook = c.Bind("9c. Biome Prewarm", "LookaheadDistance", 300f, new ConfigDescription("How far ahead (meters) to look for biomes you have not met yet this session. Further = more time to finish before you arrive.", new AcceptableValueRange<float>(100f, 600f)));
        bpMax = c.Bind("9c. Biome Prewarm", "MaxItemsPerFrame", 6, new ConfigDescription("Most mesh/material pairs drawn per frame.", new AcceptableValueRange<int>(1, 40)));
    }

    /// <summary>
    /// Clears the per-session state so the next world load queues its warm-up again and every biome
    /// counts as new. seenMat, fxFields, nextScan and the camera objects are not touched, so a
    /// material drawn once stays skipped for the rest of the process.
    /// </summary>
    private static void Reset()
    {
        prefabQ.Clear(); drawQ.Clear(); seenPrefab.Clear(); warmedBiomes.Clear();
        loadDone = false; allShadersDone = false; hasLast = false; drawnTotal = 0; prefabsTotal = 0; msTotal = 0;
        playerSeen = -1f;
    }

    /// <summary>
    /// The black flag picks the path: the one-shot load queue and the large loading budget apply
    /// only while it is true, and the biome scan runs only while it is false.
    /// </summary>
    internal static void Tick(Plugin p, bool black)
    {
        Player pl = Player.m_localPlayer;
        if (pl == null || ZNet.instance == null)
        {
            // A session has ended once a player was seen and now neither a player nor ZNet exists;
            // Reset runs once on that edge because it sets playerSeen back to -1.
            if (playerSeen >= 0f) Reset();
            return;
        }
        // Records when the player first appeared; normal-play drawing waits one second after this
        // time.
        if (playerSeen < 0f) playerSeen = Time.unscaledTime;
        try
        {
            // --- one-shot priority queue at world load (black screen) ---
            if (black && lwOn.Value && !loadDone)
            {
                // Set before any work so the load queue is built only once per session, even if a
                // later step throws.
                loadDone = true;
                phase = "loading";
                var sw0 = System.Diagnostics.Stopwatch.StartNew();
                var what = new System.Collections.Generic.List<string>();
                // allShadersDone lives outside loadDone so the brute-force warm-up runs at most
                // once per session.
                if (lwAllShaders.Value && !allShadersDone) { allShadersDone = true; Shader.WarmupAllShaders(); what.Add("allShaders"); }
                if (lwEquip.Value)
                {
                    // n counts every equipped slot, including ones whose item or shared data is
                    // null, since CollectItem ignores null.
                    int n = 0; foreach (ItemDrop.ItemData it in pl.GetInventory().GetEquippedItems()) { CollectItem(it?.m_shared); n++; }
                    what.Add("equipped x" + n);
                }
                if (lwPlayerFx.Value) { CollectEffects(pl, 0); what.Add("player fx"); }
                if (lwContainer.Value) what.Add(WarmContainer(pl));
                if (lwBiomeNow.Value) { Heightmap.Biome b = pl.GetCurrentBiome(); QueueBiome(b); what.Add("biome " + b); }
                // Logs which parts were queued, how many prefabs are pending and how long the
                // queuing took; no drawing has happened yet at this point.
                p.L("Loading warm-up queued (" + string.Join(", ", what.ToArray()) + "): " + prefabQ.Count + " prefabs " + sw0.ElapsedMilliseconds + "ms");
            }
            // --- lookahead scan ---
            if (bpOn.Value && Time.unscaledTime >= nextScan && !black)
            {
                // The 0.5 s throttle uses unscaled time, so scans go on while game time is paused
                // or slowed.
                nextScan = Time.unscaledTime + 0.5f;
                ScanAhead(p, pl);
            }
            if (prefabQ.Count == 0 && drawQ.Count == 0) return;
            // Loading mode needs both a black screen and loading warm-up turned on; a black screen
            // with it turned off falls through to the normal-play rules below.
            bool inLoad = black && lwOn.Value;
            if (!inLoad && !bpOn.Value && !lwOn.Value) return;
            // normal play: only when no heavy GC/ownership work in progress
            if (!inLoad && (Plugin.CleanupLoading() || Time.unscaledTime - playerSeen < 1f)) return;
            // Loading uses its own millisecond budget and a fixed cap of 400 items per frame;
            // normal play uses the biome budget and MaxItemsPerFrame.
            Work(p, inLoad ? lwBudget.Value : bpBudget.Value, inLoad ? 400 : bpMax.Value);
        }
        catch (Exception e) { p.L("Prewarm error: " + e.Message); prefabQ.Clear(); drawQ.Clear(); }
    }

    /// <summary>
    /// Samples biomes around the player and checks each one against warmedBiomes before it is
    /// queued, so a single scan can queue several new biomes.
    /// </summary>
    private static void ScanAhead(Plugin p, Player pl)
    {
        WorldGenerator wg = WorldGenerator.instance;
        if (wg == null) return;
        Vector3 pos = pl.transform.position;
        // Movement is measured since the previous scan, roughly 0.5 s earlier; the first scan
        // after Reset sees no movement.
        Vector3 mv = hasLast ? pos - lastPos : Vector3.zero; lastPos = pos; hasLast = true;
        mv.y = 0;
        float d = bpLook.Value;
        var pts = new List<Vector2>(20);
        // Eight compass directions at 45° steps, each sampled at the full and half lookahead: with
        // d = 300 that gives 16 points at 300 m and 150 m.
        for (int i = 0; i < 8; i++) { float a = i * Mathf.PI / 4f; Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a)); pts.Add(dir * d); pts.Add(dir * (d * 0.5f)); }
        // Two extra samples along the direction of travel, only after more than about 0.7 m of
        // horizontal movement (squared length 0.5); with d = 300 they lie at 450 m and 600 m.
        if (mv.sqrMagnitude > 0.5f) { Vector2 f = new Vector2(mv.x, mv.z).normalized; pts.Add(f * d * 1.5f); pts.Add(f * d * 2f); }
        // The player's own position is sampled too, so the biome the player stands in is caught
        // even when no ring point lands in it.
        pts.Add(Vector2.zero);
        foreach (Vector2 o in pts)
        {
            // The 2D sample's y is used as world z, because the ring is laid out in the horizontal
            // x/z plane.
            Heightmap.Biome b = wg.GetBiome(pos.x + o.x, pos.z + o.y, 0.02f, false);
            if (warmedBiomes.Contains(b)) continue;
            QueueBiome(b);
            p.L("Biome prewarm: " + b + " detected " + (int)o.magnitude + "m away, queued (" + prefabQ.Count + " prefabs pending)");
        }
    }

    /// <summary>
    /// Biome values are matched as bit masks, so a vegetation, spawner or environment entry whose
    /// mask includes b is queued along with b.
    /// </summary>
    private static void QueueBiome(Heightmap.Biome b)
    {
        // If the biome is already in the set, nothing is queued; this also covers biomes found by
        // the scan in the same frame.
        if (!warmedBiomes.Add(b)) return;   // mark first so each biome is queued only once
        // plants / objects
        ZoneSystem zs = ZoneSystem.instance;
        if (zs != null)
            foreach (ZoneSystem.ZoneVegetation v in zs.m_vegetation)
                if (v != null && v.m_enable && v.m_prefab != null && (v.m_biome & b) != 0) Add(v.m_prefab);
        // creatures
        foreach (SpawnSystem ss in SpawnSystems())
            foreach (SpawnSystemList l in ss.m_spawnLists)
            {
                if (l == null) continue;
                foreach (SpawnSystem.SpawnData sp in l.m_spawners)
                {
                    if (sp == null || !sp.m_enabled || sp.m_prefab == null || (sp.m_biome & b) == 0) continue;
                    // Queues the creature prefab for its own meshes, and also its effect lists and
                    // default items through CollectCreature.
                    Add(sp.m_prefab); CollectCreature(sp.m_prefab);
                }
            }
        // weather / wind / ambience particle systems
        EnvMan em = EnvMan.instance;
        if (em != null)
            foreach (BiomeEnvSetup be in em.m_biomes)
            {
                // Only the particle-system objects of each matching environment are queued; other
                // environment settings are not drawn.
                if (be == null || (be.m_biome & b) == 0) continue;
                foreach (EnvEntry ee in be.m_environments)
                    if (ee?.m_env?.m_psystems != null)
                        foreach (GameObject psys in ee.m_env.m_psystems) Add(psys);
            }
    }

    /// <summary>
    /// Gathers spawn systems from two sources, the zone control prefab and the private static
    /// m_instances list read by reflection, and drops duplicates. Each source sits in its own try
    /// block, so a failure in one still returns what the other found, possibly an empty list.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<SpawnSystem> SpawnSystems()
    {
        var list = new System.Collections.Generic.List<SpawnSystem>();
        try
        {
            GameObject zc = ZoneSystem.instance?.m_zoneCtrlPrefab;
            SpawnSystem s = zc != null ? zc.GetComponent<SpawnSystem>() : null;
            if (s != null) list.Add(s);
        }
        catch { }
        try
        {
            var fi = typeof(SpawnSystem).GetField("m_instances", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            if (fi?.GetValue(null) is System.Collections.Generic.List<SpawnSystem> gl)
                foreach (SpawnSystem s in gl) { if (s != null && !list.Contains(s)) list.Add(s); }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Only prefabs with a Character component add effects; a Humanoid also brings the shared item
    /// data of its default items.
    /// </summary>
    private static void CollectCreature(GameObject go)
    {
        Character c = go.GetComponent<Character>();
        if (c != null) CollectEffects(c, 0);
        if (c is Humanoid h && h.m_defaultItems != null)
            foreach (GameObject gi in h.m_defaultItems)
            {
                ItemDrop item = gi != null ? gi.GetComponent<ItemDrop>() : null;
                if (item != null) CollectItem(item.m_itemData?.m_shared);
            }
    }

    /// <summary>
    /// Covers effect lists on the item's shared data and on both of its attacks.
    /// </summary>
    private static void CollectItem(ItemDrop.ItemData.SharedData sd)
    {
        if (sd == null) return;
        CollectEffects(sd, 0);
        CollectEffects(sd.m_attack, 0);
        CollectEffects(sd.m_secondaryAttack, 0);
    }

    // Any EffectList reachable from these objects (spawn effects, hit
    // and block fx, trail start/end). Reflection keeps this independent
    // of which Valheim version has which fields.
    static readonly Dictionary<Type, System.Reflection.FieldInfo[]> fxFields = new Dictionary<Type, System.Reflection.FieldInfo[]>();
    /// <summary>
    /// Looks up the EffectList fields of the object's runtime type once, caches them per type, then
    /// queues every enabled effect prefab. Only fields whose declared type is exactly EffectList
    /// match, and the walk stops at MonoBehaviour or object, so fields declared there or above are
    /// left out.
    /// </summary>
    private static void CollectEffects(object o, int depth)
    {
        if (o == null) return;
        var t = o.GetType();
        if (!fxFields.TryGetValue(t, out var fs))
        {
            var l = new List<System.Reflection.FieldInfo>();
            // DeclaredOnly with an explicit base-type walk reaches private fields of base classes,
            // which GetFields on the derived type alone would not return.
            for (Type tt = t; tt != null && tt != typeof(MonoBehaviour) && tt != typeof(object); tt = tt.BaseType)
                foreach (System.Reflection.FieldInfo f in tt.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    if (f.FieldType == typeof(EffectList)) l.Add(f);
            fxFields[t] = fs = l.ToArray();
        }
        foreach (System.Reflection.FieldInfo f in fs)
        {
            if (!(f.GetValue(o) is EffectList el) || el.m_effectPrefabs == null) continue;
            foreach (EffectList.EffectData ed in el.m_effectPrefabs)
                if (ed != null && ed.m_enabled && ed.m_prefab != null) Add(ed.m_prefab);
        }
    }

    private static void Add(GameObject go)
    {
        // Deduplicates by instance ID for the whole session, so a prefab reached through several
        // biomes or effect lists is expanded only once.
        if (go != null && seenPrefab.Add(go.GetInstanceID())) prefabQ.Enqueue(go);
    }

    // Build the chest window's slot grid once in the background, using a
    // throwaway empty inventory. Skipped while the inventory is open so the
    // player's real screen is never touched.
    private static string WarmContainer(Player pl)
    {
        try
        {
            InventoryGui g = InventoryGui.instance;
            if (g == null) return "container: no gui";
            InventoryGrid cg = typeof(InventoryGui).GetField("m_containerGrid", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(g) as InventoryGrid;
            if (cg == null) return "container: no grid";
            if (InventoryGui.IsVisible()) return "container: skipped (open)";
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The grid gets a throwaway 8×4 inventory with no items; the returned text only goes
            // into the loading log line.
            cg.UpdateInventory(new Inventory("RenderTrimWarm", null, 8, 4), pl, null);
            return "container grid " + sw.ElapsedMilliseconds + "ms";
        }
        catch (Exception e) { return "container FAILED " + e.Message; }
    }

    /// <summary>
    /// Builds the off-screen camera, its render texture and the shared quad once and keeps them for
    /// the whole process; later calls return at once.
    /// </summary>
    private static void EnsureCam()
    {
        if (cam != null) return;
        rt = new RenderTexture(64, 64, 16) { name = "RenderTrimWarmRT" };
        rt.Create();
        var go = new GameObject("RenderTrimWarmCam"); UnityEngine.Object.DontDestroyOnLoad(go); go.hideFlags = HideFlags.HideAndDontSave;
        cam = go.AddComponent<Camera>();
        Camera main = Camera.main;
        // Copying from the main camera first brings over its rendering settings, then the lines
        // below override target, mask, clear, clip range and field of view.
        if (main != null) cam.CopyFrom(main);
        // Disabled so the camera renders only when Work calls Render; int.MinValue has only bit 31
        // set, so the mask holds layer 31 alone.
        cam.enabled = false; cam.targetTexture = rt; cam.cullingMask = int.MinValue; cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = Color.black; cam.nearClipPlane = 0.1f; cam.farClipPlane = 20f; cam.fieldOfView = 60f;
        cam.allowHDR = main != null && main.allowHDR; cam.useOcclusionCulling = false;
        go.transform.position = new Vector3(0, -9000, 0); go.transform.rotation = Quaternion.identity;
        // A unit quad made of two triangles over four corners, drawn for particle, line and trail
        // renderers that have no mesh of their own.
        quad = new Mesh { name = "RenderTrimWarmQuad" };
        quad.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) };
        quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
        quad.triangles = new[] { 0, 2, 1, 2, 3, 1 }; quad.RecalculateNormals(); quad.RecalculateBounds();
    }

    private static readonly Queue<GameObject> prefabQ = new Queue<GameObject>();
    private static readonly Queue<Item> drawQ = new Queue<Item>();
    /// <summary>
    /// seenMat makes each material be drawn only once however many renderers share it, which keeps
    /// drawQ small.
    /// </summary>
    private static readonly HashSet<int> seenPrefab = new HashSet<int>(), seenMat = new HashSet<int>();
    private static readonly HashSet<Heightmap.Biome> warmedBiomes = new HashSet<Heightmap.Biome>();
    private static string phase = "";
    private static float playerSeen = -1f;
    private struct Item { public Mesh m; public Material mat; public int sub; }

    /// <summary>
    /// Turns one prefab into draw items, one for each renderer material not seen yet, including
    /// inactive children. The paired mesh comes from the renderer type, and particle trail
    /// materials are added on the quad.
    /// </summary>
    private static void Expand(GameObject go)
    {
        prefabsTotal++;
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            Mesh mesh = null;
            if (r is SkinnedMeshRenderer sm) mesh = sm.sharedMesh;
            else if (r is MeshRenderer) { MeshFilter mf = r.GetComponent<MeshFilter>(); mesh = mf != null ? mf.sharedMesh : null; }
            else if (r is ParticleSystemRenderer pr) { mesh = (pr.renderMode == ParticleSystemRenderMode.Mesh && pr.mesh != null) ? pr.mesh : quad; }
            else if (r is LineRenderer || r is TrailRenderer) mesh = quad;
            if (mesh == null) continue;
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i]; if (m == null || m.shader == null || !seenMat.Add(m.GetInstanceID())) continue;
                // Clamps the submesh index to the mesh's range: material slot 3 on a mesh with 2
                // submeshes draws submesh 1, and on the quad it draws submesh 0.
                drawQ.Enqueue(new Item { m = mesh, mat = m, sub = Mathf.Min(i, Math.Max(0, mesh.subMeshCount - 1)) });
            }
            if (r is ParticleSystemRenderer pr2 && pr2.trailMaterial != null && seenMat.Add(pr2.trailMaterial.GetInstanceID()))
                drawQ.Enqueue(new Item { m = quad, mat = pr2.trailMaterial, sub = 0 });
        }
    }

    /// <summary>
    /// Spends about half the budget expanding prefabs and the other half issuing draws, then
    /// renders once if anything was drawn. Each loop checks its limit only between steps, so a
    /// single slow prefab or draw can go past the budget.
    /// </summary>
    private static void Work(Plugin p, float budgetMs, int maxItems)
    {
        EnsureCam();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int n = 0;
        Transform ct = cam.transform;
        Vector3 at = ct.position + ct.forward * 3f;
        // Expansion stops once drawQ already holds maxItems items, so material lists are not built
        // much further ahead than the draw loop can use them.
        while (sw.Elapsed.TotalMilliseconds < budgetMs * 0.5 && prefabQ.Count > 0 && drawQ.Count < maxItems)
            Expand(prefabQ.Dequeue());
        while (drawQ.Count > 0 && n < maxItems)
        {
            Item it = drawQ.Dequeue(); if (it.m == null || it.mat == null) continue;
            // Scales each mesh so its bounds diagonal is 1.5 units: a diagonal of 3 gives scale
            // 0.5, and a degenerate mesh keeps scale 1.
            float sz = it.m.bounds.size.magnitude; float sc = sz > 0.001f ? 1.5f / sz : 1f;
            // Drawn 3 units ahead of the camera, inside its 0.1–20 clip range, on layer 31 and
            // only for this camera. Shadows, probes and light probes are off, so the draw touches
            // nothing else in the scene.
            Graphics.DrawMesh(it.m, Matrix4x4.TRS(at - it.m.bounds.center * sc, Quaternion.Euler(20, 30, 0), Vector3.one * sc), it.mat, 31, cam, it.sub, null, false, false, false);
            n++;
            // The budget check comes after the draw, so at least one item is drawn on each call
            // that reaches this loop.
            if (sw.Elapsed.TotalMilliseconds >= budgetMs * 0.5) break;
        }
        // DrawMesh calls only queue work for the camera; it is this Render that carries it out
        // into the texture.
        if (n > 0) cam.Render();
        drawnTotal += n; msTotal += sw.Elapsed.TotalMilliseconds;
        // Logs the running totals each time both queues empty, so the line comes once for every
        // batch of queued work that finishes.
        if (prefabQ.Count == 0 && drawQ.Count == 0)
            p.L("Prewarm queue done: " + prefabsTotal + " prefabs, " + drawnTotal + " material draws, " + msTotal.ToString("0") + "ms total, biomes warmed: " + string.Join(",", Biomes()));
    }

    /// <summary>
    /// Builds the names of the warmed biomes for the completion log line.
    /// </summary>
    private static string[] Biomes() { var l = new List<string>(); foreach (Heightmap.Biome b in warmedBiomes) l.Add(b.ToString()); return l.ToArray(); }

    private static Camera cam;
    private static RenderTexture rt;
    private static Mesh quad;
    /// <summary>
    /// loadDone and allShadersDone make the load work happen once per session; Reset clears both.
    /// </summary>
    private static bool loadDone, allShadersDone;
    private static float nextScan;
    /// <summary>
    /// Position at the previous scan, used for the direction of travel; valid only while hasLast is
    /// true.
    /// </summary>
    private static Vector3 lastPos;
    private static bool hasLast;
    private static int drawnTotal, prefabsTotal;
    /// <summary>
    /// Running totals for the completion log; they grow across batches within a session until
    /// Reset.
    /// </summary>
    private static double msTotal;
}
