// Stand-in for the Unity engine: fonts and TextMeshPro text (font assets with fallbacks, dynamic atlases filled from the font file, the missing-character warning).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class ScriptableObject : Object { }

    public partial struct CharacterInfo
    {
        public int index;   // the character's code
    }

    public partial class Font : Object
    {
        // Stand-in only: the fonts the host's system has installed (none unless the host adds them).
        public static readonly List<Font> osInstalled = new List<Font>();

        public Font() { }
        public Font(string name) { this.name = name; }

        // The characters the font (file) has.
        public CharacterInfo[] characterInfo { get; set; } = new CharacterInfo[0];

        public bool HasCharacter(char c)
        {
            foreach (var ci in characterInfo) if (ci.index == c) return true;
            return false;
        }

        public static string[] GetOSInstalledFontNames()
        {
            var names = new List<string>();
            foreach (var f in osInstalled) if (f != null) names.Add(f.name);
            return names.ToArray();
        }

        // A font not installed yields a font without characters.
        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            // The size argument is ignored here; Unity uses it as the default character size of
            // the created font.
            var font = new Font(fontname);
            foreach (var f in osInstalled)
                if (f != null && f.name == fontname) { font.characterInfo = (CharacterInfo[])f.characterInfo.Clone(); break; }
            return font;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public partial class Graphic : UnityEngine.EventSystems.UIBehaviour { }
    public partial class MaskableGraphic : Graphic { }
}

namespace TMPro
{
    using UnityEngine;

    public enum AtlasPopulationMode { Static = 0, Dynamic = 1 }

    public partial class TMP_Asset : ScriptableObject { }

    public partial class TMP_Character
    {
        public uint unicode { get; set; }
        public uint glyphIndex { get; set; }
    }

    public partial class TMP_FontAsset : TMP_Asset
    {
        Dictionary<uint, TMP_Character> m_lookup;

        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public Font sourceFontFile { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; }
        public List<TMP_Character> characterTable { get; set; } = new List<TMP_Character>();

        // Built from characterTable on first use.
        public Dictionary<uint, TMP_Character> characterLookupTable
        {
            get
            {
                if (m_lookup == null)
                {
                    m_lookup = new Dictionary<uint, TMP_Character>();
                    foreach (var c in characterTable) if (c != null) m_lookup[c.unicode] = c;
                }
                return m_lookup;
            }
        }

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            return new TMP_FontAsset { name = font.name + " SDF", sourceFontFile = font, atlasPopulationMode = AtlasPopulationMode.Dynamic };
        }

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            return Has(character, searchFallbacks, tryAddCharacter, new HashSet<TMP_FontAsset>());
        }

        bool Has(char c, bool searchFallbacks, bool tryAdd, HashSet<TMP_FontAsset> seen)
        {
            if (!seen.Add(this)) return false;
            if (characterLookupTable.ContainsKey(c)) return true;
            if (tryAdd && AddFromFile(c)) return true;
            if (searchFallbacks && fallbackFontAssetTable != null)
                foreach (var f in fallbackFontAssetTable)
                    if (f != null && f.Has(c, true, tryAdd, seen)) return true;
            return false;
        }

        // Only a dynamic asset adds characters, and only those its font file has.
        bool AddFromFile(char c)
        {
            if (atlasPopulationMode != AtlasPopulationMode.Dynamic || sourceFontFile == null || !sourceFontFile.HasCharacter(c)) return false;
            // Here glyphIndex is only the entry's position in characterTable, not the glyph's
            // index in the font file as in TextMeshPro, and no glyph is rendered into an atlas
            // texture.
            var ch = new TMP_Character { unicode = c, glyphIndex = (uint)characterTable.Count };
            characterTable.Add(ch);
            characterLookupTable[c] = ch;
            return true;
        }

    }

    public abstract partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        protected string m_text = "";
        protected TMP_FontAsset m_fontAsset;
        bool m_dirty;

        public virtual string text
        {
            get => m_text;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (m_text == value) return;
                m_text = value;
                m_dirty = true;
            }
        }

        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set { m_fontAsset = value; m_dirty = true; }
        }

        public bool richText { get; set; } = true;

        // Redrawn in the frame's late update after a change.
        void LateUpdate()
        {
            if (m_dirty) ForceMeshUpdate();
        }

        // Each character is looked up in the font and all its fallbacks (dynamic ones add it from
        // their file); one that none has is drawn as □ and a warning is logged.
        public void ForceMeshUpdate()
        {
            m_dirty = false;
            // No mesh is built in this stub: TextMeshPro lays out and draws the glyphs, while this
            // only checks each character and logs the warning.
            if (m_fontAsset == null || string.IsNullOrEmpty(m_text)) return;
            for (int i = 0; i < m_text.Length; i++)
            {
                char c = m_text[i];
                if (richText && c == '<')
                {
                    // Everything from '<' to the next '>' is skipped as a tag here, whereas
                    // TextMeshPro skips only tags it recognises and draws the rest as text.
                    int end = m_text.IndexOf('>', i);
                    if (end > i) { i = end; continue; }
                }
                if (c < ' ' || m_fontAsset.HasCharacter(c, true, true)) continue;
                Debug.LogWarning("The character with Unicode value \\u" + ((int)c).ToString("X4") + " was not found in the [" + m_fontAsset.name
                    + "] font asset or any potential fallbacks. It was replaced by Unicode character \\u25A1 in text object [" + name + "].", this);
            }
        }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
