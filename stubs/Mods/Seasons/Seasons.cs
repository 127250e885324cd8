// Stand-in for the Seasons mod: its plugin with the season names, and its season state.
using BepInEx;

namespace Seasons
{
    [BepInPlugin("shudnal.Seasons", "Seasons", "1.10.5")]
    public partial class Seasons : BaseUnityPlugin
    {
        public enum Season { Spring, Summer, Fall, Winter }
    }

    public partial class SeasonState { }
}
