/*
 * Registers Harmony patches that retune placed pieces, their flame and smoke, and ship lighting
 * from the current Balance settings. The plugin's Awake times start-up and stops early when
 * Kill.Off reports the mod switched off. Otherwise it patches four classes directly and six
 * through Safe, which reports a failure and moves on to the next. The fireplace patch reads lookup
 * tables kept on ZNetScene_Awake_PieceBalance and does nothing while both are empty. The
 * ship-light patch is only applied when the Shipyard's manager type and method can be found.
 */
using System.Diagnostics;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace TalriRo;

[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency("balrond.astafaraios.BalrondShipyard", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("balrond.astafaraios.BalrondLightkeeper", BepInDependency.DependencyFlags.SoftDependency)]
public class PieceBalancePlugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves both as the Harmony instance id and as the key passed to Kill.Off.
    /// </summary>
    public const string GUID = "zalnenex.piecebalance";
    public const string NAME = "Piece Balance";
    public const string VERSION = "1.2.3";

    internal static ManualLogSource Log;

    private void Awake()
    {
        Stopwatch timer = Stopwatch.StartNew();
        // The finally logs the elapsed time even when start-up throws; the exception itself is not
        // caught here.
        try { AwakeBody(); } finally { Logger.LogInfo("start-up took " + timer.ElapsedMilliseconds + " ms"); }
    }

    private void AwakeBody()
    {
        Log = Logger;

        // No patches have been applied yet at this point, so disabling the component leaves the
        // game unpatched.
        if (Kill.Off(GUID, Logger))
        {
            enabled = false;
            return;
        }

        Harmony harmony = new Harmony(GUID);
        HookReport hooks = new HookReport(Logger, NAME);

        // These four are patched without a guard, so if one throws, AwakeBody ends there and every
        // later patch, the summary and the loaded message are skipped.
        hooks.Patch(harmony, typeof(ZNetScene_Awake_PieceBalance));
        hooks.Patch(harmony, typeof(WearNTear_Awake_ClampHealth));
        hooks.Patch(harmony, typeof(ShipLights_Cap));
        hooks.Patch(harmony, typeof(Fireplace_Awake_Build));

        Safe(harmony, hooks, typeof(ObjectDB_Awake_PieceCosts));
        Safe(harmony, hooks, typeof(PieceTable_UpdateAvailable_Hidden));
        Safe(harmony, hooks, typeof(ZoneSystem_GlobalKeys_UnlockGate));
        Safe(harmony, hooks, typeof(Player_TryPlacePiece_UnlockGate));
        Safe(harmony, hooks, typeof(Player_AddKnownPiece_UnlockGate));
        Safe(harmony, hooks, typeof(SmokeSpawner_Spawn_FireSmokeMult));

        hooks.Summary();
        Log.LogInfo(NAME + " " + VERSION + " loaded.");
    }

    /// <summary>Patches a class that names methods on another mod, so a missing one costs only that patch.</summary>
    private static void Safe(Harmony h, HookReport hooks, System.Type patch)
    {
        try { hooks.Patch(h, patch); }
        catch (System.Exception e) { hooks.Failed(patch, e); }
    }
}

/// <summary>
///     Builds the flame and smoke a placed light should have, in its <c>Fireplace.Awake</c>.
///     <para>
///         The flame parts are gathered under a new object that becomes
///         <see cref="Fireplace.m_enabledObject" />. The smoke is copied from the source listed by
///         <see cref="ZNetScene_Awake_PieceBalance" />; on a light it gets the torch interval,
///         otherwise it becomes the fireplace's <see cref="Fireplace.m_smokeSpawner" />.
///     </para>
/// </summary>
[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Awake))]
internal static class Fireplace_Awake_Build
{
    private static bool s_warned;

    private static void Prefix(Fireplace __instance)
    {
        // Both tables empty means nothing is configured, so the fireplace wakes unchanged.
        if (ZNetScene_Awake_PieceBalance.s_flameFor.Count == 0
            && ZNetScene_Awake_PieceBalance.s_smokeFor.Count == 0)
        {
            return;
        }

        // Objects created while network init is forced off are left alone.
        if (ZNetView.m_forceDisableInit)
        {
            return;
        }

        try
        {
            string name = Utils.GetPrefabName(__instance.gameObject);
            Transform root = __instance.transform;

            // An existing enabled object is kept; only lights named in the flame table that lack
            // one get a built flame group.
            if (__instance.m_enabledObject == null
                && ZNetScene_Awake_PieceBalance.s_flameFor.Contains(name))
            {
                List<Transform> parts = ZNetScene_Awake_PieceBalance.FlameParts(root);
                if (parts.Count > 0)
                {
                    Transform flame = new GameObject("ZalneNex_Flame").transform;
                    // The group sits at the piece's origin and the parts keep their world
                    // positions, so nothing shifts visibly; because this is a prefix, Awake
                    // already sees the new m_enabledObject.
                    flame.SetParent(root, false);
                    foreach (Transform t in parts)
                    {
                        t.SetParent(flame, true);
                    }
                    __instance.m_enabledObject = flame.gameObject;
                }
            }

            if (ZNetScene_Awake_PieceBalance.s_smokeFor.TryGetValue(name, out ZNetScene_Awake_PieceBalance.SmokeSpec spec)
                && spec.Source != null)
            {
                Transform anchor = __instance.m_enabledObject != null
                    ? __instance.m_enabledObject.transform
                    : root;
                GameObject holder = new GameObject("ZalneNex_SmokeHolder");
                // Instantiating under an inactive holder keeps the copy inactive while it is
                // built; it becomes active only once moved under the anchor, after which the empty
                // holder is destroyed.
                holder.SetActive(false);
                GameObject copy = Object.Instantiate(spec.Source.gameObject, holder.transform);
                copy.name = "ZalneNex_Smoke";
                copy.transform.SetParent(anchor, true);
                // LocalPos is relative to the piece and is turned into world space: an offset of
                // (0, 1, 0) on a piece at (10, 0, 5) with no rotation or scale lands at (10, 1,
                // 5).
                copy.transform.position = root.TransformPoint(spec.LocalPos);
                Object.Destroy(holder);

                SmokeSpawner ss = copy.GetComponent<SmokeSpawner>();
                if (ss != null)
                {
                    // m_stopFireOnStart is cleared only for lights; for any other piece the
                    // fireplace takes the copied spawner as its own.
                    if (spec.Light)
                    {
                        ss.m_interval = ZNetScene_Awake_PieceBalance.TorchSmokeInterval;
                        ss.m_stopFireOnStart = false;
                    }
                    else
                    {
                        __instance.m_smokeSpawner = ss;
                    }
                }
            }
        }
        catch (System.Exception e)
        {
            // Only the first failure is logged; later ones on any fireplace pass silently, and a
            // piece may be left with its flame built but no smoke.
            if (!s_warned)
            {
                s_warned = true;
                PieceBalancePlugin.Log.LogWarning("Could not build flame/smoke on a placed light: " + e.Message);
            }
        }
    }
}

/// <summary>
///     Caps ships' built-in lights at the configured ceiling, and optionally turns warming lanterns into plain lights.
///     <para>
///         Runs after the Shipyard has applied its lights and only ever lowers a light - a boat
///         already dimmer than the ceiling is left as it is.
///     </para>
/// </summary>
[HarmonyPatch]
internal static class ShipLights_Cap
{
    /// <summary>
    /// Looked up by name and null when the field does not exist; the check in Postfix then skips
    /// that write.
    /// </summary>
    private static readonly System.Reflection.FieldInfo s_isHeat = AccessTools.Field(typeof(EffectArea), "m_isHeatType");

    private static System.Reflection.MethodBase s_target;

    /// <summary>
    /// Returning false makes Harmony skip this patch entirely, so without the Shipyard's manager
    /// type or its ApplyLights method nothing is hooked.
    /// </summary>
    private static bool Prepare()
    {
        System.Type t = AccessTools.TypeByName("BalrondShipyard.ShipExtensionManager");
        s_target = t != null ? AccessTools.Method(t, "ApplyLights") : null;
        return s_target != null;
    }

    private static System.Reflection.MethodBase TargetMethod()
    {
        return s_target;
    }

    private static void Postfix(MonoBehaviour __instance)
    {
        if (__instance == null)
        {
            return;
        }

        float cap = Balance.Current.ShipLightMax;
        // A ceiling of zero or below turns capping off. With a ceiling of 2, lights at 3 and 1.5
        // end at 2 and 1.5.
        if (cap > 0f)
        {
            foreach (Light light in __instance.GetComponentsInChildren<Light>(true))
            {
                if (light.intensity > cap)
                {
                    light.intensity = cap;
                }
            }
        }

        string lamp = Balance.Current.ShipLampHeat;
        // 'heat' keeps lanterns warming, and the two named boats are always left as they are.
        if (lamp == "heat")
        {
            return;
        }

        string prefab = Utils.GetPrefabName(__instance.gameObject);
        if (prefab == "Holk" || prefab == "VikingShip_Ashlands")
        {
            return;
        }

        foreach (EffectArea area in __instance.GetComponentsInChildren<EffectArea>(true))
        {
            // Areas without the heat flag are skipped. For the rest the flag is cleared; 'warm'
            // adds the cozy-area flag, while any other value leaves only the remaining flags.
            if ((area.m_type & EffectArea.Type.Heat) == 0)
            {
                continue;
            }

            EffectArea.Type plain = area.m_type & ~EffectArea.Type.Heat;
            area.m_type = lamp == "warm" ? plain | EffectArea.Type.WarmCozyArea : plain;

            if (s_isHeat != null)
            {
                s_isHeat.SetValue(area, false);
            }
        }
    }
}

/// <summary>
///     On the owner, lowers a piece's stored health to its prefab's <c>WearNTear</c> max health
///     whenever the stored value is higher.
/// </summary>
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Awake))]
internal static class WearNTear_Awake_ClampHealth
{
    private static void Postfix(WearNTear __instance, ZNetView ___m_nview)
    {
        // Only the owner writes health to the shared object data; a missing or invalid view also
        // stops here.
        if (___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner())
        {
            return;
        }

        ZDO zdo = ___m_nview.GetZDO();
        // Defaulting to the prefab's max means a piece with no stored health reads as full and
        // causes no write. A stored 1500 against a max of 1000 becomes 1000, while a damaged 600
        // is kept.
        float stored = zdo.GetFloat(ZDOVars.s_health, __instance.m_health);
        if (stored > __instance.m_health)
        {
            zdo.Set(ZDOVars.s_health, __instance.m_health);
        }
    }
}
