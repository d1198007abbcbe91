using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace SpawnBudget;

public partial class Plugin : ValheimPerformanceFixes.ModuleBehaviour
{
	/// <summary>
	/// Forgets the entry with the lowest rank key from the slowest-cost table, together with its
	/// measurements.
	/// </summary>
	private static void LocSlowDropOne()
	{
		if (locSlowNames.Count == 0) return;
		int worst = 0;
		// On equal keys, the earlier entry is dropped, since only a strictly lower key moves
		// worst.
		for (int i = 1; i < locSlowNames.Count; i++)
		{
			if (RankKey(locSlowNames[i]) < RankKey(locSlowNames[worst])) worst = i; // lowest RankKey is dropped
		}
		// Every table is cleared by name before RemoveAt, because RemoveAt shifts the indexes. An
		// empty table leaves everything unchanged.
		locSlowMs.Remove(locSlowNames[worst]);
		locStallMs.Remove(locSlowNames[worst]);
		locFast.Remove(locSlowNames[worst]);
		locGuess.Remove(locSlowNames[worst]);
		locSlowNames.RemoveAt(worst);
	}

	private static void LocReleaseAll()
	{
		ReserveReset();
		// Unsaved slow-cost changes are written out before the references are released.
		if (locSlowDirty) LocSlowSave();
		locByName.Clear();
		foreach (var kv in locHeldRefs)
		{
			// A failing Release is ignored, so the remaining references are still released.
			try { kv.Value.Release(); } catch { }
		}
		locHeldRefs.Clear();
	}

	private static bool ZonePre(Vector2s zoneID, ZoneSystem.SpawnMode mode, ref UnityEngine.GameObject root, ref bool __result)
	{
		// Start loading the prefabs around this zone before anything may be postponed.
		if (mode == ZoneSystem.SpawnMode.Client)
		{
			// Early loading runs for every client spawn, even when throttling is off or the spawn
			// is then postponed.
			try { EarlyLoadAround(zoneID); } catch { }
		}
		if (!ZoneThrottle.Value || mode != ZoneSystem.SpawnMode.Client) return true;
		// Zones next to the player are never postponed.
		if (PbNear(zoneID)) {
			sPbZoneKept++;
			zoneDefer = 0;
			return true;
		}
		try
		{
			// Throttling only kicks in once the game has settled, and then only while something else is
			// already heavy (last zone, location, dungeon, spawn budget, slow frame, heavy job or world budget).
			if (!Settled()) { zoneDefer = 0; return true; }
			NewFrame();
			int f = Time.frameCount;
			string heavy =
				zoneFrame >= f - 1 ? "zoneLastFrame" :
				locFrame >= f - 1 ? "location" :
				dgActive > 0 || dgLoading > 0 ? "dungeon" :
				spawnMs > BudgetMs.Value || prevSpawnMs > BudgetMs.Value ? "objBudget" :
				Time.unscaledDeltaTime * 1000f > ZoneHeavyMs.Value ? "heavyFrame" :
				HeavyBusyOther("zone") ? "heavyJob" :
				(!WbCanStart() ? "worldBudget" : null);
			// The heavy lane is only claimed when nothing else is heavy. Failing to get it counts
			// as another heavy job.
			if (heavy == null && !TryClaimHeavy("zone")) heavy = "heavyJob";
			// The cap is ZoneMaxDefer held to 1..60, so 0 gives 1 and 100 gives 60. After that
			// many postponements in a row, the zone spawns regardless.
			if (heavy == null || zoneDefer >= System.Math.Max(1, System.Math.Min(ZoneMaxDefer.Value, 60)))
			{
				zoneDefer = 0;
				// Only spawns that pass this check are timed. The early returns above leave zoneT0
				// at -1, so ZonePost charges nothing for them.
				zoneT0 = coSw.Elapsed.TotalMilliseconds;
				zoneAcc0 = ValheimPerformanceFixes.FrameCost.Total;
				return true;
			}
			// Logged only at the first postponement of a run.
			if (zoneDefer == 0 && LogSlow.Value)
			{
				string detail = "";
				if (heavy == "heavyFrame" || heavy == "heavyJob") detail = " owner=" + prevHfName + "/" + prevHfOwner + " " + prevHfMs.ToString("0.0") + "ms" + (heavyJobWhy != "-" ? " job=" + heavyJobWhy : "");
				Log("zone spawn postponed (" + heavy + ", dt " + (Time.unscaledDeltaTime * 1000f).ToString("0") + " ms" + detail + ")");
			}
			zoneDefer++;
			sZoneDeferred++;
			// Returning false skips the game's method, and the result and root report that the
			// zone did not spawn.
			root = null;
			__result = false;
			return false;
		}
		catch { return true; }
	}

	private static void ZonePost(ZoneSystem.SpawnMode mode, bool __result)
	{
		if (zoneT0 >= 0)
		{
			double zdt = coSw.Elapsed.TotalMilliseconds - zoneT0;
			zoneT0 = -1;
			if (__result)
			{
				WbCharge(zdt);
				// Self time of the zone build itself, everything else underneath is counted where it happened.
				ValheimPerformanceFixes.FrameCost.AddOwn("zone", zdt, zoneAcc0, "zone build");
			}
		}
		if (__result) ValheimPerformanceFixes.FrameCost.MarkWorldBuild("zone");
		if (__result && mode == ZoneSystem.SpawnMode.Client)
		{
			zoneFrame = Time.frameCount;
			sZones++;
		}
	}

	/// <summary>Credit bucket for one generator: separate per instance when DgPerInstance is on.</summary>
	private static string DgClaim(DungeonGenerator dg)
	{
		// With per-instance off or no generator, all dungeons share a single claim.
		if (!(DgPerInstance != null && DgPerInstance.Value) || dg == null) return "dungeon";
		return "dungeon#" + dg.GetInstanceID();
	}

	/// <summary>
	/// Whether the instance currently being built should take the soft-start rules (capped at
	/// DgBudgetMs, pauses for other heavy work) instead of the plain ones: on while DgSoftEntry is
	/// set and the game is in.
	/// </summary>
	private static bool SoftDungeon()
	{
		try { return DgSoftEntry != null && DgSoftEntry.Value && InGame(); } catch { return false; }
	}

	/// <summary>
	/// A list setting, comma separated, empty parts and surrounding spaces dropped.
	/// </summary>
	private static string[] SplitList(string s)
	{
		List<string> l = new List<string>();
		if (s != null)
		{
			foreach (string part in s.Split(','))
			{
				string t = part.Trim();
				if (t.Length > 0) l.Add(t);
			}
		}
		return l.ToArray();
	}

	/// <summary>
	/// Decides whether a dungeon should be left to load all its rooms in the game's own call, and
	/// why. Two reasons: first the exclude list, matched against the generator's name and its root
	/// object's name (with (Clone) removed); second, when StaggerModdedDungeons is off, a generator
	/// whose name does not start with one of the vanilla dungeon names. Case ignored, first hit wins.
	/// </summary>
	private static string DgStaggerSkip(DungeonGenerator dg)
	{
		if (dg == null) return null;
		string gen = dg.name ?? "";
		string start = "";
		try { start = dg.transform.root.name.Replace("(Clone)", ""); } catch { }
		if (DgStagExclude != null)
		{
			// Re-split only when the setting's text changes.
			if (dgExSrc != DgStagExclude.Value) { dgExSrc = DgStagExclude.Value; dgExCache = SplitList(dgExSrc); }
			foreach (string pat in dgExCache)
			{
				// Exclude patterns match anywhere in either name. Vanilla names only match at the
				// start of the generator's name.
				if (gen.IndexOf(pat, System.StringComparison.OrdinalIgnoreCase) >= 0 || start.IndexOf(pat, System.StringComparison.OrdinalIgnoreCase) >= 0)
					return "in StaggerExcludeList (" + pat + ")";
			}
		}
		if (DgStagModded != null && !DgStagModded.Value)
		{
			if (dgVanSrc != DgVanillaNames.Value) { dgVanSrc = DgVanillaNames.Value; dgVanCache = SplitList(dgVanSrc); }
			bool vanilla = false;
			foreach (string pat in dgVanCache)
			{
				if (gen.StartsWith(pat, System.StringComparison.OrdinalIgnoreCase)) { vanilla = true; break; }
			}
			if (!vanilla) return "not in VanillaDungeonNames and StaggerModdedDungeons is off";
		}
		return null;
	}

	private static string DgCheckStats()
	{
		return "dungeon checks=" + sDgChecked + " missingRooms=" + sDgMissing + " rebuilt=" + sDgRebuilt + " switchedOn=" + sDgReactivated + " stuck=" + sDgStuck + " finished=" + sDgForced + " staggerSkipped=" + sDgStagSkipped + " unloadsSpread=" + sDgUnloadSpread;
	}

	/// <summary>
	/// Whether this generator's rooms are currently built or loaded by a spread that has not finished.
	/// </summary>
	private static bool DgSpreading(DungeonGenerator dg)
	{
		foreach (DgJob j in dgJobs)
		{
			if (j.dg == dg && !j.done) return true;
		}
		foreach (DgLoadJob lj in dgLoadJobs)
		{
			if (lj.dg == dg && !lj.done) return true;
		}
		return false;
	}

	private static System.Collections.IEnumerator DgCheckRooms(DungeonGenerator dg, System.Array rooms, string name)
	{
		float t0 = Time.unscaledTime;
		bool forced = false;
		while (true)
		{
			// The check runs once every 10 frames.
			for (int i = 0; i < 10; i++) yield return null;
			if (dg == null) yield break;
			bool done = false;
			try { done = (loadedRooms.Invoke(dg) == null) && !DgSpreading(dg); }
			catch { yield break; }
			if (done) break;
			if (Time.unscaledTime - t0 < 20f) continue;
			// Past 20 s, a spread that is still in progress only means a busy stretch, so the wait
			// goes on.
			if (DgSpreading(dg)) continue; // still working (a busy moment), not a hang
			if (forced) { Log("dungeon room check: " + name + " still not built after it was finished by hand; left to the game"); yield break; }
			forced = true;
			sDgStuck++;
			int need = -1;
			try { need = roomsToLoad.Invoke(dg); } catch { }
			Log("dungeon room check: " + name + " still waiting for " + need + " room load(s) after 20 s; loading the rest now and building it");
			try
			{
				int fetched = 0;
				for (int i = 0; i < rooms.Length; i++)
				{
					SoftReferenceableAssets.SoftReference<UnityEngine.GameObject> rp = ((DungeonDB.RoomData)fRd.GetValue(rooms.GetValue(i))).m_prefab;
					if (rp.IsLoaded) continue;
					rp.Load();
					heldRefs.Invoke(dg).Add(rp);
					fetched++;
				}
				// Only while the rooms are still waiting (loadedRooms not yet cleared). Any room's
				// asset ID would serve; the first one is used.
				if (loadedRooms.Invoke(dg) != null && onRoomLoaded != null && rooms.Length > 0)
				{
					// With one load left, RoomLoadedPre treats the invoked callback as the last
					// one (it only passes through above one), so the generator goes on to build
					// its rooms.
					roomsToLoad.Invoke(dg) = 1;
					DungeonDB.RoomData rd0 = (DungeonDB.RoomData)fRd.GetValue(rooms.GetValue(0));
					onRoomLoaded.Invoke(dg, rd0.m_prefab.m_assetID, SoftReferenceableAssets.LoadResult.Success);
					sDgForced++;
					Log("dungeon room check: " + name + " finished (" + fetched + " room asset(s) loaded at once)");
				}
			}
			catch (System.Exception e) { Log("dungeon room check: finishing " + name + " threw: " + e.Message); yield break; }
			// A fresh 20 s wait for the finished build. If it still has not completed after that,
			// the check gives up because forced is set.
			t0 = Time.unscaledTime;
		}
		// Verify: check the generator's planned rooms against the room objects it already has, place
		// what is missing with the generator's own PlaceRoom, and switch rooms that are off back on.
		// A room matches by name and distance.
		if (DgVerify == null || !DgVerify.Value) yield break; // verify and restore off: just left alone
		try
		{
			// The generator's child objects that carry a Room component.
			List<UnityEngine.Transform> pool = new List<UnityEngine.Transform>();
			UnityEngine.Transform parent = dg.transform;
			for (int i = 0; i < parent.childCount; i++)
			{
				UnityEngine.Transform t = parent.GetChild(i);
				if (t == null || t.GetComponent<Room>() == null) continue;
				pool.Add(t);
			}
			int matched = 0, missing = 0, placed = 0, switched = 0;
			List<string> placedNames = new List<string>();
			bool batch = false;
			try
			{
				for (int i = 0; i < rooms.Length; i++)
				{
					object roomdata = rooms.GetValue(i);
					DungeonDB.RoomData rd = (DungeonDB.RoomData)fRd.GetValue(roomdata);
					UnityEngine.Vector3 p = (UnityEngine.Vector3)fPos.GetValue(roomdata);
					UnityEngine.Quaternion q = (UnityEngine.Quaternion)fRot.GetValue(roomdata);
					string nm = rd.m_prefab.Name;
					int hit = -1;
					for (int j = 0; j < pool.Count; j++)
					{
						UnityEngine.Transform t = pool[j];
						if (t == null) continue;
						if (t.name != nm) continue;
						// Same name within 1 m counts as the same room.
						if ((t.position - p).sqrMagnitude < 1f) { hit = j; break; }
					}
					if (hit >= 0)
					{
						matched++;
						UnityEngine.GameObject go = pool[hit].gameObject;
						// Removed so that one object can match only one planned room.
						pool.RemoveAt(hit);
						if (!go.activeSelf)
						{
							go.SetActive(true);
							switched++;
							sDgReactivated++;
						}
						continue;
					}
					missing++;
					sDgMissing++;
					placedNames.Add(nm + " @" + p.x.ToString("0") + "," + p.y.ToString("0") + "," + p.z.ToString("0"));
					// Without the delegate, missing rooms are still counted and listed but not
					// placed.
					if (placeRoomD == null) continue;
					// The DropNSpawn context is opened only at the first missing room. It is
					// closed in finally, even when a placement throws.
					if (!batch)
					{
						try { if (dnsBeginD != null) batch = dnsBeginD.Invoke(dg); } catch { }
					}
					try
					{
						// The generator's own PlaceRoom.
						placeRoomD.Invoke(dg, rd, p, q, null, ZoneSystem.SpawnMode.Client);
						placed++;
						sDgRebuilt++;
					}
					catch (System.Exception e) { Log("dungeon room check: building " + nm + " threw: " + e.Message); }
				}
				// Snap to ground after placing rooms.
				if (placed > 0)
				{
					try { SnapToGround.SnappAll(); }
					catch { }
				}
			}
			finally
			{
				if (batch) { try { dnsEndD.Invoke(); } catch { } }
			}
			sDgChecked++;
			if (missing > 0 || switched > 0)
			{
				Log("dungeon room check: " + name + " " + DgWhere(dg) + " planned=" + rooms.Length + " created=" + matched + " missing=" + missing + " rebuilt=" + placed + " switchedOn=" + switched + (placedNames.Count > 0 ? " -> " + string.Join(", ", placedNames) : ""));
			}
			else if (LogSlow.Value)
			{
				Log("dungeon room check: " + name + " planned=" + rooms.Length + " all built and on");
			}
		}
		catch (System.Exception e) { Log("dungeon room check threw for " + name + ": " + e.Message); }
	}

	private static bool LoadRoomsPre(DungeonGenerator __instance)
	{
		// Inside an open zone generation window, the rooms load the vanilla way.
		if (genOpen.Count > 0) return true;
		NoteDgBuild(__instance);
		// Dungeon next to the player: left to the vanilla load, unless SfDgInterior is on.
		try
		{
			if (SfDgInterior == null || !SfDgInterior.Value)
			{
				if (__instance != null && PbNearPos(__instance.transform.position))
				{
					sPbDgKept++;
					return true;
				}
			}
		}
		catch { }
		// Either switch staggers the loads on its own: DgStagger for the whole session, the soft start
		// while it applies.
		if (!DgStagger.Value && !SoftDungeon()) return true;
		// Without the soft start, the stagger waits until the game has settled.
		if (!SoftDungeon()) { if (!Settled()) return true; }
		try
		{
			string why = DgStaggerSkip(__instance);
			if (why != null)
			{
				sDgStagSkipped++;
				if (dgSkipLogged.Add(__instance.name ?? "?")) Log("dungeon room loads not staggered: " + __instance.name + " " + why);
				return true;
			}
		}
		catch { }
		try
		{
			System.Array lr = loadedRooms.Invoke(__instance);
			if (lr == null || lr.Length == 0) return true;
			// Looked up once and cached. DgCheckRooms also needs it to finish a stuck load.
			if (onRoomLoaded == null) onRoomLoaded = AccessTools.MethodDelegate<System.Action<DungeonGenerator, SoftReferenceableAssets.AssetID, SoftReferenceableAssets.LoadResult>>(AccessTools.DeclaredMethod(typeof(DungeonGenerator), "OnRoomLoaded"));
			if (heldRefs.Invoke(__instance) == null) return true;
			ZLog.Log("Loading room prefabs asynchronously (SpawnBudget staggered)");
			// The ZDO is marked as loading in its zone only once. Without a ZDO, the load stays
			// vanilla.
			if (dgLoadingZdo.Invoke(__instance) == null)
			{
				ZDO z = dgNview.Invoke(__instance)?.GetZDO();
				if (z == null) return true;
				dgLoadingZdo.Invoke(__instance) = z;
				ZoneSystem.instance.SetLoadingInZone(z);
			}
			// One pending load per room. RoomLoadedPre only takes over once this count is down to
			// one.
			roomsToLoad.Invoke(__instance) = lr.Length;
			inst.StartCoroutine(StaggerLoads(__instance, lr));
			return false;
		}
		catch (System.Exception e) { Log("dungeon stagger setup failed, vanilla: " + e.Message); return true; }
	}

	static IEnumerator StaggerLoads(DungeonGenerator dg, Array rooms)
	{
		dgLoading++;
		Stopwatch wall = Stopwatch.StartNew();
		string name = dg.name;
		// The job lets a save flush request the rest at once (FlushDgLoads); the flight counts this
		// dungeon's loads still out, dgInFlightAll those of all dungeons.
		DgLoadJob job = new DgLoadJob { dg = dg, rooms = rooms, n = rooms.Length };
		dgLoadJobs.Add(job);
		RoomFlight flight = new RoomFlight { name = name };
		int n = job.n;
		int frames = 0;
		int uniq = 0;
		int wbWait = 0;
		double frameMaxMs = 0;
		HashSet<SoftReferenceableAssets.AssetID> started = new HashSet<SoftReferenceableAssets.AssetID>();
		try
		{
			while (!job.done && job.i < n)
			{
				if (dg == null)
				{
					Log("dungeon stagger aborted (generator destroyed): " + name);
					yield break;
				}
				// SoftEntry waits for a frame where no other heavy job is claimed, then claims
				// the slot itself.
				if (SoftDungeon() && HeavyBusyOther("dungeon"))
				{
					yield return null;
					continue;
				}
				// BudgetLoadRequests: wait for the shared world budget, at most MaxWaitFrames.
				bool budgeted = DgBudgetIssue != null && DgBudgetIssue.Value;
				bool wGo = !budgeted || WbCanStart();
				if (!wGo && wbWait < (DgMaxWait != null ? DgMaxWait.Value : 30))
				{
					wbWait++;
					sDgWaitFrames++;
					yield return null;
					continue;
				}
				if (!wGo) sDgForcedStarts++;
				wbWait = 0;
				if (SoftDungeon())
					TryClaimHeavy("dungeon");
				frames++;
				int issued = 0;
				Stopwatch sw = Stopwatch.StartNew();
				double wallMs = (DgSoftEntry != null && DgSoftEntry.Value) ? DgWallMs.Value : 9999.0;
				if (budgeted) wallMs = Math.Min(wallMs, DgBudgetMs.Value);
				while (job.i < n)
				{
					SoftReferenceableAssets.SoftReference<GameObject> prefab = ((DungeonDB.RoomData)fRd.GetValue(rooms.GetValue(job.i))).m_prefab;
					bool isNew = !started.Contains(prefab.m_assetID);
					int maxLoads = SoftDungeon() ? 1 : DgMaxLoads.Value;
					// GlobalLoadsInFlight: the limit counts the loads of all dungeons.
					int inFlight = DgGlobalFlight != null && DgGlobalFlight.Value ? dgInFlightAll : flight.inFlight;
					// A load for a new unique prefab waits while the in-flight or
					// issued-this-frame limit is reached. SoftEntry forces that limit to 1.
					// After 600 issue frames the limit is ignored so the coroutine cannot
					// hang.
					if (isNew && (inFlight >= maxLoads || issued >= maxLoads) && frames < 600)
						break;
					if (sw.Elapsed.TotalMilliseconds >= wallMs)
						break;
					if (isNew)
					{
						started.Add(prefab.m_assetID);
						uniq++;
						flight.inFlight++;
						dgInFlightAll++;
						issued++;
					}
					// Each unique prefab counts down the in-flight loads only once, on its first
					// callback, and then forwards to vanilla's OnRoomLoaded.
					RoomLoadHandler h = new RoomLoadHandler { counted = isNew, dg = dg, flight = flight };
					heldRefs(dg).Add(prefab);
					job.i++;
					prefab.LoadAsync(new SoftReferenceableAssets.LoadedHandler(h.OnLoaded));
					if (dg == null)
						yield break;
				}
				if (sw.Elapsed.TotalMilliseconds > frameMaxMs)
					frameMaxMs = sw.Elapsed.TotalMilliseconds;
				if (budgeted) WbCharge(sw.Elapsed.TotalMilliseconds);
				if (!job.done && job.i < n)
					yield return null;
			}
			// A save flush requested the rest itself (FlushDgLoads).
			if (job.done) { Log("dungeon room loads finished by save flush: " + name + " rooms=" + n + " issueFrames=" + frames); yield break; }
			sDgStaggered++;
			if (frameMaxMs > sDgStaggerWall)
				sDgStaggerWall = frameMaxMs;
			Log("dungeon room loads staggered: " + name + " rooms=" + n + " uniquePrefabs=" + uniq + " issueFrames=" + frames +
				" wallTotal=" + wall.ElapsedMilliseconds + "ms frameMax=" + frameMaxMs.ToString("0") + "ms");
			// VerifyRoomsAfterStagger: once the dungeon is built, check its rooms (and finish it if it hangs).
			if (DgVerify != null && DgVerify.Value) inst.StartCoroutine(DgCheckRooms(dg, rooms, name));
		}
		finally { job.done = true; dgLoadJobs.Remove(job); dgLoading--; }
	}

	/// <summary>The total cost already accounted in FrameCost, read at the start of a dungeon step.</summary>
	private static double dgAccounted { get { return ValheimPerformanceFixes.FrameCost.Total; } }

	/// <summary>Charges a dungeon step's own cost to 'dungeon': the part not already accounted underneath.</summary>
	private static double DgAccount(double ms, double accountedAtStart, string what)
	{
		// A dungeon build step ran in this frame (read by GC smoothing and DropNSpawn pacing).
		ValheimPerformanceFixes.FrameCost.MarkWorldBuild("dungeon " + what);
		return ValheimPerformanceFixes.FrameCost.AddOwn("dungeon", ms, accountedAtStart, what);
	}

	private static bool RoomLoadedPre(DungeonGenerator __instance, SoftReferenceableAssets.LoadResult result)
	{
		if (genDepth > 0) return true; // dungeons inside zone generation: vanilla path, never spread mid-gen
		// A dungeon listed for a save flush is built at once.
		try
		{
			// The conditions are ordered so the id is only removed on the last pending load. The
			// flush then applies once per listing.
			if (flushDg.Count > 0 && __instance != null && roomsToLoad.Invoke(__instance) <= 1 && flushDg.Remove(__instance.GetInstanceID()))
				return true;
		}
		catch { }
		if (!dgOk || (!DgSpread.Value && !SoftDungeon())) return true;
		// Dungeon next to the player: built in one call, unless SfDgInterior is on.
		try
		{
			if (SfDgInterior == null || !SfDgInterior.Value)
			{
				if (__instance != null && PbNearPos(__instance.transform.position)) return true;
			}
		}
		catch { }
		try
		{
			// Game not in yet, or the load failed: vanilla.
			if (!(InGame() && result == SoftReferenceableAssets.LoadResult.Success && __instance != null && __instance.gameObject != null)) return true;
			if (roomsToLoad.Invoke(__instance) > 1) return true; // more room loads still pending
			System.Array rooms = loadedRooms.Invoke(__instance);
			if (rooms == null) return true;
			// Zeroed before the original is skipped, so no load counts as pending while
			// SpreadSpawn builds.
			roomsToLoad.Invoke(__instance) = 0;
			inst.StartCoroutine(SpreadSpawn(__instance, rooms));
			return false;
		}
		catch (System.Exception e) { Log("dungeon spread setup failed, vanilla: " + (e?.ToString())); return true; }
	}

	private static double KnownRoomCost(DungeonDB.RoomData rd)
	{
		if (!(DgLearn != null && DgLearn.Value) || rd == null) return -1;
		try { double v; return roomCost.TryGetValue(rd.m_prefab.m_assetID, out v) ? v : -1; } catch { return -1; }
	}

	private static void LearnRoomCost(DungeonDB.RoomData rd, double ms)
	{
		if (!(DgLearn != null && DgLearn.Value) || rd == null) return;
		try
		{
			// The whole table is cleared once it grows past 2048 entries, and costs are then
			// learned again from scratch.
			if (roomCost.Count > 2048) roomCost.Clear();
			SoftReferenceableAssets.AssetID id = rd.m_prefab.m_assetID;
			double prev;
			// Keep the larger of the old memory and the new reading (slowly faded): a cheap room built
			// early must not make a later big one look safe.
			roomCost[id] = roomCost.TryGetValue(id, out prev) ? System.Math.Max(ms, prev * 0.75 + ms * 0.25) : ms;
		}
		catch { }
	}

	/// <summary>Nothing else already holds the world-budget window this frame (an inactive budget never waits).</summary>
	private static bool WbFresh()
	{
		if (!WbActive()) return true;
		WbRoll();
		return wbJobs == 0;
	}

	/// <summary>"at x,z (zone a,b)" for log lines about where a dungeon is.</summary>
	private static string DgWhere(DungeonGenerator dg)
	{
		try
		{
			UnityEngine.Vector3 p = dg.transform.position;
			Vector2s z = ZoneSystem.GetZone(p);
			return "at " + p.x.ToString("0") + "," + p.z.ToString("0") + " (zone " + z.x + "," + z.y + ")";
		}
		catch { return "at ?"; }
	}

	/// <summary>
	/// Counts builds per ZDO id this session and logs each build, so the log can tell a first build
	/// from a repeated one.
	/// </summary>
	private static void NoteDgBuild(DungeonGenerator dg)
	{
		try
		{
			if (dg == null) return;
			ZDO z = dgNview.Invoke(dg)?.GetZDO();
			int n = 1;
			if (z != null)
			{
				// The whole table is cleared past 4096 ids, so build counts restart.
				if (dgBuilds.Count > 4096) dgBuilds.Clear();
				// An unknown id leaves n at 0, so a first build is #1. Without a ZDO, the count
				// always reads #1.
				dgBuilds.TryGetValue(z.m_uid, out n);
				n++;
				dgBuilds[z.m_uid] = n;
			}
			Log("dungeon build: " + dg.name + " " + DgWhere(dg) + (z != null ? " id " + z.m_uid : "") + " build #" + n + " this session" + ((PbNearPos(dg.transform.position)) ? " (next to player builds)" : ""));
		}
		catch { }
	}

	/// <summary>Start of a dungeon rooms-loaded callback (prefix): nested callbacks keep the outer start.</summary>
	private static void DgTimePre()
	{
		// Only the outermost callback records the start time and the accounted total. Nested
		// callbacks only deepen the count.
		if (dgTimeDepth++ == 0)
		{
			dgTimeStart = coSw.Elapsed.TotalMilliseconds;
			// Work underneath is charged to its own system; only the remainder counts here.
			dgTimeAcc = dgAccounted;
		}
	}

	/// <summary>End: charges the outermost callback's own time and reports when it took a while.</summary>
	private static System.Exception DgTimeFin(DungeonGenerator __instance, System.Exception __exception)
	{
		try
		{
			// Only decrements while above zero, so an unmatched finalizer cannot push the depth
			// below zero.
			if (dgTimeDepth > 0 && --dgTimeDepth == 0 && dgTimeStart >= 0)
			{
				double ms = coSw.Elapsed.TotalMilliseconds - dgTimeStart;
				dgTimeStart = -1;
				string who = "?";
				try { who = __instance != null ? __instance.name : "?"; } catch { }
				double own = DgAccount(ms, dgTimeAcc, who + " room loaded");
				if (own > 4) NoteHeavyCandidate(who + " build", "dungeon", own);
			}
		}
		catch { }
		// Returning the exception keeps it thrown; this finalizer only measures.
		return __exception;
	}

	private static System.Collections.IEnumerator SpreadSpawn(DungeonGenerator dg, System.Array rooms)
	{
		string claim = DgClaim(dg);
		int wbWait = 0;
		DgJob job = new DgJob { dg = dg, rooms = rooms, n = rooms.Length };
		dgJobs.Add(job);
		dgActive++;
		sDungeons++;
		int n = job.n;
		System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
		string name = dg.name;
		System.Diagnostics.Stopwatch total = System.Diagnostics.Stopwatch.StartNew();
		int frames = 0, waited = 0, forced = 0;
		double snapMs = -1;
		try
		{
			Log("dungeon spread start: " + name + " rooms=" + n + " " + DgWhere(dg));
			while (!job.done && job.i < n)
			{
				// Unity's null check: this is true once the generator object has been destroyed.
				if (dg == null) { job.done = true; sDgAborted++; Log("dungeon spread aborted (generator destroyed): " + name); yield break; }
				// Someone else's heavy work is running: wait a frame.
				if (SoftDungeon() && HeavyBusyOther(claim)) { yield return null; continue; }
				// World budget shared with the other heavy work.
				int wMax = DgMaxWait != null ? DgMaxWait.Value : 30;
				bool wGo;
				if (DgStrict != null && DgStrict.Value)
				{
					// Strict mode: the last known room cost has to fit what is left of the window (or be
					// unknown), or the budget has to be fresh.
					double left = WbLeft();
					double known = KnownRoomCost((DungeonDB.RoomData)fRd.GetValue(rooms.GetValue(job.i)));
					// Example: with 3 ms left and a known cost of 5 ms, the room waits unless the
					// window is fresh. An unknown cost (-1) goes.
					wGo = left > 0 && (known < 0 || known <= left || WbFresh());
				}
				else
				{
					// Without strict mode, a room goes after three waited frames whatever the
					// budget says.
					wGo = wbWait >= 3 || WbCanStart();
				}
				if (!wGo && wbWait < wMax)
				{
					wbWait++;
					waited++;
					sDgWaitFrames++;
					yield return null;
					continue;
				}
				// After the wait limit a room goes anyway: count those.
				if (!wGo) { forced++; sDgForcedStarts++; }
				// Wait for the heavy-job lane too.
				if (SoftDungeon() && !TryClaimHeavy(claim)) { yield return null; continue; }
				wbWait = 0;
				sw.Restart();
				frames++;
				sDgFrames++;
				double accountedAtStart = dgAccounted;
				// The frame window: DgBudgetMs, capped by DgWallMs when DgSoftEntry is on, and by what is
				// left of the world budget.
				double window = DgSoftEntry != null && DgSoftEntry.Value
					? System.Math.Min(DgBudgetMs.Value, DgWallMs.Value)
					: DgBudgetMs.Value;
				// The window is the smallest of DgBudgetMs, the wall cap and what is left of the
				// world budget.
				window = System.Math.Min(window, WbLeft());
				int placed = 0;
				// One DropNSpawn context around the rooms of this frame.
				bool batch = false;
				try { if (dnsBeginD != null) batch = dnsBeginD.Invoke(dg); } catch (System.Exception e2) { Log("DropNSpawn context begin threw: " + e2.Message); }
				try
				{
					while (job.i < n)
					{
						object rd0 = rooms.GetValue(job.i);
						DungeonDB.RoomData room = (DungeonDB.RoomData)fRd.GetValue(rd0);
						// After the first room of a window: stop when the window is spent, or when the
						// room's known cost would put it over.
						if (placed > 0)
						{
							TimeSpan spent = sw.Elapsed;
							// This check only runs from the second room on, so every window places
							// at least one room, even when the window is zero or negative because
							// the world budget is spent.
							if (spent.TotalMilliseconds >= window) break;
							double known = KnownRoomCost(room);
							// A known cost of zero, or an unknown one (-1), never splits the
							// window.
							if (known > 0 && spent.TotalMilliseconds + known > window)
							{
								sDgCostSplits++;
								break;
							}
						}
						// Advanced before the room is placed, so a room whose PlaceRoom throws is
						// skipped rather than retried, and the log names it as job.i - 1.
						job.i++;
						// Each room is timed so its cost can be learned.
						TimeSpan c0 = sw.Elapsed, c1;
						try { placeRoomD.Invoke(dg, room, (UnityEngine.Vector3)fPos.GetValue(rd0), (UnityEngine.Quaternion)fRot.GetValue(rd0), null, ZoneSystem.SpawnMode.Client); }
						catch (System.Exception e) { Log("PlaceRoom threw (room " + (job.i - 1) + "): " + (e?.ToString())); }
						c1 = sw.Elapsed;
						double ms = c1.TotalMilliseconds - c0.TotalMilliseconds;
						LearnRoomCost(room, ms);
						placed++;
						// With learning on, a room that alone fills the window closes it; a room that is
						// the only one of its window is counted as one taking its own frame.
						if (DgLearn != null && DgLearn.Value && ms >= window)
						{
							// Either way the window closes; only the counter differs.
							if (placed == 1) { sDgOwnFrameRooms++; break; }
							break;
						}
					}
				}
				finally { if (batch) { try { dnsEndD.Invoke(); } catch { } } }
				double ft = sw.Elapsed.TotalMilliseconds;
				if (ft > sDgMaxFrame) sDgMaxFrame = ft;
				// The whole frame, rooms and context included, is charged to the world budget.
				WbCharge(ft);
				DgAccount(ft, accountedAtStart, name + " " + placed + " room(s)");
				if (ft > 4) NoteHeavyCandidate(name + " rooms", "dungeon", ft);
				// No frame is yielded after the last batch, so the snap (or its wait) begins in
				// the same frame.
				if (job.i < n) yield return null;
			}
			// If job.done was set outside this loop, a save flush built the rest.
			if (job.done) { Log("dungeon spread finished by save flush: " + name + " rooms=" + n + " frames=" + frames); yield break; }
			if (dg == null) { job.done = true; sDgAborted++; yield break; }
			// Optional: wait for a fresh world budget and a free lane before the snap, with the usual
			// wait limit so a busy stretch cannot stall the dungeon forever.
			if (DgSnapOwn != null && DgSnapOwn.Value)
			{
				int sWait = 0;
				// One frame passes first, so the snap does not land in the same frame as the last
				// rooms.
				yield return null;
				while (!job.done)
				{
					if (dg == null) { job.done = true; sDgAborted++; yield break; }
					bool sGo = WbFresh() && !HeavyBusyOther(claim);
					if (!sGo && sWait < (DgMaxWait != null ? DgMaxWait.Value : 30))
					{
						sWait++;
						waited++;
						sDgWaitFrames++;
						yield return null;
						continue;
					}
					// The result is ignored. After the wait limit, the snap goes ahead without the
					// lane.
					TryClaimHeavy(claim);
					break;
				}
				if (job.done) { Log("dungeon spread finished by save flush: " + name + " rooms=" + n + " frames=" + frames); yield break; }
			}
			// From here DgSpreading no longer reports this generator, so the room check can treat
			// it as done once loadedRooms is cleared below.
			job.done = true; // snap + disposal counted separately: not part of the rooms measurement
			sw.Restart();
			double snapStart = dgAccounted;
			// Snapping and the final disposal are charged to 'dungeon' once.
			bool opened = false;
			try { if (dnsBeginD != null) opened = dnsBeginD.Invoke(dg); }
			catch { }
			try
			{
				SnapToGround.SnappAll();
			}
			catch (System.Exception e) { Log("dungeon SnapToGround threw: " + e.Message); }
			finally { if (opened) { try { dnsEndD.Invoke(); } catch { } } }
			// Drop the loaded rooms and release the held references.
			loadedRooms.Invoke(dg) = null;
			try { releaseD.Invoke(dg); }
			catch (System.Exception e) { Log("ReleaseHeldReferences threw: " + (e?.ToString())); }
			snapMs = sw.Elapsed.TotalMilliseconds;
			// The snap is charged to the world budget only with DgSnapOwn.
			if (DgSnapOwn != null && DgSnapOwn.Value) WbCharge(snapMs);
			if (snapMs > sDgSnapMax) sDgSnapMax = snapMs;
			DgAccount(snapMs, snapStart, name + " ground snap + release");
			if (snapMs > 4) NoteHeavyCandidate(name + " snap", "dungeon", snapMs);
			Log("dungeon spread done: " + name + " rooms=" + n + " frames=" + frames + " snap+release=" + snapMs.ToString("0.0") + "ms" + (waited > 0 ? " budgetWaitFrames=" + waited : "") + (forced > 0 ? " wentAnyway=" + forced : "") + " wall=" + total.ElapsedMilliseconds + "ms");
		}
		finally
		{
			dgActive--;
			// Runs on every exit of the iterator, including the yield breaks above, so the active
			// count and job list stay in step.
			dgJobs.Remove(job);
		}
	}

	/// <summary>Number of zone generation windows currently open.</summary>
	private static int genDepth { get { return genOpen.Count; } }

	/// <summary>Whether the zone system currently lists the zone as being generated.</summary>
	private static bool ZoneGen(ZoneSystem zs, Vector2s z)
	{
		HashSet<Vector2s> g = zsGenLive.Invoke(zs);
		return g != null && g.Contains(z);
	}

	/// <summary>Whether this peer is the server and SfOwner allows it (true on error).</summary>
	private static bool OwnerAtOnce()
	{
		// An error counts as allowed.
		try { return ZNet.instance != null && ZNet.instance.IsServer() && (SfOwner == null || SfOwner.Value); }
		catch { return true; }
	}

	/// <summary>Opens a generation window around vanilla's own zone generation.</summary>
	private static void GenPre(ZoneSystem __instance, Vector2s zoneID, ZoneSystem.SpawnMode mode, out bool __state)
	{
		__state = false;
		try
		{
			if (mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost) return; // Client generates nothing
			if (ZoneGen(__instance, zoneID)) return; // already being generated
			genOpen.Add(zoneID);
			__state = true;
		}
		catch { }
	}

	/// <summary>Closes the window and logs an exception thrown by the generation.</summary>
	private static System.Exception GenFin(ZoneSystem __instance, Vector2s zoneID, System.Exception __exception, bool __state)
	{
		// Only a call whose prefix opened a window closes one.
		if (!__state) return __exception;
		try
		{
			// LastIndexOf removes the most recent window for this zone, which matches nested
			// opens.
			int i = genOpen.LastIndexOf(zoneID);
			if (i >= 0) genOpen.RemoveAt(i);
			if (__exception != null)
			{
				sGenThrew++;
				bool generated = false;
				try { generated = ZoneGen(__instance, zoneID); } catch { }
				Log("zone generation threw in zone " + zoneID + " (" + __exception.GetType().Name + ": " + __exception.Message + "); zone generated=" + generated + (generated ? "" : ", it will be generated again on the next visit"));
			}
		}
		catch { }
		return __exception;
	}

	/// <summary>Puts the save flush in front of a save or shutdown method; the patch is the Plugin method named patchName.</summary>
	private static void HookFlush(Harmony h, System.Type type, string method, string patchName)
	{
		try
		{
			System.Reflection.MethodInfo m = AccessTools.DeclaredMethod(type, method);
			if (m == null) { Log("save safety: " + type.Name + "." + method + " not found, no flush before it"); return; }
			h.Patch(m, prefix: new HarmonyMethod(typeof(Plugin), patchName) { priority = Priority.First });
			flushHooks.Add(m);
		}
		catch (System.Exception e) { Log("save safety: flush patch on " + type.Name + "." + method + " failed: " + e.Message); }
	}

	private static void FlushSaveWorld() { SaveFlush("world save"); }
	private static void FlushSave() { SaveFlush("save"); }
	private static void FlushNetShutdown() { SaveFlush("network shutdown"); }
	private static void FlushGameShutdown() { SaveFlush("game shutdown"); }

	/// <summary>
	/// Finishes at once what is still being built over several frames: locations waiting to be switched on,
	/// dungeons whose rooms are still being placed, room loads not yet requested, and held drops.
	/// </summary>
	private static void SaveFlush(string why)
	{
		if (SfFlush == null || !SfFlush.Value || flushing) return;
		// While set, new drops go straight through (DqPre) instead of into the queue being emptied.
		flushing = true;
		int locs = 0, dgs = 0, loads = 0, drops = dq.Count;
		try
		{
			bool snap = locPendingSnap.Count > 0;
			for (int i = 0; i < locPendingAct.Count; i++)
			{
				GameObject g = locPendingAct[i];
				if (g == null || g.activeSelf) continue;
				try { g.SetActive(true); locs++; snap = true; }
				catch (Exception e) { Log("save flush: location activation threw: " + e.Message); }
			}
			locPendingAct.Clear();
			if (snap) { try { SnapToGround.SnappAll(); } catch (Exception e) { Log("save flush: SnapToGround threw: " + e.Message); } }
			locPendingSnap.Clear();
			locPendingNames.Clear();
			// SpreadSpawn and StaggerLoads see job.done and stop.
			foreach (DgJob j in dgJobs.ToArray()) if (!j.done && FlushDgJob(j)) dgs++;
			foreach (DgLoadJob lj in dgLoadJobs.ToArray()) if (!lj.done) loads += FlushDgLoads(lj);
			DqFlush(why);
		}
		catch (Exception e) { Log("save flush threw (" + why + "): " + e.Message); }
		finally { flushing = false; }
		if (locs + dgs + loads + drops == 0) return;
		sFlushes++;
		Log("save safety: flushed before " + why + ": " + locs + " location(s) switched on, " + dgs + " dungeon(s) finished, " + loads + " room load(s) requested, " + drops + " held drop(s)");
	}

	/// <summary>Places a spread dungeon's remaining rooms, then its ground snap and release, as SpreadSpawn would.</summary>
	private static bool FlushDgJob(DgJob job)
	{
		DungeonGenerator dg = job.dg;
		if (dg == null) return false; // SpreadSpawn drops it
		bool batch = false;
		try { if (dnsBeginD != null) batch = dnsBeginD.Invoke(dg); } catch { }
		try
		{
			while (job.i < job.n)
			{
				object rd0 = job.rooms.GetValue(job.i);
				job.i++;
				try { placeRoomD.Invoke(dg, (DungeonDB.RoomData)fRd.GetValue(rd0), (Vector3)fPos.GetValue(rd0), (Quaternion)fRot.GetValue(rd0), null, ZoneSystem.SpawnMode.Client); }
				catch (Exception e) { Log("save flush: PlaceRoom threw (room " + (job.i - 1) + "): " + e.Message); }
			}
			try { SnapToGround.SnappAll(); }
			catch (Exception e) { Log("save flush: dungeon SnapToGround threw: " + e.Message); }
		}
		finally { if (batch) { try { dnsEndD.Invoke(); } catch { } } }
		loadedRooms.Invoke(dg) = null;
		try { releaseD.Invoke(dg); }
		catch (Exception e) { Log("ReleaseHeldReferences threw: " + e.Message); }
		job.done = true;
		return true;
	}

	/// <summary>Requests a staggered dungeon's remaining room loads at once; the last one to land builds it at once (RoomLoadedPre).</summary>
	private static int FlushDgLoads(DgLoadJob lj)
	{
		DungeonGenerator dg = lj.dg;
		lj.done = true;
		if (dg == null) return 0;
		// Listed before the requests, since an asset already loaded may call back at once.
		flushDg.Add(dg.GetInstanceID());
		int n = 0;
		while (lj.i < lj.n)
		{
			SoftReferenceableAssets.SoftReference<GameObject> prefab = ((DungeonDB.RoomData)fRd.GetValue(lj.rooms.GetValue(lj.i))).m_prefab;
			lj.i++;
			heldRefs(dg).Add(prefab);
			prefab.LoadAsync(new SoftReferenceableAssets.LoadedHandler((SoftReferenceableAssets.AssetID id, SoftReferenceableAssets.LoadResult res) => onRoomLoaded(dg, id, res)));
			n++;
		}
		return n;
	}

	private static int saveDepth;
	private static double saveT0, saveAcc0;

	/// <summary>Start of a save (prefix): nested saves keep the outer start.</summary>
	private static void SaveTimePre()
	{
		if (saveDepth++ == 0)
		{
			saveT0 = coSw.Elapsed.TotalMilliseconds;
			saveAcc0 = ValheimPerformanceFixes.FrameCost.Total;
		}
	}

	/// <summary>End of a save (finalizer): its own time goes to "save" in the frame ledger, which hitch lines read.</summary>
	private static Exception SaveTimeFin(Exception __exception, System.Reflection.MethodBase __originalMethod)
	{
		try
		{
			if (saveDepth > 0 && --saveDepth == 0)
			{
				string what = __originalMethod != null ? __originalMethod.DeclaringType.Name + "." + __originalMethod.Name : null;
				ValheimPerformanceFixes.FrameCost.AddOwn("save", coSw.Elapsed.TotalMilliseconds - saveT0, saveAcc0, what);
			}
		}
		catch { }
		return __exception;
	}

	/// <summary>
	/// After PrepareSave (postfix): a zone whose generation window is still open is left out of the save's
	/// generated zones and its locations are saved as not placed, so an interrupted build is generated again.
	/// </summary>
	private static void CommitPost(ZoneSystem __instance)
	{
		if (SfCommit == null || !SfCommit.Value || genOpen.Count == 0 || __instance == null) return;
		try
		{
			HashSet<Vector2s> gen = zsGenClone.Invoke(__instance);
			List<ZoneSystem.LocationInstance> locs = zsLocClone.Invoke(__instance);
			foreach (Vector2s z in new HashSet<Vector2s>(genOpen))
			{
				bool cut = gen != null && gen.Remove(z);
				int unplaced = 0;
				if (locs != null)
				{
					for (int i = 0; i < locs.Count; i++)
					{
						ZoneSystem.LocationInstance li = locs[i];
						if (!li.m_placed || !ZoneSystem.GetZone(li.m_position).Equals(z)) continue;
						li.m_placed = false;
						locs[i] = li;
						unplaced++;
					}
				}
				if (!cut && unplaced == 0) continue;
				sCommitCuts++;
				Log("save safety: zone " + z + " is still being generated, saved as not generated" + (unplaced > 0 ? " with " + unplaced + " location(s) not placed" : ""));
			}
		}
		catch (Exception e) { Log("save safety: commit gate threw: " + e.Message); }
	}
}
