/*
 * Runs an in-game coroutine test of how CraftyBoxExclude changes what AzuCraftyBoxes counts and
 * takes from nearby containers. Api reaches the mod's methods and config fields through
 * reflection, and Look turns one pass over the nearby-container list into a Snap of counts. Run
 * checks its preconditions, moves the player somewhere with no Wood in range, and puts the
 * player's own Wood aside. It then places a FireController (the "Lightkeeper"), a plain chest and
 * later a third chest, and compares the counts, panel totals, crafting and direct takes with
 * CraftyBoxExclude.Bypass off and on. A finally block undoes every change and gives the Wood back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CalvaTec
{
    internal static class CraftyBoxTest
    {
        /// <summary>
        /// Reflection handles to the mod's members, looked up once per run by Resolve. Its instance
        /// methods assume Missing is null, because they invoke the handles without checking them
        /// for null.
        /// </summary>
        private sealed class Api
        {
            /// <summary>
            /// Comma-separated names of required members that could not be found. It stays null
            /// when all of them resolved.
            /// </summary>
            internal string Missing;

            /// <summary>
            /// GetNearbyContainers is kept already closed over Player, so Nearby can invoke it
            /// directly.
            /// </summary>
            private MethodInfo m_add, m_remove, m_nearby, m_begin, m_total, m_prevent, m_count, m_take;
            /// <summary>
            /// Static config fields of the plugin. They are not required: Range falls back to 20
            /// and LeaveOne to false when they are missing.
            /// </summary>
            private FieldInfo m_range, m_leaveOne;

            /// <summary>
            /// Each lookup is skipped and left null when its owning type is absent, so a missing
            /// type shows up as every member of that type being listed in Missing. The range and
            /// leave-one fields are never added to Missing.
            /// </summary>
            internal static Api Resolve()
            {
                Api l = new Api();
                Type boxes = CraftyBoxExclude.BoxesType;
                Type vanilla = CraftyBoxExclude.VanillaType;
                Type bank = AccessTools.TypeByName("AzuCraftyBoxes.Util.Functions.UiItemBank");
                Type funcs = AccessTools.TypeByName("AzuCraftyBoxes.Util.Functions.MiscFunctions");
                Type plugin = AccessTools.TypeByName("AzuCraftyBoxes.AzuCraftyBoxesPlugin");

                l.m_add = boxes != null ? AccessTools.Method(boxes, "AddContainer", new Type[] { typeof(Container) }) : null;
                l.m_remove = boxes != null ? AccessTools.Method(boxes, "RemoveContainer", new Type[] { typeof(Container) }) : null;
                MethodInfo nearby = boxes != null ? AccessTools.Method(boxes, "GetNearbyContainers") : null;
                // Only a generic method definition is accepted here, because MakeGenericMethod
                // would throw on a method that is not generic.
                l.m_nearby = nearby != null && nearby.IsGenericMethodDefinition ? nearby.MakeGenericMethod(typeof(Player)) : null;
                l.m_begin = bank != null ? AccessTools.Method(bank, "Begin") : null;
                l.m_total = bank != null ? AccessTools.Method(bank, "GetTotalAnyQuality", new Type[] { typeof(string) }) : null;
                l.m_prevent = funcs != null ? AccessTools.Method(funcs, "ShouldPrevent") : null;
                l.m_count = vanilla != null ? AccessTools.Method(vanilla, "ItemCount", new Type[] { typeof(string) }) : null;
                l.m_take = vanilla != null ? AccessTools.Method(vanilla, "ProcessContainerInventory", new Type[] { typeof(string), typeof(int), typeof(int) }) : null;
                l.m_range = plugin != null ? AccessTools.Field(plugin, "mRange") : null;
                l.m_leaveOne = plugin != null ? AccessTools.Field(plugin, "leaveOne") : null;

                List<string> missing = new List<string>();
                if (l.m_add == null) missing.Add("Boxes.AddContainer");
                if (l.m_remove == null) missing.Add("Boxes.RemoveContainer");
                if (l.m_nearby == null) missing.Add("Boxes.GetNearbyContainers<T>");
                if (l.m_begin == null) missing.Add("UiItemBank.Begin");
                if (l.m_total == null) missing.Add("UiItemBank.GetTotalAnyQuality");
                if (l.m_prevent == null) missing.Add("MiscFunctions.ShouldPrevent");
                if (l.m_count == null) missing.Add("VanillaContainer.ItemCount");
                if (l.m_take == null) missing.Add("VanillaContainer.ProcessContainerInventory");
                if (CraftyBoxExclude.s_canPull == null) missing.Add("Boxes.CanItemBePulled");
                if (missing.Count > 0) l.Missing = string.Join(", ", missing.ToArray());
                return l;
            }

            internal void Add(Container c)
            {
                m_add.Invoke(null, new object[] { c });
            }

            internal void Remove(Container c)
            {
                m_remove.Invoke(null, new object[] { c });
            }

            internal float Range()
            {
                // Reads the static ConfigEntry<float>. Any other field type, or a null value,
                // gives the default of 20 metres.
                BepInEx.Configuration.ConfigEntry<float> e = m_range != null ? m_range.GetValue(null) as BepInEx.Configuration.ConfigEntry<float> : null;
                return e == null ? 20f : e.Value;
            }

            internal bool LeaveOne()
            {
                BepInEx.Configuration.ConfigEntryBase e = m_leaveOne != null ? m_leaveOne.GetValue(null) as BepInEx.Configuration.ConfigEntryBase : null;
                // Returns true only when the boxed value prints exactly as "On". Any other
                // setting, or a missing field, counts as Off.
                return e != null && e.BoxedValue != null && e.BoxedValue.ToString() == "On";
            }

            internal bool ShouldPrevent()
            {
                return (bool)m_prevent.Invoke(null, null);
            }

            internal IList Nearby(Player p)
            {
                // The search radius is read from the config again on every call, so a change to
                // the setting takes effect on the next listing.
                return (IList)m_nearby.Invoke(null, new object[] { p, Range() });
            }

            /// <summary>
            /// The order matters: Begin loads the bank from this list, and GetTotalAnyQuality then
            /// answers from what was loaded. Calling Total without Begin would read whatever an
            /// earlier call had loaded.
            /// </summary>
            internal int Total(IList list, string item)
            {
                m_begin.Invoke(null, new object[] { list });
                return (int)m_total.Invoke(null, new object[] { item });
            }

            internal int Count(object ic, string item)
            {
                return (int)m_count.Invoke(ic, new object[] { item });
            }

            /// <summary>
            /// Forwards have and want unchanged and returns the mod's result. Run reads a result of
            /// 0 as nothing taken.
            /// </summary>
            internal int Take(object ic, string item, int have, int want)
            {
                return (int)m_take.Invoke(ic, new object[] { item, have, want });
            }

            internal static bool CanPull(string box, string item)
            {
                // The third argument is always an empty string, so the answer depends only on the
                // box and item names.
                return (bool)CraftyBoxExclude.s_canPull.Invoke(null, new object[] { box, item, "" });
            }

            internal static Container BoxOf(object ic)
            {
                // Returns null for anything that is not the mod's VanillaContainer wrapper. Only
                // wrappers carry the s_box field that is read below.
                if (ic == null || !CraftyBoxExclude.VanillaType.IsInstanceOfType(ic)) return null;
                return CraftyBoxExclude.s_box.GetValue(ic) as Container;
            }
        }

        /// <summary>
        /// One snapshot of the nearby list for a single item name.
        /// </summary>
        private sealed class Snap
        {
            /// <summary>
            /// Lk, Chest and Total start at -1, so a value of -1 means that container was not in
            /// the list, or that the total was never reached because an exception stopped the pass.
            /// Others sums the counts of every other listed wrapper, including wrappers whose
            /// container could not be read.
            /// </summary>
            internal int Listed, Lk = -1, Chest = -1, Total = -1, Others;
            internal object LkIc;
            internal string Error;

            internal string Text()
            {
                return Error != null ? "error: " + Error
                    : "Lightkeeper counts " + Lk + ", chest counts " + Chest + ", other chests " + Others + ", panel total " + Total + " (" + Listed + " containers listed)";
            }
        }

        /// <summary>
        /// Goes through the list once and sorts each wrapper's count into Lk, Chest or Others by
        /// comparing its Container with the two given ones. Passing null for both puts every count
        /// into Others, which Run uses to see whether a spot is clear. Reflection wraps exceptions
        /// in TargetInvocationException, so the inner message is kept when there is one.
        /// </summary>
        private static Snap Look(Api l, Player p, Container lk, Container chest, string item)
        {
            Snap s = new Snap();
            try
            {
                IList list = l.Nearby(p);
                s.Listed = list.Count;
                foreach (object ic in list)
                {
                    if (ic == null) continue;
                    Container box = Api.BoxOf(ic);
                    int count = l.Count(ic, item);
                    // The wrapper of the Lightkeeper is stored as well, so the direct-take check
                    // later can call Take on that same object.
                    if (box != null && lk != null && box == lk) { s.Lk = count; s.LkIc = ic; }
                    else if (box != null && chest != null && box == chest) s.Chest = count;
                    else s.Others += count;
                }
                s.Total = l.Total(list, item);
            }
            catch (Exception e) { s.Error = e.InnerException != null ? e.InnerException.Message : e.Message; }
            return s;
        }

        internal static GameObject Place(GameObject pf, Vector3 at, Player p)
        {
            // The y value is replaced with the ground height, so the piece sits on the terrain
            // whatever the player's height.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            GameObject go = Object.Instantiate<GameObject>(pf, at, Quaternion.identity);
            ZNetView nv = go.GetComponent<ZNetView>();
            // The player's ID is written both to the network ZDO and to Piece's private m_creator
            // field, so the placed piece is recorded as the player's own.
            if (nv != null && nv.IsValid()) nv.GetZDO().Set(ZDOVars.s_creator, p.GetPlayerID());
            Piece piece = go.GetComponent<Piece>();
            FieldInfo creator = AccessTools.Field(typeof(Piece), "m_creator");
            if (piece != null && creator != null) creator.SetValue(piece, p.GetPlayerID());
            return go;
        }

        /// <summary>
        /// Turns off the network state and auto-fuel of the FireController component, which is
        /// found by type name. Any failure is ignored, because this only quiets the piece and has
        /// no effect on the checks.
        /// </summary>
        internal static void Quiet(GameObject lk)
        {
            try
            {
                Type fire = AccessTools.TypeByName("LightController.FireController");
                Component ic = fire != null ? lk.GetComponent(fire) : null;
                if (ic == null) return;
                MethodInfo state = AccessTools.Method(fire, "SetNetworkState");
                MethodInfo auto = AccessTools.Method(fire, "SetNetworkAutoFuel");
                if (state != null) state.Invoke(ic, new object[] { false });
                if (auto != null) auto.Invoke(ic, new object[] { false });
            }
            catch (Exception) { }
        }

        internal static void Remove(GameObject go)
        {
            if (go == null) return;
            try
            {
                Container c = go.GetComponent<Container>();
                // The inventory is emptied before the object is destroyed.
                if (c != null && c.GetInventory() != null) c.GetInventory().RemoveAll();
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    // Ownership is claimed when this client is not the owner, and the object is
                    // then destroyed through ZNetScene. Objects without a valid view are destroyed
                    // only locally.
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                }
                else Object.Destroy(go);
            }
            catch (Exception) { }
        }

        internal static int Held(Container c, string item)
        {
            // Returns -1 when there is no container or inventory, so a missing box can never equal
            // an expected count such as 0 or 20.
            return c == null || c.GetInventory() == null ? -1 : c.GetInventory().CountItems(item, -1, true);
        }

        /// <summary>
        /// Removes every unequipped stack whose shared name matches, and keeps a clone of each in
        /// kept so Unstash can hand it back. Equipped stacks stay where they are, and their total
        /// is returned. The matching stacks are collected first and removed in a second pass, after
        /// the scan.
        /// </summary>
        internal static int Stash(Inventory inv, string item, List<ItemDrop.ItemData> kept)
        {
            List<ItemDrop.ItemData> toStash = new List<ItemDrop.ItemData>();
            int equippedKept = 0;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it == null || it.m_shared == null || it.m_shared.m_name != item) continue;
                if (it.m_equipped) equippedKept += it.m_stack;
                else toStash.Add(it);
            }
            foreach (ItemDrop.ItemData it in toStash)
            {
                kept.Add(it.Clone());
                inv.RemoveItem(it);
            }
            return equippedKept;
        }

        /// <summary>
        /// Hands the stashed stacks back by writing the grid slot directly.
        /// </summary>
        internal static string Unstash(Inventory inv, List<ItemDrop.ItemData> kept)
        {
            // Each clone goes back through the first of three routes that works. If its old grid
            // slot is empty, it is appended to the private m_inventory list, which keeps its
            // position. If not, the first empty cell, scanning row by row, becomes its new
            // position. If there is no empty cell, or the list field could not be read, it goes
            // through AddItem. For example, two kept stacks, the first with its slot free and the
            // second in a full grid, give one "own" and one "added normally".
            if (kept.Count == 0) return "nothing to give back";
            int own = 0, other = 0, fresh = 0;
            FieldInfo grid = AccessTools.Field(typeof(Inventory), "m_inventory");
            List<ItemDrop.ItemData> contents = grid != null ? grid.GetValue(inv) as List<ItemDrop.ItemData> : null;
            foreach (ItemDrop.ItemData it in kept)
            {
                if (contents != null && inv.GetItemAt(it.m_gridPos.x, it.m_gridPos.y) == null)
                {
                    contents.Add(it);
                    own++;
                    continue;
                }
                Vector2i slot = new Vector2i(-1, -1);
                // The outer condition ends the row scan once a cell is found. The inner break only
                // leaves the current row.
                for (int y = 0; y < inv.GetHeight() && slot.x < 0; y++)
                    for (int x = 0; x < inv.GetWidth(); x++)
                        if (inv.GetItemAt(x, y) == null) { slot = new Vector2i(x, y); break; }
                if (contents != null && slot.x >= 0)
                {
                    it.m_gridPos = slot;
                    contents.Add(it);
                    other++;
                    continue;
                }
                inv.AddItem(it);
                fresh++;
            }
            try
            {
                // Changed is found by name and called with false for each bool parameter and null
                // for all others, so the call does not depend on the exact signature. Any failure
                // here is ignored.
                MethodInfo changed = AccessTools.Method(typeof(Inventory), "Changed");
                if (changed != null)
                {
                    ParameterInfo[] ps = changed.GetParameters();
                    object[] args = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++) args[i] = ps[i].ParameterType == typeof(bool) ? (object)false : null;
                    changed.Invoke(inv, args);
                }
            }
            catch (Exception) { }
            return kept.Count + " stack(s) given back: " + own + " in their own slot, " + other + " in another free slot, " + fresh + " added normally";
        }

        /// <summary>
        /// Returns the nearby wrapper whose Container is c, or null when the mod does not list it.
        /// </summary>
        private static object IcOf(Api l, Player p, Container c)
        {
            foreach (object ic in l.Nearby(p))
            {
                if (ic != null && Api.BoxOf(ic) == c) return ic;
            }
            return null;
        }

        /// <summary>
        /// The check callback returns whether the assertion passed. Calls written as "if
        /// (!check(...)) yield break" stop the run, while bare calls only record the result. skip
        /// reports a run that could not be done, and hop returns a coroutine that moves the player
        /// by the given distance.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip, Func<float, IEnumerator> hop)
        {
            Player me = Player.m_localPlayer;
            if (me == null) { check("craftybox", false, "no local player"); yield break; }
            if (!CraftyBoxExclude.Ready())
            {
                skip("craftybox", "AzuCraftyBoxes (VanillaContainer / Boxes.CanItemBePulled / yamlData) is not loaded");
                yield break;
            }
            Api l = Api.Resolve();
            if (l.Missing != null)
            {
                skip("craftybox", "AzuCraftyBoxes member(s) not found: " + l.Missing);
                yield break;
            }
            GameObject fire = ZNetScene.instance.GetPrefab("FireController");
            GameObject chestPf = ZNetScene.instance.GetPrefab("piece_chest_wood");
            GameObject woodItem = ObjectDB.instance.GetItemPrefab("Wood");
            ItemDrop logDrop = woodItem != null ? woodItem.GetComponent<ItemDrop>() : null;
            if (fire == null || chestPf == null || logDrop == null) { skip("craftybox", "no FireController / piece_chest_wood / Wood prefab"); yield break; }
            string item = logDrop.m_itemData.m_shared.m_name;

            // This precondition uses the mod's own YAML rules: Wood must be refused from
            // FireController and allowed from piece_chest_wood. Otherwise the later expectations
            // have nothing to test against.
            if (l.ShouldPrevent()) { skip("craftybox", "AzuCraftyBoxes pulling is off for this player (Mod Enabled off or the prevent-pulling key)"); yield break; }
            bool banLk = Api.CanPull("FireController", "Wood");
            bool banPlain = Api.CanPull("piece_chest_wood", "Wood");
            if (!check("craftybox: precondition - AzuCraftyBoxes' YAML refuses Wood from FireController and allows it from piece_chest_wood", !banLk && banPlain, "CanItemBePulled(FireController, Wood) = " + banLk + ", CanItemBePulled(piece_chest_wood, Wood) = " + banPlain)) yield break;

            // With Leave One On, the mod leaves one item behind in each container. Later checks
            // add or subtract this 0 or 1, so they hold under either setting.
            int leaveOne = l.LeaveOne() ? 1 : 0;
            log.Invoke("craftybox: range " + l.Range().ToString("0.#") + " m, Leave One Item " + (leaveOne == 1 ? "On" : "Off"));

            // Tries up to six spots, 150 metres apart, for one where no listed container holds the
            // item. After six failures the loop simply ends, and the check on the "around"
            // snapshot stops the run.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                yield return null;
                Snap early = Look(l, me, null, null, item);
                if (early.Error == null && early.Others == 0) break;
                log.Invoke("craftybox: " + early.Text() + " here - moving on");
                IEnumerator move = hop(150f);
                while (move.MoveNext()) yield return move.Current;
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // God mode, ghost mode and the no-placement-cost flag are saved here and restored in
            // the finally block.
            bool wasGod = me.InGodMode();
            bool wasGhost = me.InGhostMode();
            FieldInfo noPlace = AccessTools.Field(typeof(Player), "m_noPlacementCost");
            bool restoreNoPlace = noPlace != null && (bool)noPlace.GetValue(me);
            Inventory inv = me.GetInventory();
            int heldBefore = inv.CountItems(item, -1, true);
            List<ItemDrop.ItemData> stashed = new List<ItemDrop.ItemData>();
            GameObject test = null;
            GameObject placed = null;
            GameObject aliasChest = null;
            GameObject woodNoun = null;
            Container boxLk = null;
            Container boxChest = null;
            Container woodBox = null;
            Recipe recipe = null;
            IDictionary aliasYaml = CraftyBoxExclude.s_yaml.GetValue(null) as IDictionary;
            bool yamlEdited = false;
            try
            {
                me.SetGodMode(true);
                me.SetGhostMode(true);
                // The no-placement-cost flag is switched off only when it was on, and the same
                // condition later switches it back on.
                if (restoreNoPlace) noPlace.SetValue(me, false);
                int equippedKept = Stash(inv, item, stashed);
                log.Invoke("craftybox: moved " + stashed.Count + " stack(s) (" + heldBefore + " in all) of the player's " + item + " aside" + (equippedKept > 0 ? ", " + equippedKept + " equipped left in place" : ""));

                Snap around = Look(l, me, null, null, item);
                if (!check("craftybox: a spot with no Wood in any chest in range and none on the player", around.Error == null && around.Others == 0 && inv.CountItems(item, -1, true) == 0, around.Text() + ", player Wood " + inv.CountItems(item, -1, true))) yield break;

                Vector3 forward = me.transform.forward;
                forward.y = 0f;
                // The facing direction is flattened to the ground. It falls back to world forward
                // when the player looks almost straight up or down and little horizontal direction
                // is left. Rotating it 90 degrees about y gives the sideways axis.
                forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
                Vector3 side = Quaternion.Euler(0f, 90f, 0f) * forward;
                // The two pieces are 3 metres ahead of the player and 2 metres to either side,
                // about 4 metres apart.
                test = Place(fire, me.transform.position + forward * 3f + side * 2f, me);
                placed = Place(chestPf, me.transform.position + forward * 3f - side * 2f, me);
                boxLk = test.GetComponent<Container>();
                boxChest = placed.GetComponent<Container>();
                if (!check("craftybox: the Lightkeeper and the chest have containers", boxLk != null && boxChest != null && boxLk.GetInventory() != null && boxChest.GetInventory() != null, "FireController container " + (boxLk != null) + ", piece_chest_wood container " + (boxChest != null))) yield break;
                Quiet(test);

                // The 20 Wood go into the Lightkeeper before the containers are registered with
                // the mod. The 0.6-second wait and the extra frame give the mod time before the
                // first look that names the two boxes.
                boxLk.GetInventory().AddItem(woodItem, 20);
                l.Add(boxLk);
                l.Add(boxChest);
                yield return new WaitForSecondsRealtime(0.6f);
                yield return null;

                Snap before = Look(l, me, boxLk, boxChest, item);
                if (!check("craftybox: AzuCraftyBoxes lists the Lightkeeper and the chest", before.Error == null && before.Lk >= 0 && before.Chest >= 0, before.Text())) yield break;

                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "ZalneNex_CraftyBoxTest";
                recipe.m_item = logDrop;
                recipe.m_amount = 1;
                recipe.m_enabled = true;
                // The recipe makes 1 Wood from 5 Wood. It needs no station, so HaveRequirements
                // depends only on the Wood that is reachable.
                recipe.m_resources = new Piece.Requirement[] { new Piece.Requirement { m_resItem = logDrop, m_amount = 5, m_amountPerLevel = 0, m_recover = true } };
                bool craftableLk = me.HaveRequirements(recipe, false, 1, 1);
                // All 20 Wood sit in a container that the rule excludes, so both the wrapper count
                // and the panel total are expected to be 0, while the real inventory still holds
                // 20.
                check("craftybox: 20 Wood in the Lightkeeper - its count (VanillaContainer.ItemCount) is 0 and the crafting panel total (UiItemBank.GetTotalAnyQuality) is 0", before.Lk == 0 && before.Total == 0 && Held(boxLk, item) == 20, before.Text() + ", Lightkeeper holds " + Held(boxLk, item));
                check("craftybox: a 5-Wood recipe is not craftable from the Lightkeeper alone", !craftableLk, "HaveRequirements = " + craftableLk);

                // Bypass is on for exactly one frame and one look, and is reset at once so the
                // following checks run with it off. With Leave One On, the expected panel total is
                // 20 - 1 = 19.
                CraftyBoxExclude.Bypass = true;
                yield return null;
                Snap off = Look(l, me, boxLk, boxChest, item);
                CraftyBoxExclude.Bypass = false;
                check("craftybox: fail-first - without the fix the same count shows the Lightkeeper's wood (" + (20 - leaveOne) + " on the panel)", off.Error == null && off.Lk == 20 && off.Total == 20 - leaveOne, off.Text());

                // The chest gets 5 + leaveOne Wood. With Leave One On it holds 6, the panel should
                // show 5, and after the craft 1 should stay behind.
                boxChest.GetInventory().AddItem(woodItem, 5 + leaveOne);
                yield return null;
                Snap on = Look(l, me, boxLk, boxChest, item);
                bool craftable = me.HaveRequirements(recipe, false, 1, 1);
                check("craftybox: 5 Wood in the chest - the panel shows 5 (Lightkeeper still 0) and the 5-Wood recipe is craftable", on.Error == null && on.Total == 5 && on.Lk == 0 && craftable, on.Text() + ", HaveRequirements = " + craftable);
                me.ConsumeResources(recipe.m_resources, 1, -1, 1);
                yield return null;
                int lkAfter = Held(boxLk, item);
                int chestAfter = Held(boxChest, item);
                int playerAfter = inv.CountItems(item, -1, true);
                // After ConsumeResources, only the chest should have been drawn on: the
                // Lightkeeper keeps 20, the chest keeps leaveOne, and the player, whose Wood was
                // put aside, holds 0.
                check("craftybox: crafting it takes the chest's 5 Wood and none from the Lightkeeper", lkAfter == 20 && chestAfter == leaveOne && playerAfter == 0, "after the craft: Lightkeeper " + lkAfter + " (want 20), chest " + chestAfter + " (want " + leaveOne + "), player " + playerAfter + " (want 0)");

                int direct = -1;
                string directError = null;
                try
                {
                    // direct stays at -1 when the Lightkeeper wrapper was never found, so this
                    // check fails instead of passing by default.
                    if (on.LkIc != null) direct = l.Take(on.LkIc, item, 0, 5);
                }
                catch (Exception e) { directError = e.InnerException != null ? e.InnerException.Message : e.Message; }
                check("craftybox: a direct take of 5 Wood from the Lightkeeper gets 0 and it keeps 20", direct == 0 && Held(boxLk, item) == 20, "took " + direct + ", Lightkeeper holds " + Held(boxLk, item) + (directError != null ? ", error: " + directError : ""));

                // The case stops when the mod's YAML dictionary cannot be read, or when it already
                // has an entry under the third chest's name. Writing or later removing that key
                // could then change a rule that existed before the run.
                if (aliasYaml == null || aliasYaml.Contains("ZalneNex_CraftyAliasChest"))
                {
                    check("craftybox: alias case - test YAML stand-in", false, aliasYaml == null ? "AzuCraftyBoxes' yamlData is null" : "ZalneNex_CraftyAliasChest already in the YAML");
                    yield break;
                }
                var standIn = new Dictionary<string, List<string>>();
                var deny = new List<string>();
                deny.Add("ZalneNex_TestWoodAlias");
                standIn["exclude"] = deny;
                // A temporary rule that refuses ZalneNex_TestWoodAlias from
                // ZalneNex_CraftyAliasChest. It is removed in the finally block.
                aliasYaml["ZalneNex_CraftyAliasChest"] = standIn;
                // This flag limits the removal in the finally block to an entry that this run
                // inserted.
                yamlEdited = true;
                bool stillLk = Api.CanPull("ZalneNex_CraftyAliasChest", "ZalneNex_TestWoodAlias");
                bool alloweds = Api.CanPull("ZalneNex_CraftyAliasChest", "Wood");
                if (!check("craftybox: alias case precondition - the stand-in rule refuses ZalneNex_TestWoodAlias and allows Wood from ZalneNex_CraftyAliasChest", !stillLk && alloweds, "CanItemBePulled(ZalneNex_CraftyAliasChest, ZalneNex_TestWoodAlias) = " + stillLk + ", (ZalneNex_CraftyAliasChest, Wood) = " + alloweds)) yield break;

                // An inactive, empty GameObject is used as the drop prefab of one cloned Wood
                // stack. That stack keeps Wood's shared name but carries a different prefab name,
                // which this case's exclude rule refuses.
                woodNoun = new GameObject("ZalneNex_TestWoodAlias");
                woodNoun.SetActive(false);
                aliasChest = Place(chestPf, me.transform.position + forward * 5f, me);
                aliasChest.name = "ZalneNex_CraftyAliasChest";
                woodBox = aliasChest.GetComponent<Container>();
                if (!check("craftybox: alias case - the third chest has a container", woodBox != null && woodBox.GetInventory() != null, "container " + (woodBox != null))) yield break;

                Inventory woodHouse = woodBox.GetInventory();
                // The clone is set to a full stack at the current world level. Next to it go 4
                // ordinary Wood, so the chest holds two stacks under one shared name.
                ItemDrop.ItemData oddBallStack = logDrop.m_itemData.Clone();
                oddBallStack.m_dropPrefab = woodNoun;
                oddBallStack.m_stack = oddBallStack.m_shared.m_maxStackSize;
                oddBallStack.m_worldLevel = Game.m_worldLevel;
                woodHouse.AddItem(oddBallStack);
                woodHouse.AddItem(woodItem, 4);
                int oddBallWood = 0;
                int realWood = 0;
                foreach (ItemDrop.ItemData it in woodHouse.GetAllItems())
                {
                    if (it.m_dropPrefab == woodNoun) oddBallWood += it.m_stack;
                    else if (it.m_dropPrefab == woodItem) realWood += it.m_stack;
                }
                // The sum of both stacks is the chest's true holding. The checks below compare the
                // inventory's own count with it, to prove that nothing left the chest.
                int stacksHeld = oddBallWood + realWood;
                if (!check("craftybox: alias case - the chest holds a ZalneNex_TestWoodAlias stack and a Wood stack under " + item, oddBallWood > 0 && realWood == 4 && Held(woodBox, item) == stacksHeld, "ZalneNex_TestWoodAlias " + oddBallWood + ", Wood " + realWood + ", " + item + " counted by the inventory " + Held(woodBox, item))) yield break;

                l.Add(woodBox);
                yield return new WaitForSecondsRealtime(0.6f);
                yield return null;
                object wc = IcOf(l, me, woodBox);
                if (!check("craftybox: alias case - AzuCraftyBoxes lists the chest", wc != null, "listed " + (wc != null))) yield break;
                // With the refused stack present, both the count and a take of 5 are expected to
                // be 0, even though 4 allowed Wood share the name.
                int counted = l.Count(wc, item);
                int took = l.Take(wc, item, 0, 5);
                check("craftybox: alias case - a refused alias + allowed Wood under one shared name: count 0, take 0, nothing leaves the chest", counted == 0 && took == 0 && Held(woodBox, item) == stacksHeld, "count " + counted + ", took " + took + ", chest holds " + Held(woodBox, item) + " (want " + stacksHeld + ")");

                // As before, Bypass is on for a single frame and a single count, and the expected
                // count is then both stacks together.
                CraftyBoxExclude.Bypass = true;
                yield return null;
                int offCount = l.Count(wc, item);
                CraftyBoxExclude.Bypass = false;
                check("craftybox: alias case fail-first - without the fix the chest counts both stacks (" + stacksHeld + ")", offCount == stacksHeld, "count " + offCount);

                // The refused stacks are collected first and removed after the loop. The same
                // wrapper is then counted again, and only the 4 allowed Wood should be seen.
                var onOddBall = new List<ItemDrop.ItemData>();
                foreach (ItemDrop.ItemData it in woodHouse.GetAllItems()) { if (it.m_dropPrefab == woodNoun) onOddBall.Add(it); }
                foreach (ItemDrop.ItemData it in onOddBall) woodHouse.RemoveItem(it);
                yield return null;
                int alloweds2 = l.Count(wc, item);
                check("craftybox: alias case control - with the refused alias gone the same chest counts its 4 allowed Wood", alloweds2 == 4, "count " + alloweds2);
            }
            finally
            {
                // The finally block runs whether the try block ends, stops at a failed check with
                // yield break, or throws. Bypass is reset first, so a failure cannot leave it on.
                CraftyBoxExclude.Bypass = false;
                try
                {
                    if (yamlEdited && aliasYaml != null) aliasYaml.Remove("ZalneNex_CraftyAliasChest");
                }
                catch (Exception) { }
                // Each box is unregistered only if it was assigned. Failures are ignored so the
                // objects below are still removed.
                try
                {
                    if (boxLk != null) l.Remove(boxLk);
                    if (boxChest != null) l.Remove(boxChest);
                    if (woodBox != null) l.Remove(woodBox);
                }
                catch (Exception) { }
                Remove(test);
                Remove(placed);
                Remove(aliasChest);
                if (woodNoun != null) Object.Destroy(woodNoun);
                if (recipe != null) Object.Destroy(recipe);
                // The Wood is given back, and the player flags are restored, only when the same
                // player is still the local player, because inv and me belong to that player.
                if (me != null && Player.m_localPlayer == me)
                {
                    try
                    {
                        string msg = Unstash(inv, stashed);
                        log.Invoke("craftybox: " + msg + " (player " + item + " now " + inv.CountItems(item, -1, true) + ", was " + heldBefore + ")");
                        if (restoreNoPlace) noPlace.SetValue(me, true);
                        me.SetGodMode(wasGod);
                        me.SetGhostMode(wasGhost);
                    }
                    catch (Exception) { }
                }
                // The final value in brackets is true when the third chest's key is absent from
                // the YAML, or when the YAML could not be read at all.
                log.Invoke("craftybox: cleaned up (Lightkeeper and both chests removed, test YAML entry gone " + (aliasYaml == null || !aliasYaml.Contains("ZalneNex_CraftyAliasChest")) + ")");
            }
        }
    }
}
