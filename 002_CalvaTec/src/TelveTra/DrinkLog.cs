/*
 * Routes messages to the QualityOfLifePlugin logger when its Log is set, and otherwise to Unity's
 * console with a "[ZalneNex]" prefix; Info and Warn differ only in log level.
 */
using UnityEngine;

namespace TelveTra
{
    // Log wrapper: the shared QoL logger when present, the console otherwise.
    internal static class DrinkLog
    {
        internal static void Info(string m)
        {
            if (CalvaTec.QualityOfLifePlugin.Log != null)
            {
                CalvaTec.QualityOfLifePlugin.Log.LogInfo(m);
                return;
            }
            // The "[ZalneNex]" prefix is added only on this fallback path.
            Debug.Log("[ZalneNex] " + m);
        }

        internal static void Warn(string m)
        {
            if (CalvaTec.QualityOfLifePlugin.Log != null)
            {
                CalvaTec.QualityOfLifePlugin.Log.LogWarning(m);
                return;
            }
            Debug.LogWarning("[ZalneNex] " + m);
        }
    }
}
