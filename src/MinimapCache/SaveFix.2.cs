/*
 * Speeds up the character save through Harmony patches on the minimap's map-data builder, the
 * profile save, the save timer and shutdown. MapPre snapshots the explored and shared bit arrays
 * plus the pin tail, compares them under lk against the last stored snapshot, and returns the
 * cached compressed bytes on a match. Otherwise it builds the payload from words once LoadPost has
 * set fastOk, or it lets the game build it and MapPost stores the result. Tick drives both the
 * prewarm worker and the release of deferred saves. SavePre and SaveFin decide whether a periodic
 * save is skipped or deferred, and record when a save last completed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MinimapCache
{
    // Character save hitch fix. Game.SavePlayerProfile -> Minimap.GetMapData walks two full-size
    // BitArrays bit by bit and compresses the result inside the profile write.
    // All changes are client-side (inactive on a dedicated server) and produce map data in the same
    // format that Minimap.LoadMapData reads:
    //  1. CACHE: keep the last compressed map data, keyed by an exact compare of the two bit arrays
    //     and the tail (persisted pins and the reference position flag). Saves with an unchanged map
    //     hand back the cached bytes.
    //  2. FAST PATH: build the payload from the bit arrays' 32-bit words straight into a byte buffer.
    //     VerifyAtJoin compares it against vanilla once per session behind the loading screen and
    //     disables the path if anything differs.
    //  3. PREWARM: every PrewarmIntervalSec, if the map changed, it is snapshotted on the main thread
    //     and compressed on a background thread, so the next save is a cache hit.
    //  4. DEDUP: a periodic save (server RPC or the local timer) within DedupWindowSec of the last
    //     completed save is skipped. Manual saves are never skipped.
    //  5. DEFER: a periodic save is postponed while the player is targeted, has recently attacked,
    //     or boss/combat music plays, until 2 s of calm or at most DeferSaveInCombatSec.
    internal static class SaveFix
    {
        // ---- config ----
        private static ConfigEntry<bool> On, Cache, Fast, Verify, Log;
        private static ConfigEntry<float> Prewarm, Dedup, Defer;
        private static ManualLogSource L;
        /// <summary>
        /// Binds every setting before patching. The three map patches are applied only when all
        /// four reflected Minimap members resolved, while the save, timer and shutdown patches are
        /// applied either way. If a Patch call throws, the patches applied before it stay in place
        /// and the rest are not applied.
        /// </summary>
        internal static void Init(ConfigFile c, Harmony h, ManualLogSource log)
        {
            L = log;
            On = c.Bind("Minimap Cache - 2. Save Hitch Fix", "Enabled", true, "1.1.2: master switch for the character-save hitch fixes below (client only; inactive on a dedicated server). false = vanilla save path.");
            Cache = c.Bind("Minimap Cache - 2. Save Hitch Fix", "CacheCompressedMap", true, "Reuse the last compressed map data when the explored map, shared map and pins are exactly unchanged (exact compare, no hash guessing).");
            Fast = c.Bind("Minimap Cache - 2. Save Hitch Fix", "FastMapSerialize", true, "Build the map payload from the bit arrays' 32-bit words instead of 8.4 M single bool writes. Only used after it matched vanilla byte-for-byte at join (see VerifyAtJoin).");
            Verify = c.Bind("Minimap Cache - 2. Save Hitch Fix", "VerifyAtJoin", true, "Once per session, behind the loading screen, run vanilla GetMapData and compare with the fast payload; mismatch = fast path off for the session (logged). Also seeds the cache. If false, FastMapSerialize is never used.");
            Prewarm = c.Bind("Minimap Cache - 2. Save Hitch Fix", "PrewarmIntervalSec", 120f, new ConfigDescription("Every N s, if the map changed, snapshot it (~1-2 ms on the main thread) and compress it on a worker thread so the next save is a cache hit. 0 = off.", new AcceptableValueRange<float>(0f, 1800f)));
            Dedup = c.Bind("Minimap Cache - 2. Save Hitch Fix", "DedupWindowSec", 20f, new ConfigDescription("Skip a PERIODIC save (server save RPC or the local 30 min timer) that comes within N s of the last completed save. 0 = off. Quit/logout/admin/sleep saves are never skipped.", new AcceptableValueRange<float>(0f, 120f)));
            Defer = c.Bind("Minimap Cache - 2. Save Hitch Fix", "DeferSaveInCombatSec", 30f, new ConfigDescription("Postpone a PERIODIC save while in combat (targeted, attacking, combat or boss music) until 2 s of calm, at most N s. 0 = off. Quit/logout always save immediately and also flush a pending deferred save.", new AcceptableValueRange<float>(0f, 60f)));
            Log = c.Bind("Minimap Cache - 2. Save Hitch Fix", "LogSaves", true, "Log one line per save: trigger, total ms, map path (cache hit / fast / vanilla) and ms.");
            try
            {
                // These statics are set by the type initializer before Init runs, so a null here
                // means the member name was not found on Minimap.
                if (mGetMapData == null || fExplored == null || fOthers == null || fPins == null)
                    L.LogWarning("SaveHitchFix: Minimap fields not found; map fixes inactive");
                else
                {
                    h.Patch(mGetMapData, prefix: new HarmonyMethod(typeof(SaveFix), "MapPre"), postfix: new HarmonyMethod(typeof(SaveFix), "MapPost"));
                    h.Patch(AccessTools.DeclaredMethod(typeof(Minimap), "LoadMapData"), postfix: new HarmonyMethod(typeof(SaveFix), "LoadPost"));
                }
                h.Patch(AccessTools.DeclaredMethod(typeof(Game), "SavePlayerProfile"), prefix: new HarmonyMethod(typeof(SaveFix), "SavePre"), finalizer: new HarmonyMethod(typeof(SaveFix), "SaveFin"));
                h.Patch(AccessTools.DeclaredMethod(typeof(Game), "UpdateSaving"), prefix: new HarmonyMethod(typeof(SaveFix), "TimerPre"), finalizer: new HarmonyMethod(typeof(SaveFix), "TimerFin"));
                h.Patch(AccessTools.DeclaredMethod(typeof(Game), "Shutdown"), prefix: new HarmonyMethod(typeof(SaveFix), "ShutPre"));
                L.LogInfo("SaveHitchFix ready: enabled=" + On.Value + " cache=" + Cache.Value + " fast=" + Fast.Value + " verify=" + Verify.Value + " prewarm=" + Prewarm.Value + "s dedup=" + Dedup.Value + "s defer=" + Defer.Value + "s");
            }
            catch (Exception e) { L.LogError("SaveHitchFix patch failed (vanilla saving unaffected): " + e.Message); }
        }

        /// <summary>
        /// Re-evaluated on every access, so switching Enabled at runtime takes effect on the next
        /// save or tick; false while ZNet does not exist, such as in the main menu.
        /// </summary>
        private static bool Active { get { return On.Value && ZNet.instance != null && !ZNet.instance.IsDedicated(); } }

        // ---- minimap fields ----
        private static FieldInfo fExplored = AccessTools.Field(typeof(Minimap), "m_explored");
        private static FieldInfo fOthers = AccessTools.Field(typeof(Minimap), "m_exploredOthers");
        private static FieldInfo fPins = AccessTools.Field(typeof(Minimap), "m_pins");
        private static MethodInfo mGetMapData = AccessTools.DeclaredMethod(typeof(Minimap), "GetMapData");

        // Game / combat fields for the two fixes
        private static FieldInfo fSaveTimer = AccessTools.Field(typeof(Game), "m_saveTimer");
        private static FieldInfo fLastCombat = AccessTools.Field(typeof(Player), "m_lastCombatTimer");
        private static FieldInfo fMusCombat = AccessTools.Field(typeof(MusicMan), "m_combatTimer");
        private static MethodInfo mCurMusic = AccessTools.Method(typeof(MusicMan), "GetCurrentMusic");
        internal static string lastMapWhy = ""; // map path of the most recent GetMapData for the save log
        /// <summary>
        /// Guards the snapshot fields and cachedResult, which the prewarm thread writes while the
        /// main thread reads them.
        /// </summary>
        private static readonly object lk = new object();
        /// <summary>
        /// Starts far in the past: t - (-999) is at least 999, which is beyond the largest allowed
        /// DedupWindowSec of 120, so the first periodic save is never deduplicated.
        /// </summary>
        private static float lastSaveEnd = -999f;

        // ---- minimap cache / fast path ----
        private static int[] snapA, snapB;      // snapshot of the two bit arrays (pre-compress)
        private static byte[] snapTail;        // persisted pins + reference position flag
        private static int snapSize, snapLen;
        private static byte[] cachedResult;    // map data handed back on a cache hit
        /// <summary>
        /// Stays false until LoadPost's check passes, so with VerifyAtJoin off neither the fast
        /// path nor prewarm ever runs.
        /// </summary>
        private static volatile bool fastOk;
        /// <summary>
        /// Never reset in this class, so the join check runs on the first LoadMapData only.
        /// </summary>
        private static bool verified;
        /// <summary>
        /// Lets LoadPost call the real GetMapData without MapPre answering from the cache or the
        /// fast path.
        /// </summary>
        private static bool bypassMap;
        /// <summary>
        /// Written by the worker thread and read on the main thread; it limits prewarm to one
        /// worker at a time.
        /// </summary>
        private static volatile bool workerBusy;
        private static float nextPrewarm;
        /// <summary>
        /// Harmony hands this from the prefix to the postfix; a null sw tells MapPost the prefix
        /// already produced the result or gave up.
        /// </summary>
        private struct MapState { public int[] a, b; public byte[] tail; public int size, len; public Stopwatch sw; }

        // ---- timer dedup: mark the UpdateSaving stack ----
        [ThreadStatic] private static bool inTimer;
        /// <summary>
        /// Marks saves issued from inside UpdateSaving so SavePre can classify them as timer saves;
        /// the finalizer clears the flag even when UpdateSaving throws.
        /// </summary>
        private static void TimerPre() { inTimer = true; }
        private static Exception TimerFin(Exception __exception) { inTimer = false; return __exception; }

        // ---- payload serialization ----
        private static byte[] Tail(Minimap m)
        {
            ZPackage pk = new ZPackage();
            List<Minimap.PinData> pins = (List<Minimap.PinData>)fPins.GetValue(m);
            int n = 0;
            foreach (Minimap.PinData p in pins) if (p.m_save) n++;
            pk.Write(n);
            foreach (Minimap.PinData p in pins)
            {
                if (!p.m_save) continue;
                pk.Write(p.m_name);
                pk.Write(p.m_pos);
                pk.Write((int)p.m_type);
                pk.Write(p.m_checked);
                pk.Write(p.m_ownerID);
                pk.Write(p.m_author.ToString());
            }
            pk.Write(ZNet.instance.IsReferencePositionPublic());
            return pk.GetArray();
        }

        private static int[] Words(BitArray b)
        {
            // BitArray.CopyTo packs bit i into word i >> 5 at bit i & 31. For Length 70 that gives
            // 3 words, r = 6, and the last word is masked with 0x3F.
            int[] w = new int[(b.Length + 31) >> 5];
            b.CopyTo(w, 0);
            // mask the unused bits of the last word to keep snapshots comparable
            int r = b.Length & 31;
            if (r != 0) w[w.Length - 1] &= (1 << r) - 1;
            return w;
        }

        private static bool Same(int[] a, int[] b)
        {
            // A null on either side returns false, so an empty cache never matches.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static bool Same(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // payload = texture size (4 bytes LE) + explored bits + other bits (one byte per bit) + tail bytes
        private static byte[] Payload(int size, int len, int[] a, int[] b, byte[] tail)
        {
            // Example: len 4 and a 5-byte tail give 4 + 4*2 + 5 = 17 bytes, with size written
            // least significant byte first.
            byte[] o = new byte[4 + len * 2 + tail.Length];
            o[0] = (byte)size; o[1] = (byte)(size >> 8); o[2] = (byte)(size >> 16); o[3] = (byte)(size >> 24);
            int k = 4;
            Expand(a, len, o, ref k);
            Expand(b, len, o, ref k);
            Buffer.BlockCopy(tail, 0, o, k, tail.Length);
            return o;
        }

        private static void Expand(int[] w, int len, byte[] o, ref int k)
        {
            // The right shift is arithmetic, but the & 1 still yields 1 for bit 31, so every
            // output byte is 0 or 1.
            for (int i = 0; i < len; i++) o[k++] = (byte)((w[i >> 5] >> (i & 31)) & 1);
        }

        private static byte[] Compress(byte[] d)
        {
            using (MemoryStream z = new MemoryStream())
            {
                // The inner using disposes the GZipStream before ToArray so the gzip footer is
                // written; ToArray still works on the MemoryStream that disposal closed.
                using (GZipStream g = new GZipStream(z, CompressionLevel.Fastest)) g.Write(d, 0, d.Length);
                return z.ToArray();
            }
        }

        /// <summary>
        /// Writes an int 8, the compressed length and the bytes in little-endian order; LoadPost
        /// reads the same version and compressed block back from the game's output, so this layout
        /// is what the join check holds the fast path to.
        /// </summary>
        private static byte[] Wrap(byte[] comp)
        {
            using (MemoryStream m = new MemoryStream())
            using (BinaryWriter wr = new BinaryWriter(m))
            {
                wr.Write(8);
                wr.Write(comp.Length);
                wr.Write(comp);
                wr.Flush();
                return m.ToArray();
            }
        }

        // ---- GetMapData: serve from cache or build the payload the fast way ----
        private static bool MapPre(Minimap __instance, ref byte[] __result, out MapState __state)
        {
            __state = new MapState();
            if (bypassMap || !Active) { return true; }
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                BitArray expl = (BitArray)fExplored.GetValue(__instance);
                BitArray oth = (BitArray)fOthers.GetValue(__instance);
                if (expl == null || oth == null || oth.Length < expl.Length) { return true; }
                int[] a = Words(expl), b = Words(oth);
                // The shared words are cut to the explored word count. For example, with expl 70
                // bits and oth 100 bits, b drops from 4 to 3 words and its last word keeps only
                // its low 6 bits, so only the first len bits are compared and expanded.
                if (b.Length > a.Length) Array.Resize(ref b, a.Length);
                if (oth.Length > expl.Length && (expl.Length & 31) != 0) { int r = expl.Length & 31; b[b.Length - 1] &= (1 << r) - 1; }
                byte[] tail = Tail(__instance);
                __state = new MapState { a = a, b = b, tail = tail, size = __instance.m_textureSize, len = expl.Length, sw = sw };
                lock (lk)
                {
                    if (Cache.Value && cachedResult != null && snapSize == __instance.m_textureSize && snapLen == expl.Length
                        && Same(snapA, a) && Same(snapB, b) && Same(snapTail, tail))
                    {
                        // Hands out a copy so a caller changing the array cannot alter the cached
                        // bytes.
                        __result = (byte[])cachedResult.Clone();
                        lastMapWhy = "cache hit " + sw.ElapsedMilliseconds + "ms";
                        // Cleared so MapPost does not store the result a second time.
                        __state.sw = null;
                        return false;
                    }
                }
                if (Fast.Value && fastOk)
                {
                    byte[] p = Payload(__state.size, __state.len, a, b, tail);
                    byte[] res = Wrap(Compress(p));
                    ZLog.Log("Minimap: compressed mapData " + p.Length + " => " + res.Length + " bytes (MinimapCache fast path)");
                    Store(__state, res);
                    __result = (byte[])res.Clone();
                    lastMapWhy = "fast " + sw.ElapsedMilliseconds + "ms";
                    __state.sw = null;
                    return false;
                }
            }
            catch (Exception e) { L.LogWarning("SaveHitchFix map prefix failed, using vanilla: " + e.Message); __state = new MapState(); }
            return true;
        }

        /// <summary>
        /// Runs after the game's own method only when the prefix fell through, storing a copy of
        /// its output under the snapshot taken before the call.
        /// </summary>
        private static void MapPost(byte[] __result, MapState __state)
        {
            if (__state.sw == null || __state.a == null || __result == null) return;
            try { Store(__state, (byte[])__result.Clone()); lastMapWhy = "vanilla " + __state.sw.ElapsedMilliseconds + "ms"; } catch { }
        }

        private static void Store(MapState s, byte[] res)
        {
            // All six fields change together under the lock, so a compare never sees a snapshot
            // from one save paired with bytes from another.
            lock (lk) { snapA = s.a; snapB = s.b; snapTail = s.tail; snapSize = s.size; snapLen = s.len; cachedResult = res; }
        }

        // ---- join self-check: also seeds the cache, behind the loading screen ----
        private static void LoadPost(Minimap __instance)
        {
            // verified is set before the try, so a failed check is not retried on later loads.
            if (verified || !Active || !Verify.Value) return;
            verified = true;
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                BitArray expl = (BitArray)fExplored.GetValue(__instance), oth = (BitArray)fOthers.GetValue(__instance);
                int[] a = Words(expl), b = Words(oth);
                if (b.Length > a.Length) Array.Resize(ref b, a.Length);
                if (oth.Length > expl.Length && (expl.Length & 31) != 0) { int r = expl.Length & 31; b[b.Length - 1] &= (1 << r) - 1; }
                byte[] tail = Tail(__instance);
                byte[] vanilla;
                // Reset in finally, since a stuck bypassMap would send every later GetMapData down
                // the game's slow path.
                bypassMap = true;
                try { vanilla = (byte[])mGetMapData.Invoke(__instance, null); } finally { bypassMap = false; }
                long ms = sw.ElapsedMilliseconds;
                ZPackage vp = new ZPackage(vanilla);
                int ver = vp.ReadInt();
                byte[] vdata = vp.ReadCompressedPackage().GetArray();
                byte[] expect = Payload(__instance.m_textureSize, expl.Length, a, b, tail);
                // Passes only if the version is 8 and the decompressed game payload equals the
                // locally built one byte for byte.
                bool ok = ver == 8 && Same(vdata, expect);
                fastOk = ok;
                // Seeds the cache with the game's own bytes whether or not the check passed.
                Store(new MapState { a = a, b = b, tail = tail, size = __instance.m_textureSize, len = expl.Length }, (byte[])vanilla.Clone());
                L.LogMessage("SaveHitchFix: join self-check " + (ok ? "PASSED" : "FAILED (version " + ver + ", vanilla " + vdata.Length + " vs fast " + expect.Length + " bytes) - fast path OFF this session, cache still on")
                    + "; vanilla GetMapData took " + ms + " ms, check total " + sw.ElapsedMilliseconds + " ms (behind loading screen)");
            }
            catch (Exception e) { fastOk = false; L.LogWarning("SaveHitchFix: join self-check error, fast path OFF: " + e.Message); }
        }

        // ---- prewarm: snapshot on the main thread, compress on a worker ----
        private static void PrewarmTick()
        {
            // Prewarm needs the fast path to have passed at join as well as the cache, no running
            // worker, and the interval to have elapsed.
            if (Prewarm.Value <= 0f || !Cache.Value || !fastOk || workerBusy || Time.realtimeSinceStartup < nextPrewarm) return;
            // Advanced before the null checks, so a missing minimap or player waits a full
            // interval before the next try.
            nextPrewarm = Time.realtimeSinceStartup + Prewarm.Value;
            Minimap m = Minimap.instance;
            if (m == null || Player.m_localPlayer == null) return;
            try
            {
                BitArray expl = (BitArray)fExplored.GetValue(m), oth = (BitArray)fOthers.GetValue(m);
                if (expl == null || oth == null || oth.Length < expl.Length) return;
                int[] a = Words(expl), b = Words(oth);
                if (b.Length > a.Length) Array.Resize(ref b, a.Length);
                if (oth.Length > expl.Length && (expl.Length & 31) != 0) { int r = expl.Length & 31; b[b.Length - 1] &= (1 << r) - 1; }
                MapState st = new MapState { a = a, b = b, tail = Tail(m), size = m.m_textureSize, len = expl.Length };
                lock (lk)
                {
                    // Nothing to do when the map is exactly unchanged since the last store.
                    if (cachedResult != null && snapSize == st.size && snapLen == st.len && Same(snapA, a) && Same(snapB, b) && Same(snapTail, st.tail)) return;
                }
                workerBusy = true;
                // The worker only reads st, whose arrays are fresh copies from Words and Tail, so
                // it does not touch live Minimap state. Exceptions are swallowed, and workerBusy
                // is cleared in finally.
                new Thread(() => { try { byte[] r = Wrap(Compress(Payload(st.size, st.len, st.a, st.b, st.tail))); Store(st, r); } catch { } finally { workerBusy = false; } }) { IsBackground = true, Name = "MinimapCache prewarm", Priority = System.Threading.ThreadPriority.BelowNormal }.Start();
            }
            catch (Exception e) { L.LogWarning("SaveHitchFix prewarm skipped: " + e.Message); }
        }

        // ---- save dedup + combat defer: SavePlayerProfile entry ----
        private static float pendingSince = -1f, calmSince = -1f;
        private static string pendingWhy;
        /// <summary>
        /// Marks the save issued by Tick so SavePre lets it through without deferring it again.
        /// </summary>
        private static bool bypassSave;

        /// <summary>
        /// Clears the pending save so Tick cannot fire it after shutdown.
        /// </summary>
        private static void ShutPre() { if (pendingSince >= 0f) L.LogMessage("SaveHitchFix: shutdown/logout - the shutdown save also covers the deferred " + pendingWhy + " save"); pendingSince = -1f; }

        // Targeted, recently attacked, or boss/combat music playing.
        private static bool InCombat(out string why)
        {
            why = null;
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            try
            {
                if (p.IsTargeted()) { why = "targeted"; return true; }
                if (fLastCombat != null && (float)fLastCombat.GetValue(p) < 3f) { why = "attacking"; return true; }
                MusicMan mm = MusicMan.instance;
                if (mm != null)
                {
                    string cur = mCurMusic?.Invoke(mm, null) as string;
                    if (cur != null && cur.StartsWith("boss", StringComparison.OrdinalIgnoreCase)) { why = "boss music " + cur; return true; }
                    if (fMusCombat != null && (float)fMusCombat.GetValue(mm) > 0f) { why = "combat music"; return true; }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Example with DeferSaveInCombatSec 30 and a save deferred at t = 100: if combat ends at
        /// 110, calmSince becomes 110 and the save runs at the first tick at or after 112. If
        /// combat never ends, it runs at 130 with cap reached.
        /// </summary>
        internal static void Tick()
        {
            if (!Active) return;
            PrewarmTick();
            if (pendingSince < 0f) return;
            Game g = Game.instance;
            float t = Time.realtimeSinceStartup;
            // During shutdown the pending save is dropped, since the shutdown save covers it.
            if (g == null || g.IsShuttingDown()) { pendingSince = -1f; return; }
            if (Player.m_localPlayer == null) return;
            bool busy = InCombat(out _);
            if (busy) calmSince = -1f; else if (calmSince < 0f) calmSince = t;
            bool cap = t - pendingSince >= Defer.Value;
            bool calm = !busy && t - calmSince >= 2f;
            if (!cap && !calm) return;
            L.LogMessage("SaveHitchFix: running deferred " + pendingWhy + " save after " + (t - pendingSince).ToString("0.0") + " s (" + (cap ? "cap reached" : "combat over") + ")");
            bypassSave = true;
            try { g.SavePlayerProfile(true, false); } catch (Exception e) { L.LogWarning("deferred save failed: " + e.Message); }
            finally { bypassSave = false; pendingSince = -1f; }
        }

        /// <summary>
        /// A save counts as periodic when it comes from the server RPC or from inside UpdateSaving.
        /// Dedup is checked before defer. Returning false skips the game's save and leaves __state
        /// null, so SaveFin does not move lastSaveEnd. Non-periodic saves always run.
        /// </summary>
        private static bool SavePre(Game __instance, bool setLogoutPoint, bool isFromRpc, out Stopwatch __state)
        {
            __state = null;
            try
            {
                if (!Active || bypassSave || __instance.IsShuttingDown() || Player.m_localPlayer == null)
                {
                    __state = Stopwatch.StartNew();
                    lastMapWhy = "";
                    return true;
                }
                bool perio = isFromRpc || inTimer;
                string why = isFromRpc ? "server rpc" : inTimer ? "timer" : "other";
                if (perio)
                {
                    float t = Time.realtimeSinceStartup;
                    if (Dedup.Value > 0f && t - lastSaveEnd < Dedup.Value)
                    {
                        if (inTimer) fSaveTimer?.SetValue(__instance, 0f);
                        L.LogMessage("SaveHitchFix: skipped " + why + " save, a save completed " + (t - lastSaveEnd).ToString("0.0") + " s ago (DedupWindowSec=" + Dedup.Value + ")");
                        return false;
                    }
                    string wm;
                    if (Defer.Value > 0f && InCombat(out wm))
                    {
                        if (inTimer) fSaveTimer?.SetValue(__instance, 0f); // do not retry every few seconds while in combat
                        // Only the first deferral records pendingSince, so periodic triggers
                        // repeated during combat do not push the cap further out.
                        if (pendingSince < 0f) { pendingSince = t; pendingWhy = why; calmSince = -1f; L.LogMessage("SaveHitchFix: deferring " + why + " save (" + wm + "), max " + Defer.Value + " s"); }
                        return false;
                    }
                }
                __state = Stopwatch.StartNew();
                lastMapWhy = "";
            }
            catch (Exception e) { L.LogWarning("SaveHitchFix save prefix error, saving normally: " + e.Message); __state = Stopwatch.StartNew(); }
            return true;
        }

        /// <summary>
        /// A finalizer, so it runs even when the save threw. A non-null __state means the save
        /// actually ran, so lastSaveEnd moves and any pending deferred save is dropped. bypassSave
        /// is still set here during Tick's save, which labels the log line as deferred.
        /// </summary>
        private static Exception SaveFin(Exception __exception, bool setLogoutPoint, bool isFromRpc, Stopwatch __state)
        {
            if (__state != null)
            {
                lastSaveEnd = Time.realtimeSinceStartup;
                pendingSince = -1f; // covered: a full save just ran
                if (Log.Value) L.LogMessage("SaveHitchFix: save (" + (bypassSave ? "deferred " + pendingWhy : isFromRpc ? "server rpc" : inTimer ? "timer" : "other") + ") took " + __state.ElapsedMilliseconds + " ms; map " + (lastMapWhy.Length > 0 ? lastMapWhy : "n/a") + (__exception != null ? "; EXCEPTION " + __exception.Message : ""));
            }
            return __exception;
        }
    }
}
