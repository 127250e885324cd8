using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // wood_fuel_values - the Lightkeeper pays a Wood fire by value: each piece of a listed wood is worth its
    // value in fuel units, and the leftover fraction is kept as credit on the keeper's ZDO.
    internal static class LightkeeperFuel
    {
        // One keeper's chest and its kept credit.
        internal sealed class Stock
        {
            internal Inventory Inv;
            internal float Credit;
            internal ZDO Zdo;
        }

        // The 1:1 rule (every wood worth one unit) - the fail-first switch of the self-test.
        internal static bool Bypass;
        // The old Take: each keeper's credit counts on its own, never pooled.
        internal static bool TestNoPool;

        // The woods that pay a fire whose fuel is itemName (a shared name), in use order, with their
        // values; null when values are off or the fuel is not plain Wood. self = the fuel's prefab.
        internal static List<KeyValuePair<string, float>> FuelsFor(string itemName, out string self)
        {
            self = null;
            PrireTo.Balance b = PrireTo.Balance.Current;
            if (b == null || b.LightkeeperFuelValues == null || b.LightkeeperFuelValues.Count == 0
                || string.IsNullOrEmpty(itemName) || ObjectDB.instance == null) return null;
            if (itemName != LightkeeperWood.SharedName("Wood")) return null;
            self = "Wood";
            var fuels = new List<KeyValuePair<string, float>> { new KeyValuePair<string, float>(itemName, WoodValue("Wood")) };
            foreach (string prefab in b.LightkeeperWoods)
            {
                string name = LightkeeperWood.SharedName(prefab);
                if (name == null || fuels.Exists(f => f.Key == name)) continue;
                fuels.Add(new KeyValuePair<string, float>(name, WoodValue(prefab)));
            }
            return fuels;
        }

        // Fuel units one piece of the prefab is worth; 1 when unlisted or under Bypass.
        internal static float WoodValue(string prefab)
        {
            PrireTo.Balance b = PrireTo.Balance.Current;
            float v;
            if (Bypass || b == null || b.LightkeeperFuelValues == null || !b.LightkeeperFuelValues.TryGetValue(prefab, out v) || v <= 0f) return 1f;
            return v;
        }

        internal static int CreditHash(string fuelPrefab) { return ("zalnenex_lkcredit_" + fuelPrefab).GetStableHashCode(); }

        // Whole units on offer: the credit plus every listed piece at its value, rounded down.
        internal static int Available(List<Stock> pile, List<KeyValuePair<string, float>> fuels)
        {
            double total = 0.0;
            foreach (Stock s in pile)
            {
                total += s.Credit;
                foreach (var f in fuels) total += s.Inv.CountItems(f.Key, -1, true) * f.Value;
            }
            return (int)Math.Floor(total + 0.0001);
        }

        // Delivers up to units: credit first, then pieces in list order; each piece's value goes to its
        // keeper's credit, and what is delivered is taken from the credits. Returns the units delivered.
        internal static int Take(List<Stock> pile, List<KeyValuePair<string, float>> fuels, int units)
        {
            if (units <= 0) return 0;
            if (TestNoPool)
            {
                int done = 0;
                foreach (Stock s in pile) done += TakeFrom(new List<Stock> { s }, fuels, units - done);
                return done;
            }
            return TakeFrom(pile, fuels, units);
        }

        private static int TakeFrom(List<Stock> pile, List<KeyValuePair<string, float>> fuels, int units)
        {
            if (units <= 0) return 0;
            float pool = 0f;
            foreach (Stock s in pile) pool += s.Credit;
            while (pool < units - 0.0001f && TakePiece(pile, fuels, ref pool)) { }
            int delivered = Math.Min(units, (int)Math.Floor(pool + 0.0001f));
            float owed = delivered;
            foreach (Stock s in pile)
            {
                float use = Math.Min(s.Credit, owed);
                s.Credit -= use;
                owed -= use;
                if (s.Credit < 0.0001f) s.Credit = 0f;
            }
            return delivered;
        }

        private static bool TakePiece(List<Stock> pile, List<KeyValuePair<string, float>> fuels, ref float pool)
        {
            foreach (var f in fuels)
            {
                foreach (Stock s in pile)
                {
                    if (s.Inv.CountItems(f.Key, -1, true) <= 0) continue;
                    s.Inv.RemoveItem(f.Key, 1);
                    s.Credit += f.Value;
                    pool += f.Value;
                    return true;
                }
            }
            return false;
        }

        // The keepers' chests and their kept credit for this fuel.
        internal static List<Stock> Stocks(IEnumerable keepers, string self)
        {
            var pile = new List<Stock>();
            int hash = CreditHash(self);
            foreach (object k in keepers)
            {
                Component c = k as Component;
                Container chest = c != null ? c.GetComponent<Container>() : null;
                ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
                if (chest == null || chest.GetInventory() == null) continue;
                ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                pile.Add(new Stock { Inv = chest.GetInventory(), Zdo = zdo, Credit = zdo != null && !Bypass ? zdo.GetFloat(hash, 0f) : 0f });
            }
            return pile;
        }

        internal static void Save(List<Stock> pile, string self)
        {
            int hash = CreditHash(self);
            foreach (Stock s in pile) if (s.Zdo != null) s.Zdo.Set(hash, s.Credit);
        }
    }

    // Units on offer for a Wood fire: by value, capped at LightkeeperWood.Cap; with values off, the
    // substitute woods 1:1 on top of Balrond's own count.
    [HarmonyPatch]
    internal static class Lightkeeper_CountFuel_Woods
    {
        private static bool Prepare() { return TargetMethod() != null; }

        private static MethodBase TargetMethod()
        {
            return LightkeeperWood.ServiceType == null ? null : AccessTools.Method(LightkeeperWood.ServiceType, "CountAvailableFuel");
        }

        private static bool Prefix(object __instance, IEnumerable __0, string __1, ref int __result)
        {
            try
            {
                if (LightkeeperWood.s_inside) return true;
                List<KeyValuePair<string, float>> fuels = LightkeeperFuel.FuelsFor(__1, out string self);
                if (fuels == null) return true;
                __result = Math.Min(LightkeeperWood.Cap, LightkeeperFuel.Available(LightkeeperFuel.Stocks(__0, self), fuels));
                return false;
            }
            catch (Exception ex) { PrireTo.Quiet.Once("Lightkeeper: CountAvailableFuel", ex); return true; }
        }

        private static void Postfix(object __instance, IEnumerable __0, string __1, ref int __result, MethodBase __originalMethod)
        {
            List<string> extras = LightkeeperWood.ExtrasFor(__1);
            if (extras == null) return;
            LightkeeperWood.s_inside = true;
            try
            {
                foreach (string name in extras)
                    __result += (int)__originalMethod.Invoke(__instance, new object[] { __0, name });
                __result = Math.Min(LightkeeperWood.Cap, __result);
            }
            catch (Exception ex) { PrireTo.Quiet.Once("Lightkeeper: substitute count", ex); }
            finally { LightkeeperWood.s_inside = false; }
        }
    }

    // Takes the fuel for a Wood fire by value and keeps the credit on the keepers' ZDOs; with values
    // off, tops up Balrond's own take from the substitute woods 1:1.
    [HarmonyPatch]
    internal static class Lightkeeper_RemoveFuel_Woods
    {
        private static bool Prepare() { return TargetMethod() != null; }

        private static MethodBase TargetMethod()
        {
            return LightkeeperWood.ServiceType == null ? null : AccessTools.Method(LightkeeperWood.ServiceType, "RemoveFuelFromNetwork");
        }

        private static bool Prefix(IEnumerable __0, string __1, int __2, ref int __result)
        {
            try
            {
                if (LightkeeperWood.s_inside) return true;
                List<KeyValuePair<string, float>> fuels = LightkeeperFuel.FuelsFor(__1, out string self);
                if (fuels == null) return true;
                List<LightkeeperFuel.Stock> pile = LightkeeperFuel.Stocks(__0, self);
                __result = LightkeeperFuel.Take(pile, fuels, __2);
                if (!LightkeeperFuel.Bypass) LightkeeperFuel.Save(pile, self);
                return false;
            }
            catch (Exception ex) { PrireTo.Quiet.Once("Lightkeeper: RemoveFuelFromNetwork", ex); return true; }
        }

        private static void Postfix(object __instance, IEnumerable __0, string __1, int __2, ref int __result, MethodBase __originalMethod)
        {
            if (__result >= __2) return;
            List<string> extras = LightkeeperWood.ExtrasFor(__1);
            if (extras == null) return;
            LightkeeperWood.s_inside = true;
            try
            {
                foreach (string name in extras)
                {
                    if (__result >= __2) break;
                    __result += (int)__originalMethod.Invoke(__instance, new object[] { __0, name, __2 - __result });
                }
            }
            catch (Exception ex) { PrireTo.Quiet.Once("Lightkeeper: substitute take", ex); }
            finally { LightkeeperWood.s_inside = false; }
        }
    }
}
