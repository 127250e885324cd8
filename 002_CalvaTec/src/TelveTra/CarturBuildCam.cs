/*
 * Reports whether another loaded plugin is in build mode, working out how to read that state on
 * the first call and reusing it on every later one. The plugin is found by its GUID in the BepInEx
 * chainloader; a static, parameterless InBuildMode method returning bool is preferred and bound to
 * a delegate, otherwise a static bool BuildCameraActive field on the plugin type is read. A failed
 * lookup or read marks the check broken and reports through PrireTo.Quiet.Once, and after that
 * Active always returns false.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace TelveTra
{
    /// <summary>Whether the build camera add-on is currently in build mode, looked up by reflection.</summary>
    internal static class CarturBuildCam
    {
        private const string Guid = "com.jekkle.valheim.carturbuildcamera";

        private static bool s_resolved;
        private static bool s_broken;
        private static System.Func<bool> s_inBuildMode;
        private static FieldInfo s_activeField;

        internal static bool Active()
        {
            if (!s_resolved)
            {
                // Set before the lookup, so a lookup that throws or finds nothing is not repeated
                // on later calls.
                s_resolved = true;
                try
                {
                    PluginInfo info;
                    // An absent plugin is not reported: it only marks the check broken, so Active
                    // stays false.
                    if (!Chainloader.PluginInfos.TryGetValue(Guid, out info) || info == null || info.Instance == null)
                    {
                        s_broken = true;
                        return false;
                    }
                    var pluginType = info.Instance.GetType();
                    // Passing false makes GetType return null instead of throwing when the type
                    // does not exist.
                    var utilsType = pluginType.Assembly.GetType("Valheim_Build_Camera.Utils", false);
                    var inBuildMode = utilsType != null
                        ? utilsType.GetMethod("InBuildMode", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null)
                        : null;
                    if (inBuildMode != null && inBuildMode.ReturnType == typeof(bool))
                    {
                        // Binding a delegate avoids a reflection invoke on each call; the bool
                        // return check lets it fit Func<bool>.
                        s_inBuildMode = (System.Func<bool>)System.Delegate.CreateDelegate(typeof(System.Func<bool>), inBuildMode);
                    }
                    else
                    {
                        var field = AccessTools.Field(pluginType, "BuildCameraActive");
                        // The field must be static because it is read with GetValue(null).
                        if (field != null && field.IsStatic && field.FieldType == typeof(bool))
                        {
                            s_activeField = field;
                        }
                        else
                        {
                            s_broken = true;
                            PrireTo.Quiet.Once("Drinks: Cartur's Build Camera has neither Utils.InBuildMode() nor BuildCameraActive",
                                new System.MissingMemberException("Valheim_Build_Camera.Utils", "InBuildMode"));
                        }
                    }
                }
                catch (System.Exception e)
                {
                    s_broken = true;
                    PrireTo.Quiet.Once("Drinks: looking up Cartur's Build Camera", e);
                }
            }

            if (s_broken) return false;

            try
            {
                if (s_inBuildMode != null) return s_inBuildMode();
                if (s_activeField != null) return (bool)s_activeField.GetValue(null);
            }
            catch (System.Exception e)
            {
                // Marking it broken keeps a getter that throws from being called and failing again
                // on every later call.
                s_broken = true;
                PrireTo.Quiet.Once("Drinks: reading Cartur's Build Camera", e);
            }
            // Reached only after a read exception, since a resolved, unbroken check always has one
            // of the two readers set.
            return false;
        }
    }
}
