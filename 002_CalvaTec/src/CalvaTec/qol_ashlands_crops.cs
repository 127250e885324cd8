// ============================================================================
//  qol_ashlands_crops.cs - An optional Ashlands with no field crops.
//
//  When the balance's CropNoAshlands switch is on, a field-crop placement
//  ghost in the Ashlands is marked invalid (wrong biome) while the game
//  itself has it valid. A crop already placed stays.
//
//  The Player_UpdatePlacementGhost Postfix runs every frame: it looks at the
//  local player's own ghost only, and the "is it a field crop" verdict is
//  cached per prefab name.
// ============================================================================
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using PrireTo;

namespace CalvaTec
{
    internal static class AshlandsCrops
    {
        internal static bool Enabled()
        {
            // A forced value from the AutoTest skips the balance read entirely.
            if (TestOverride >= 0) return TestOverride == 1;
            float now = Time.realtimeSinceStartup;
            if (now >= s_next)
            {
                // The next read is scheduled before the read itself, so a throwing read is retried
                // at most every two seconds, not every frame.
                s_next = now + 2f;
                try
                {
                    // A missing field or a missing balance counts as on.
                    s_on = s_switch == null || PrireTo.Balance.Current == null
                           || (bool)s_switch.GetValue(PrireTo.Balance.Current);
                }
                catch (Exception e)
                {
                    Quiet.Once("AshlandsCrops: Enabled", e);
                    // A read error also counts as on, so crops stay refused.
                    s_on = true;
                }
            }
            return s_on;
        }

        // A field crop's ghost. The verdict is cached per prefab name, and
        // the cache is bounded.
        internal static bool IsFieldCrop(GameObject go)
        {
            if (go == null) return false;
            string name = Utils.GetPrefabName(go);
            bool cached;
            // Non-crops are cached too, so both verdicts cost one lookup after the first frame.
            if (s_cropByName.TryGetValue(name, out cached)) return cached;
            Plant p = go.GetComponent<Plant>();
            cached = p != null && BiomeGrowth.IsCrop(p);
            // The whole cache is cleared once it holds more than 512 names, so it never grows past
            // 513 entries.
            if (s_cropByName.Count > 512) s_cropByName.Clear();   // bounded
            s_cropByName[name] = cached;
            return cached;
        }

        // The whole gate, separated from the game's placement state so an
        // AutoTest can prove it.
        internal static bool Refuses(GameObject ghost, Heightmap.Biome biome)
        {
            if (biome != Heightmap.Biome.AshLands) return false;
            if (!Enabled()) return false;
            return IsFieldCrop(ghost);
        }

        // Touches only this player's ghost, and only while the game itself
        // has it valid - every other refusal keeps its own status.
        internal static bool Apply(Player p, Heightmap.Biome biome)
        {
            if (p == null || GhostField == null || StatusField == null || ValidMethod == null) return false;
            GameObject g = GhostField.GetValue(p) as GameObject;
            // An inactive ghost is not being shown, so its status is left alone.
            if (g == null || !g.activeSelf) return false;
            if (!Refuses(g, biome)) return false;
            // Only a Valid status is replaced, so an earlier refusal reason stays what the player
            // sees.
            if ((Player.PlacementStatus)StatusField.GetValue(p) != Player.PlacementStatus.Valid) return false;
            StatusField.SetValue(p, Player.PlacementStatus.WrongBiome);
            // The status field alone does not change the ghost's look; this call also marks the
            // ghost itself invalid.
            ValidMethod.Invoke(p, new object[] { false });
            Refused++;
            return true;
        }

        internal static readonly FieldInfo GhostField = AccessTools.Field(typeof(Player), "m_placementGhost");
        internal static readonly FieldInfo StatusField = AccessTools.Field(typeof(Player), "m_placementStatus");
        internal static readonly MethodInfo ValidMethod = AccessTools.Method(typeof(Player), "SetPlacementGhostValid",
                                                                              new[] { typeof(bool) });
        private static readonly FieldInfo s_switch = AccessTools.Field(typeof(PrireTo.Balance), "CropNoAshlands");
        // The switch, cached: re-read from the balance at most every two
        // seconds, since the gate runs every frame.
        private static bool s_on = true;
        private static float s_next;
        private static readonly Dictionary<string, bool> s_cropByName = new Dictionary<string, bool>();
        internal static int Refused;
        internal static int TestOverride = -1;   // AutoTest only: -1 off, 0 / 1 forced
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class Player_UpdatePlacementGhost_AshlandsCrops
    {
        /// <summary>
        /// Running last means the other postfixes have already set the status this reads.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance)
        {
            try
            {
                // Hand a non-crop ghost back the moment it is known (the
                // name's verdict is cached).
                GameObject g = AshlandsCrops.GhostField != null
                    ? AshlandsCrops.GhostField.GetValue(__instance) as GameObject : null;
                if (g == null || !g.activeSelf) return;
                // Returning before FindBiome keeps non-crop ghosts to a cached name lookup each
                // frame.
                if (!AshlandsCrops.IsFieldCrop(g)) return;
                AshlandsCrops.Apply(__instance, Heightmap.FindBiome(g.transform.position));
            }
            catch (Exception e) { Quiet.Once("AshlandsCrops: UpdatePlacementGhost", e); }
        }
    }
}
