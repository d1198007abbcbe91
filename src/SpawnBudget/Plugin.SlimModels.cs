/*
 * Builds, as a coroutine, a light template of a loaded prefab asset from which the subtrees of its
 * enabled, fully active networked descendants are removed, and tears such templates down again.
 * SlBuild finds those dead roots and copies the asset asynchronously. It then pairs each asset
 * transform with its copy and follows serialized references out from every live object, so a dead
 * root that something refers to is kept but switched off rather than destroyed. RefScan, ScanObj,
 * ScanVal, RefFieldsOf and MayHoldRefs carry out that reference walk, with field lists cached per
 * type in refFields. SlDrop releases what an entry holds and sets its end state, and SlimStats and
 * SlimStatsReset report and zero the shared counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Animations;
using ValheimPerformanceFixes;

namespace SpawnBudget
{
    public partial class Plugin : ModuleBehaviour
    {
        /// <summary>
        /// Moves e back to Wanted if the asset is not loaded yet. It moves e to NotWorth if the
        /// asset root is networked, too few objects are dead, or the reference cannot be held, and
        /// to Ready on success. It yields between heavy loops so the work spreads over frames.
        /// Exceptions thrown here reach the caller with the held reference and template still on
        /// the entry, for SlDrop to clear.
        /// </summary>
        private static IEnumerator SlBuild(SlEntry e)
        {
            GameObject asset = null;
            // Any failure reading the asset counts as not loaded, so the entry simply goes back to
            // Wanted.
            try { if (e.sref.IsLoaded) asset = e.sref.Asset; } catch { }
            if (asset == null) { e.state = SlState.Wanted; yield break; }

            if (asset.GetComponent<ZNetView>() != null)
            {
                e.state = SlState.NotWorth; sSlNotWorth++; yield break;
            }
            if (e.name == null) e.name = asset.name;
            // Inactive children are included, so counts and maps cover the whole hierarchy.
            Transform[] all = asset.GetComponentsInChildren<Transform>(true);
            e.total = all.Length;

            // Dead roots - an enabled networked object that is active all the way up and has no enabled networked parent - and the dead set.
            List<Transform> deadRoots = new List<Transform>();
            HashSet<Transform> deadSet = new HashSet<Transform>();
            Dictionary<Transform, Transform> deadOf = new Dictionary<Transform, Transform>();
            foreach (Transform t in all)
            {
                if (t == asset.transform) continue;
                ZNetView zv = t.GetComponent<ZNetView>();
                if (zv == null || !zv.enabled) continue;
                bool allActive = true;
                // Only activeSelf on each level below the root is checked; the root's own flag is
                // ignored.
                for (Transform p = t; p != null && p != asset.transform; p = p.parent)
                {
                    if (!p.gameObject.activeSelf) { allActive = false; break; }
                }
                if (!allActive) continue;
                bool liveParent = false;
                // Because a root needs every ancestor active and none with an enabled view, no
                // root can lie inside another root's subtree.
                for (Transform p = t.parent; p != null && p != asset.transform; p = p.parent)
                {
                    ZNetView pz = p.GetComponent<ZNetView>();
                    if (pz != null && pz.enabled) { liveParent = true; break; }
                }
                if (liveParent) continue;
                deadRoots.Add(t);
            }
            yield return null;

            // The subtree of every dead object, and the map from each of those objects to its root.
            foreach (Transform r in deadRoots)
                foreach (Transform t in r.GetComponentsInChildren<Transform>(true))
                {
                    deadSet.Add(t);
                    deadOf[t] = r;
                }
            e.dead = deadSet.Count;

            // Both limits must hold: if SlMinShare were 0.3 and the asset had 1000 objects, at
            // least 300 would have to be dead, and at least SlMinDead as well.
            if (e.dead < SlMinDead.Value || e.dead < e.total * SlMinShare.Value)
            {
                e.state = SlState.NotWorth; sSlNotWorth++;
                Log("slim location models: " + e.name + " not worth it (" + e.dead + " of " + e.total + " objects are never-woken copies)");
                yield break;
            }

            // Keep a reference on it, then make a full local copy of it.
            try { e.sref.HoldReference(); e.held = true; }
            catch { e.state = SlState.NotWorth; yield break; }
            e.asset = asset;

            // The op is stored on the entry so that SlDrop can finish and destroy the copy if the
            // build is abandoned partway.
            e.op = UnityEngine.Object.InstantiateAsync(asset, Holder().transform);
            yield return e.op;
            while (e.op != null && !e.op.isDone) yield return e.op;
            GameObject[] cr = e.op != null ? e.op.Result : null;
            e.op = null;
            GameObject template = cr != null && cr.Length > 0 ? cr[0] : null;
            // The asset test uses Unity's null, so it catches an asset that was unloaded during
            // the wait.
            if (template == null || asset == null) throw new Exception("template copy came back empty");
            template.name = asset.name;
            // The template is kept inactive under the holder, so nothing on it runs.
            template.SetActive(false);
            e.template = template;

            Dictionary<Transform, Transform> map = new Dictionary<Transform, Transform>(all.Length);
            {
                // Pairs asset and template transforms by child index, depth first. Any count or
                // name mismatch throws instead of leaving a partial map. The root is exempt from
                // the name check.
                Stack<KeyValuePair<Transform, Transform>> stack = new Stack<KeyValuePair<Transform, Transform>>();
                stack.Push(new KeyValuePair<Transform, Transform>(asset.transform, template.transform));
                int spun = 0;
                while (stack.Count > 0)
                {
                    KeyValuePair<Transform, Transform> o = stack.Pop();
                    if (o.Key == null || o.Value == null || o.Key.childCount != o.Value.childCount ||
                        (o.Key.name != o.Value.name && o.Key != asset.transform))
                        throw new Exception("template does not match the prefab");
                    map[o.Key] = o.Value;
                    for (int c = 0; c < o.Key.childCount; c++)
                        stack.Push(new KeyValuePair<Transform, Transform>(o.Key.GetChild(c), o.Value.GetChild(c)));
                    // Yields every 500 pairs.
                    if (++spun % 500 == 0) yield return null;
                }
            }

            // The dead roots that something alive refers to, found by following references
            // out from every live object and from each dead subtree once it is kept.
            HashSet<Transform> keep = new HashSet<Transform>();
            // The worklist starts with every non-dead transform. When a reference lands in a dead
            // subtree, that subtree's root joins keep once and its whole subtree is queued, so
            // references made by kept dead objects are followed too.
            Queue<Transform> work = new Queue<Transform>();
            List<Component> comps = new List<Component>();
            foreach (Transform t in all) if (!deadSet.Contains(t)) work.Enqueue(t);
            HashSet<Transform> seen = new HashSet<Transform>();
            int spun2 = 0;
            while (work.Count > 0)
            {
                Transform cur = work.Dequeue();
                // seen stops a transform's components from being scanned twice.
                if (cur == null || !seen.Add(cur)) continue;
                comps.Clear();
                cur.GetComponents(comps);
                for (int i = 0; i < comps.Count; i++)
                {
                    Component c = comps[i];
                    if (c == null) continue;
                    RefScan(c, delegate(UnityEngine.Object o)
                    {
                        Component oc = o as Component;
                        GameObject og = o as GameObject;
                        // The casts to object test the plain reference, so a destroyed component
                        // still yields its transform lookup attempt rather than being treated as
                        // null.
                        Transform t = (object)oc != null ? oc.transform
                                    : (object)og != null ? og.transform : null;
                        Transform dr;
                        // For example, if a live renderer's probeAnchor sits under dead root R, R
                        // is added to keep and R's subtree is queued. Later hits into R fail
                        // keep.Add and stop here.
                        if (t == null || !deadOf.TryGetValue(t, out dr) || !keep.Add(dr)) return;
                        foreach (Transform x in dr.GetComponentsInChildren<Transform>(true)) work.Enqueue(x);
                    });
                    // Yields every 40 components scanned.
                    if (++spun2 % 40 == 0) yield return null;
                }
            }
            e.keptRef = keep.Count;

            // The asset's objects that stay in the template, paired with their copies there.
            List<GameObject> mirrored = MirrorCandidates(asset);
            List<GameObject> mirSrc = new List<GameObject>(), mirDst = new List<GameObject>(), stripped = new List<GameObject>();
            foreach (GameObject s in mirrored)
            {
                Transform st = s.transform, dr;
                // Objects outside every dead subtree, or inside a kept one, are paired with their
                // template copy; those in stripped subtrees are left out.
                if (!deadOf.TryGetValue(st, out dr) || keep.Contains(dr))
                {
                    Transform dt;
                    if (!map.TryGetValue(st, out dt)) throw new Exception("template is missing an object");
                    mirSrc.Add(s); mirDst.Add(dt.gameObject);
                }
            }
            foreach (Transform r in deadRoots)
            {
                // Unreferenced roots are collected for removal, and only their template copies are
                // destroyed.
                if (keep.Contains(r))            // referenced: stays in the template, switched off
                { map[r].gameObject.SetActive(false); continue; }
                stripped.Add(r.gameObject);
            }
            int removed = 0;
            foreach (GameObject s in stripped)
            {
                Transform dt = map[s.transform];
                // DestroyImmediate makes the template final before the state becomes Ready.
                if (dt != null) UnityEngine.Object.DestroyImmediate(dt.gameObject);
                sSlStripped++;
                if (++removed % 8 == 0) yield return null;
            }
            // Confirms that no paired copy was destroyed together with a stripped subtree.
            for (int i = 0; i < mirDst.Count; i++) if (mirDst[i] == null) throw new Exception("a kept object was removed");
            e.mirSrc = mirSrc.ToArray(); e.mirDst = mirDst.ToArray();
            e.strippedSrc = stripped.ToArray(); e.stripped = stripped.Count;
            e.state = SlState.Ready; sSlBuilt++;
            // The removed figure is the dead count minus the full subtree sizes of the kept roots.
            Log("slim location models: light copy of " + e.name + " ready: " + e.total + " objects, " + e.dead +
                " never-woken copies, " + (e.dead - KeptCount(keep)) + " removed, " + keep.Count + " kept (referenced)");
        }

        /// <summary>
        /// Adds up the subtree sizes of the kept roots, roots included, skipping destroyed ones.
        /// </summary>
        private static int KeptCount(HashSet<Transform> keep)
        {
            int n = 0;
            foreach (Transform t in keep) if (t != null) n += t.GetComponentsInChildren<Transform>(true).Length;
            return n;
        }

        // The serialized fields of a class that might point at an object, directly or at any depth.
        // Looked up once per class.
        private static FieldInfo[] RefFieldsOf(Type t)
        {
            FieldInfo[] f;
            // Results are cached in refFields, so reflection runs once per type.
            if (refFields.TryGetValue(t, out f)) return f;
            List<FieldInfo> l = new List<FieldInfo>();
            // Climbs base types, stopping at MonoBehaviour, object or UnityEngine.Object.
            // DeclaredOnly makes each class contribute just its own fields, private ones included.
            for (Type c = t; c != null && c != typeof(MonoBehaviour) && c != typeof(object) && c != typeof(UnityEngine.Object); c = c.BaseType)
            {
                foreach (FieldInfo fi in c.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Keeps only fields Unity would serialize: public fields and private ones
                    // marked SerializeField or SerializeReference, minus NonSerialized fields and
                    // private readonly fields.
                    if (fi.IsNotSerialized) continue;
                    if (fi.IsInitOnly && !fi.IsPublic) continue;
                    if (!fi.IsPublic && fi.GetCustomAttribute<SerializeField>() == null && fi.GetCustomAttribute<SerializeReference>() == null) continue;
                    if (MayHoldRefs(fi.FieldType, 0)) l.Add(fi);
                }
            }
            f = l.ToArray();
            refFields[t] = f;
            return f;
        }

        /// <summary>
        /// Gives a conservative answer. Unity objects count. Arrays and List&lt;T&gt; are judged by
        /// their element type. Primitives, enums, string, decimal, pointers, System types and Unity
        /// value types do not count. Any other type counts only if it is serializable and depth is
        /// at most 6.
        /// </summary>
        private static bool MayHoldRefs(Type t, int depth)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return false;
            if (t.IsPointer) return false;
            if (typeof(UnityEngine.Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return MayHoldRefs(t.GetElementType(), depth);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return MayHoldRefs(t.GetGenericArguments()[0], depth);
            if (depth > 6) return false;
            // This also rejects System collections other than List<T>, such as dictionaries.
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("UnityEngine") && t.IsValueType) return false;
            if (!t.IsSerializable && t.GetCustomAttribute<SerializableAttribute>() == null) return false;
            return true;
        }

        // Hands every object this component refers to to hit.
        private static void RefScan(Component c, Action<UnityEngine.Object> hit)
        {
            if (c is Transform) return;                 // its parent and its children - they are walked in their own right

            LODGroup lg = c as LODGroup;
            // Each branch returns, so a component is scanned only as the first kind it matches.
            if (lg != null) { foreach (UnityEngine.LOD l in lg.GetLODs()) if (l.renderers != null) foreach (Renderer r in l.renderers) if (r != null) hit(r); return; }

            Joint j = c as Joint;
            if (j != null) { if (j.connectedBody != null) hit(j.connectedBody); return; }

            SkinnedMeshRenderer s = c as SkinnedMeshRenderer;
            if (s != null)
            {
                if (s.rootBone != null) hit(s.rootBone);
                Transform[] bs = s.bones;
                if (bs != null) foreach (Transform b in bs) if (b != null) hit(b);
                if (s.probeAnchor != null) hit(s.probeAnchor);
                return;
            }

            // Comes after the SkinnedMeshRenderer branch because that type is also a Renderer.
            Renderer r2 = c as Renderer;
            if (r2 != null) { if (r2.probeAnchor != null) hit(r2.probeAnchor); return; }

            ParticleSystem ps = c as ParticleSystem;
            if (ps != null)
            {
                ParticleSystem.SubEmittersModule se = ps.subEmitters;
                for (int i = 0; i < se.subEmittersCount; i++) { ParticleSystem x = se.GetSubEmitterSystem(i); if (x != null) hit(x); }
                ParticleSystem.ShapeModule sh = ps.shape;
                if (sh.meshRenderer != null) hit(sh.meshRenderer);
                if (sh.skinnedMeshRenderer != null) hit(sh.skinnedMeshRenderer);
                if (sh.spriteRenderer != null) hit(sh.spriteRenderer);
                ParticleSystem.TriggerModule trg = ps.trigger;
                for (int i = 0; i < trg.colliderCount; i++) { Component x = trg.GetCollider(i); if (x != null) hit(x); }
                ParticleSystem.CollisionModule col = ps.collision;
                for (int i = 0; i < col.planeCount; i++) { Transform x = col.GetPlane(i); if (x != null) hit(x); }
                return;
            }

            IConstraint ic = c as IConstraint;
            // Reports every constraint source transform.
            if (ic != null) { List<ConstraintSource> ss = new List<ConstraintSource>(); ic.GetSources(ss); foreach (ConstraintSource x in ss) if (x.sourceTransform != null) hit(x.sourceTransform); return; }

            MonoBehaviour m = c as MonoBehaviour;
            // Other MonoBehaviours are scanned by reflection. Component kinds not listed report
            // nothing.
            if (m != null) { ScanObj(m, m.GetType(), hit, 0); return; }
        }

        private static void ScanObj(object o, Type t, Action<UnityEngine.Object> hit, int depth)
        {
            // Nesting beyond depth 6 is not followed.
            if (o == null || depth > 6) return;
            foreach (FieldInfo fi in RefFieldsOf(t))
            {
                object v;
                // A field whose getter throws is skipped.
                try { v = fi.GetValue(o); } catch { continue; }
                ScanVal(v, hit, depth);
            }
        }

        private static void ScanVal(object v, Action<UnityEngine.Object> hit, int depth)
        {
            if (v == null) return;
            UnityEngine.Object uo = v as UnityEngine.Object;
            // Any Unity object ends the descent here, and hit gets it only if it has not been
            // destroyed.
            if ((object)uo != null) { if (uo != null) hit(uo); return; }
            System.Collections.IList il = v as System.Collections.IList;
            // Arrays and lists come here. Any list with more than 4096 entries is skipped
            // entirely.
            if (il != null) { if (il.Count > 4096) return; foreach (object x in il) ScanVal(x, hit, depth + 1); return; }
            Type t = v.GetType();
            // The runtime type is checked, since a field may hold a subclass of its declared type.
            if (!MayHoldRefs(t, depth + 1)) return;
            ScanObj(v, t, hit, depth + 1);
        }


        /// <summary>
        /// A null why sets Forget without logging. Any other reason sets Stood and logs that the
        /// game's own copy is used from then on.
        /// </summary>
        private static void SlDrop(SlEntry e, string why)
        {
            // A pending instantiate is finished first so that its result can be destroyed below.
            try { if (e.op != null && !e.op.isDone) e.op.WaitForCompletion(); } catch { }
            try { if (e.op != null && e.op.isDone && e.op.Result != null) foreach (GameObject g in e.op.Result) if (g != null) UnityEngine.Object.Destroy(g); } catch { }
            e.op = null; e.work = null;
            try { if (e.template != null) UnityEngine.Object.Destroy(e.template); } catch { }
            e.template = null; e.asset = null; e.mirSrc = e.mirDst = e.strippedSrc = null;
            if (e.held)
            {
                e.held = false;
                // The held reference is released only when not quitting, and held is cleared
                // either way.
                if (!slQuitting) try { e.sref.Release(); } catch { }
            }
            // Only entries that were Ready or Working count as dropped.
            if (e.state == SlState.Ready || e.state == SlState.Working) sSlDropped++;
            e.state = why == null ? SlState.Forget : SlState.Stood;
            e.uses = 0;
            if (why != null) Log("slim location models: " + e.name + " uses the game's own copy from now on (" + why + ")");
        }

        private static void SlDropAll(string why)
        {
            // Every entry is dropped with the same reason before the map is emptied.
            foreach (SlEntry e in slim.Values) SlDrop(e, why);
            slim.Clear();
        }

        private static string SlimStats()
        {
            int ready = 0;
            foreach (SlEntry e in slim.Values) if (e.state == SlState.Ready) ready++;
            // Reports OFF/stood down whenever slOk is false, whatever SlOn says.
            return "slimLocations " + (!slOk ? "OFF/stood down" : (SlOn.Value ? "on" : "off")) +
                   " ready=" + ready + " built=" + sSlBuilt + " used=" + sSlUsed + " notWorth=" + sSlNotWorth +
                   " dropped=" + sSlDropped + " removedObjs=" + sSlStripped + " fallback=" + sSlFallback;
        }

        private static void SlimStatsReset() { sSlBuilt = sSlUsed = sSlNotWorth = sSlDropped = sSlStripped = sSlFallback = 0; }
    }
}
