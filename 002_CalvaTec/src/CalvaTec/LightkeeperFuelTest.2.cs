/*
 * Checks the Lightkeeper's by-value wood fuel in two stages, reporting each result through the
 * check and skip callbacks. Check returns whether a result passed, and a false result can end the
 * coroutine. First, Run compares the configured wood values with a fixed table. It then drives
 * LightkeeperFuel.Take and Available on detached inventories, and repeats each refuel under the
 * 1:1 Bypass rule for contrast. Second, it spawns a real FireController beside the local player
 * and calls its fuel service's count and remove methods through reflection. It reads the leftover
 * credit from the keeper's ZDO, and a finally block empties and destroys the spawned keeper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    /// <summary>
    /// Balrond Lightkeeper fuel, by value: a unit is a Wood, each wood pays its configured
    /// value, and whatever a piece pays beyond the units asked for is kept as credit.
    /// <para>
    /// Adds no items anywhere a world keeps and removes everything it creates, including the
    /// Lightkeeper it spawns. The live half drives the real FireController and its fuel
    /// service, so count and remove are the keeper's own.
    /// </para>
    /// </summary>
    internal static class LightkeeperFuelTest
    {
        /// <summary>
        /// Formats with at most three decimals in invariant culture, so 0.75 prints "0.75" and 2
        /// prints "2" on any locale.
        /// </summary>
        private static string F(float f)
        {
            return f.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds an 8x8 inventory that belongs to no container or ZDO. An unknown prefab or n
        /// &lt;= 0 gives an empty inventory instead of failing.
        /// </summary>
        private static Inventory Chest(string prefab, int n)
        {
            Inventory inv = new Inventory("zalnenex_lkfuel_test", null, 8, 8);
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            if (go != null && n > 0) inv.AddItem(go, n);
            return inv;
        }

        /// <summary>
        /// The check callback gets (name, passed, detail) and returns passed. The skip callback
        /// gets (name, reason). Skips do not fail the run, but a failed check on a prerequisite
        /// stops it.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            Balance b = Balance.Current;
            // Everything below needs settings, ObjectDB and ZNetScene. Without them the run
            // records a single failure and stops.
            if (b == null || ObjectDB.instance == null || ZNetScene.instance == null)
            {
                check("lkfuel", false, "needs a loaded world");
                yield break;
            }

            string[] woods = { "FineWood", "Wood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood" };
            // Parallel to woods by index: expected[i] is the value woods[i] must have.
            float[] expected = { 0.75f, 1f, 1.5f, 1.75f, 2f, 2.25f };
            List<string> values = new List<string>();
            bool allValues = true;
            for (int i = 0; i < woods.Length; i++)
            {
                float v;
                bool has = b.LightkeeperFuelValues.TryGetValue(woods[i], out v);
                GameObject go = ObjectDB.instance.GetItemPrefab(woods[i]);
                ItemDrop id = go != null ? go.GetComponent<ItemDrop>() : null;
                string name = id != null && Localization.instance != null
                    ? Localization.instance.Localize(id.m_itemData.m_shared.m_name) : "?";
                values.Add(woods[i] + " " + (has ? F(v) : "-") + " (" + (go != null ? name : "NO ITEM") + ")");
                // A wood fails if it has no configured value, no item prefab, or a value more than
                // 0.0001 away from its expected entry. Since the names are distinct, IndexOf
                // returns i.
                if (!has || go == null || Mathf.Abs(v - expected[Array.IndexOf(woods, woods[i])]) > 0.0001f)
                    allValues = false;
            }
            check("lkfuel: [lightkeeper] wood_fuel_values = FineWood 0.75, Wood 1, RoundLog 1.5, "
                + "ElderBark 1.75, YggdrasilWood 2, Blackwood 2.25, every item exists",
                allValues, String.Join(", ", values.ToArray()) + "; wood_substitutes "
                + String.Join(", ", b.LightkeeperWoods.ToArray()));

            // The fuels a Wood fire accepts.
            string canary;
            List<KeyValuePair<string, float>> fuels = LightkeeperFuel.FuelsFor(
                LightkeeperWood.SharedName("Wood"), out canary);
            // Fewer than two listed fuels means by-value paying is not active for Wood, so nothing
            // after this can be checked.
            if (!check("lkfuel: a Wood fire is paid by value (fuels listed)",
                fuels != null && fuels.Count >= 2,
                fuels == null ? "null (values off or Wood unknown)" : fuels.Count + " fuels"))
                yield break;

            for (int i = 0; i < woods.Length; i++)
            {
                string wood = woods[i];
                string shared = LightkeeperWood.SharedName(wood);
                bool allowed = false;
                foreach (KeyValuePair<string, float> kv in fuels)
                    if (kv.Key == shared) allowed = true;
                // A wood the Wood fire does not accept is reported as skipped, not failed.
                if (!allowed)
                {
                    skip("lkfuel " + wood, "not in [lightkeeper] wood_substitutes");
                    continue;
                }

                float value = LightkeeperFuel.WoodValue(wood);
                // This is the piece count that 9 units should cost. For ElderBark, 9 / 1.75 = 5.14
                // rounds up to 6 pieces, leaving 10.5 - 9 = 1.5 credit. For YggdrasilWood it is 5
                // pieces with 1 credit. The -0.0001 keeps an exact quotient, such as 9 / 2.25 = 4,
                // from rounding up to 5.
                int delivered = Mathf.CeilToInt(9f / value - 0.0001f);
                float credit = delivered * value - 9f;
                LightkeeperFuel.Stock stock = new LightkeeperFuel.Stock { Inv = Chest(wood, 40) };
                List<LightkeeperFuel.Stock> stocks = new List<LightkeeperFuel.Stock> { stock };
                // The three refuels add up to 9 units. The check expects the credit left on the
                // Stock to carry from one Take to the next, so the final stock.Credit is compared
                // with the single computed credit.
                int a = LightkeeperFuel.Take(stocks, fuels, 4);
                int bb = LightkeeperFuel.Take(stocks, fuels, 4);
                int c = LightkeeperFuel.Take(stocks, fuels, 1);
                // Pieces used is 40 minus what remains, counted by shared item name.
                int pieces = 40 - stock.Inv.CountItems(shared, -1, true);

                // The one list pairs every accepted fuel with WoodValue(wood), read while Bypass
                // is set. Bypass is cleared again before the Takes run.
                LightkeeperFuel.Bypass = true;
                LightkeeperFuel.Stock flat = new LightkeeperFuel.Stock { Inv = Chest(wood, 40) };
                List<LightkeeperFuel.Stock> flats = new List<LightkeeperFuel.Stock> { flat };
                List<KeyValuePair<string, float>> one = new List<KeyValuePair<string, float>>();
                foreach (KeyValuePair<string, float> w in fuels)
                    one.Add(new KeyValuePair<string, float>(w.Key, LightkeeperFuel.WoodValue(wood)));
                LightkeeperFuel.Bypass = false;
                // The same 4 / 4 / 1 refuels on a fresh chest. The check expects exactly 9 pieces
                // here, one per unit.
                LightkeeperFuel.Take(flats, one, 4);
                LightkeeperFuel.Take(flats, one, 4);
                LightkeeperFuel.Take(flats, one, 1);
                int flatPieces = 40 - flat.Inv.CountItems(shared, -1, true);

                // Only when the value is not 1 must the by-value count differ from the 1:1 count.
                // For Wood at 1.0, both take 9 pieces.
                check("lkfuel " + wood + ": 9 units (refuels 4 / 4 / 1) take " + delivered
                    + " piece(s) at " + F(value) + " each, credit " + F(credit) + " kept "
                    + "(fail-first: 1:1 takes 9)",
                    a == 4 && bb == 4 && c == 1 && pieces == delivered
                    && Mathf.Abs(stock.Credit - credit) < 0.001f && flatPieces == 9
                    && (Mathf.Abs(value - 1f) < 0.0001f || flatPieces != pieces),
                    "delivered " + a + "/" + bb + "/" + c + ", pieces " + pieces + ", credit "
                    + F(stock.Credit) + "; 1:1 pieces " + flatPieces);
            }

            // Offer = credit + pieces * value, rounded down. 3 ElderBark (1.75) plus 0.5
            // credit is the simplest mixed batch.
            LightkeeperFuel.Stock mixed = new LightkeeperFuel.Stock { Inv = Chest("ElderBark", 3), Credit = 0.5f };
            List<LightkeeperFuel.Stock> mixedStocks = new List<LightkeeperFuel.Stock> { mixed };
            // With ElderBark at 1.75, the offer is 3 x 1.75 + 0.5 = 5.75, which rounds down to 5
            // units.
            int available = LightkeeperFuel.Available(mixedStocks, fuels);
            float elder = LightkeeperFuel.WoodValue("ElderBark");
            check("lkfuel: units on offer = credit + pieces x value, rounded down (3 ElderBark + "
                + "0.5 credit = " + Mathf.FloorToInt(3f * elder + 0.5f + 0.0001f) + ")",
                available == Mathf.FloorToInt(3f * elder + 0.5f + 0.0001f), "offered " + available);
            // Yields one frame before the live stage.
            yield return null;

            // The live half: a real Lightkeeper, its real FireController and the real fuel
            // service.
            Type ktype = AccessTools.TypeByName("LightController.FireController");
            GameObject prefab = ZNetScene.instance.GetPrefab("FireController");
            // The live stage needs the keeper type, its prefab, the m_fuelService field, both
            // service methods and a local player. If any is missing, the whole stage is skipped.
            FieldInfo serviceField = ktype != null ? AccessTools.Field(ktype, "m_fuelService") : null;
            MethodInfo countM = LightkeeperWood.ServiceType != null
                ? AccessTools.Method(LightkeeperWood.ServiceType, "CountAvailableFuel") : null;
            MethodInfo removeM = LightkeeperWood.ServiceType != null
                ? AccessTools.Method(LightkeeperWood.ServiceType, "RemoveFuelFromNetwork") : null;
            Player lp = Player.m_localPlayer;
            if (ktype == null || prefab == null || serviceField == null || countM == null
                || removeM == null || lp == null)
            {
                skip("lkfuel: live", "no Balrond Lightkeeper (FireController) or no player");
                yield break;
            }
            // The live checks pay with Blackwood, so they are skipped when Blackwood is not an
            // accepted substitute.
            if (!b.LightkeeperWoods.Contains("Blackwood"))
            {
                skip("lkfuel: live", "Blackwood is not in [lightkeeper] wood_substitutes");
                yield break;
            }

            GameObject instance = null;
            try
            {
                // The spawn point is 3 m in front of the player, measured on the horizontal plane.
                // If the player looks almost straight up or down, the flattened direction is near
                // zero, so world forward is used instead. The height is snapped to the ground when
                // ZoneSystem exists.
                Vector3 ahead = lp.transform.forward;
                ahead.y = 0f;
                ahead = ahead.sqrMagnitude < 0.01f ? Vector3.forward : ahead.normalized;
                Vector3 at = lp.transform.position + ahead * 3f;
                at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
                instance = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            }
            catch (Exception e)
            {
                check("lkfuel: live - spawn a Lightkeeper", false, e.Message);
            }
            // The spawn sits in its own try/catch because C# allows no yield inside a try that has
            // a catch. A failed spawn has already been reported there, so the run just stops.
            if (instance == null) yield break;

            // Two frames for the spawned keeper to start up.
            yield return null;
            yield return null;

            // The finally below runs on every exit from this block, including the early yield
            // break, so the spawned keeper is always cleaned up.
            try
            {
                Component component = instance.GetComponent(ktype);
                Container chest = instance.GetComponent<Container>();
                ZNetView zn = instance.GetComponent<ZNetView>();
                object service = component != null ? serviceField.GetValue(component) : null;
                if (component == null || chest == null || zn == null || !zn.IsValid() || service == null)
                {
                    check("lkfuel: live - a Lightkeeper with a chest, a ZDO and a fuel service",
                        false, "controller " + (component != null) + ", chest " + (chest != null)
                        + ", service " + (service != null));
                    yield break;
                }
                // Ownership is claimed before the credit is written to and read from this keeper's
                // ZDO.
                if (!zn.IsOwner()) zn.ClaimOwnership();

                // The service methods take a list typed by the keeper class. That type is known
                // only at run time, so the list is built by reflection and holds just this one
                // controller.
                IList controllers = (IList)Activator.CreateInstance(
                    typeof(List<>).MakeGenericType(ktype));
                controllers.Add(component);

                string sharedWood = LightkeeperWood.SharedName("Wood");
                string sharedB = LightkeeperWood.SharedName("Blackwood");
                Inventory inv = chest.GetInventory();
                // The credit for a Wood fire sits in the keeper's ZDO under this hash, as a float.
                int credit = LightkeeperFuel.CreditHash("Wood");

                // Credit starts clean.
                zn.GetZDO().Set(credit, 0f);
                inv.AddItem(ObjectDB.instance.GetItemPrefab("Blackwood"), 10);
                float value = LightkeeperFuel.WoodValue("Blackwood");
                // With Blackwood at 2.25, 10 pieces are worth floor(22.5) = 22 units, but the
                // check expects the count to be capped at 20.
                int many = (int)countM.Invoke(service, new object[] { controllers, sharedWood });
                // Asking for 10 units should take ceil(10 / 2.25) = 5 pieces and leave 5 x 2.25 -
                // 10 = 1.25 as credit. The next single unit should then come from that credit
                // alone, leaving 0.25, with no Blackwood taken.
                int deliveredMany = (int)removeM.Invoke(service,
                    new object[] { controllers, sharedWood, 10 });
                int leftMany = inv.CountItems(sharedB, -1, true);
                float creditMany = zn.GetZDO().GetFloat(credit, -1f);

                // One more unit, which the kept credit covers when it is at least one.
                int deliveredOne = (int)removeM.Invoke(service,
                    new object[] { controllers, sharedWood, 1 });
                int after = inv.CountItems(sharedB, -1, true);
                float creditAfter = zn.GetZDO().GetFloat(credit, -1f);

                int expectedTaken = Mathf.CeilToInt(10f / value - 0.0001f);
                float rest = expectedTaken * value - 10f;
                // When rest is below 1, the last clause compares creditAfter with itself and
                // always passes. The credit after the extra unit is only checked when rest is at
                // least 1.
                check("lkfuel: live - 10 Blackwood offer " + Mathf.Min(20,
                    Mathf.FloorToInt(10f * value + 0.0001f)) + " units; 10 units take " + expectedTaken
                    + " and keep " + F(rest) + " in the keeper's ZDO; 1 more unit comes from "
                    + "that credit",
                    many == Mathf.Min(20, Mathf.FloorToInt(10f * value + 0.0001f))
                    && deliveredMany == 10 && 10 - leftMany == expectedTaken
                    && Mathf.Abs(creditMany - rest) < 0.001f
                    && deliveredOne == 1 && (rest < 1f || after == leftMany)
                    && Mathf.Abs(creditAfter - (rest >= 1f ? rest - 1f : creditAfter)) < 0.001f,
                    "offered " + many + ", delivered " + deliveredMany + " taking " + (10 - leftMany)
                    + ", credit " + F(creditMany) + "; then delivered " + deliveredOne + " taking "
                    + (leftMany - after) + ", credit " + F(creditAfter));

                // Fail-first end to end. Bypass is the 1:1 rule, 4 units take 4.
                inv.RemoveItem(sharedB, inv.CountItems(sharedB, -1, true));
                // Starts from 10 Blackwood and zero credit, so the 1:1 run does not use credit
                // left over from the by-value run.
                inv.AddItem(ObjectDB.instance.GetItemPrefab("Blackwood"), 10);
                zn.GetZDO().Set(credit, 0f);
                int flatDeliver;
                // Bypass is cleared in the finally, so an exception from Invoke cannot leave the
                // 1:1 rule switched on for later callers.
                LightkeeperFuel.Bypass = true;
                try
                {
                    flatDeliver = (int)removeM.Invoke(service,
                        new object[] { controllers, sharedWood, 4 });
                }
                finally
                {
                    LightkeeperFuel.Bypass = false;
                }
                int flatTaken = 10 - inv.CountItems(sharedB, -1, true);
                check("lkfuel: live fail-first - Bypass (the 1:1 rule): 4 units take 4 Blackwood",
                    flatDeliver == 4 && flatTaken == 4,
                    "delivered " + flatDeliver + ", taken " + flatTaken);
            }
            finally
            {
                // Every run leaves the world as it found it: items and this keeper.
                ZNetView zn = instance != null ? instance.GetComponent<ZNetView>() : null;
                // For a networked keeper, the chest is emptied and ownership claimed, then
                // ZNetScene.Destroy removes it. A keeper without a valid ZNetView is removed with
                // a plain Object.Destroy.
                if (zn != null && zn.IsValid() && ZNetScene.instance != null)
                {
                    Container chest = instance.GetComponent<Container>();
                    if (chest != null && chest.GetInventory() != null) chest.GetInventory().RemoveAll();
                    if (!zn.IsOwner()) zn.ClaimOwnership();
                    ZNetScene.instance.Destroy(instance);
                }
                else if (instance != null) UnityEngine.Object.Destroy(instance);
            }
        }
    }
}
