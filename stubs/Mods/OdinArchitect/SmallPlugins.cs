// Stand-in for the OdinArchitect mod: a plugin that saves its config file once for each setting it binds.
// It starts after Load Speed (a soft dependency of this stand-in only), the order in which Load Speed batches the saves.
using BepInEx;

namespace OdinArchitect
{
    [BepInPlugin("Raelaziel.OdinArchitect", "OdinArchitect", "1.9.5")]
    [BepInDependency("zalnenex.loadspeed", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class OdinArchitect : BaseUnityPlugin
    {
        private void Awake()
        {
            for (int i = 1; i <= 50; i++) { Config.Bind("Pieces", "Piece " + i, true, "The piece is on the hammer."); }
        }
    }
}
