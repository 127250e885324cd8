using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // Weapon sets: besides the weapons in your hands you keep a second pair "on your back".
    // A tap of the swap key (R by default) swaps the weapons in your hands with the back pair;
    // holding it past a moment is the vanilla weapon hide and show, and with no back pair the key
    // is always the vanilla hide and show. The pick key (Shift+R by default) makes what is in your
    // hands the back pair (empty hands clear it). A carried shield is brought back into the left
    // hand when a one-handed weapon is equipped, and is unequipped with it. Settings come from the
    // balance section "weapon_sets"; the back pair and the last shield are kept in the player's
    // custom data.
    internal sealed class WeaponSetsCfg
    {
        public bool Enabled = true;
        public bool AutoShield = true;
        public float HoldSeconds = 0.4f;
        public bool PickStows = true; // the pick key also puts the picked weapons away
        public bool ShieldFollows = true; // a shield left in the hand is unequipped with the one-handed weapon
        public HashSet<long> VanillaPlayers = new HashSet<long>();
    }

    internal sealed class WeaponKeyState
    {
        public bool Pending;
        public float DownAt;
    }

    // Rebindable keys, bound in the plugin's config file.
    // Swap (default R): a tap swaps the weapons in your hands with your back weapons; holding it for
    // a moment is the vanilla hide/show. Pick (default R + LeftShift): makes what is in your hands
    // your back weapons; empty hands clear the back set.
    internal static class WeaponSetKeys
    {
        internal static ConfigEntry<KeyboardShortcut> Swap;
        internal static ConfigEntry<KeyboardShortcut> Pick;
        private static bool s_tried;

        internal static void Bind(ConfigFile c)
        {
            // Binding happens once; a second call, or a null config, leaves the entries unchanged.
            if (c == null || Swap != null) return;
            Swap = c.Bind(
                "Keys",
                "WeaponSetSwap",
                new KeyboardShortcut(KeyCode.R),
                "Weapon sets: TAP to swap the weapons in your hands with your back weapons, HOLD for vanilla hide / show. Also in Settings > Controls > ZalneNex.");
            Pick = c.Bind(
                "Keys",
                "WeaponSetPick",
                new KeyboardShortcut(KeyCode.R, KeyCode.LeftShift),
                "Weapon sets: make what is in your hands your back weapons (empty hands = clear them). LeftShift also accepts RightShift. Also in Settings > Controls > ZalneNex.");
        }

        internal static void Ensure()
        {
            // Binding is tried only once; if the plugin is not found, the default keys below are
            // used for the rest of the session.
            if (Swap != null || s_tried) return;
            s_tried = true;
            try
            {
                PluginInfo info;
                if (Chainloader.PluginInfos.TryGetValue("zalnenex.qualityoflife", out info)
                    && info != null && info.Instance != null)
                    Bind(info.Instance.Config);
            }
            catch (Exception e)
            {
                Quiet.Once("WeaponSets: bind keys", e);
            }
        }

        /// <summary>
        /// Until the keys are bound, the defaults are used, so the mechanic works without the
        /// config file.
        /// </summary>
        internal static KeyboardShortcut SwapKey { get { return Swap != null ? Swap.Value : new KeyboardShortcut(KeyCode.R); } }
        internal static KeyboardShortcut PickKey { get { return Pick != null ? Pick.Value : new KeyboardShortcut(KeyCode.R, KeyCode.LeftShift); } }

        private static bool Held(KeyCode k)
        {
            if (k == KeyCode.None) return false;
            // A LeftShift modifier is satisfied by either shift key, as the Pick key's description
            // promises.
            if (k == KeyCode.LeftShift) return ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false);
            return ZInput.GetKey(k, false);
        }

        private static bool Down(KeyboardShortcut k)
        {
            // The main key must go down in this frame while the modifiers are already held;
            // pressing the modifier after the main key does not count.
            if (k.MainKey == KeyCode.None || !ZInput.GetKeyDown(k.MainKey, false)) return false;
            foreach (KeyCode m in k.Modifiers)
                if (!Held(m)) return false;
            return true;
        }

        internal static bool PickDown() { return Down(PickKey); }
        internal static bool SwapDown() { return Down(SwapKey); }
        // The swap key's main key alone, for telling a tap from a hold.
        internal static bool SwapHeld() { var k = SwapKey; return k.MainKey != KeyCode.None && ZInput.GetKey(k.MainKey, false); }

        internal static string SwapName()
        {
            string n = KeyBindings.Display(SwapKey);
            return n.Length > 0 ? n : "-";
        }
    }

    internal static class WeaponSets
    {
        internal const string Sec = "weapon_sets";
        internal const string DefaultVanillaPlayers = "2441016178";
        internal const string DataBack = "ZalneNex_WeaponSets_Back";
        internal const string DataShield = "ZalneNex_AutoShield_Last";

        internal static WeaponSetsCfg TestCfg;
        internal static HashSet<long> TestListed;

        internal static Player Owner;
        internal static ItemDrop.ItemData BackLeft;
        internal static ItemDrop.ItemData BackRight;
        internal static ItemDrop.ItemData LastShield;      // the carried shield that returns to the left hand
        private static string s_pendL, s_pendR, s_pendShield; // descriptors waiting for their item to be found
        internal static int Busy;                          // inventory shuffles of our own; events from them are ignored
        private static float s_nextValidate;
        private static WeaponSetsCfg s_cfg;
        internal static int InEquip;

        // Vanilla fields/methods the mechanic uses. Any missing reference shuts the whole thing off.
        private static readonly FieldInfo f_hidL = AccessTools.Field(typeof(Humanoid), "m_hiddenLeftItem");
        private static readonly FieldInfo f_hidR = AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");
        private static readonly MethodInfo m_setupVis = AccessTools.Method(typeof(Humanoid), "SetupVisEquipment");
        private static readonly MethodInfo m_show = AccessTools.Method(typeof(Humanoid), "ShowHandItems");
        private static readonly MethodInfo m_takeInput = AccessTools.Method(typeof(Player), "TakeInput");
        private static readonly FieldInfo f_zanim = AccessTools.Field(typeof(Character), "m_zanim");
        private static readonly FieldInfo f_loading = AccessTools.Field(typeof(Player), "m_isLoading");
        private static readonly WeaponKeyState s_key = new WeaponKeyState();
        internal static string LastTap = "";
        private static float s_nextCfg = -1f;

        internal static bool Ready
        {
            // Only the hidden refs and the two methods are required; the other reflected members
            // each fail quietly on their own.
            get { return f_hidL != null && f_hidR != null && m_setupVis != null && m_show != null; }
        }

        // ---- config (safe default whatever the balance pack has loaded) ----

        internal static WeaponSetsCfg ReadCfg()
        {
            var c = new WeaponSetsCfg();
            if (Balance.Current == null)
            {
                // Without a loaded balance pack, the defaults apply and the default exempt list is
                // still used.
                c.VanillaPlayers = MapReveal.ParseIds(DefaultVanillaPlayers);
                return c;
            }
            c.Enabled = BalanceExtra.Flag(Sec, "enabled", true);
            c.AutoShield = BalanceExtra.Flag(Sec, "auto_shield", true);
            // The hold time is clamped to 0.15–2 seconds, so a bad value cannot make every press a
            // hold or a tap.
            c.HoldSeconds = Mathf.Clamp(BalanceExtra.Num(Sec, "hold_seconds", 0.4f), 0.15f, 2f);
            c.PickStows = BalanceExtra.Flag(Sec, "pick_stows", true);
            c.ShieldFollows = BalanceExtra.Flag(Sec, "shield_follows", true);
            c.VanillaPlayers = MapReveal.ParseIds(BalanceExtra.StrList(Sec, "vanilla_players", DefaultVanillaPlayers));
            return c;
        }

        internal static WeaponSetsCfg Cfg()
        {
            if (TestCfg != null) return TestCfg;
            float t = Time.unscaledTime;
            // The settings are re-read at most once a second of unscaled time, so a reloaded
            // balance pack takes effect within that time, even while the game is paused.
            if (s_cfg == null || t >= s_nextCfg) { s_cfg = ReadCfg(); s_nextCfg = t + 1f; }
            return s_cfg;
        }

        // Exempt players keep vanilla behaviour.
        internal static bool IsExempt(long id, WeaponSetsCfg c)
        {
            if (TestListed != null && TestListed.Contains(id)) return true;
            if (c != null && c.VanillaPlayers != null && c.VanillaPlayers.Contains(id)) return true;
            Balance b = Balance.Current;
            // Players listed in SeasonsLookOnlyPlayers are also exempt.
            return b != null && b.SeasonsLookOnlyPlayers.Count > 0 && b.SeasonsLookOnlyPlayers.Contains(id);
        }

        internal static bool SetsActive(Player p)
        {
            if (p == null || !Ready) return false;
            WeaponSetsCfg c = Cfg();
            return c.Enabled && !IsExempt(p.GetPlayerID(), c);
        }

        internal static bool ShieldActive(Player p)
        {
            if (p == null || !Ready) return false;
            WeaponSetsCfg c = Cfg();
            return c.AutoShield && !IsExempt(p.GetPlayerID(), c);
        }

        // ---- hidden slots (vanilla keeps the hide state in hidden refs, not the inventory flags) ----

        internal static ItemDrop.ItemData HiddenL(Humanoid h)
        {
            return f_hidL != null ? f_hidL.GetValue(h) as ItemDrop.ItemData : null;
        }

        internal static ItemDrop.ItemData HiddenR(Humanoid h)
        {
            return f_hidR != null ? f_hidR.GetValue(h) as ItemDrop.ItemData : null;
        }

        /// <summary>
        /// Callers must check Ready first: this writes the fields without null checks.
        /// </summary>
        internal static void SetHidden(Humanoid h, ItemDrop.ItemData l, ItemDrop.ItemData r)
        {
            f_hidL.SetValue(h, l);
            f_hidR.SetValue(h, r);
        }

        // ---- back slots ----

        internal static bool BackEmpty { get { return BackLeft == null && BackRight == null; } }

        internal static bool InBack(ItemDrop.ItemData it)
        {
            return it != null && (it == BackLeft || it == BackRight);
        }

        private static ItemDrop.ItemData.ItemType TypeOf(ItemDrop.ItemData it)
        {
            return it.m_shared.m_itemType;
        }

        private static bool Broken(ItemDrop.ItemData it)
        {
            return it != null && it.m_shared.m_useDurability && it.m_durability <= 0f;
        }

        internal static string Label(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null) return "";
            try { return Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name; }
            catch (Exception) { return it.m_shared.m_name; }
        }

        private static void Msg(Player p, string s)
        {
            try { p.Message(MessageHud.MessageType.TopLeft, s, 0, null, false); }
            catch (Exception e) { Quiet.Once("WeaponSets: message", e); }
        }

        private static void Anim(Player p)
        {
            // The weapon draw / put-away animation, the same one the vanilla hide key uses.
            try
            {
                ZSyncAnimation a = f_zanim != null ? f_zanim.GetValue(p) as ZSyncAnimation : null;
                if (a != null) a.SetTrigger("equip_hip");
            }
            catch (Exception e) { Quiet.Once("WeaponSets: animation", e); }
        }

        internal static bool Loading(Player p)
        {
            try { return f_loading != null && (bool)f_loading.GetValue(p); }
            catch (Exception) { return false; }
        }

        // Vanilla Player.TakeInput by reflection, each parameter given its default value (or false).
        internal static bool TakeInput(Player p)
        {
            if (m_takeInput == null) return false;
            ParameterInfo[] ps = m_takeInput.GetParameters();
            object[] args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                args[i] = (ps[i].Attributes & ParameterAttributes.HasDefault) != 0 ? ps[i].DefaultValue : (object)false;
            return (bool)m_takeInput.Invoke(p, args);
        }

        // The avatar follows the inventory, so re-run the vanilla visual setup after any equip change.
        internal static void Refresh(Player p)
        {
            try
            {
                VisEquipment v = p.GetVisEquipment();
                if (v != null) m_setupVis.Invoke(p, new object[] { v, false });
            }
            catch (Exception e) { Quiet.Once("WeaponSets: refresh visual", e); }
        }

        internal static void SetBack(ItemDrop.ItemData l, ItemDrop.ItemData r)
        {
            BackLeft = l;
            BackRight = r;
            s_pendL = s_pendR = null;
        }

        // The item when it is in the inventory, has a prefab and is not equipped; otherwise null.
        internal static ItemDrop.ItemData Shown(Player p, ItemDrop.ItemData it)
        {
            // An item that is equipped, has been removed from the inventory or has no prefab gives
            // null.
            if (it == null || it.m_dropPrefab == null || !p.GetInventory().ContainsItem(it) || p.IsItemEquiped(it)) return null;
            return it;
        }

        // Descriptor: prefab name "@" grid pos. Lookup falls back to the prefab alone when exactly
        // one other copy of it is in the inventory.
        internal static string Describe(ItemDrop.ItemData it)
        {
            if (it == null || it.m_dropPrefab == null) return null;
            return it.m_dropPrefab.name + "@" + it.m_gridPos.x + "," + it.m_gridPos.y;
        }

        /// <summary>
        /// `not` keeps the other back slot's item out of the lookup, so two copies of one prefab
        /// cannot both resolve to the same item.
        /// </summary>
        internal static ItemDrop.ItemData Find(Inventory inv, string desc, ItemDrop.ItemData not)
        {
            if (inv == null || string.IsNullOrEmpty(desc)) return null;
            int at = desc.LastIndexOf('@');
            // With no "@" (or one at position 0) the whole text is taken as the prefab, and x and
            // y stay -1, which matches no grid position.
            string prefab = at > 0 ? desc.Substring(0, at) : desc;
            int x = -1, y = -1;
            if (at > 0)
            {
                string[] xy = desc.Substring(at + 1).Split(',');
                if (xy.Length == 2) { int.TryParse(xy[0], out x); int.TryParse(xy[1], out y); }
            }
            ItemDrop.ItemData cand = null;
            int candN = 0;
            var all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                // The search first wants an exact grid position; otherwise the prefab must match
                // exactly one item.
                if (it == null || it == not || it.m_dropPrefab == null || it.m_dropPrefab.name != prefab) continue;
                if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
                cand = it;
                candN++;
            }
            // Example: "Sword@2,1" with the sword moved to 4,0 and no other sword still finds it;
            // with two swords elsewhere it gives null and stays pending.
            return candN == 1 ? cand : null;
        }

        private static string Part(string text, string tag)
        {
            if (string.IsNullOrEmpty(text)) return null;
            foreach (string part in text.Split(';'))
                if (part.StartsWith(tag + "=", StringComparison.Ordinal) && part.Length > tag.Length + 1)
                    return part.Substring(tag.Length + 1);
            return null;
        }

        // The back pair as "L=desc;R=desc" (either side may be missing).
        internal static string BackText()
        {
            // An unresolved pending descriptor is written back as it was, so a save made before
            // the item is found does not lose the pair.
            string l = BackLeft != null ? Describe(BackLeft) : s_pendL;
            string r = BackRight != null ? Describe(BackRight) : s_pendR;
            var sb = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(l)) sb.Append("L=").Append(l);
            if (!string.IsNullOrEmpty(r)) { if (sb.Length > 0) sb.Append(';'); sb.Append("R=").Append(r); }
            return sb.ToString();
        }

        internal static void SaveTo(Player p)
        {
            // Only the adopted owner's data is written, so one character's slots never land in
            // another character's save.
            if (p == null || p != Owner) return;
            string back = BackText();
            string shield = LastShield != null ? Describe(LastShield) : s_pendShield;
            // Empty text removes the key rather than storing an empty string.
            if (!string.IsNullOrEmpty(back)) p.m_customData[DataBack] = back;
            else p.m_customData.Remove(DataBack);
            if (!string.IsNullOrEmpty(shield)) p.m_customData[DataShield] = shield;
            else p.m_customData.Remove(DataShield);
        }

        // A new local player: the slots are cleared and rebuilt from that player's saved descriptors.
        internal static void Adopt(Player p)
        {
            Owner = p;
            BackLeft = BackRight = LastShield = null;
            string back, shield;
            // A missing key leaves the string null, and Part then returns null for both sides.
            p.m_customData.TryGetValue(DataBack, out back);
            p.m_customData.TryGetValue(DataShield, out shield);
            s_pendL = Part(back, "L");
            s_pendR = Part(back, "R");
            s_pendShield = string.IsNullOrEmpty(shield) ? null : shield;
            s_key.Pending = false;
        }

        // Fills pending pieces as their items are found, drops slots whose item is gone.
        // Returns true when a back slot changed.
        internal static bool Validate(Player p)
        {
            // Nothing is checked while the player is loading, since the inventory may not be
            // filled yet and live slots would be dropped.
            if (p == null || Loading(p)) return false;
            if (Owner != p) Adopt(p);
            Inventory inv = p.GetInventory();
            if (inv == null) return false;
            bool changed = false;
            if (BackLeft != null && !inv.ContainsItem(BackLeft)) { BackLeft = null; changed = true; }
            if (BackRight != null && !inv.ContainsItem(BackRight)) { BackRight = null; changed = true; }
            // Losing the shield is not reported as a change; only back-slot changes trigger the
            // visual refresh.
            if (LastShield != null && !inv.ContainsItem(LastShield)) LastShield = null;
            if (s_pendL != null && BackLeft == null)
            {
                ItemDrop.ItemData it = Find(inv, s_pendL, BackRight);
                if (it != null) { BackLeft = it; s_pendL = null; changed = true; }
            }
            if (s_pendR != null && BackRight == null)
            {
                ItemDrop.ItemData it = Find(inv, s_pendR, BackLeft);
                if (it != null) { BackRight = it; s_pendR = null; changed = true; }
            }
            if (s_pendShield != null && LastShield == null)
            {
                ItemDrop.ItemData it = Find(inv, s_pendShield, null);
                // A shield descriptor is accepted only if it resolves to a shield, so a different
                // item now in that slot is not remembered.
                if (it != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                    { LastShield = it; s_pendShield = null; }
            }
            if (changed) Refresh(p);
            return changed;
        }

        // ---- key machine: tap / hold ----

        // Pick acts at once; a swap press with no back pair is vanilla at once; otherwise a release
        // before the hold time is a tap and holding past it is a hold.
        internal static WeaponKeyAct Step(WeaponKeyState s, bool swapDown, bool swapHeld, bool pickDown, bool hasBack, float now, float hold)
        {
            // Pick is checked first, so a Shift+R press is never also read as a swap press even
            // though both shortcuts share the main key.
            if (pickDown) { s.Pending = false; return WeaponKeyAct.Pick; }
            if (swapDown)
            {
                // With no back pair there is nothing to swap, so the press goes straight to
                // vanilla and no tap/hold timing starts.
                if (!hasBack) { s.Pending = false; return WeaponKeyAct.Vanilla; }
                s.Pending = true;
                s.DownAt = now;
                return WeaponKeyAct.None;
            }
            if (!s.Pending) return WeaponKeyAct.None;
            if (!swapHeld)
            {
                s.Pending = false;
                // A release after the hold time yields nothing, because the Hold action already
                // fired while the key was down and cleared Pending.
                return now - s.DownAt < hold ? WeaponKeyAct.Tap : WeaponKeyAct.None;
            }
            // Hold fires once, at the moment the hold time passes, not on release; Pending is
            // cleared so it cannot repeat.
            if (now - s.DownAt >= hold) { s.Pending = false; return WeaponKeyAct.Hold; }
            return WeaponKeyAct.None;
        }

        // The vanilla Hide button is swallowed while our swap or pick key is pressed.
        internal static bool SuppressHide(bool active, bool swapDown, bool pickDown)
        {
            // The vanilla Hide is only swallowed on the exact frame our key goes down; with sets
            // off or the player exempt, it passes through.
            return active && (swapDown || pickDown);
        }

        // The vanilla hide / show, as the stock hide key does it.
        internal static void VanillaHideShow(Player p)
        {
            if (p.RightItem != null || p.LeftItem != null)
            {
                if (!p.InAttack() && !p.InDodge()) p.HideHandItems(false, true);
            }
            else if (!p.IsSwimming() || p.IsOnGround())
            {
                if (!p.InDodge()) m_show.Invoke(p, new object[] { false, true });
            }
        }

        internal static void ShowHand(Player p, bool onlyRight, bool anim)
        {
            m_show.Invoke(p, new object[] { onlyRight, anim });
        }

        // Pick: what is in the hands (or, with empty hands, the hidden weapons) becomes the back set;
        // empty hands with nothing hidden clear it. With pick_stows the weapons are put away.
        internal static bool Pick(Player p)
        {
            if (!SetsActive(p)) return false;
            Validate(p);
            ItemDrop.ItemData l = p.LeftItem, r = p.RightItem;
            if (l == null && r == null)
            {
                ItemDrop.ItemData hl = HiddenL(p), hr = HiddenR(p);
                // The hidden refs are cleared once taken, so the same items are not both hidden
                // and stored as the back pair.
                if (hl != null || hr != null) { l = hl; r = hr; SetHidden(p, null, null); }
            }
            SetBack(l, r);
            // The hands are re-read here; when the pair came from hidden refs the hands are empty
            // and nothing is unequipped.
            if (Cfg().PickStows && (p.LeftItem != null || p.RightItem != null) && !p.InAttack() && !p.InDodge())
            {
                Busy++;
                try { Unequip(p, p.RightItem); Unequip(p, p.LeftItem); } finally { Busy--; }
                Anim(p);
            }
            Refresh(p);
            if (l == null && r == null) Msg(p, "Back weapons cleared");
            else
            {
                string desc = Label(r);
                // Example: right "Sword" and left "Buckler" give "Sword + Buckler"; a left item
                // alone gives just its label.
                if (l != null) desc = desc.Length > 0 ? desc + " + " + Label(l) : Label(l);
                Msg(p, "Back weapons: " + desc + " - tap " + WeaponSetKeys.SwapName() + " to swap");
            }
            return true;
        }

        private static string BrokenName()
        {
            if (Broken(BackRight)) return Label(BackRight);
            if (Broken(BackLeft)) return Label(BackLeft);
            return null;
        }

        private static bool EquipSet(Player p, ItemDrop.ItemData l, ItemDrop.ItemData r)
        {
            if (r != null && !p.IsItemEquiped(r)) p.EquipItem(r);
            if (l != null && !p.IsItemEquiped(l)) p.EquipItem(l);
            return (r == null || p.IsItemEquiped(r)) && (l == null || p.IsItemEquiped(l));
        }
        private static void Unequip(Player p, ItemDrop.ItemData it)
        {
            if (it != null && p.IsItemEquiped(it)) p.UnequipItem(it);
        }

        private static bool IsTool(ItemDrop.ItemData it)
        {
            return it != null && it.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool;
        }

        private static bool OneHanded(ItemDrop.ItemData it)
        {
            return it != null && it.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
        }

        // Tap records a word for what it did, then TapInner does it.
        internal static string Tap(Player p)
        {
            string r = TapInner(p);
            LastTap = r;
            return r;
        }

        private static string TapInner(Player p)
        {
            if (!SetsActive(p)) return "off";
            Validate(p);
            if (BackEmpty) { VanillaHideShow(p); return "vanilla"; }
            if (p.InAttack() || p.InDodge()) return "blocked";
            ItemDrop.ItemData l = p.LeftItem, r = p.RightItem;
            ItemDrop.ItemData hl = HiddenL(p), hr = HiddenR(p);
            bool swim = p.IsSwimming() && !p.IsOnGround();
            if (l == null && r == null)
            {
                // Hidden weapons are shown; with nothing hidden the back weapons are drawn.
                if (hl != null || hr != null)
                {
                    if (swim) return "blocked";
                    ShowHand(p, false, true);
                    return "show";
                }
                if (swim) return "blocked";
                string broken = BrokenName();
                if (broken != null) { Msg(p, broken + " is broken - repair it first"); return "broken"; }
                // Busy is raised around our own equips so that OnEquipped and OnUnequipped skip
                // their shield logic for these moves.
                Busy++;
                bool ok;
                try { ok = EquipSet(p, BackLeft, BackRight); }
                finally { Busy--; }
                if (!ok)
                {
                    Busy++;
                    // A partial draw (one side equipped, one refused) is rolled back so the hands
                    // are never left holding half the back pair.
                    try { Unequip(p, BackRight); Unequip(p, BackLeft); } finally { Busy--; }
                    return "failed";
                }
                if (BackLeft == null && OneHanded(BackRight)) TryAutoShield(p);
                Anim(p);
                Refresh(p);
                return "draw";
            }
            // Weapons shown in the hands while others are stored as hidden would make the swap
            // ambiguous, so the tap does nothing.
            if (hl != null || hr != null) return "blocked";
            if (swim) return "blocked";
            // If either hand holds a back item, the tap stows rather than swaps; SetBack keeps
            // exactly what was in the hands as the new pair.
            if (InBack(l) || InBack(r))
            {
                // The back weapons are already in the hands: put them away and keep them as the back set.
                Busy++;
                try { Unequip(p, r); Unequip(p, l); } finally { Busy--; }
                SetBack(l, r);
                Anim(p);
                Refresh(p);
                return "stow";
            }
            // Tools in hand are not swapped; the key acts as the vanilla hide/show for them.
            if (IsTool(l) || IsTool(r)) { VanillaHideShow(p); return "vanilla"; }
            string held = BrokenName();
            if (held != null) { Msg(p, held + " is broken - repair it first"); return "broken"; }
            ItemDrop.ItemData oldL = BackLeft, oldR = BackRight;
            // The hands become the back pair before the shuffle; on failure the old pair is put
            // back below, so the back slots always end up holding one complete pair.
            SetBack(l, r); // the hands become the back set
            Busy++;
            bool swapOk;
            try
            {
                Unequip(p, r); Unequip(p, l);
                // Hands are emptied first so that equipping the old back pair does not have to
                // displace them.
                swapOk = EquipSet(p, oldL, oldR);
                if (!swapOk)
                {
                    // Undo: the old back set comes off, the hands are re-equipped and the back restored.
                    Unequip(p, oldR); Unequip(p, oldL);
                    // The undo re-equips the previous hand items; its result is not checked, and
                    // the call still returns "failed".
                    EquipSet(p, l, r);
                    SetBack(oldL, oldR);
                }
            }
            finally { Busy--; }
            if (!swapOk)
            {
                Refresh(p);
                return "failed";
            }
            // A shield comes back only when the new right hand is one-handed and the back pair had
            // no left item.
            if (oldL == null && OneHanded(oldR)) TryAutoShield(p);
            Anim(p);
            Refresh(p);
            return "swap";
        }

        // ---- shield ----

        // An equipped shield is remembered; equipping a one-handed weapon with a free left hand
        // brings the remembered shield back.
        internal static void OnEquipped(Player p, ItemDrop.ItemData item)
        {
            if (Loading(p)) return;
            if (Owner != p) Validate(p);
            // The shield is remembered even during our own shuffles; only the auto-equip below is
            // skipped while Busy.
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) { LastShield = item; s_pendShield = null; }
            if (Busy > 0) return; // our own swap shuffles
            if (OneHanded(item)) TryAutoShield(p);
        }

        internal static bool TryAutoShield(Player p)
        {
            if (!ShieldActive(p) || Loading(p)) return false;
            ItemDrop.ItemData sh = LastShield;
            // Only a one-handed right weapon with a free left hand takes the shield back.
            if (p.LeftItem != null || !OneHanded(p.RightItem)) return false;
            // A shield that is part of the back pair is left alone, so it is not pulled into the
            // hand ahead of the swap.
            if (sh == null || sh.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield || InBack(sh) || Broken(sh)) return false;
            if (!p.GetInventory().ContainsItem(sh) || p.IsItemEquiped(sh)) return false;
            Busy++;
            try { return p.EquipItem(sh); }
            finally { Busy--; }
        }

        // With shield_follows, unequipping a one-handed weapon also unequips the shield left in the
        // left hand when the right hand is then empty.
        internal static bool OnUnequipped(Player p, ItemDrop.ItemData item, bool wasEquipped)
        {
            // InEquip is checked alongside Busy so that unequips which happen while an equip is
            // running do not strip the shield.
            if (!wasEquipped || !OneHanded(item) || Busy > 0 || InEquip > 0 || Loading(p)) return false;
            if (!Cfg().ShieldFollows || !ShieldActive(p)) return false;
            ItemDrop.ItemData sh = p.LeftItem;
            // The shield follows only when the right hand is empty afterwards; swapping one weapon
            // for another keeps it.
            if (sh == null || sh.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield || p.RightItem != null) return false;
            // The shield just removed becomes the remembered one, so the next one-handed equip
            // brings it back.
            LastShield = sh;
            s_pendShield = null;
            Busy++;
            try { p.UnequipItem(sh); }
            finally { Busy--; }
            return true;
        }

        // ---- tick ----

        internal static void Tick(Player p)
        {
            float t = Time.unscaledTime;
            // Validation runs at most every half second, except at once when the local player
            // changes, so a new character is adopted before its keys are read.
            if (Owner != p || t >= s_nextValidate) { s_nextValidate = t + 0.5f; Validate(p); }
            WeaponSetKeys.Ensure();
            // Pending is dropped whenever input is not taken (menus, chat), so a press started
            // before that cannot later count as a tap.
            if (!SetsActive(p) || !TakeInput(p)) { s_key.Pending = false; return; }
            // Pick is instant; Swap goes through the tap / hold machine.
            bool pick = WeaponSetKeys.PickDown();
            // Swap is only read when pick was not pressed, so one R press with Shift held counts
            // as pick alone.
            bool swap = !pick && WeaponSetKeys.SwapDown();
            WeaponKeyAct a = Step(s_key, swap, WeaponSetKeys.SwapHeld(), pick, !BackEmpty, t, Cfg().HoldSeconds);
            switch (a)
            {
                case WeaponKeyAct.Pick: Pick(p); break;
                case WeaponKeyAct.Vanilla: VanillaHideShow(p); break;
                case WeaponKeyAct.Hold: VanillaHideShow(p); break;
                case WeaponKeyAct.Tap: Tap(p); break;
            }
        }

    }

    // The vanilla "Hide" button is swallowed while our swap or pick key is pressed, so the key
    // machine decides what the press does.
    [HarmonyPatch]
    internal static class ZInput_GetButtonDown_WeaponSets
    {
        private static MethodBase s_target;

        private static bool Prepare()
        {
            s_target = AccessTools.Method(typeof(ZInput), "GetButtonDown", new Type[] { typeof(string) });
            return s_target != null && WeaponSets.Ready;
        }

        private static MethodBase TargetMethod() { return s_target; }

        private static void Postfix(string name, ref bool __result)
        {
            // Only a true "Hide" result is ever changed, and only to false.
            if (!__result || name != "Hide") return;
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                bool active = WeaponSets.SetsActive(p);
                if (WeaponSets.SuppressHide(active, WeaponSetKeys.SwapDown(), WeaponSetKeys.PickDown())) __result = false;
            }
            catch (Exception e) { Quiet.Once("WeaponSets: Hide button", e); }
        }
    }

    [HarmonyPatch]
    internal static class Player_Update_WeaponSets
    {
        private static MethodBase s_target;

        private static bool Prepare()
        {
            s_target = AccessTools.Method(typeof(Player), "Update");
            return s_target != null && WeaponSets.Ready;
        }

        private static MethodBase TargetMethod() { return s_target; }

        private static void Postfix(Player __instance)
        {
            // Only the local player is ticked, since the slots and keys are single-instance static
            // state.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            try { WeaponSets.Tick(__instance); }
            catch (Exception e) { Quiet.Once("WeaponSets: tick", e); }
        }
    }

    // The back pair and the last shield go into the player's custom data before the game writes it.
    [HarmonyPatch(typeof(Player), "Save")]
    internal static class Player_Save_WeaponSets
    {
        private static void Prefix(Player __instance)
        {
            try { WeaponSets.SaveTo(__instance); }
            catch (Exception e) { Quiet.Once("WeaponSets: save", e); }
        }
    }

    // A vanilla show brings back exactly what was hidden: the auto-shield stays out of it, as in
    // our own shuffles.
    [HarmonyPatch]
    internal static class Humanoid_ShowHandItems_WeaponSets
    {
        private static MethodBase s_target;

        private static bool Prepare()
        {
            s_target = AccessTools.Method(typeof(Humanoid), "ShowHandItems");
            return s_target != null && WeaponSets.Ready;
        }

        private static MethodBase TargetMethod() { return s_target; }

        private static void Prefix(Humanoid __instance, out bool __state)
        {
            __state = __instance is Player && __instance == Player.m_localPlayer;
            if (__state) WeaponSets.Busy++;
        }

        private static void Finalizer(bool __state)
        {
            if (__state) WeaponSets.Busy--;
        }
    }
}
