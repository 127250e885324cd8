using System.Reflection;
using HarmonyLib;
using UnityEngine;
using PrireTo;
using AlbeVik;

namespace CalvaTec;

// Lets players name the chests they built. The name is kept on the chest's ZDO
// and replaces the chest's label in its hover text. Alt + use opens a text
// prompt to change it.
[HarmonyPatch]
static class ChestNames
{
    internal const string Key = "ChestName";
    const string Rpc = "SetName";

    // When set, Applies also accepts chests that LightkeeperQuickStack claims.
    internal static bool LkBypass;

    // True for a built container that this controls.
    internal static bool Applies(Container c) =>
        c != null && c.GetComponent<Piece>() != null &&
        (LkBypass || !LightkeeperQuickStack.IsLightkeeper(c));

    [HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix]
    static void Register(Container __instance)
    {
        var view = __instance.GetComponent<ZNetView>();
        // Nothing is registered for chests without a ZDO or outside Applies, so renames sent to
        // them go unhandled.
        if (view == null || view.GetZDO() == null || !Applies(__instance)) return;
        try
        {
            var chest = __instance;
            // The handler keeps this chest and view, so the check and the write always refer to
            // the chest that registered it.
            view.Register<string>(Rpc, (sender, text) =>
            {
                // Only the owner writes the ZDO, so the request is handled once, where the chest's
                // data lives; other peers ignore it.
                if (!view.IsValid() || !view.IsOwner()) return;
                string err;
                // An exception in the access check counts as a refusal, so a failed check never
                // lets the rename through.
                try { err = SenderAccess(chest, sender); }
                catch (System.Exception x) { err = "access check failed: " + x.Message; }
                if (err != null) { SenderCheck.Refused(sender, "chest rename", err); return; }
                // The name is capped at 32 characters, the same limit as the text prompt; null is
                // stored as an empty name.
                view.GetZDO().Set(Key, (text ?? "").Length > 32 ? text.Substring(0, 32) : (text ?? ""));
            });
        }
        catch (System.ArgumentException) { } // same prefab Awake twice: already registered
    }

    // Low priority, so other postfixes have built the hover text first.
    [HarmonyPriority(Priority.Low)]
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText)), HarmonyPostfix]
    static void Hover(Container __instance, ref string __result)
    {
        if (!Balance.Current.ChestNames || !Applies(__instance)) return;
        var view = __instance.GetComponent<ZNetView>();
        string name = view != null && view.IsValid() ? view.GetZDO().GetString(Key, "") : "";
        // A name of only spaces leaves the label alone instead of blanking it.
        if (!string.IsNullOrEmpty(name) && name.Trim().Length > 0)
            // Swap the chest's own label for the name.
            __result = __result.Replace(Localization.instance.Localize(__instance.m_name), name);
        // The rename hint is shown only to someone who may rename this chest.
        if (CanRename() && HasAccess(__instance))
            __result += Localization.instance.Localize(
                "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename");
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact)), HarmonyPrefix]
    static bool Interact(Container __instance, bool hold, bool alt, ref bool __result)
    {
        // Returning true hands plain use, holding and chests this doesn't control back to vanilla
        // unchanged.
        if (hold || !alt || !Balance.Current.ChestNames || !CanRename() ||
            !Applies(__instance)) return true;
        var view = __instance.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return true;
        if (!HasAccess(__instance)) return true;
        TextInput.instance.RequestText(new Receiver(view), "$hud_rename", 32);
        // Returning false with a true result tells the game the interaction happened, so the chest
        // does not also open.
        __result = true;
        return false;
    }

    // The container's own per-player access check.
    static readonly System.Reflection.MethodInfo s_checkAccess =
        AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });

    static bool HasAccess(Container c)
    {
        // The ward check runs first; a chest inside a ward the local player can't use is refused
        // before its own check.
        if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
            return false;
        // If the chest's own check can't be found, or there is no game yet, only the ward decides.
        if (s_checkAccess == null || Game.instance == null) return true;
        long pid = Game.instance.GetPlayerProfile().GetPlayerID();
        return (bool)s_checkAccess.Invoke(c, new object[] { pid });
    }

    // The same check for whoever sent the RPC, decided from the sender's player
    // id rather than the local player: the ward list is walked directly, then
    // the chest's own access check is asked.
    static readonly System.Reflection.FieldInfo s_allAreas =
        AccessTools.Field(typeof(PrivateArea), "m_allAreas");
    static readonly System.Reflection.FieldInfo s_wardPiece =
        AccessTools.Field(typeof(PrivateArea), "m_piece");
    static readonly System.Reflection.MethodInfo s_wardEnabled =
        AccessTools.Method(typeof(PrivateArea), "IsEnabled");
    static readonly System.Reflection.MethodInfo s_wardInside =
        AccessTools.Method(typeof(PrivateArea), "IsInside", new[] { typeof(UnityEngine.Vector3), typeof(float) });
    static readonly System.Reflection.MethodInfo s_wardPermitted =
        AccessTools.Method(typeof(PrivateArea), "IsPermitted", new[] { typeof(long) });

    static string SenderAccess(Container c, long sender)
    {
        // A request from this same session is judged by the local player's access, as the hover
        // hint is.
        if (sender == ZDOMan.GetSessionID())
            return HasAccess(c) ? null : "no access";
        long pid = SenderCheck.PlayerIdOf(sender);
        // Without a player id the sender can't be matched to wards or the chest's access, so the
        // request is refused.
        if (pid == 0) return "sender's character not found";
        // Ward: refused when the chest is inside an enabled ward that the
        // sender neither built nor is permitted in.
        if (c.m_checkGuardStone)
        {
            // If any ward member can't be found, a chest checking wards refuses every remote
            // rename rather than skip the check.
            if (s_allAreas == null || s_wardPiece == null ||
                s_wardEnabled == null || s_wardInside == null || s_wardPermitted == null)
                return "ward check unavailable";
            var areas = s_allAreas.GetValue(null) as System.Collections.Generic.List<PrivateArea>;
            bool inWard = false, ok = false;
            if (areas != null)
                foreach (var w in areas)
                {
                    if (w == null || !(bool)s_wardEnabled.Invoke(w, null)) continue;
                    if (!(bool)s_wardInside.Invoke(w, new object[] { c.transform.position, 0f })) continue;
                    inWard = true;
                    var p = s_wardPiece.GetValue(w) as Piece;
                    // Any one covering ward that accepts the sender is enough, even when other
                    // overlapping wards would refuse.
                    if ((p != null && p.GetCreator() == pid) || (bool)s_wardPermitted.Invoke(w, new object[] { pid }))
                    { ok = true; break; }
                }
            if (inWard && !ok) return "ward";
        }
        // Private chests: the chest's own access check
        if (s_checkAccess != null &&
            !(bool)s_checkAccess.Invoke(c, new object[] { pid }))
            return "private chest";
        return null;
    }

    // Optional rule (ChestNameNeedsTool): renaming needs an empty right hand
    // with a tool as the hidden right-hand item.
    static readonly System.Reflection.FieldInfo s_right =
        AccessTools.Field(typeof(Humanoid), "m_rightItem");
    static readonly System.Reflection.FieldInfo s_hiddenRight =
        AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");
    static bool CanRename()
    {
        if (!Balance.Current.ChestNameNeedsTool) return true;
        var p = Player.m_localPlayer;
        if (p == null || s_right == null || s_hiddenRight == null) return false;
        // Any item in the right hand fails the rule; only a hidden tool with nothing in the hand
        // passes.
        if (s_right.GetValue(p) != null) return false;
        if (!(s_hiddenRight.GetValue(p) is ItemDrop.ItemData hidden)) return false;
        return hidden.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool;
    }

    sealed class Receiver : TextReceiver
    {
        readonly ZNetView m_view;
        internal Receiver(ZNetView view) { m_view = view; }
        public string GetText() =>
            m_view != null && m_view.IsValid() ? m_view.GetZDO().GetString(Key, "") : "";
        public void SetText(string text)
        {
            if (m_view != null && m_view.IsValid())
                m_view.InvokeRPC(Rpc, text ?? "");
        }
    }
}
