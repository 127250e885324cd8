// Stand-in for BepInEx's keyboard shortcut setting type (a main key plus held modifiers).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] m_keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            m_keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        public KeyCode MainKey { get { return m_keys != null && m_keys.Length > 0 ? m_keys[0] : KeyCode.None; } }
        public IEnumerable<KeyCode> Modifiers { get { return m_keys != null ? m_keys.Skip(1) : Enumerable.Empty<KeyCode>(); } }

        // The config file form: "Main + Mod + Mod".
        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)System.Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public string Serialize() { return MainKey == KeyCode.None ? "" : string.Join(" + ", m_keys.Select(k => k.ToString()).ToArray()); }
        public override string ToString() { return Serialize(); }
    }
}
