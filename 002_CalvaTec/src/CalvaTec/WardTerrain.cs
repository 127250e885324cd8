using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // "Does your ward protect the terrain?": with [qol] ward_protects_terrain
    // = false, the ward access checks made while a tool hits the ground
    // ('Attack.SpawnOnHitTerrain') or while a ground piece is being placed
    // ('Player.UpdatePlacementGhost') are granted.  Interactables listed in
    // the balance file's ward free-use list are granted always.
    internal static class WardTerrain
    {
        // Nesting counts of the scopes in which 'PrivateArea.CheckAccess' is
        // granted: terrain scopes (only while the config flag is off) and
        // free-use scopes.
        internal static int s_lift;
        internal static int s_liftUse;
        private static Piece s_lastPiece; private static bool s_lastGround;

        // True when the config turns ward terrain protection off.
        internal static bool Off { get { return PrireTo.Balance.Current != null
                                                && !PrireTo.Balance.Current.WardProtectsTerrain; } }

        // A ground piece carries a terrain op or terrain modifier; the last
        // answer is cached for the selected piece.
        internal static bool IsGroundPiece(Piece p)
        {
            if (p == null) { return false; }
            // Compared by reference, so the cached answer holds only for the same Piece instance.
            // Any other selection recomputes and replaces the cache.
            if (ReferenceEquals(p, s_lastPiece)) { return s_lastGround; }
            // Inactive children are searched too (true), so a terrain op on a disabled child still
            // marks the piece as ground.
            s_lastGround = p.GetComponentInChildren<TerrainOp>(true) != null
                           || p.GetComponentInChildren<TerrainModifier>(true) != null;
            s_lastPiece = p;
            return s_lastGround;
        }

        // True when terrain may be changed at this position.  'TestOff'
        // forces the config bool for the in-game test, with no config write.
        internal static bool Allows(Vector3 pos, float radius, bool flash)
        {
            if (Unlocked) { return true; }
            // This call passes through the CheckAccess prefix below, so an open free-use scope
            // still grants it.
            return PrivateArea.CheckAccess(pos, radius, flash, false);
        }

        // Describes why the local player has access to this ward, listing
        // the postfixes on PrivateArea.HaveLocalAccess; null when the player
        // has no access.
        internal static string ForeignAccess(PrivateArea a)
        {
            // Reflection failures become a message rather than an exception, so the test can
            // report them.
            try
            {
                if (a == null || Player.m_localPlayer == null) { return null; }
                // Invoking the method by reflection runs the patched body, so every postfix's
                // answer counts.
                var orig = AccessTools.Method(typeof(PrivateArea), "HaveLocalAccess");
                if (orig == null || !(bool)orig.Invoke(a, null)) { return null; }
                // Stays empty when there are no postfixes, and the message then says "none".
                var who = "";
                var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(PrivateArea),
                                                                       "HaveLocalAccess"));
                if (patches != null)
                {
                    foreach (var p in patches.Postfixes)
                    {
                        // Entries are joined as "owner:Type", comma separated, for example "a:X,
                        // b:Y".
                        who += (who.Length > 0 ? ", " : "") + p.owner + ":"
                               + p.PatchMethod.DeclaringType.Name;
                    }
                }
                return "this character has access to someone else's ward"
                       + " (PrivateArea.HaveLocalAccess = true; postfixes: "
                       + (who.Length > 0 ? who : "none")
                       + ") - Server Devcommands 'Access warded areas' gives"
                       + " an admin access to every ward, so no ward can"
                       + " refuse the test character";
            }
            catch (Exception e) { return "ward access check failed: " + e.Message; }
        }

        // TestOff -1 follows the config. 0 forces protection on and 1 forces it off.
        internal static bool Unlocked { get { return TestOff < 0 ? Off : TestOff == 1; } }

        /// <summary>
        /// The test sets 0 or 1, and its Cleanup restores -1.
        /// </summary>
        internal static int TestOff = -1;
    }

    // Grants the access check inside a free-use scope, or inside a terrain
    // scope while the config flag is off.
    [HarmonyPatch(typeof(PrivateArea), "CheckAccess")]
    internal static class PrivateArea_CheckAccess_Terrain
    {
        private static bool Prefix(ref bool __result)
        {
            // Runs on every CheckAccess. With no scope open, the original check runs unchanged. A
            // terrain scope grants only while Off is still true at the moment of the check.
            if (WardTerrain.s_liftUse <= 0
                && (WardTerrain.s_lift <= 0 || !WardTerrain.Off)) { return true; }
            // Returning false skips the original, so none of its own effects run.
            __result = true;
            return false;
        }
    }

    // Tool hits on the ground open a terrain scope.
    [HarmonyPatch(typeof(Attack), "SpawnOnHitTerrain")]
    internal static class Attack_SpawnOnHitTerrain_Ward
    {
        private static void Prefix(out bool __state)
        {
            // Off is read once and kept in __state, so the Finalizer undoes exactly what this
            // Prefix did even if the flag changes mid-call.
            __state = WardTerrain.Off;
            if (__state) { WardTerrain.s_lift++; }
        }
        private static void Finalizer(bool __state)
        {
            // Finalizers run also when the original throws, so the count cannot stay raised. The >
            // 0 guard keeps it from going negative.
            if (__state && WardTerrain.s_lift > 0) { WardTerrain.s_lift--; }
        }
    }

    // Placing a ground piece opens a terrain scope; every other piece
    // behaves as before.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class Player_UpdatePlacementGhost_Ward
    {
        private static void Prefix(Player __instance, out bool __state)
        {
            // Off is tested first, so the component lookup happens only while protection is off.
            __state = WardTerrain.Off && WardTerrain.IsGroundPiece(__instance.GetSelectedPiece());
            if (__state) { WardTerrain.s_lift++; }
        }
        private static void Finalizer(bool __state)
        {
            if (__state && WardTerrain.s_lift > 0) { WardTerrain.s_lift--; }
        }
    }

    // Interactables named in the balance file's ward free-use list can be
    // used in any ward: their interaction methods open a free-use scope.
    [HarmonyPatch]
    internal static class WardFreeUse_Lift
    {
        // Type name first, then the method names to patch.
        private static readonly string[][] Targets = new string[][]
        {
            new[] { "Beehive", "Interact", "GetHoverText" },
            new[] { "Fermenter", "Interact", "UseItem", "GetHoverText" },
            new[] { "SapCollector", "Interact", "GetHoverText" },
            new[] { "Incinerator", "OnIncinerate", "GetLeverHoverText" },
            new[] { "Sign", "Interact", "GetHoverText", "SetText" },
            new[] { "MapTable", "OnWrite", "OnRead", "GetReadHoverText",
                "GetWriteHoverText" },
        };

        // One entry per declared (not inherited) method.
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var list = new List<MethodBase>();
            foreach (var names in Targets)
            {
                var t = AccessTools.TypeByName(names[0]);
                // A type that cannot be found is skipped instead of failing the whole patch.
                if (t == null) { continue; }
                foreach (var m in AccessTools.GetDeclaredMethods(t))
                {
                    // Searching from index 1 skips the type name in slot 0. Every overload with a
                    // listed name is added. Abstract methods and generic definitions have no
                    // patchable body.
                    if (!m.IsAbstract && !m.IsGenericMethodDefinition
                        && Array.IndexOf(names, m.Name, 1) >= 1) { list.Add(m); }
                }
            }
            return list;
        }

        private static void Prefix(MethodBase __originalMethod, out bool __state)
        {
            var b = PrireTo.Balance.Current;
            // Matched on the declaring type's short name. The list must therefore hold plain names
            // such as "Beehive". Unlisted target types run unchanged.
            __state = b != null && __originalMethod != null
                      && b.WardFreeUse.Contains(__originalMethod.DeclaringType.Name);
            if (__state) { WardTerrain.s_liftUse++; }
        }
        private static void Finalizer(bool __state)
        {
            if (__state && WardTerrain.s_liftUse > 0) { WardTerrain.s_liftUse--; }
        }
    }

    // In-game assertion, no config write: a guard_stone owned by a fixed
    // unknown creator is spawned six metres ahead, and the placer-side check
    // (WardTerrain.Allows) and the owner-side sender check
    // (AlbeVik.SenderCheck.Ward) are observed refusing, then allowing
    // once TestOff (the in-memory ward_protects_terrain override) is set.
    internal static class WardTerrainTest
    {
        internal static IEnumerator Run(Action<string> log,
            Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            var player = Player.m_localPlayer;
            var stonePrefab = ZNetScene.instance != null
                              ? ZNetScene.instance.GetPrefab("guard_stone") : null;
            if (player == null || stonePrefab == null || ZoneSystem.instance == null)
            {
                skip("wardterrain", "needs a player and guard_stone");
                yield break;
            }

            // Six metres along the facing direction, then dropped to the ground height there.
            var px = player.transform.position + player.transform.forward * 6f;
            px.y = ZoneSystem.instance.GetGroundHeight(px);
            var ward = UnityEngine.Object.Instantiate(stonePrefab, px, Quaternion.identity);

            // The finally also runs after the early yield break below, so TestOff is restored and
            // the ward removed.
            try
            {
                var plz = ward.GetComponent<ZNetView>();
                if (plz == null || !plz.IsValid())
                {
                    check("wardterrain", false, "the ward has no ZDO");
                    yield break;
                }
                // A fixed identity no account holds.
                plz.GetZDO().Set(ZDOVars.s_creator, 7777777L);
                // Enabled, so the ward's area takes part in the checks.
                plz.GetZDO().Set(ZDOVars.s_enabled, true);

                // The checks run only after this delay following the spawn.
                yield return new WaitForSeconds(0.6f);

                // First phase: protection is forced on, and both checks are expected to refuse.
                WardTerrain.TestOff = 0;
                var allowsOff = WardTerrain.Allows(px, 1f, false);
                // The same sender id is used in both phases, so only TestOff differs between them.
                var senderOff = AlbeVik.SenderCheck.Ward(-12345L, px, 1f);
                var foreign = WardTerrain.ForeignAccess(ward.GetComponent<PrivateArea>());
                check("wardterrain FAIL-FIRST: wards protect the ground - the owner-side check"
                      + " refuses an unknown sender in someone else's ward",
                    senderOff != null, "owner-side check '" + (senderOff ?? "allowed") + "'");
                if (foreign != null)
                {
                    // A character with access to every ward cannot be
                    // refused on the placer side.
                    skip("wardterrain FAIL-FIRST placer side",
                         foreign + " (Allows answered " + allowsOff + ")");
                }
                else
                {
                    check("wardterrain FAIL-FIRST: wards protect the ground - a ZalneNex tool is"
                          + " refused in someone else's ward",
                        !allowsOff, "allowed " + allowsOff);
                }

                // Second phase: protection is forced off. The placer check must allow, and the
                // owner-side check must return null.
                WardTerrain.TestOff = 1;
                var allowsOn = WardTerrain.Allows(px, 1f, false);
                var senderOn = AlbeVik.SenderCheck.Ward(-12345L, px, 1f);
                check("wardterrain: [qol] ward_protects_terrain = false - the same tool is"
                      + " allowed there, on the placer and on the ground's owner",
                    allowsOn && senderOn == null,
                    "allowed " + allowsOn + ", owner-side check '" + (senderOn ?? "allowed") + "'");
                log("wardterrain: this balance file's ward_protects_terrain = "
                    + (PrireTo.Balance.Current != null
                        ? PrireTo.Balance.Current.WardProtectsTerrain.ToString() : "?"));
            }
            finally
            {
                Cleanup(ward);
            }
        }

        private static void Cleanup(GameObject ward)
        {
            // Reset first, so the config governs again even if destroying the ward throws.
            WardTerrain.TestOff = -1;
            if (ward != null)
            {
                var plz = ward.GetComponent<ZNetView>();
                if (plz != null && plz.IsValid())
                {
                    // Claimed, so this client owns the ZDO when it destroys the ward.
                    plz.ClaimOwnership();
                    ZNetScene.instance.Destroy(ward);
                }
                else { UnityEngine.Object.Destroy(ward); }
            }
        }
    }
}
