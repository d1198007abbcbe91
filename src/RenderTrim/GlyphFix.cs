using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace RenderTrim
{
    // Some item texts use ◈ (U+25C8), which the game fonts lack: each time such a text is drawn the
    // font and all its fallbacks are searched and a warning is logged. Per font, in this order:
    // its own glyph (or one its fallbacks have) → the real ◈ added from the font file(s) (useDynamic)
    // → ◈ drawn with a similar diamond the font has or can add from its file → a fallback font made
    // from a system symbol font (useFallback) → ◈ replaced in the texts that use it (useReplace).
    // What a font needed is kept in the glyph cache (<persistentDataPath>\HitchFix.glyphs.txt), so the
    // next start applies it at once (Run(true)) without the probe. Warnings that still appear are counted.
    internal static class GlyphFix
    {
        internal static bool useDynamic, useFallback, useReplace;
        internal const char Diamond = '\u25C8';
        // similar diamonds, best first
        private static readonly char[] similar = { '\u25C6', '\u25C7', '\u2666' };
        // system fonts that have ◈: Windows, Linux, macOS
        private static readonly string[] symbolFonts = { "Segoe UI Symbol", "DejaVu Sans", "Apple Symbols", "Arial Unicode MS" };

        private static Action<string> log;
        private static string path;
        // font name -> what it needed: has, file, alias, fallback, or none:<options probed with>
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        private static readonly HashSet<TMP_FontAsset> done = new HashSet<TMP_FontAsset>();
        private static readonly Dictionary<TMP_FontAsset, char> replaceFor = new Dictionary<TMP_FontAsset, char>();
        private static readonly HashSet<TMP_Text> noted = new HashSet<TMP_Text>();      // texts that warned since the last Tick
        private static readonly HashSet<string> named = new HashSet<string>();          // fonts already named in the log
        private static TMP_FontAsset symbol;
        private static string symbolName;
        private static bool symbolTried;
        private static int sWarn, sWarnTotal, sReplaced, sFromCache, sProbed, sFallbacks, sTickFixed;

        internal static void Init(Harmony h, Action<string> l)
        {
            log = l;
            Load();
            string w = "off", t = "off";
            try
            {
                var lw = AccessTools.Method(typeof(UnityEngine.Debug), "LogWarning", new Type[] { typeof(object), typeof(UnityEngine.Object) });
                if (lw != null) { h.Patch(lw, prefix: new HarmonyMethod(typeof(GlyphFix), nameof(WarnPre))); w = "ok"; }
            }
            catch (Exception e) { w = "FAILED " + e.Message; }
            try
            {
                var st = AccessTools.PropertySetter(typeof(TMP_Text), "text");
                if (st != null) { h.Patch(st, prefix: new HarmonyMethod(typeof(GlyphFix), nameof(TextPre))); t = "ok"; }
            }
            catch (Exception e) { t = "FAILED " + e.Message; }
            l("glyph fix: warning counter " + w + ", text replace " + t + ", " + cache.Count + " font(s) in the glyph cache");
        }

        // Counts the ◈ warnings and notes the text that drew it. Runs inside the text's drawing, so
        // the font is left alone here; Tick handles it on the next frame.
        private static void WarnPre(object message, UnityEngine.Object context)
        {
            string s = message as string;
            if (s == null || s.IndexOf("u25C8", StringComparison.OrdinalIgnoreCase) < 0) return;
            sWarn++; sWarnTotal++;
            if (context is TMP_Text t && noted.Count < 256) noted.Add(t);
        }

        private static void TextPre(TMP_Text __instance, ref string value)
        {
            if (!useReplace || value == null || value.IndexOf(Diamond) < 0) return;
            TMP_FontAsset f = __instance.font;
            if (f == null || !replaceFor.TryGetValue(f, out char c)) return;
            value = value.Replace(Diamond, c);
            sReplaced++;
        }

        // Every frame while FixMissingDiamondGlyph is on: a font that warned gets its cached fix at
        // once; one not in the cache waits for the next full pass (Run(false)).
        internal static void Tick(Action<string> l)
        {
            if (noted.Count == 0) return;
            var texts = new List<TMP_Text>(noted);
            noted.Clear();
            foreach (var t in texts)
            {
                if (t == null) continue;
                TMP_FontAsset f = t.font;
                if (f == null) continue;
                string r = Cached(f);
                if (named.Add(f.name))
                    l("glyph: ◈ missing in font " + f.name + " (text " + t.name + ")" + (r == null ? ", not in the glyph cache yet" : ", cached: " + r));
                if (!done.Contains(f) && r != null && Apply(f, r)) { Done(f, r); sTickFixed++; }
                // Set again so TextPre replaces it.
                if (useReplace && replaceFor.ContainsKey(f)) t.text = t.text;
            }
        }

        // early: the cached step only (fonts not in the cache are left for the full pass).
        internal static string Run(bool early)
        {
            var sw = Stopwatch.StartNew();
            int n = 0, hits = 0, probed = 0, left = 0;
            var kinds = new SortedDictionary<string, int>();
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (f == null || f == symbol) continue;
                n++;
                string r = Cached(f);
                if (r != null && Apply(f, r)) hits++;
                else if (early) { left++; continue; }
                else
                {
                    r = Probe(f);
                    cache[f.name] = r == "none" ? "none:" + Opts() : r;
                    probed++;
                }
                Done(f, r);
                kinds.TryGetValue(r, out int k);
                kinds[r] = k + 1;
            }
            sFromCache += hits; sProbed += probed;
            if (probed > 0) Save();
            int texts = ReplaceTexts();
            string what = "";
            foreach (var kv in kinds) what += " " + kv.Key + "=" + kv.Value;
            return "glyph ◈ " + (early ? "cached step" : "pass") + ": fonts=" + n + " fromCache=" + hits + " probed=" + probed
                + (left > 0 ? " notInCache=" + left : "") + what
                + (symbol != null ? " fallbackFont=" + symbolName : "")
                + (texts > 0 ? " textsReplaced=" + texts : "") + " took=" + sw.ElapsedMilliseconds + "ms";
        }

        internal static bool NeedsProbe() { return UnknownFonts() > 0; }

        internal static int UnknownFonts()
        {
            int n = 0;
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (f != null && f != symbol && !done.Contains(f) && Cached(f) == null) n++;
            return n;
        }

        private static string Probe(TMP_FontAsset f)
        {
            if (f.HasCharacter(Diamond, true, false)) return "has";
            if (useDynamic && f.HasCharacter(Diamond, true, true)) return "file";
            if (Alias(f)) return "alias";
            if (useFallback && AddFallback(f)) return "fallback";
            return "none";
        }

        // The known fix, without trying what failed before. False when the settings no longer allow
        // it or it no longer works: the font is then probed again.
        private static bool Apply(TMP_FontAsset f, string r)
        {
            switch (r)
            {
                case "has": return f.HasCharacter(Diamond, true, false);
                case "file": return f.HasCharacter(Diamond, true, true);
                case "alias": return Alias(f);
                case "fallback": return AddFallback(f);
                default: return true;
            }
        }

        // The cached result when the current settings allow it; none counts only if it was probed
        // with at least the options on now.
        private static string Cached(TMP_FontAsset f)
        {
            if (!cache.TryGetValue(f.name, out string r)) return null;
            if (r.StartsWith("none:")) return (!useDynamic || r.IndexOf('D', 5) >= 0) && (!useFallback || r.IndexOf('F', 5) >= 0) ? "none" : null;
            if (r == "file" && !useDynamic) return null;
            if (r == "fallback" && !useFallback) return null;
            return r;
        }

        private static string Opts() { return (useDynamic ? "D" : "") + (useFallback ? "F" : ""); }

        private static void Done(TMP_FontAsset f, string r)
        {
            done.Add(f);
            if (r != "none") { replaceFor.Remove(f); return; }
            // ◆ when the font or its fallbacks have it, else *.
            replaceFor[f] = f.HasCharacter(similar[0], true, false) ? similar[0] : '*';
        }

        // ◈ drawn with the glyph of a similar diamond the font itself has (or adds from its file).
        private static bool Alias(TMP_FontAsset f)
        {
            foreach (char c in similar)
            {
                if (!f.HasCharacter(c, false, useDynamic)) continue;
                if (!f.characterLookupTable.TryGetValue(c, out TMP_Character ch)) continue;
                f.characterLookupTable[Diamond] = ch;
                return true;
            }
            return false;
        }

        private static bool AddFallback(TMP_FontAsset f)
        {
            TMP_FontAsset s = Symbol();
            if (s == null) return false;
            if (f.fallbackFontAssetTable == null) f.fallbackFontAssetTable = new List<TMP_FontAsset>();
            if (!f.fallbackFontAssetTable.Contains(s)) { f.fallbackFontAssetTable.Add(s); sFallbacks++; }
            return true;
        }

        // Made once, from the first installed system font that has ◈.
        private static TMP_FontAsset Symbol()
        {
            if (symbol != null || symbolTried) return symbol;
            symbolTried = true;
            try
            {
                var installed = new HashSet<string>(Font.GetOSInstalledFontNames());
                foreach (string n in symbolFonts)
                {
                    if (!installed.Contains(n)) continue;
                    TMP_FontAsset a = TMP_FontAsset.CreateFontAsset(Font.CreateDynamicFontFromOSFont(n, 90));
                    if (a == null || !a.HasCharacter(Diamond, false, true)) continue;
                    a.name = "RenderTrim symbols (" + n + ")";
                    symbol = a;
                    symbolName = n;
                    break;
                }
            }
            catch (Exception e) { log?.Invoke("glyph fallback font FAILED: " + e.Message); }
            if (symbol == null) log?.Invoke("glyph fallback font: no installed system font has ◈");
            return symbol;
        }

        // Texts already set before their font was marked for replacing.
        private static int ReplaceTexts()
        {
            if (!useReplace || replaceFor.Count == 0) return 0;
            int n = 0;
            foreach (var t in Resources.FindObjectsOfTypeAll<TMP_Text>())
            {
                if (t == null || t.font == null || !replaceFor.ContainsKey(t.font)) continue;
                string s = t.text;
                if (s == null || s.IndexOf(Diamond) < 0) continue;
                t.text = s;
                n++;
            }
            return n;
        }

        private static void Load()
        {
            // If persistentDataPath throws, path stays null and the cache lives only in memory.
            try { path = Path.Combine(Application.persistentDataPath, "HitchFix.glyphs.txt"); }
            catch { path = null; return; }
            try
            {
                if (!File.Exists(path)) return;
                foreach (string line in File.ReadAllLines(path))
                {
                    int i = line.LastIndexOf('=');
                    if (i > 0) cache[line.Substring(0, i)] = line.Substring(i + 1).Trim();
                }
            }
            catch (Exception e) { log?.Invoke("glyph cache read FAILED: " + e.Message); }
        }

        private static void Save()
        {
            if (path == null) return;
            try
            {
                var lines = new List<string>();
                foreach (var kv in cache) lines.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(path, lines);
            }
            catch (Exception e) { log?.Invoke("glyph cache write FAILED: " + e.Message); }
        }

        // "glyph warnings=" is the count since the last read (target 0).
        internal static string Stats()
        {
            string s = "glyph warnings=" + sWarn + " sinceStart=" + sWarnTotal + " fontsFixed=" + done.Count + " replaceFonts=" + replaceFor.Count;
            sWarn = 0;
            return s;
        }

        internal static string FallbackStats()
        {
            string s = "glyph textsReplaced=" + sReplaced + " fallbackFont=" + (symbol != null ? symbolName : symbolTried ? "none" : "-")
                + " fontsWithFallback=" + sFallbacks + " fixedOnWarning=" + sTickFixed;
            // Interval counters: reset after each read.
            sReplaced = sTickFixed = 0;
            return s;
        }

        internal static string CacheStats()
        {
            string s = "cache fonts=" + cache.Count + " fromCache=" + sFromCache + " probed=" + sProbed;
            sFromCache = sProbed = 0;
            return s;
        }
    }
}
