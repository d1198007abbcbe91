using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace MinimapCache;

// Character-save hitch fixes (client only; inactive on a dedicated server, and the map bytes written
// are identical to vanilla):
//  1. exact cache of the compressed map data, reused while the map and pins are unchanged;
//  2. periodic snapshot of the map bit arrays on the main thread + gzip+wrap on a worker thread, so the
//     next save is a cache hit;
//  3. build the map payload from the 32-bit words instead of single bool writes - only used
//     if it reproduced the vanilla payload byte-for-byte once at join (behind the loading screen);
//  4. a periodic (server rpc / timer) save that lands shortly after another save is skipped, and one
//     requested in combat is postponed until calm, at most DeferSaveInCombatSec;
//  5. a save that lands while a loading / teleport / sleep screen is ending (or right after the
//     wake-up) is run behind still-black frames (HoldScreen) or moved to after the screen (Delay).
internal static class SaveFix
{
	static ConfigEntry<bool> On, Cache, Fast, Verify, Log;
	static ConfigEntry<float> Prewarm, Dedup, Defer, ScreenDelay;
	static ConfigEntry<string> ScreenSave;
	static ManualLogSource L;

	internal static void Init(ConfigFile c, Harmony h, ManualLogSource log)
	{
		L = log;
		On     = c.Bind("Minimap Cache - 2. Save Hitch Fix", "Enabled", true,
			"Master switch for the character-save hitch fixes below (client only; inactive on a dedicated server). false = vanilla save path.");
		Cache  = c.Bind("Minimap Cache - 2. Save Hitch Fix", "CacheCompressedMap", true,
			"Reuse the last compressed map data when the explored map, shared map and pins are exactly unchanged (exact compare, no hash guessing).");
		Fast   = c.Bind("Minimap Cache - 2. Save Hitch Fix", "FastMapSerialize", true,
			"Build the map payload from the bit arrays' 32-bit words instead of 8.4 M single bool writes. Only used after it matched vanilla byte-for-byte at join (see VerifyAtJoin).");
		Verify = c.Bind("Minimap Cache - 2. Save Hitch Fix", "VerifyAtJoin", true,
			"Once per session, behind the loading screen, run vanilla GetMapData and compare with the fast payload; mismatch = fast path off for the session (logged). Also seeds the cache. If false, FastMapSerialize is never used.");
		Prewarm = c.Bind("Minimap Cache - 2. Save Hitch Fix", "PrewarmIntervalSec", 120f,
			new ConfigDescription("Every N s, if the map changed, snapshot it (~1-2 ms on the main thread) and compress it on a worker thread so the next save is a cache hit. 0 = off.", new AcceptableValueRange<float>(0f, 1800f)));
		Dedup  = c.Bind("Minimap Cache - 2. Save Hitch Fix", "DedupWindowSec", 20f,
			new ConfigDescription("Skip a PERIODIC save (server save RPC or the local 30 min timer) that comes within N s of the last completed save. 0 = off. Quit/logout/admin/sleep saves are never skipped.", new AcceptableValueRange<float>(0f, 120f)));
		Defer  = c.Bind("Minimap Cache - 2. Save Hitch Fix", "DeferSaveInCombatSec", 30f,
			new ConfigDescription("Postpone a PERIODIC save while in combat (targeted, attacking, combat or boss music) until 2 s of calm, at most N s. 0 = off. Quit/logout always save immediately and also flush a pending deferred save.", new AcceptableValueRange<float>(0f, 60f)));
		ScreenSave  = c.Bind("Minimap Cache - 2. Save Hitch Fix", "SaveAtScreenEnd", "HoldScreen",
			new ConfigDescription("A character save that comes while a loading / teleport / sleep screen is ending (or up to 1 s after it ended) would land on the first frames you see (the wake-up save after sleeping took 185 ms in earlier logs). HoldScreen = run it at once and keep the black screen up a few frames longer so the save is not seen (if the screen is already mostly faded it is delayed instead). Delay = run it DelaySaveAfterScreenSec after the screen is gone. Off = vanilla. Shutdown / logout saves are never moved.",
				new AcceptableValueList<string>("HoldScreen", "Delay", "Off")));
		ScreenDelay = c.Bind("Minimap Cache - 2. Save Hitch Fix", "DelaySaveAfterScreenSec", 2f,
			new ConfigDescription("How long after the screen is gone a save moved by SaveAtScreenEnd runs.", new AcceptableValueRange<float>(0.5f, 10f)));
		Log    = c.Bind("Minimap Cache - 2. Save Hitch Fix", "LogSaves", true,
			"Log one line per save: trigger, total ms, map path (cache hit / fast / vanilla) and ms.");
		try {
			// If any map member is missing, only the map patches are skipped. The save patches
			// below still apply.
			if (mGetMapData == null || fExplored == null || fOthers == null || fPins == null)
				L.LogWarning("SaveHitchFix: Minimap fields not found; map fixes inactive");
			else {
				h.Patch(mGetMapData, prefix: new HarmonyMethod(typeof(SaveFix), nameof(MapPre)), postfix: new HarmonyMethod(typeof(SaveFix), nameof(MapPost)));
				h.Patch(AccessTools.DeclaredMethod(typeof(Minimap), "LoadMapData"), postfix: new HarmonyMethod(typeof(SaveFix), nameof(LoadPost)));
			}
			h.Patch(AccessTools.DeclaredMethod(typeof(Game), "SavePlayerProfile"),
				prefix: new HarmonyMethod(typeof(SaveFix), nameof(SavePre)), finalizer: new HarmonyMethod(typeof(SaveFix), nameof(SaveFin)));
			h.Patch(AccessTools.DeclaredMethod(typeof(Game), "UpdateSaving"),
				prefix: new HarmonyMethod(typeof(SaveFix), nameof(TimerPre)), finalizer: new HarmonyMethod(typeof(SaveFix), nameof(TimerFin)));
			h.Patch(AccessTools.DeclaredMethod(typeof(Game), "Shutdown"),
				prefix: new HarmonyMethod(typeof(SaveFix), nameof(ShutPre)));
			bool wakeOk = false;
			try {
				MethodInfo wake = AccessTools.DeclaredMethod(typeof(Game), "SleepStop");
				if (wake != null) {
					h.Patch(wake, prefix: new HarmonyMethod(typeof(SaveFix), nameof(WakePre)),
						finalizer: new HarmonyMethod(typeof(SaveFix), nameof(WakeFin)));
					wakeOk = true;
				}
			} catch (Exception e) { L.LogWarning("SaveHitchFix: wake-up hook not patched: " + e.Message); }
			try {   // did the plugin's own hook really land on SavePlayerProfile?
				bool ok = false;
				Patches p = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(Game), "SavePlayerProfile"));
				if (p != null) foreach (var q in p.Prefixes)
					if (q.PatchMethod != null && q.PatchMethod.DeclaringType == typeof(SaveFix)) ok = true;
				L.LogInfo("SaveHitchFix hooks: Game.SavePlayerProfile=" + (ok ? "ok" : "MISSING") + " Game.SleepStop(wake-up save)=" + (wakeOk ? "ok" : "MISSING") + " SaveAtScreenEnd=" + ScreenMode());
			} catch { }
			L.LogInfo("SaveHitchFix ready: enabled=" + On.Value + " cache=" + Cache.Value + " fast=" + Fast.Value + " verify=" + Verify.Value +
				" prewarm=" + Prewarm.Value + "s dedup=" + Dedup.Value + "s defer=" + Defer.Value + "s");
		} catch (Exception e) { L.LogError("SaveHitchFix patch failed (vanilla saving unaffected): " + e.Message); }
	}

	/// <summary>
	/// Inactive while there is no ZNet instance, e.g. in the main menu.
	/// </summary>
	static bool Active { get { return On.Value && ZNet.instance != null && !ZNet.instance.IsDedicated(); } }

	static FieldInfo fExplored = AccessTools.Field(typeof(Minimap), "m_explored");
	static FieldInfo fOthers = AccessTools.Field(typeof(Minimap), "m_exploredOthers");
	static FieldInfo fPins = AccessTools.Field(typeof(Minimap), "m_pins");
	static MethodInfo mGetMapData = AccessTools.DeclaredMethod(typeof(Minimap), "GetMapData");

	// reference tail: pins + share flag, exactly as GetMapData wrote them (changes on pin/share edits)
	static byte[] Tail(Minimap m)
	{
		var z = new ZPackage();
		var pins = (List<Minimap.PinData>)fPins.GetValue(m);
		// The count goes first and covers only pins with m_save, matching the loop below.
		int n = 0; foreach (var p in pins) if (p.m_save) n++;
		z.Write(n);
		foreach (var p in pins) if (p.m_save) {
			z.Write(p.m_name); z.Write(p.m_pos); z.Write((int)p.m_type); z.Write(p.m_checked); z.Write(p.m_ownerID); z.Write(p.m_author.ToString());
		}
		z.Write(ZNet.instance.IsReferencePositionPublic());
		return z.GetArray();
	}

	// 32-bit words of a BitArray (bits >= Length forced 0 - exactly the bits vanilla writes)
	static int[] Words(BitArray b)
	{
		int[] w = new int[(b.Length + 31) / 32];
		b.CopyTo(w, 0);
		int r = b.Length & 31;
		// BitArray.CopyTo may leave stray bits past Length in the last word, and those would break
		// the exact compare. Example: Length 70 gives r 6 and mask 0x3F.
		if (r != 0) w[w.Length - 1] &= (1 << r) - 1;
		return w;
	}

	static bool Same(int[] a, int[] b)
	{
		if (a == null || b == null || a.Length != b.Length) return false;
		for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
		return true;
	}
	static bool Same(byte[] a, byte[] b)
	{
		if (a == null || b == null || a.Length != b.Length) return false;
		for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
		return true;
	}

	// the pre-gzip payload GetMapData builds: texture size, len explored bits, len shared bits, tail
	static byte[] Payload(int size, int len, int[] a, int[] b, byte[] tail)
	{
		// Example: len 10 and a 5-byte tail give 4 + 20 + 5 = 29 bytes.
		var o = new byte[4 + len * 2 + tail.Length];
		// The texture size is written as a little-endian int32.
		o[0] = (byte)size; o[1] = (byte)(size >> 8); o[2] = (byte)(size >> 16); o[3] = (byte)(size >> 24);
		int k = 4;
		Expand(a, len, o, ref k);
		Expand(b, len, o, ref k);
		Buffer.BlockCopy(tail, 0, o, k, tail.Length);
		return o;
	}
	static void Expand(int[] w, int len, byte[] o, ref int k)
	{
		// Writes one 0/1 byte per bit. Example: i 37 reads word 1, bit 5.
		for (int i = 0; i < len; i++) o[k++] = (byte)((w[i >> 5] >> (i & 31)) & 1);
	}

	static byte[] Compress(byte[] d)
	{
		using (var ms = new MemoryStream()) {
			// The gzip stream is disposed before ToArray so its trailer is in the buffer.
			using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Fastest)) gz.Write(d, 0, d.Length);
			return ms.ToArray();
		}
	}

	// map data version 8, then the compressed package as int32 length + bytes
	static byte[] Wrap(byte[] comp)
	{
		using (var ms = new MemoryStream()) {
			// BinaryWriter writes both ints little-endian, so the layout is version, length, then
			// bytes.
			using (var bw = new BinaryWriter(ms)) { bw.Write(8); bw.Write(comp.Length); bw.Write(comp); bw.Flush(); return ms.ToArray(); }
		}
	}

	struct MapState { public int[] a, b; public byte[] tail; public int size, len; public Stopwatch sw; }
	static readonly object lk = new object();
	static int[] snapA, snapB; static byte[] snapTail; static int snapSize, snapLen;
	static byte[] cachedResult;        // last returned payload (GetMapData result = payload+gzip or cache)
	static volatile bool fastOk;       // verified at join: Payload() == vanilla pre-gzip payload on this client
	static bool verified, bypassMap;
	static volatile bool workerBusy;   // prewarm gzip running
	static float nextPrewarm;
	internal static string lastMapWhy = "";

	// Minimap::GetMapData prefix: answer from the cache when nothing relevant changed, or from the
	// word-expanded payload (only after the join self-check proved them byte-identical)
	static bool MapPre(Minimap __instance, ref byte[] __result, out MapState __state)
	{
		// A default state makes MapPost do nothing when vanilla runs uncached.
		__state = default(MapState);
		if (bypassMap || !Active) return true;
		try {
			var sw = Stopwatch.StartNew();
			var exp = (BitArray)fExplored.GetValue(__instance);
			var oth = (BitArray)fOthers.GetValue(__instance);
			// A shared map shorter than explored would make Expand read past its words, so vanilla
			// handles that case.
			if (exp == null || oth == null || oth.Length < exp.Length) return true;
			var ws = Words(exp);
			var wo = Words(oth);
			// The shared map is cut to explored's word count so the cache compare sees only the
			// bits the payload contains.
			if (wo.Length > ws.Length) Array.Resize(ref wo, ws.Length);
			// Only the first len bits of the shared map are written, so bits past explored's
			// length are zeroed. Example: len 70 gives 3 words and r 6, so the last word keeps
			// mask 0x3F.
			if (oth.Length > exp.Length) { int r = exp.Length & 31; if (r != 0) wo[wo.Length - 1] &= (1 << r) - 1; }
			var tail = Tail(__instance);
			__state = new MapState { a = ws, b = wo, tail = tail, size = __instance.m_textureSize, len = exp.Length, sw = sw };
			lock (lk) {
				// Every compare is exact on words and tail bytes, so a hit returns bytes built
				// from identical input.
				if (Cache.Value && cachedResult != null && snapSize == __instance.m_textureSize && snapLen == exp.Length &&
					Same(snapA, ws) && Same(snapB, wo) && Same(snapTail, tail)) {
					// Returns a copy so a caller that changes the array cannot corrupt the cached
					// bytes.
					__result = (byte[])cachedResult.Clone();
					lastMapWhy = "cache hit " + sw.ElapsedMilliseconds + "ms";
					// Harmony still runs the postfix when a prefix returns false, so clearing sw
					// keeps MapPost from storing again and from overwriting lastMapWhy.
					__state.sw = null;
					return false;
				}
			}
			if (Fast.Value && fastOk) {
				var payload = Payload(__state.size, __state.len, ws, wo, tail);
				var res = Wrap(Compress(payload));
				ZLog.Log("Minimap: compressed mapData " + payload.Length + " => " + res.Length + " bytes (MinimapCache fast path)");
				// The cache keeps res and the caller gets a copy.
				Store(__state, res);
				__result = (byte[])res.Clone();
				lastMapWhy = "fast " + sw.ElapsedMilliseconds + "ms";
				__state.sw = null;
				return false;
			}
		} catch (Exception e) { L.LogWarning("SaveHitchFix map prefix failed, using vanilla: " + e.Message); __state = default(MapState); }
		return true;
	}

	static void MapPost(byte[] __result, MapState __state)
	{
		if (__state.sw == null || __state.a == null || __result == null) return;
		// Stores a separate copy from the array vanilla returned to its caller.
		try { Store(__state, (byte[])__result.Clone()); lastMapWhy = "vanilla " + __state.sw.ElapsedMilliseconds + "ms"; } catch { }
	}

	static void Store(MapState s, byte[] res)
	{
		lock (lk) { snapA = s.a; snapB = s.b; snapTail = s.tail; snapSize = s.size; snapLen = s.len; cachedResult = res; }
	}

	// LoadMapData(data) runs at player spawn, behind the loading/sleep screen: run vanilla GetMapData
	// once, compare with the fast payload, seed the cache from it, and only then trust the fast path
	static void LoadPost(Minimap __instance)
	{
		if (verified || !Active || !Verify.Value) return;
		// Set before the work, so a check that throws is not repeated on a later load. The fast
		// path then stays off.
		verified = true;
		try {
			var sw = Stopwatch.StartNew();
			var exp = (BitArray)fExplored.GetValue(__instance);
			var oth = (BitArray)fOthers.GetValue(__instance);
			int[] ws = Words(exp), wo = Words(oth);
			if (wo.Length > ws.Length) Array.Resize(ref wo, ws.Length);
			if (oth.Length > exp.Length) { int r = exp.Length & 31; if (r != 0) wo[wo.Length - 1] &= (1 << r) - 1; }
			byte[] tail = Tail(__instance);
			// Without this flag MapPre would answer the reference call from the cache or the fast
			// path, and the check would compare the fast payload with itself.
			bypassMap = true;
			byte[] vanilla;
			try { vanilla = (byte[])mGetMapData.Invoke(__instance, null); }
			finally { bypassMap = false; }
			long vMs = sw.ElapsedMilliseconds;
			var vp = new ZPackage(vanilla);
			int ver = vp.ReadInt();
			byte[] vinner = vp.ReadCompressedPackage().GetArray();
			var fast = Payload(__instance.m_textureSize, exp.Length, ws, wo, tail);
			// 8 is the version Wrap writes, and the inner bytes must match exactly.
			bool ok = ver == 8 && Same(vinner, fast);
			fastOk = ok;
			// Seeds the cache with the vanilla bytes even when the check failed, so the cache
			// works without the fast path.
			Store(new MapState { a = ws, b = wo, tail = tail, size = __instance.m_textureSize, len = exp.Length }, (byte[])vanilla.Clone());
			L.LogMessage("SaveHitchFix: join self-check " + (ok ? "PASSED" : "FAILED (version " + ver + ", vanilla " + vinner.Length + " vs fast " + fast.Length + " bytes) - fast path OFF this session, cache still on") +
				"; vanilla GetMapData took " + vMs + " ms, check total " + sw.ElapsedMilliseconds + " ms (behind loading screen)");
		} catch (Exception e) { fastOk = false; L.LogWarning("SaveHitchFix: join self-check error, fast path OFF: " + e.Message); }
	}

	// periodic background pre-compress of the map when it changed since the cached result
	static void PrewarmTick()
	{
		// Requires fastOk because the worker builds with Payload, which is only trusted after the
		// join check passed.
		if (Prewarm.Value <= 0f || !Cache.Value || !fastOk || workerBusy || Time.realtimeSinceStartup < nextPrewarm) return;
		// Moved forward before the checks, so an unchanged map or a failure waits a full interval
		// before the next snapshot.
		nextPrewarm = Time.realtimeSinceStartup + Prewarm.Value;
		var m = Minimap.instance;
		if (m == null || Player.m_localPlayer == null) return;
		try {
			var exp = (BitArray)fExplored.GetValue(m);
			var oth = (BitArray)fOthers.GetValue(m);
			if (exp == null || oth == null || oth.Length < exp.Length) return;
			var ws = Words(exp);
			var wo = Words(oth);
			if (wo.Length > ws.Length) Array.Resize(ref wo, ws.Length);
			if (oth.Length > exp.Length) { int r = exp.Length & 31; if (r != 0) wo[wo.Length - 1] &= (1 << r) - 1; }
			var tail = Tail(m);
			int size = m.m_textureSize, len = exp.Length;
			// The worker only reads these fresh arrays from the main-thread snapshot, never the
			// live BitArrays or pin list.
			var s = new MapState { a = ws, b = wo, tail = tail, size = size, len = len };
			lock (lk) { if (cachedResult != null && snapSize == size && snapLen == len && Same(snapA, ws) && Same(snapB, wo) && Same(snapTail, tail)) return; }
			// Set on the main thread before Start, so the next tick cannot start a second worker.
			workerBusy = true;
			var th = new Thread(delegate()   // gzip+wrap off the main thread, then store the result
			{
				try {
					var res = Wrap(Compress(Payload(size, len, ws, wo, tail)));
					// The result is stored with the snapshot it was built from. If the map changed
					// during the gzip, the next compare misses instead of returning stale data.
					Store(s, res);
				} catch { }
				finally { workerBusy = false; }
			});
			th.IsBackground = true; th.Name = "MinimapCache prewarm"; th.Priority = System.Threading.ThreadPriority.BelowNormal;
			th.Start();
		} catch (Exception e) { L.LogWarning("SaveHitchFix prewarm skipped: " + e.Message); }
	}

	// ---- save dedup / combat deferral (Game.SavePlayerProfile prefix+finalizer, Game.UpdateSaving) ----
	[ThreadStatic] static bool inTimer;
	static bool bypassSave;            // our own forced save (combat ended, screen ended)
	static float lastSaveEnd = -999f, pendingSince = -1f, calmSince = -1f;
	static string pendingWhy;
	static bool screenPendingLogout;   // pending screen-end save must set the logout point
	static string runWhy;              // finalizer log: trigger of a save that did not go straight to vanilla

	static void TimerPre() { inTimer = true; }
	/// <summary>
	/// Returning the exception unchanged rethrows it, and the finalizer clears the flag even when
	/// UpdateSaving throws.
	/// </summary>
	static Exception TimerFin(Exception __exception) { inTimer = false; return __exception; }
	static void ShutPre()
	{
		// Shutdown saves go straight through SavePre, so any pending deferred or moved save is
		// dropped here.
		if (pendingSince >= 0f || screenPendingSince >= 0f)
			L.LogMessage("SaveHitchFix: shutdown/logout - the shutdown save also covers the deferred " +
				(pendingSince >= 0f ? pendingWhy : "after-screen") + " save");
		pendingSince = -1f;
		screenPendingSince = -1f;
	}

	// ---- save at screen end ----
	static float lastBlackAt = -999f, screenPendingSince = -1f;
	static int holdUntilFrame = -1;   // keep the screen black until this frame
	static bool inWake;
	static int sScreenHeld, sScreenDelayed; static long sScreenHeldMs;   // reset by ScreenSaveStats
	static int sWakeSaves, sHeldAll, sDelayedAll;                          // totals since start
	static string lastDecide;

	static void WakePre() { inWake = true; }
	static Exception WakeFin(Exception __exception) { inWake = false; return __exception; }

	internal static string SaveTotalStats() { return "saves wakeUp=" + sWakeSaves + " heldBehindScreen=" + sHeldAll + " movedAfterScreen=" + sDelayedAll + " (since start)"; }

	// fade alpha of the loading overlay (teleport, sleep, loading); 0 when idle
	static float ScreenAlpha()
	{
		try {
			var h = Hud.instance;
			if (h == null || h.m_loadingScreen == null || !h.m_loadingScreen.gameObject.activeInHierarchy) return 0f;
			return h.m_loadingScreen.alpha;
		} catch { return 0f; }
	}

	static void ScreenWatch()
	{
		// Any alpha above 0.01 counts as still black, including the tail of the fade-out.
		if (ScreenAlpha() > 0.01f) lastBlackAt = Time.realtimeSinceStartup;   // still black (fade-out)
	}

	internal static bool HoldBlack() { return holdUntilFrame >= Time.frameCount && Hud.instance != null; }

	static string ScreenMode() { return ScreenSave != null ? ScreenSave.Value : "Off"; }

	internal static string ScreenSaveStats()
	{
		string s = "saveAtScreenEnd " + ScreenMode() + " heldBehindScreen=" + sScreenHeld + (sScreenHeld > 0 ? " avg=" + (sScreenHeldMs / sScreenHeld) + "ms" : "") + " delayed=" + sScreenDelayed;
		// Per-report counters are reset on each read. The sHeldAll-style totals keep counting.
		sScreenHeld = sScreenDelayed = 0; sScreenHeldMs = 0;
		return s;
	}

	static bool SavePre(Game __instance, bool setLogoutPoint, bool isFromRpc, out Stopwatch __state)
	{
		__state = null;
		try {
			// Saves passed straight through still get a stopwatch, so SaveFin records lastSaveEnd
			// and logs them.
			if (!Active || bypassSave || __instance.IsShuttingDown() || Player.m_localPlayer == null) { __state = Stopwatch.StartNew(); lastMapWhy = ""; return true; }
			// Only server-RPC and timer saves may be skipped or deferred. Every other save only
			// goes through the screen-end check.
			bool periodic = isFromRpc || inTimer;
			string kind = isFromRpc ? "server rpc" : (inTimer ? "timer" : "other");

			// save-at-screen-end: the character save and the loading screen are not synchronised; a
			// save that lands while the screen is ending lands on the first visible frames, so the
			// in-game "hitch" appears. Run it during the still-black frames (HoldScreen) or later.
			runWhy = null;
			if (!periodic && ScreenMode() != "Off")
			{
				Player pl = Player.m_localPlayer;
				float now = Time.realtimeSinceStartup;
				float alpha = ScreenAlpha();
				// Refreshes lastBlackAt first, so a still-black screen counts as 0 s since black.
				ScreenWatch();
				// While the player is still asleep, teleporting or dead, the save is not treated
				// as a screen-end save.
				bool screenPath = !pl.IsSleeping() && !pl.IsTeleporting() && !pl.IsDead()
					&& (alpha > 0.01f || now - lastBlackAt <= 1f);
				if (inWake && !pl.IsDead()) { screenPath = true; sWakeSaves++; }   // game just woke the player up
				lastDecide = "alpha=" + alpha.ToString("0.00") + " sinceBlack=" + (lastBlackAt < 0f ? "never" : (now - lastBlackAt).ToString("0.0") + "s") + (inWake ? " wake-up" : "") + (screenPath ? " -> screen end" : " -> normal");
				if (screenPath) {
					// Below alpha 0.5 the screen is already visibly fading, so holding it would
					// not hide the save.
					if (ScreenMode() == "HoldScreen" && alpha >= 0.5f) {   // screen black: save now, keep it black longer
						// HoldBlack reports true up to this frame.
						holdUntilFrame = Time.frameCount + 3;
						sScreenHeld++; sHeldAll++;
						runWhy = "at screen end" + (inWake ? " (wake-up)" : "") + ", black screen held";
					} else {   // Delay mode or already mostly faded: save after the screen is gone
						// Only the first request starts the pending save. Later ones merge into
						// it.
						if (screenPendingSince < 0f) { screenPendingSince = now; sScreenDelayed++; sDelayedAll++;
							L.LogMessage("SaveHitchFix: save at the end of a loading / teleport / sleep screen moved to " + ScreenDelay.Value.ToString("0.0") + " s after the screen is gone"); }
						// A merged request that wanted the logout point keeps that wish.
						screenPendingLogout |= setLogoutPoint;
						if (Log.Value) L.LogMessage("SaveHitchFix: save request (" + lastDecide + ") moved after the screen");
						return false;
					}
				}
			}

			if (periodic) {
				float now = Time.realtimeSinceStartup;
				// Example: with a 20 s window, a save that ended at 100 s skips a timer save at
				// 115 s but not one at 121 s.
				if (Dedup.Value > 0f && now - lastSaveEnd < Dedup.Value) {
					if (inTimer) fSaveTimer?.SetValue(__instance, 0f);   // restart the timer's interval
					L.LogMessage("SaveHitchFix: skipped " + kind + " save, a save completed " + (now - lastSaveEnd).ToString("0.0") + " s ago (DedupWindowSec=" + Dedup.Value + ")");
					return false;
				}
				string why;
				if (Defer.Value > 0f && InCombat(out why)) {
					if (inTimer) fSaveTimer?.SetValue(__instance, 0f);
					// The first deferral fixes the start of the cap. Later requests only extend
					// the wait, up to the same cap.
					if (pendingSince < 0f) { pendingSince = now; pendingWhy = kind; calmSince = -1f;
						L.LogMessage("SaveHitchFix: deferring " + kind + " save (" + why + "), max " + Defer.Value + " s"); }
					return false;
				}
			}
			__state = Stopwatch.StartNew(); lastMapWhy = "";
		} catch (Exception e) { L.LogWarning("SaveHitchFix save prefix error, saving normally: " + e.Message); __state = Stopwatch.StartNew(); }
		return true;
	}

	static Exception SaveFin(Exception __exception, bool setLogoutPoint, bool isFromRpc, Stopwatch __state)
	{
		// A null stopwatch means the prefix skipped, deferred or moved the save, so no save ran.
		if (__state != null) {
			lastSaveEnd = Time.realtimeSinceStartup;
			pendingSince = -1f;     // any save cancels a pending deferred save
			if (runWhy != null && runWhy.StartsWith("at screen end")) { sScreenHeldMs += __state.ElapsedMilliseconds; holdUntilFrame = Time.frameCount + 3; }   // keep black past the screen-end edge
			if (Log.Value) L.LogMessage("SaveHitchFix: save (" + (runWhy ?? (bypassSave ? "deferred " + pendingWhy : (isFromRpc ? "server rpc" : (inTimer ? "timer" : "other")))) + ") took " + __state.ElapsedMilliseconds + " ms; map " + (lastMapWhy.Length > 0 ? lastMapWhy : "n/a") + (__exception != null ? "; EXCEPTION " + __exception.Message : "") + (lastDecide != null ? "; " + lastDecide : ""));
		}
		// Cleared every time, so one request's decision never shows up in the next save's log.
		runWhy = null; lastDecide = null;
		return __exception;
	}

	static FieldInfo fSaveTimer = AccessTools.Field(typeof(Game), "m_saveTimer");
	static FieldInfo fLastCombat = AccessTools.Field(typeof(Player), "m_lastCombatTimer");
	static FieldInfo fMusCombat = AccessTools.Field(typeof(MusicMan), "m_combatTimer");
	static MethodInfo mCurMusic = AccessTools.Method(typeof(MusicMan), "GetCurrentMusic");
	static bool InCombat(out string why)
	{
		why = null;
		Player p = Player.m_localPlayer;
		if (p == null) return false;
		try {
			if (p.IsTargeted()) { why = "targeted"; return true; }
			// Fewer than 3 s on this timer counts as attacking.
			if (fLastCombat != null && (float)fLastCombat.GetValue(p) < 3f) { why = "attacking"; return true; }
			MusicMan mm = MusicMan.instance;
			if (mm != null) {
				string cur = mCurMusic?.Invoke(mm, null) as string;
				if (cur != null && cur.StartsWith("boss", StringComparison.OrdinalIgnoreCase)) { why = "boss music " + cur; return true; }
				if (fMusCombat != null && (float)fMusCombat.GetValue(mm) > 0f) { why = "combat music"; return true; }
			}
		} catch { }
		return false;
	}

	// main-thread tick: run a deferred save once combat has been over for 2 s, or once the cap is reached
	internal static void Tick()
	{
		if (!Active) return;
		PrewarmTick();
		ScreenWatch();
		if (screenPendingSince >= 0f) ScreenTick();
		if (pendingSince < 0f) return;
		Game g = Game.instance;
		float now = Time.realtimeSinceStartup;
		// Pending saves are dropped at shutdown. ShutPre notes that the shutdown save covers them.
		if (g == null || g.IsShuttingDown()) { pendingSince = -1f; return; }
		if (Player.m_localPlayer == null) return;
		string why;
		bool outOfCombat = !InCombat(out why);
		if (!outOfCombat) calmSince = -1f;
		else if (calmSince < 0f) calmSince = now;
		// Example: with Defer 30 and pendingSince 100 s, the save runs by 130 s even if combat
		// goes on.
		bool cap = now - pendingSince >= Defer.Value;
		// Requires 2 s of continuous calm. Any combat tick resets calmSince.
		bool calm = outOfCombat && now - calmSince >= 2f;
		if (!cap && !calm) return;
		L.LogMessage("SaveHitchFix: running deferred " + pendingWhy + " save after " + (now - pendingSince).ToString("0.0") + " s (" + (cap ? "cap reached" : "combat over") + ")");
		// Lets SavePre pass this save straight through instead of deferring it again.
		bypassSave = true;
		// The pending save is cleared in finally, even if this save throws, so it is not retried
		// every tick.
		try { g.SavePlayerProfile(true, false); }
		catch (Exception e) { L.LogWarning("deferred save failed: " + e.Message); }
		finally { bypassSave = false; pendingSince = -1f; }
	}

	// called from Tick(): run a deferred screen-moved save once the screen has been gone Delay s
	static void ScreenTick()
	{
		Game g = Game.instance;
		float now = Time.realtimeSinceStartup;
		if (g == null || g.IsShuttingDown()) { screenPendingSince = -1f; return; }
		if (Player.m_localPlayer == null) return;
		// lastBlackAt is refreshed by ScreenWatch each tick. Example: with Delay 2, the save runs
		// 2 s after the last frame with alpha above 0.01.
		bool cap = now - lastBlackAt >= ScreenDelay.Value;                 // screen gone for Delay s
		// Stops waiting after 30 s if something keeps the overlay up, so the save is not lost.
		bool giveUp = now - screenPendingSince >= 30f;                     // nothing ended the screen
		if (!cap && !giveUp) return;
		bool logout = screenPendingLogout;
		// Cleared before the save, so a throwing save is not retried.
		screenPendingSince = -1f; screenPendingLogout = false;
		// This reason does not start with "at screen end", so SaveFin does not hold the screen for
		// it.
		runWhy = "moved from the screen end, " + (giveUp ? "30 s cap" : ScreenDelay.Value.ToString("0.0") + " s after it");
		bypassSave = true;
		try { g.SavePlayerProfile(logout, false); }
		catch (Exception e) { L.LogWarning("moved save failed: " + e.Message); }
		finally { bypassSave = false; runWhy = null; }
	}
}
