// Stand-in for BepInEx's keyboard shortcut setting: a main key and its modifiers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial struct KeyboardShortcut
    {
        private readonly KeyCode[] m_keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            m_keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        public static KeyboardShortcut Empty { get { return new KeyboardShortcut(KeyCode.None); } }
        public KeyCode MainKey { get { return m_keys == null || m_keys.Length == 0 ? KeyCode.None : m_keys[0]; } }
        public IEnumerable<KeyCode> Modifiers { get { return m_keys == null ? new KeyCode[0] : m_keys.Skip(1); } }

        public override string ToString()
        {
            return MainKey == KeyCode.None ? "Not set" : string.Join(" + ", m_keys.Select(k => k.ToString()).ToArray());
        }

        public static KeyboardShortcut Deserialize(string s)
        {
            KeyCode[] keys = s.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
