/*
 * Drives in-game test cases as hand-written enumerators that a caller steps through like
 * coroutines, pausing on the values that Rt and the inner helpers yield. PlaceCaseRun places one
 * terrain piece with a tool and compares the items, stamina and tool wear used against what
 * TerrainCost predicts, then checks the stamina gate for the wide lowering brush. WaterCostRun
 * places a pool and checks its tar price, then checks the refund when a ward refuses it.
 * PressRetryRun presses place up to three times, and HopLineRun teleports the player along a line
 * to dry land. Each run builds its Steps iterator lazily on the first MoveNext, and helpers report
 * back through the small outcome classes' setters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PrireTo;
using AlbeVik;
using UnityEngine;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        private sealed partial class PlaceCaseRun : IEnumerator<object>
        {
            // The state of one placetest case (see Steps below).
            public Player p;
            /// <summary>
            /// Set by the caller before the first MoveNext; big asks for the widened ATM brush
            /// instead of the tool's default size.
            /// </summary>
            public string pieceName, toolName;
            public bool big;
            /// <summary>
            /// Passed to Ensure so that the items stocked for this case are recorded in the
            /// caller's dictionary.
            /// </summary>
            public Dictionary<string, int> added;
            private object current;
            /// <summary>
            /// 0 until the first MoveNext, which sets it to -1 once Steps exists.
            /// </summary>
            private int state;
            private string label, itemName, sharedName;
            private ItemDrop.ItemData tool;
            private IEnumerator ready, press, gatePress;
            private Piece piece;
            private GameObject pieceObject;
            private bool fixedSize, itemsOk, hudOk, staminaOk, wearOk;
            /// <summary>
            /// Expectations derived before the press and measurements taken around it; Check
            /// compares them and prints them in its message.
            /// </summary>
            private float radius, defaultRadius, groundDepth, buildStamina, staminaFactor, expectedStamina, placeWear, expectedWear, staminaBefore, durabilityBefore, staminaAfter, durabilityAfter, staminaUsed, wear, brushStamina, targetStamina, gateStamina, gateDurability;
            private AlbeVik.TerrainCost.Rule rule;
            /// <summary>
            /// expectedAmount is the item count the cost rules predict; hudAmount is what the
            /// piece's first resource lists.
            /// </summary>
            private int expectedAmount, hudAmount, itemsBefore, itemsAfter, itemsUsed, gateItemsBefore, gateItemsAfter;
            private CaseOutcome outcome;
            private SecondPressOutcome gateOutcome;
            private IEnumerator<object> steps;

            object IEnumerator<object>.Current { [System.Diagnostics.DebuggerHidden] get { return current; } }
            [System.Diagnostics.DebuggerHidden] void IEnumerator.Reset() { throw new NotSupportedException(); }
            void IDisposable.Dispose() { }
            object System.Collections.IEnumerator.Current { [System.Diagnostics.DebuggerHidden] get { return current; } }
            /// <summary>
            /// Only a starting state of 0 lets MoveNext run the case; any other value makes the
            /// first MoveNext return false.
            /// </summary>
            [System.Diagnostics.DebuggerHidden] public PlaceCaseRun(int a) { this.state = a; }

            bool System.Collections.IEnumerator.MoveNext()
            {
                // Steps is created once, on the first call; later calls only forward to it and
                // copy its Current.
                if (steps == null)
                {
                    if (state != 0) { return false; }
                    state = -1;
                    steps = Steps();
                }
                if (steps.MoveNext()) { current = steps.Current; return true; }
                return false;
            }

            /// <summary>
            /// The case selects the tool and piece, sets the brush size, predicts the costs, fills
            /// stamina and durability, presses place once and checks the differences. Big lower_v2
            /// cases then also run the stamina-gate press.
            /// </summary>
            private IEnumerator<object> Steps()
            {
                this.outcome = new CaseOutcome();
                label = "placetest " + pieceName + (big ? " big" : " default");
                tool = GetTool(p, toolName);
                if (tool == null) { Fail(label, "no such tool item " + toolName); yield break; }
                this.outcome.why = null;
                // EquipAndSelect reports through SetWhy. An empty string means ready; null (never
                // reported) or any text ends the case below.
                ready = EquipAndSelect(p, tool, pieceName, new Action<string>(outcome.SetWhy));
                while (ready.MoveNext()) { yield return ready.Current; }
                if (outcome.why == null || outcome.why.Length > 0)
                {
                    // A reason starting with NOPIECE means the piece is not available, which
                    // counts as a skip, not a failure.
                    if (outcome.why != null && outcome.why.StartsWith("NOPIECE")) { Skip(label, outcome.why); yield break; }
                    Fail(label, outcome.why ?? "not ready"); yield break;
                }
                piece = FindPiece(tool, pieceName);
                pieceObject = piece.gameObject;

                fixedSize = TerrainCost.IsFixed(pieceObject);
                // Fixed-size tools have only one size, so their big case is skipped before any
                // brush offset is set.
                if (big && fixedSize) { Skip(label, "a fixed-size (ATM square/precision) tool - no second brush size"); yield break; }
                if (big)
                {
                    // The wide brush aims for a 10 m radius, capped by ATM's maximum. AtmSet takes
                    // an offset over the piece's base radius: with a maximum of 8 and a base of 2
                    // the offset is 6. A false return means ATM is absent.
                    float r = Mathf.Min(10f, TerrainCost.AtmMaxRadius());
                    if (!AtmSet(r - TerrainCost.BaseRadius(pieceObject))) { Skip(label, "AdvancedTerrainModifiers is not loaded - only the default brush size exists"); yield break; }
                }
                else
                {
                    // The default case resets the offset to 0; the return value is not needed
                    // here.
                    AtmSet(0f);
                }
                yield return Rt(0.4f);

                // Radius and ghost depth are read after the pause, so they reflect the offset just
                // set.
                radius = TerrainCost.Radius(pieceObject);
                defaultRadius = TerrainCost.DefaultRadius(pieceObject);
                groundDepth = TerrainCost.GhostDepth();
                rule = TerrainCost.RuleOf(pieceName);
                itemName = null;
                expectedAmount = 0;
                hudAmount = 0;
                // The HUD amount and the default item come from the piece's first resource, when
                // it has one.
                if (piece.m_resources != null && piece.m_resources.Length > 0 && piece.m_resources[0].m_resItem != null)
                {
                    itemName = piece.m_resources[0].m_resItem.gameObject.name;
                    hudAmount = piece.m_resources[0].m_amount;
                }
                // With cost rules on and a rule for this piece, the rule decides. A free rule
                // charges nothing. Otherwise the amount scales with the radius, with the ghost
                // depth only when Deep > 0, and with the tool's dig factor only when DigFactor is
                // set. Without a rule the HUD amount is expected.
                if (TerrainCost.Enabled && rule != null)
                {
                    if (rule.Free) { itemName = null; expectedAmount = 0; }
                    else
                    {
                        itemName = rule.ItemName;
                        expectedAmount = rule.Amount(radius, rule.Deep > 0f ? groundDepth : 0f, rule.DigFactor ? TerrainCost.DigFactorOf(pieceObject) : 1f);
                    }
                }
                else
                {
                    expectedAmount = hudAmount;
                }
                // The build stamina is read by reflection and falls back to 0 when the method was
                // not found.
                buildStamina = M_buildStamina != null ? (float)M_buildStamina.Invoke(p, null) : 0f;
                staminaFactor = TerrainCost.Enabled && TerrainCost.IsStaminaPiece(pieceName) ? TerrainCost.StaminaFactor(radius, defaultRadius) : 1f;
                // Example: buildStamina 10, factor 1.5 and stamina rate 1 give an expected 15.
                expectedStamina = buildStamina * staminaFactor * Game.m_staminaRate;
                placeWear = M_placeDur != null ? (float)M_placeDur.Invoke(p, new object[] { tool }) : 1f;
                // Radius-scaled wear applies only to wear pieces that are not fixed-size.
                // Otherwise the player's own placement wear is used, or 1 when that method was not
                // found. Either value is multiplied by the durability rate.
                expectedWear = (TerrainCost.Enabled && TerrainCost.IsWearPiece(pieceName) && !fixedSize ? TerrainCost.WearAt(radius, defaultRadius) : placeWear) * Game.m_durabilityRate;

                // Stocks 60 of the cost item, enough for the press to find the item in the
                // inventory.
                if (itemName != null) { Ensure(p, itemName, 60, added); }
                sharedName = itemName != null ? SharedName(itemName) : null;

                // Full durability and stamina before measuring, so the deltas start from known
                // maxima.
                tool.m_durability = tool.GetMaxDurability();
                p.AddStamina(p.GetMaxStamina());

                yield return Rt(0.3f);

                staminaBefore = p.GetStamina();
                durabilityBefore = tool.m_durability;
                // Items are counted by their shared name, the same key used before and after the
                // press.
                itemsBefore = sharedName != null ? p.GetInventory().CountItems(sharedName, -1, true) : 0;

                this.outcome.placed = false;
                // PressPlace waits up to 3 s and reports whether the placement ran through
                // SetPlaced.
                press = PressPlace(p, 3f, new Action<bool>(outcome.SetPlaced));
                while (press.MoveNext()) { yield return press.Current; }

                staminaAfter = p.GetStamina();
                durabilityAfter = tool.m_durability;
                itemsAfter = sharedName != null ? p.GetInventory().CountItems(sharedName, -1, true) : 0;

                // When the placement never ran, no cost can be measured, so the case fails with
                // the player's state at that moment.
                if (!outcome.placed)
                {
                    string wstate = "";

                    // TakeInput at the moment the harness gave up, so a
                    // refusal can be told apart from an input block.
                    try
                    {
                        if (M_takeInput != null)
                        {
                            wstate = ", TakeInput " + M_takeInput.Invoke(p, null);
                        }
                    }
                    catch (Exception) { }

                    Fail(label, "the placement never ran in 3 s (status " + Status(p) + wstate + ", stamina " + N(p.GetStamina(), "0.0") + ", radius " + N(radius, "0.0") + ")"); yield break;
                }

                // Each cost is before minus after, so a positive value is what the press consumed.
                staminaUsed = staminaBefore - staminaAfter;
                wear = durabilityBefore - durabilityAfter;
                itemsUsed = itemsBefore - itemsAfter;
                // With no cost item, nothing may be used; otherwise exactly the expected count
                // must be used.
                itemsOk = itemName == null ? itemsUsed == 0 : itemsUsed == expectedAmount;
                // The HUD must agree with the rule only when cost rules are on and an item is
                // charged.
                hudOk = itemName == null || !TerrainCost.Enabled || hudAmount == expectedAmount;
                // The stamina tolerance is the larger of 0.3 and 6 %: an expected 15 allows 0.9,
                // and an expected 2 allows 0.3.
                staminaOk = Mathf.Abs(staminaUsed - expectedStamina) <= Mathf.Max(0.3f, 0.06f * expectedStamina);
                // Wear is allowed a fixed error of 0.05.
                wearOk = Mathf.Abs(wear - expectedWear) <= 0.05f;

                Check(label, itemsOk && hudOk && staminaOk && wearOk,
                    "tool " + tool.m_shared.m_name +
                    ", radius " + N(radius, "0.0") + " m (tool's own " + N(defaultRadius, "0.0") +
                    ", ATM offset " + N(TerrainCost.AtmOffset(), "0.0") + "), ground depth " + N(groundDepth, "0.0") + " m | " +
                    (itemName != null ? itemName : "no item") +
                    " expected " + expectedAmount + " actual " + itemsUsed + " (HUD " + hudAmount + ") | " +
                    "stamina expected " + N(expectedStamina, "0.00") + " actual " + N(staminaUsed, "0.00") + " (x" + N(staminaFactor, "0.00") + ") | " +
                    "wear expected " + N(expectedWear, "0.00") + " actual " + N(wear, "0.00"));

                // The stamina gate: the same wide brush again with the stamina
                // drained below what it costs must be refused - no item used,
                // no wear.
                if (!big || pieceName != "lower_v2") { yield break; }

                // The gate press records into its own outcome, so the first press's placed flag
                // stays as it was.
                gateOutcome = new SecondPressOutcome();
                gateOutcome.outer = this.outcome;
                // The brush price without the stamina rate, for comparison with buildStamina.
                brushStamina = buildStamina * staminaFactor;

                // Below x1.2 the gap between vanilla's requirement and the brush price is too
                // narrow to drain into reliably.
                if (staminaFactor < 1.2f)
                {
                    Skip(label + " stamina gate", "the brush is only x" + N(staminaFactor, "0.00") + " the tool's stamina - no gate to test");
                    yield break;
                }

                // The gate starts again from full stamina and durability.
                tool.m_durability = tool.GetMaxDurability();
                p.AddStamina(p.GetMaxStamina());
                yield return Rt(0.3f);

                // The target is halfway between the vanilla requirement and the brush price. With
                // buildStamina 10 and factor 1.5, brushStamina is 15 and the target is 12.5: enough for vanilla's
                // check, too little for the brush.
                targetStamina = buildStamina + 0.5f * (brushStamina - buildStamina);
                // Drains the excess over the target, divided by the stamina rate (at least 0.01).
                // For example, 100 stamina, a target of 12.5 and rate 1 use 87.5. If stamina is
                // already below the target, nothing is drained.
                p.UseStamina(Mathf.Max(0f, p.GetStamina() - targetStamina) / Mathf.Max(0.01f, Game.m_staminaRate));
                // One frame passes so the drained stamina is in place before it is read.
                yield return null;

                gateStamina = p.GetStamina();
                gateDurability = tool.m_durability;
                gateItemsBefore = sharedName != null ? p.GetInventory().CountItems(sharedName, -1, true) : 0;

                gateOutcome.placed2 = false;
                // A shorter 0.8 s wait, because the expected result is that nothing is placed.
                gatePress = PressPlace(p, 0.8f, new Action<bool>(gateOutcome.SetPlaced));
                while (gatePress.MoveNext()) { yield return gatePress.Current; }

                gateItemsAfter = sharedName != null ? p.GetInventory().CountItems(sharedName, -1, true) : 0;

                // The gate passes only if nothing was placed, no item was used and durability is
                // unchanged. Stamina is reported but not checked.
                Check(label + " stamina gate", !gateOutcome.placed2 && gateItemsAfter == gateItemsBefore && Mathf.Approximately(gateDurability, tool.m_durability),
                    "stamina " + N(gateStamina, "0.0") + " of the " + N(brushStamina, "0.0") + " a x" + N(staminaFactor, "0.00") + " dig needs (vanilla's own " +
                    "check wants " + N(buildStamina, "0.0") + "): " + (gateOutcome.placed2 ? "it dug anyway" : "refused") + ", " +
                    "items used " + (gateItemsBefore - gateItemsAfter) + ", wear " + N(gateDurability - tool.m_durability, "0.00"));
            }
        }
        /// <summary>
        /// Result holder for the callbacks given to EquipAndSelect and PressPlace; the run reads
        /// its fields after the inner enumerator finishes.
        /// </summary>
        private sealed class CaseOutcome
        {
            internal string why;
            internal bool placed;
            public void SetWhy(string s) { why = s; }
            public void SetPlaced(bool b) { placed = b; }
        }
        /// <summary>
        /// Holds a second press's placed flag apart from the CaseOutcome it refers to through
        /// outer.
        /// </summary>
        private sealed class SecondPressOutcome
        {
            internal CaseOutcome outer;
            internal bool placed2;
            public void SetPlaced(bool b) { placed2 = b; }
        }
        /// <summary>
        /// Runs one pool size. The caller sets size, and the run builds its own state from the
        /// local player.
        /// </summary>
        private sealed class WaterCostRun : IEnumerator<object>
        {
            /// <summary>
            /// The pool's side length in cells; it selects the pool size and the tar_&lt;size&gt;
            /// config key.
            /// </summary>
            internal int size;

            internal string name;
            internal Player player;
            internal bool godMode;
            /// <summary>
            /// Items stocked for the run; Cleanup removes them through Unstock.
            /// </summary>
            internal Dictionary<string, int> stocked;
            /// <summary>
            /// Wards spawned during the run; Cleanup kills any still left.
            /// </summary>
            internal List<GameObject> spawned;
            internal string pieceName;
            internal ItemDrop.ItemData tool;
            internal IEnumerator ready;
            internal Piece piece;
            internal int expected, hudAmount;
            internal string itemName;
            internal string sharedName;
            internal int poolsBefore, tarBefore;
            internal IEnumerator press;
            internal int poolsAfter, tarAfter;
            internal GameObject wardPrefab;
            internal PrivateArea ward;
            internal bool refused;
            internal float[] gaps;
            internal int gapIndex;
            internal Vector3 ghost, forward, wardPos;
            internal GameObject wardObject;
            internal ZNetView wardView;
            internal int poolsBeforeWard, tarBeforeWard;
            internal IEnumerator pressWard;
            internal int poolsAfterWard, tarAfterWard;
            internal SecondPressOutcome wardResult;
            internal CaseOutcome result;
            private object current;
            private int state;
            private IEnumerator<object> steps;
            object IEnumerator<object>.Current { [System.Diagnostics.DebuggerHidden] get { return current; } }
            [System.Diagnostics.DebuggerHidden] void IEnumerator.Reset() { throw new NotSupportedException(); }
            /// <summary>
            /// Disposing the suspended steps runs Steps' finally block, so an abandoned run still
            /// cleans up.
            /// </summary>
            void IDisposable.Dispose()
            {
                if (steps != null) { steps.Dispose(); }
            }
            object System.Collections.IEnumerator.Current { [System.Diagnostics.DebuggerHidden] get { return current; } }
            [System.Diagnostics.DebuggerHidden] public WaterCostRun(int a) { this.state = a; }

            bool System.Collections.IEnumerator.MoveNext()
            {
                if (steps == null)
                {
                    if (state != 0) { return false; }
                    state = -1;
                    steps = Steps();
                }
                if (steps.MoveNext()) { current = steps.Current; return true; }
                return false;
            }

            private IEnumerator<object> Steps()
            {
                // The god-mode flag is saved here and restored in Cleanup after it is switched off
                // below.
                name = "watercost " + size + "x" + size;
                player = Player.m_localPlayer;
                godMode = player.InGodMode();
                stocked = new Dictionary<string, int>();
                spawned = new List<GameObject>();
                pieceName = "zalnenex_watertool";
                state = 1;
                // Every exit, including each yield break and a Dispose, goes through the finally
                // block to Cleanup.
                try
                {
                    result = new CaseOutcome();
                    // Fails when no pool of this size can be selected.
                    if (!AlbeVik.SizedTools.SelectWaterSize(size)) { Fail(name, "no " + size + "x" + size + " pool size"); yield break; }
                    // God mode is switched off, and a run with costs disabled fails, because the
                    // tar check would mean nothing.
                    player.SetGodMode(false);
                    if (player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)) { Fail(name, "costs are switched off (nocost cheat / NoBuildCost key)"); yield break; }

                    tool = GetTool(player, "HoeBronze");
                    if (tool == null) { Fail(name, "no Bronze hoe item"); yield break; }

                    result.why = null;
                    ready = EquipAndSelect(player, tool, pieceName, new Action<string>(result.SetWhy));
                    while (ready.MoveNext()) { yield return ready.Current; }

                    // Same readiness rule as the place cases: empty means ready, and NOPIECE means
                    // the pool tools are absent, which counts as a skip.
                    if (result.why == null || result.why.Length > 0)
                    {
                        if (result.why != null && result.why.StartsWith("NOPIECE"))
                        {
                            Skip(name, result.why + " - the pool tools are missing (check [water] enabled and the Bronze hoe)");
                        }
                        else
                        {
                            Fail(name, result.why ?? "not ready");
                        }
                        yield break;
                    }

                    // The price the piece collects for this pool: [extra]
                    // tar_<size> if the config bought one, else half the floor area.
                    piece = FindPiece(tool, pieceName);
                    // Without a config value the price is half the area, rounded by RoundToInt
                    // (halves go to even) and floored at 0. Size 3 gives 4.5, so 4; size 5 gives
                    // 12.5, so 12.
                    expected = Mathf.Max(0, Mathf.RoundToInt(
                        BalanceExtra.Num("water", "tar_" + size, size * size / 2f)));
                    hudAmount = 0;
                    // Tar is the default item; the piece's first resource overrides it when the
                    // piece has one.
                    itemName = "Tar";
                    if (piece.m_resources != null && piece.m_resources.Length > 0
                        && piece.m_resources[0].m_resItem != null)
                    {
                        hudAmount = piece.m_resources[0].m_amount;
                        itemName = piece.m_resources[0].m_resItem.gameObject.name;
                    }

                    sharedName = SharedName(itemName);
                    // Stocks 60 of the item, recorded in stocked for Cleanup.
                    Ensure(player, itemName, 60, stocked);

                    RememberPools();

                    yield return Rt(0.4f);

                    // Pools a previous step left behind would break the
                    // before/after count.
                    KillPools();
                    yield return Rt(0.5f);

                    // Pools and tar are counted after the clean-up pause, so only this press
                    // changes them.
                    poolsBefore = CountPools();
                    tarBefore = sharedName != null ? player.GetInventory().CountItems(sharedName, -1, true) : 0;

                    result.placed = false;
                    press = PressPlace(player, 3f, new Action<bool>(result.SetPlaced));
                    while (press.MoveNext()) { yield return press.Current; }

                    // An extra second lets a new pool appear before it is counted.
                    yield return Rt(1f);

                    poolsAfter = CountPools();
                    tarAfter = sharedName != null ? player.GetInventory().CountItems(sharedName, -1, true) : 0;

                    // The pass needs the placement to run, exactly the expected tar taken, exactly
                    // one new pool and a HUD amount equal to the price.
                    Check(name + " pool costs tar", result.placed && tarBefore - tarAfter == expected && poolsAfter == poolsBefore + 1 && hudAmount == expected,
                        "tar expected " + expected + " actual " + (tarBefore - tarAfter) + " (HUD " + hudAmount + "), pools " + poolsBefore + " -> " + poolsAfter +
                        (result.placed ? "" : ", the placement never ran (status " + Status(player) + ")"));

                    // The priced pool is removed before the ward phase, so it does not affect the
                    // counts there.
                    KillPools();
                    yield return Rt(0.5f);

                    // Refused pool refunds: a ward of someone else placed near
                    // the ghost must refuse the pool and leave the tar as it was.
                    // The ward's radius is read off its prefab.
                    wardPrefab = ZNetScene.instance.GetPrefab("guard_stone");
                    // The ward's radius is read from the prefab's PrivateArea; without one the
                    // refund check cannot run.
                    ward = wardPrefab != null ? wardPrefab.GetComponent<PrivateArea>() : null;
                    if (ward == null) { Fail(name + " refused pool refunds", "no guard_stone prefab to refuse with"); yield break; }
                    refused = false;

                    // Gaps past the ward's edge, tried in turn; the refund is
                    // measured only if the ward actually refused (no pool appearing).
                    gaps = new float[] { 0.6f, 0.9f, 1.2f, 0.4f };
                    // Gaps are tried in the order 0.6, 0.9, 1.2 and 0.4 m until one attempt
                    // reaches a refusal.
                    for (gapIndex = 0; gapIndex < gaps.Length && !refused; gapIndex++)
                    {
                        wardResult = new SecondPressOutcome();
                        wardResult.outer = result;
                        ghost = GhostPos(player);
                        forward = Fwd(player);
                        // The ward stands ahead of the ghost at its radius plus the gap, so the
                        // ghost lies just outside the ward circle. With a radius of 10 and a gap
                        // of 0.6, the ward is 10.6 m ahead.
                        wardPos = ghost + forward * (ward.m_radius + gaps[gapIndex]);
                        wardPos.y = ZoneSystem.instance.GetGroundHeight(wardPos);
                        wardObject = UnityEngine.Object.Instantiate<GameObject>(wardPrefab, wardPos, Quaternion.identity);
                        // Added to spawned, so Cleanup removes the ward if the run ends inside
                        // this loop.
                        spawned.Add(wardObject);
                        wardView = wardObject.GetComponent<ZNetView>();
                        if (wardView == null || !wardView.IsValid()) { Fail(name + " refused pool refunds", "the ward has no ZDO"); yield break; }
                        // Stores a fixed creator id and enables the ward in its ZDO.
                        wardView.GetZDO().Set(ZDOVars.s_creator, 7777777L);
                        wardView.GetZDO().Set(ZDOVars.s_enabled, true);
                        yield return Rt(0.6f);

                        // If the ward already invalidates the ghost, the press would never reach
                        // placement, so this gap is abandoned and the ward removed.
                        if (!AutoTest.GhostValid(player))
                        {
                            Log(name + ": ghost blocked by the ward at gap " + N(gaps[gapIndex], "0.0") + " m (status " + Status(player) + ") - trying another gap");
                            Kill(wardObject);
                            spawned.Remove(wardObject);
                            yield return Rt(0.3f);
                            continue;
                        }

                        poolsBeforeWard = CountPools();
                        tarBeforeWard = sharedName != null ? player.GetInventory().CountItems(sharedName, -1, true) : 0;

                        wardResult.placed2 = false;
                        pressWard = PressPlace(player, 3f, new Action<bool>(wardResult.SetPlaced));
                        while (pressWard.MoveNext()) { yield return pressWard.Current; }

                        // Longer grace for a pool that (wrongly) exists, so its absence afterwards is real.
                        yield return Rt(1f);

                        poolsAfterWard = CountPools();
                        tarAfterWard = sharedName != null ? player.GetInventory().CountItems(sharedName, -1, true) : 0;
                        // A press that never ran or a pool that appeared means this gap proves
                        // nothing; only a press that ran and left no new pool counts as a refusal.
                        if (!wardResult.placed2)
                        {
                            Log(name + ": the placement did not run at gap " + N(gaps[gapIndex], "0.0") + " m");
                        }
                        else if (poolsAfterWard > poolsBeforeWard)
                        {
                            Log(name + ": the ward did not refuse the pool at gap " + N(gaps[gapIndex], "0.0") + " m (a pool appeared)");
                            // The pool that wrongly appeared is removed, so the next gap starts
                            // from the same count.
                            KillPools();
                        }
                        else
                        {
                            refused = true;
                            // After a refusal the tar must be unchanged; an uncharged refusal and
                            // a refunded one both leave it equal.
                            Check(name + " refused pool refunds", tarAfterWard == tarBeforeWard,
                                "the ward refused the pool (no pool appeared); " +
                                "tar before " + tarBeforeWard + ", after " + tarAfterWard +
                                " (a refund leaves it equal; a bare refusal would have cost " + expected + ")");
                        }
                        // The ward is removed after every attempt, whatever the result.
                        Kill(wardObject);
                        spawned.Remove(wardObject);
                        yield return Rt(0.3f);
                    }
                    // Reached when no gap produced a refusal, either because the ghost was blocked
                    // or because a pool appeared each time.
                    if (!refused)
                    {
                        Fail(name + " refused pool refunds", "could not reach the refund path: the ghost check or the pool placement never behaved as needed at any ward distance");
                    }
                }
                finally
                {
                    Cleanup();
                }
            }

            /// <summary>
            /// Undoes the run: it kills the spawned wards and pools, clears s_poolsKnown, takes
            /// back the stocked items, drops the build tool and restores the saved god mode.
            /// </summary>
            private void Cleanup()
            {
                state = -1;
                foreach (GameObject g in spawned)
                {
                    if (g != null) { Kill(g); }
                }
                KillPools();
                s_poolsKnown = false;
                Unstock(player, stocked);
                DropBuildTool(player);
                player.SetGodMode(godMode);
            }
        }
        private sealed class PressOutcome
        {
            internal bool placed;
            public void SetPlaced(bool b) { placed = b; }
        }
        /// <summary>
        /// Presses place up to three times. A press counts as having reached placement if it
        /// placed, raised the TryPlacePiece call counter or left a message. The done callback is
        /// called once with the placed flag and a log of all tries.
        /// </summary>
        private sealed class PressRetryRun : IEnumerator<object>
        {
            internal Player p;
            /// <summary>
            /// How long each PressPlace waits before giving up.
            /// </summary>
            internal float wait;
            internal Action<bool, string> done;

            internal string log;
            internal int attempt, callsBefore, calls;
            internal string message;
            internal IEnumerator press;
            internal PressOutcome pressed;
            private object current;
            private int state;
            private IEnumerator<object> steps;
            object IEnumerator<object>.Current { [System.Diagnostics.DebuggerHidden] get { return current; } }
            [System.Diagnostics.DebuggerHidden] void IEnumerator.Reset() { throw new NotSupportedException(); }
            void IDisposable.Dispose() { }
            object System.Collections.IEnumerator.Current { [System.Diagnostics.DebuggerHidden] get { return current; } }
            [System.Diagnostics.DebuggerHidden] public PressRetryRun(int a) { this.state = a; }

            bool System.Collections.IEnumerator.MoveNext()
            {
                if (steps == null)
                {
                    if (state != 0) { return false; }
                    state = -1;
                    steps = Steps();
                }
                if (steps.MoveNext()) { current = steps.Current; return true; }
                return false;
            }

            private IEnumerator<object> Steps()
            {
                log = "";
                for (attempt = 1; attempt <= 3; attempt++)
                {
                    pressed = new PressOutcome();
                    // The call counter is snapshotted and the last messages are cleared, so only
                    // what this press causes is seen.
                    callsBefore = Player_TryPlacePiece_SizedTools.TryCalls;
                    Player_Message_RestoreCost.LastAny = null;
                    Player_Message_RestoreCost.LastNeed = null;
                    pressed.placed = false;
                    press = PressPlace(p, wait, new Action<bool>(pressed.SetPlaced));
                    while (press.MoveNext()) { yield return press.Current; }
                    calls = Player_TryPlacePiece_SizedTools.TryCalls - callsBefore;
                    message = Player_Message_RestoreCost.LastAny;
                    // Each try appends its own entry to the log, separated by "; ".
                    log += (log.Length > 0 ? "; " : "") +
                        "try " + attempt + ": TryPlacePiece called " + calls + "x" + (calls > 0 ? " (last " + Player_TryPlacePiece_SizedTools.LastTry + ")" : "") +
                        ", message " + (message == null ? "none" : "\"" + message + "\"") + (pressed.placed ? ", placed" : "");
                    // Any sign that the click reached placement ends the retries, whether or not
                    // it placed.
                    if (pressed.placed || calls > 0 || message != null)
                    {
                        done(pressed.placed, log);
                        yield break;
                    }
                    Log("press: the click never reached the placement (no TryPlacePiece, no message) - pressing again");
                    yield return Rt(0.5f);
                }
                // After three silent tries the result is false, with the accumulated log.
                done(false, log + " - the click never reached the placement in 3 tries");
            }
        }
        /// <summary>
        /// Moves the player once along a shared direction to the first dry spot, up to 12 steps of
        /// dist metres away.
        /// </summary>
        private sealed class HopLineRun : IEnumerator<object>
        {
            /// <summary>
            /// Step length in metres; the spots tried are dist, 2·dist and so on up to 12·dist.
            /// </summary>
            internal float dist;

            internal Player player;
            internal int step;
            internal Vector3 spot;
            internal float height;
            internal float waited;
            private object current;
            private int state;
            private IEnumerator<object> steps;
            object IEnumerator<object>.Current { [System.Diagnostics.DebuggerHidden] get { return current; } }
            [System.Diagnostics.DebuggerHidden] void IEnumerator.Reset() { throw new NotSupportedException(); }
            void IDisposable.Dispose() { }
            object System.Collections.IEnumerator.Current { [System.Diagnostics.DebuggerHidden] get { return current; } }
            [System.Diagnostics.DebuggerHidden] public HopLineRun(int a) { this.state = a; }

            bool System.Collections.IEnumerator.MoveNext()
            {
                if (steps == null)
                {
                    if (state != 0) { return false; }
                    state = -1;
                    steps = Steps();
                }
                if (steps.MoveNext()) { current = steps.Current; return true; }
                return false;
            }

            private IEnumerator<object> Steps()
            {
                player = Player.m_localPlayer;
                // Ends at once, without logging, when the player or the world systems are not
                // there.
                if (player == null || WorldGenerator.instance == null || ZoneSystem.instance == null) { yield break; }
                // The first hop direction points horizontally away from the world origin; within 1
                // m of the origin it falls back to +X.
                if (s_lineDir == Vector3.zero)
                {
                    Vector3 away = player.transform.position;
                    away.y = 0f;
                    s_lineDir = away.sqrMagnitude > 1f ? away.normalized : Vector3.right;
                }
                for (step = 1; step <= 12; step++)
                {
                    // With dist 50 the spots lie 50, 100 … 600 m ahead of the player's current
                    // position.
                    spot = player.transform.position + s_lineDir * dist * step;
                    height = WorldGenerator.instance.GetHeight(spot.x, spot.z);
                    // A spot counts as dry when the generated ground height is at least 1 m above
                    // the water level.
                    if (height >= ZoneSystem.instance.m_waterLevel + 1f)
                    {
                        // The player is teleported 2 m above the ground at the spot.
                        player.TeleportTo(new Vector3(spot.x, height + 2f, spot.z), player.transform.rotation, true);

                        // Let the hop land before the caller goes on.
                        yield return Rt(1f);
                        waited = 0f;
                        // Waits in 0.5 s steps while the teleport is in progress, for at most 20
                        // s, then waits 1.5 s more.
                        while (player.IsTeleporting() && waited < 20f)
                        {
                            waited += 0.5f;
                            yield return Rt(0.5f);
                        }
                        yield return Rt(1.5f);
                        Log("hop line " + N(dist * step, "0") + " m to " + player.transform.position.ToString("F0"));
                        yield break;
                    }
                }
                // With no dry spot in 12 steps the player is not moved; the shared direction turns
                // 90° about Y for the next call.
                s_lineDir = Quaternion.Euler(0f, 90f, 0f) * s_lineDir;
                Log("hop line: water for " + N(dist * 12f, "0") + " m ahead - turning 90 deg");
            }
        }
        /// <summary>
        /// Result holder for a second readiness report.
        /// </summary>
        private sealed class SecondReadyOutcome
        {
            internal string why2;
            public void SetWhy2(string s) { why2 = s; }
        }
        /// <summary>
        /// Result holder for readiness callbacks; each of the three setters writes the same why
        /// field.
        /// </summary>
        private sealed class ReadyOutcome
        {
            internal SecondReadyOutcome outer;
            internal string why;
            public void SetWhyFirst(string s) { why = s; }
            public void SetWhySecond(string s) { why = s; }
            public void SetWhyThird(string s) { why = s; }
        }
        /// <summary>
        /// Result holder whose setters match PressRetryRun's done callback, storing the placed flag
        /// and the log.
        /// </summary>
        private sealed class RetriedPressOutcome
        {
            internal ReadyOutcome outer;
            internal SecondReadyOutcome outermost;
            internal bool placed;
            internal string how;
            public void SetPlacedFirst(bool b, string w) { placed = b; how = w; }
            public void SetPlacedSecond(bool b, string w) { placed = b; how = w; }
        }
        private sealed partial class ReadyAndRetriedPressOutcome
        {
            /// <summary>
            /// Holds both a readiness reason and a retried-press result, so one object can serve
            /// both callbacks.
            /// </summary>
            internal SecondReadyOutcome outer;
            internal string why;
            internal bool placed;
            internal string how;
            public void SetWhy(string s) { why = s; }
            public void SetPlaced(bool b, string w) { placed = b; how = w; }
        }
    }
}
