// Stand-in for the BepInEx chainloader: loads plugin DLLs, orders them by dependency and starts each plugin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        public static void Start()
        {
            ManualLogSource log = Logging.Logger.CreateLogSource("BepInEx");
            var found = new List<PluginInfo>();
            // As BepInEx does, plugins are found from each DLL's metadata alone; an assembly is loaded when its first plugin starts.
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += ResolveMetadata;
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Assembly.ReflectionOnlyLoadFrom(dll).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception e) { log.LogWarning("Could not load " + dll + ": " + e.Message); continue; }
                foreach (Type t in types)
                {
                    IList<CustomAttributeData> attrs = CustomAttributeData.GetCustomAttributes(t);
                    IList<CustomAttributeTypedArgument> meta = Args(attrs, typeof(BepInPlugin)).FirstOrDefault();
                    if (meta == null || !IsPlugin(t) || t.IsAbstract) { continue; }
                    found.Add(new PluginInfo
                    {
                        Metadata = new BepInPlugin((string)meta[0].Value, (string)meta[1].Value, (string)meta[2].Value), TypeName = t.FullName, Location = dll,
                        Dependencies = Args(attrs, typeof(BepInDependency)).Select(a => new BepInDependency((string)a[0].Value, (BepInDependency.DependencyFlags)(int)a[1].Value)).ToArray(),
                    });
                }
            }
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            var known = new HashSet<string>(found.Select(p => p.Metadata.GUID));
            foreach (PluginInfo info in Order(found))
            {
                BepInDependency missing = info.Dependencies.FirstOrDefault(d =>
                    (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !known.Contains(d.DependencyGUID));
                if (missing != null)
                {
                    log.LogError("Could not load [" + info.Metadata.Name + "] because it has a missing dependency: " + missing.DependencyGUID);
                    known.Remove(info.Metadata.GUID);
                    continue;
                }
                PluginInfos[info.Metadata.GUID] = info;
                log.LogInfo("Loading [" + info.Metadata.Name + " " + info.Metadata.Version + "]");
                try { info.Type = Load(info.Location).GetType(info.TypeName, true); ManagerObject.AddComponent(info.Type); }
                catch (Exception e) { log.LogError("Error loading [" + info.Metadata.Name + "]: " + (e.InnerException ?? e)); }
            }
        }

        // An assembly already in the process (a test run references it) is used as it is.
        private static Assembly Load(string dll)
        {
            string name = AssemblyName.GetAssemblyName(dll).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(dll);
        }

        private static IEnumerable<IList<CustomAttributeTypedArgument>> Args(IList<CustomAttributeData> attrs, Type type)
        {
            return attrs.Where(a => a.AttributeType.FullName == type.FullName).Select(a => a.ConstructorArguments);
        }

        private static bool IsPlugin(Type t)
        {
            for (; t != null; t = t.BaseType) { if (t.FullName == typeof(BaseUnityPlugin).FullName) { return true; } }
            return false;
        }

        // References of a DLL read for its metadata: from this program's folder, else beside the plugins.
        private static Assembly ResolveMetadata(object sender, ResolveEventArgs e)
        {
            try { return Assembly.ReflectionOnlyLoad(e.Name); }
            catch (Exception) { }
            string dll = Directory.GetFiles(Paths.PluginPath, new AssemblyName(e.Name).Name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
            return dll != null ? Assembly.ReflectionOnlyLoadFrom(dll) : null;
        }

        // By dependency first, then by GUID, as BepInEx orders them.
        private static List<PluginInfo> Order(List<PluginInfo> plugins)
        {
            // When two DLLs share a GUID, this stub keeps the first in path order and says
            // nothing, while BepInEx keeps the highest version and logs a warning for each one it
            // skips.
            var byGuid = plugins.GroupBy(p => p.Metadata.GUID).ToDictionary(g => g.Key, g => g.First());
            var done = new HashSet<string>();
            var order = new List<PluginInfo>();
            void Visit(PluginInfo p, HashSet<string> path)
            {
                if (done.Contains(p.Metadata.GUID) || !path.Add(p.Metadata.GUID)) { return; }
                foreach (BepInDependency d in p.Dependencies.OrderBy(d => d.DependencyGUID, StringComparer.Ordinal))
                {
                    if (byGuid.TryGetValue(d.DependencyGUID, out PluginInfo dep)) { Visit(dep, path); }
                }
                done.Add(p.Metadata.GUID);
                order.Add(p);
            }
            foreach (PluginInfo p in byGuid.Values.OrderBy(p => p.Metadata.GUID, StringComparer.InvariantCultureIgnoreCase)) { Visit(p, new HashSet<string>()); }
            return order;
        }
    }
}
