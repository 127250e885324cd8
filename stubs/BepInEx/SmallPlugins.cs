// Stand-in for the mod loader's plugin records: the plugin class's name, read before its assembly loads.
namespace BepInEx
{
    public partial class PluginInfo
    {
        internal string TypeName;
    }
}
