// Stand-in for the BepInEx loader: a key with optional modifier keys, as a setting value.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        // the main key first, then the modifiers
        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            allKeys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        private KeyboardShortcut(KeyCode[] keys) { allKeys = keys; }

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : default;

        public IEnumerable<KeyCode> Modifiers => allKeys == null ? Enumerable.Empty<KeyCode>() : allKeys.Skip(1);

        public static KeyboardShortcut Deserialize(string str)
        {
            string[] parts = (str ?? "").Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            // An unknown key name throws here, and SetSerializedValue then logs it; BepInEx logs
            // the error itself and gives Empty.
            KeyCode[] keys = parts.Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p.Trim(), true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys);
        }

        public string Serialize() => allKeys == null ? "" : string.Join(" + ", allKeys);

        // The main key went down this frame while every modifier is held.
        public bool IsDown()
        {
            if (allKeys == null || allKeys.Length == 0) return false;
            // BepInEx also returns false while a modifier key that is not part of the shortcut is
            // held.
            return Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        public bool Equals(KeyboardShortcut other) => Serialize() == other.Serialize();

        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);

        public override int GetHashCode() => Serialize().GetHashCode();

        public override string ToString() => Serialize();
    }
}
