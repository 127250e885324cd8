using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using CalvaTec;
using UnityEngine;

namespace PrileDor
{
    // GameCamera.UpdateCamera: the upper bound of the Mathf.Clamp stored into m_distance is passed
    // through ShipZoom.Limit(max, this) before the clamp runs.
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class GameCamera_UpdateCamera_ShipZoom340
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            MethodInfo clamp = AccessTools.Method(typeof(Mathf), "Clamp", new Type[] { typeof(float), typeof(float), typeof(float) });
            FieldInfo distance = AccessTools.Field(typeof(GameCamera), "m_distance");
            MethodInfo limit = AccessTools.Method(typeof(ShipZoom), "Limit");
            int n = 0;

            // the target: Mathf.Clamp(float, float, float) IMMEDIATELY before the store into m_distance
            if (clamp != null && distance != null && limit != null)
            {
                for (int i = 0; i < list.Count - 1; i++)
                {
                    if (!list[i].Calls(clamp)) { continue; }
                    if (!list[i + 1].StoresField(distance)) { continue; }

                    // Ldarg_0 pushes this after max, so Limit receives (max, gc) and its result
                    // stays as the clamp's third argument.
                    CodeInstruction ldarg = new CodeInstruction(OpCodes.Ldarg_0);
                    // Labels move to the new first instruction so branches that jumped to the
                    // Clamp call still run the inserted code.
                    ldarg.labels.AddRange(list[i].labels); list[i].labels.Clear();
                    list.Insert(i, ldarg);
                    // Limit(max, gc = this) replaces the upper bound
                    list.Insert(i + 1, new CodeInstruction(OpCodes.Call, limit));
                    // Skips the two inserted instructions and the store, so the same site is never
                    // matched twice.
                    i += 3; n++;
                }
            }

            // Inserted records the number of patched sites; anything but 1 means the game's code
            // no longer matches the expected shape.
            ShipZoom.Inserted = n;
            if (n != 1) { ShipZoom.Warn("ShipZoom: GameCamera.UpdateCamera has " + n + " Clamp-into-m_distance site(s) (want 1)" + (n == 0 ? " - ship zoom is inactive" : "")); }
            return list;
        }
    }

    // Logs the anchors and every ship prefab's measured length once the prefabs are loaded.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_ShipZoom340
    {
        /// <summary>
        /// Runs after other ZNetScene.Awake postfixes so prefabs they add are measured too.
        /// </summary>
        [HarmonyPriority(HarmonyLib.Priority.Last)]
        static void Postfix()
        {
            // An exception here is caught and warned about so it does not break ZNetScene.Awake.
            try { ShipZoom.LogAll(); }
            catch (Exception ex) { ShipZoom.Warn("ShipZoom: length table failed: " + ex.Message); }
        }
    }
}
