// Stand-in for BepInEx's keyboard shortcut equality: two shortcuts are equal when their main key and modifiers are.
using System.Linq;

namespace BepInEx.Configuration
{
    public partial struct KeyboardShortcut
    {
        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut k && MainKey == k.MainKey && Modifiers.SequenceEqual(k.Modifiers);
        }

        public override int GetHashCode() { return ToString().GetHashCode(); }
    }
}
