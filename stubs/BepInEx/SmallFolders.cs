// Stand-in for the loader's config members that the small folders (senses self-test) reach.
namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        public bool ContainsKey(ConfigDefinition key) { return m_entries.ContainsKey(key); }
    }
}
