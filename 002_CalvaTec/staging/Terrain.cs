// Build staging only (terrain part): own classes of other parts' folders that the terrain files use.
// Each entry goes when the file that declares it comes into the build.
namespace SelvaVo
{
    internal static partial class AutoTest
    {
        internal static bool Enabled { get { return false; } }
    }

    internal static class FejdStartup_Start_AutoTest { }
    internal static class Player_OnSpawned_AutoTest { }
}
