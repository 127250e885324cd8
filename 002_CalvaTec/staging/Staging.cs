// Build staging only: stand-ins for own classes whose files are not yet in the build.
// Each goes when the file that declares it comes in; none is left once every part is in.
namespace CalvaTec
{
    public class QualityOfLifePlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Quality of Life");
    }
}
