// Stand-in for the mod loader's config file lookups by definition.
namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        public bool ContainsKey(ConfigDefinition key) { return m_entries.ContainsKey(key); }
    }
}

namespace BepInEx
{
    public partial class PluginInfo
    {
        internal string TypeName;
    }
}
