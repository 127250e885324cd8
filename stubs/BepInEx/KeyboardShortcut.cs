// Stand-in for BepInEx's keyboard shortcut setting: a main key and modifier keys, read from the engine's input.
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
        public KeyCode MainKey { get { return m_keys == null ? KeyCode.None : m_keys[0]; } }
        public IEnumerable<KeyCode> Modifiers { get { return m_keys == null ? new KeyCode[0] : m_keys.Skip(1); } }

        public override string ToString()
        {
            return MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(k => k.ToString()).ToArray());
        }

        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] keys;
            // A bad key name returns Empty silently here; BepInEx's parser also returns Empty but
            // logs an error first.
            try
            {
                keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            }
            catch (ArgumentException) { return Empty; }
            if (keys.Length == 0 || keys.Contains(KeyCode.None)) { return Empty; }
            return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }
    }
}
