using BepInEx;
using UnityEngine;

namespace BundleMod
{
    // Loads its embedded 3 MB bundle the way asset mods do.
    [BepInPlugin("test.bundlemod", "Bundle Mod", "1.0.0")]
    public class BundleModPlugin : BaseUnityPlugin
    {
        internal static AssetBundle Bundle;

        private void Awake()
        {
            Bundle = AssetBundle.LoadFromStream(typeof(BundleModPlugin).Assembly.GetManifestResourceStream("bundle.unity3d"));
            Logger.LogInfo("bundle loaded: " + (Bundle != null));
        }
    }
}
