/*
 * Runs an in-game self-test of wood-as-fuel accounting for Lightkeepers, reporting each case
 * through the caller's check and skip callbacks. It first compares the configured fuel values
 * against fixed expectations. It then drives LightkeeperFuel.Take and Available on scratch
 * inventories, measuring pieces removed, credit kept, units offered and pooling across two
 * keepers. Last, it spawns a real keeper next to the player and calls the keeper's fuel service
 * through reflection. The Bypass and TestNoPool flags are static and shared, so each case sets
 * them and clears them again before its result is used.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalvaTec
{
	// Self-test for the Lightkeeper wood fuel values: the configured values, per-type takes with their
	// kept credit, units on offer, pooled credits across keepers, and a live spawned Lightkeeper.
	internal static class LightkeeperFuelTest
	{
		/// <summary>
		/// Formats with at most three decimals in the invariant culture, so a value like 1.75 reads
		/// the same under any locale.
		/// </summary>
		private static string F(float f)
		{
			return f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Builds a detached 8x8 scratch inventory holding n of the prefab; an unknown prefab or n
		/// of zero gives an empty one, which the pooling case relies on.
		/// </summary>
		private static Inventory Chest(string prefab, int n)
		{
			Inventory inv = new Inventory("zalnenex_lkfuel_test", null, 8, 8);
			GameObject pf = ObjectDB.instance.GetItemPrefab(prefab);
			if (pf != null && n > 0) inv.AddItem(pf, n);
			return inv;
		}

		/// <summary>
		/// A coroutine: check(name, passed, detail) reports a result and returns whether it passed,
		/// and skip(name, reason) marks a case as not run.
		/// </summary>
		internal static System.Collections.IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
		{
			PrireTo.Balance c = PrireTo.Balance.Current;
			// Every later step reads ObjectDB, ZNetScene or the balance settings, so without a
			// loaded world the whole test fails once and stops.
			if (c == null || ObjectDB.instance == null || ZNetScene.instance == null) { check("lkfuel", false, "needs a loaded world"); yield break; }

			string[] order = { "FineWood", "Wood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood" };
			float[] defaults = { 0.75f, 1, 1.5f, 1.75f, 2, 2.25f };
			var parts = new List<string>();
			bool asConfigured = true;
			for (int i = 0; i < order.Length; i++)
			{
				float v; bool has = c.LightkeeperFuelValues.TryGetValue(order[i], out v);
				GameObject pf = ObjectDB.instance.GetItemPrefab(order[i]);
				ItemDrop d = pf != null ? pf.GetComponent<ItemDrop>() : null;
				string nm = d != null && Localization.instance != null ? Localization.instance.Localize(d.m_itemData.m_shared.m_name) : "?";
				parts.Add(order[i] + " " + (has ? LightkeeperFuelTest.F(v) : "-") + " (" + (pf != null ? nm : "NO ITEM") + ")");
				// A missing value, a missing item prefab or a value more than 0.0001 from its
				// default each make the configuration check fail; the remaining types are still
				// listed in the detail.
				if (!has || pf == null || Mathf.Abs(v - defaults[System.Array.IndexOf(order, order[i])]) > 0.0001f) asConfigured = false;
			}
			check("lkfuel: [lightkeeper] wood_fuel_values = FineWood 0.75, Wood 1, RoundLog 1.5, ElderBark 1.75, YggdrasilWood 2, Blackwood 2.25, every item exists",
				asConfigured, string.Join(", ", parts.ToArray()) + "; wood_substitutes " + string.Join(", ", c.LightkeeperWoods.ToArray()));

			// Each wood type the fuel list holds: 9 units in refuels of 4 / 4 / 1. Types the list leaves out
			// are skipped.
			List<KeyValuePair<string, float>> fuels; string defaultFuel;
			fuels = LightkeeperFuel.FuelsFor(LightkeeperWood.SharedName("Wood"), out defaultFuel);
			// The per-type cases need the Wood fire's fuel list, so without it (or with fewer than
			// two entries) the test ends here.
			if (!check("lkfuel: a Wood fire is paid by value (fuels listed)", fuels != null && fuels.Count >= 2, fuels == null ? "null (values off or Wood unknown)" : fuels.Count + " fuels")) yield break;
			for (int i = 0; i < order.Length; i++)
			{
				string name = order[i], type = LightkeeperWood.SharedName(name);
				bool listed = false;
				foreach (var p in fuels) if (p.Key == type) listed = true;
				if (!listed) { skip("lkfuel " + name, "not in [lightkeeper] wood_substitutes"); continue; }
				float v2 = LightkeeperFuel.WoodValue(name);
				// Pieces needed for 9 units. The small epsilon stops an exact quotient from
				// rounding up, e.g. FineWood 0.75 gives 9/0.75 = 12 pieces, while ElderBark 1.75
				// gives ceil(5.14) = 6 pieces.
				int pieces = Mathf.CeilToInt(9f / v2 - 0.0001f);
				// The surplus left as credit, e.g. 6 x 1.75 - 9 = 1.5 for ElderBark and 5 x 2 - 9
				// = 1 for YggdrasilWood at their defaults.
				float credited = pieces * v2 - 9f;

				var sa = new LightkeeperFuel.Stock { Inv = Chest(name, 40) };
				var pile = new List<LightkeeperFuel.Stock> { sa };
				// The check expects credit to carry between the three takes, so that together they
				// remove exactly as many pieces as one 9-unit take would.
				int first = LightkeeperFuel.Take(pile, fuels, 4), second = LightkeeperFuel.Take(pile, fuels, 4), singly = LightkeeperFuel.Take(pile, fuels, 1);
				// Pieces used are read back as the shortfall from the 40 placed in the chest.
				int piecesTaken = 40 - sa.Inv.CountItems(type, -1, true);

				// The same takes against a fuel list where every type carries this type's value.
				LightkeeperFuel.Bypass = true;
				var sb = new LightkeeperFuel.Stock { Inv = Chest(name, 40) };
				var pileFail = new List<LightkeeperFuel.Stock> { sb };
				var filesPairs = new List<KeyValuePair<string, float>>();
				// Every entry gets this type's value, read while Bypass is on; Bypass is cleared
				// before the takes run.
				foreach (var p in fuels) filesPairs.Add(new KeyValuePair<string, float>(p.Key, LightkeeperFuel.WoodValue(name)));
				LightkeeperFuel.Bypass = false;
				LightkeeperFuel.Take(pileFail, filesPairs, 4); LightkeeperFuel.Take(pileFail, filesPairs, 4); LightkeeperFuel.Take(pileFail, filesPairs, 1);
				int rope = 40 - sb.Inv.CountItems(type, -1, true);
				// This run is expected to remove exactly 9 pieces. For any value other than 1, it
				// must also differ from the value-based count, so the case shows that the values
				// change what is taken.
				check("lkfuel " + name + ": 9 units (refuels 4 / 4 / 1) take " + pieces + " piece(s) at " + LightkeeperFuelTest.F(v2) + " each, credit " + LightkeeperFuelTest.F(credited) + " kept (fail-first: 1:1 takes 9)",
					first == 4 && second == 4 && singly == 1 && piecesTaken == pieces && Mathf.Abs(sa.Credit - credited) < 0.001f && rope == 9 && (Mathf.Abs(v2 - 1f) < 0.0001f || rope != piecesTaken),
					"delivered " + first + "/" + second + "/" + singly + ", pieces " + piecesTaken + ", credit " + LightkeeperFuelTest.F(sa.Credit) + "; 1:1 pieces " + rope);
			}

			// Units on offer: 3 ElderBark plus a credit of 0.5, rounded down.
			var st = new LightkeeperFuel.Stock { Inv = Chest("ElderBark", 3), Credit = 0.5f };
			var one = new List<LightkeeperFuel.Stock> { st };
			// At the ElderBark default this is floor(3 x 1.75 + 0.5) = floor(5.75) = 5 units.
			int onOffer = LightkeeperFuel.Available(one, fuels);
			float barkValue = LightkeeperFuel.WoodValue("ElderBark");
			check("lkfuel: units on offer = credit + pieces x value, rounded down (3 ElderBark + 0.5 credit = " + Mathf.FloorToInt(3 * barkValue + 0.5f + 0.0001f) + ")",
				onOffer == Mathf.FloorToInt(3 * barkValue + 0.5f + 0.0001f), "offered " + onOffer);

			// Two keepers, each with half a unit of credit: first without pooling, then pooled, where both
			// credits together deliver one unit.
			for (int pass = 0; pass < 2; pass++)
			{
				// The first pass turns pooling off. Each keeper then holds only half a unit, so
				// the expected result is 1 unit offered but none delivered.
				LightkeeperFuel.TestNoPool = pass == 0;
				var two = new List<LightkeeperFuel.Stock>();
				for (int i = 0; i < 2; i++) two.Add(new LightkeeperFuel.Stock { Inv = Chest("Wood", 0), Credit = 0.5f });
				int pooled = LightkeeperFuel.Available(two, fuels), pdone = LightkeeperFuel.Take(two, fuels, 1);
				if (pass == 0) check("lkfuel: FAIL-FIRST old Take - two keepers with half a unit each: 1 offered, 0 delivered",
					pooled == 1 && pdone == 0, "offered " + pooled + ", delivered " + pdone);
				else check("lkfuel: pooled - two keepers with half a unit each: 1 offered, 1 delivered, both credits used up",
					pooled == 1 && pdone == 1 && two[0].Credit == 0 && two[1].Credit == 0,
					"offered " + pooled + ", delivered " + pdone + ", credits " + LightkeeperFuelTest.F(two[0].Credit) + " / " + LightkeeperFuelTest.F(two[1].Credit));
			}
			// Cleared after the loop as well, so no later case runs with pooling off.
			LightkeeperFuel.TestNoPool = false;
			yield return null;

			// A spawned keeper with 10 Blackwood in its chest: 10 units, then 1 more from the credit kept on
			// the keeper's ZDO, then 4 units with Bypass on.
			Type k = HarmonyLib.AccessTools.TypeByName("LightController.FireController");
			// The keeper's type, prefab, fuel-service field and the two service methods are all
			// looked up by name; if any one is absent, the live case is skipped rather than
			// failed.
			GameObject ward = ZNetScene.instance.GetPrefab("FireController");
			System.Reflection.FieldInfo serviceField = k != null ? HarmonyLib.AccessTools.Field(k, "m_fuelService") : null;
			System.Reflection.MethodInfo countM = LightkeeperWood.ServiceType != null ? HarmonyLib.AccessTools.Method(LightkeeperWood.ServiceType, "CountAvailableFuel") : null;
			System.Reflection.MethodInfo removeM = LightkeeperWood.ServiceType != null ? HarmonyLib.AccessTools.Method(LightkeeperWood.ServiceType, "RemoveFuelFromNetwork") : null;
			Player player = Player.m_localPlayer;
			if (k == null || ward == null || serviceField == null || countM == null || removeM == null || player == null)
			{ skip("lkfuel: live", "no Balrond Lightkeeper (FireController) or no player"); yield break; }
			// The live case charges Blackwood against a Wood fire, so it only makes sense while
			// Blackwood is a listed substitute.
			if (!c.LightkeeperWoods.Contains("Blackwood"))
			{ skip("lkfuel: live", "Blackwood is not in [lightkeeper] wood_substitutes"); yield break; }
			GameObject ward2 = null;
			try
			{
				// Ahead of the player and snapped to the ground, so the placement isn't over an empty sky.
				Vector3 f = player.transform.forward; f.y = 0;
				// When the player looks almost straight up or down, the flattened forward vector
				// is near zero, so world forward is used instead.
				f = f.sqrMagnitude < 0.01f ? Vector3.forward : f.normalized;
				Vector3 at = player.transform.position + f * 3f;
				// Without a ZoneSystem the spawn keeps the player's height.
				at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
				ward2 = UnityEngine.Object.Instantiate(ward, at, Quaternion.identity);
			}
			catch (Exception e) { check("lkfuel: live - spawn a Lightkeeper", false, e.Message); }
			// A failed spawn was already reported in the catch above, so there is nothing to test
			// or clean up.
			if (ward2 == null) yield break;

			// Two frames before anything is counted or charged.
			yield return null; yield return null;

			try
			{
				Component kc = ward2.GetComponent(k); Container chest = ward2.GetComponent<Container>(); ZNetView nview = ward2.GetComponent<ZNetView>();
				object svc = kc != null ? serviceField.GetValue(kc) : null;
				if (kc == null || chest == null || nview == null || !nview.IsValid() || svc == null)
				{ check("lkfuel: live - a Lightkeeper with a chest, a ZDO and a fuel service", false,
					"controller " + (kc != null) + ", chest " + (chest != null) + ", service " + (svc != null)); yield break; }
				// Ownership is taken before the credit is written to and read from the keeper's
				// ZDO.
				if (!nview.IsOwner()) nview.ClaimOwnership();
				// The service methods take a list typed to the keeper class, which is only known
				// at run time, so a List<> of that type is built by reflection and holds just this
				// keeper.
				System.Collections.IList files = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(k));
				files.Add(kc);
				string wood = LightkeeperWood.SharedName("Wood"), blackwood = LightkeeperWood.SharedName("Blackwood");
				Inventory inv = chest.GetInventory();
				int creditHash = LightkeeperFuel.CreditHash("Wood");
				// Starting credit is zeroed so that the credit read back comes only from this
				// run's takes.
				nview.GetZDO().Set(creditHash, 0f);
				inv.AddItem(ObjectDB.instance.GetItemPrefab("Blackwood"), 10);
				float v3 = LightkeeperFuel.WoodValue("Blackwood");
				int offered = (int)countM.Invoke(svc, new object[] { files, wood });
				int delivered = (int)removeM.Invoke(svc, new object[] { files, wood, 10 });
				int deducted = inv.CountItems(blackwood, -1, true);
				float credit = nview.GetZDO().GetFloat(creditHash, -1);
				int singled = (int)removeM.Invoke(svc, new object[] { files, wood, 1 });
				int afterSingle = inv.CountItems(blackwood, -1, true);
				float creditAfter = nview.GetZDO().GetFloat(creditHash, -1);
				// At the Blackwood default, 10/2.25 = 4.44, so 5 pieces are taken and 5 x 2.25 -
				// 10 = 1.25 is kept. That is enough for the next single unit to come from credit,
				// leaving 0.25 and taking no piece.
				int want = Mathf.CeilToInt(10 / v3 - 0.0001f);
				float kept = want * v3 - 10f;
				// The expected offer is floor(10 x value) capped at 20, which at 2.25 is min(20,
				// 22) = 20. When kept credit is below 1, the piece count and credit after the
				// single unit are not checked.
				check("lkfuel: live - 10 Blackwood offer " + Mathf.Min(20, Mathf.FloorToInt(10 * v3 + 0.0001f)) + " units; 10 units take " + want + " and keep " + LightkeeperFuelTest.F(kept) + " in the keeper's ZDO; 1 more unit comes from that credit",
					offered == Mathf.Min(20, Mathf.FloorToInt(10 * v3 + 0.0001f)) && delivered == 10 && 10 - deducted == want && Mathf.Abs(credit - kept) < 0.001f && singled == 1 && (kept < 1 || afterSingle == deducted) && Mathf.Abs(creditAfter - (kept >= 1 ? kept - 1f : creditAfter)) < 0.001f,
					"offered " + offered + ", delivered " + delivered + " taking " + (10 - deducted) + ", credit " + LightkeeperFuelTest.F(credit) + "; then delivered " + singled + " taking " + (deducted - afterSingle) + ", credit " + LightkeeperFuelTest.F(creditAfter));

				// With Bypass on, 4 units take 4 Blackwood.
				inv.RemoveItem(blackwood, inv.CountItems(blackwood, -1, true)); inv.AddItem(ObjectDB.instance.GetItemPrefab("Blackwood"), 10);
				// The chest is refilled to 10 and the credit zeroed, so this case starts from the
				// same state as the first.
				nview.GetZDO().Set(creditHash, 0f);
				LightkeeperFuel.Bypass = true;
				// The finally clears Bypass even if the reflected call throws.
				int bDelivered; try { bDelivered = (int)removeM.Invoke(svc, new object[] { files, wood, 4 }); } finally { LightkeeperFuel.Bypass = false; }
				int bTaken = 10 - inv.CountItems(blackwood, -1, true);
				check("lkfuel: live fail-first - Bypass (the 1:1 rule): 4 units take 4 Blackwood", bDelivered == 4 && bTaken == 4, "delivered " + bDelivered + ", taken " + bTaken);
			}
			finally
			{
				// The spawned keeper goes either way, with its chest emptied first.
				ZNetView nv = ward2 != null ? ward2.GetComponent<ZNetView>() : null;
				// A networked keeper is emptied and destroyed through ZNetScene, with ownership
				// claimed first; an object without a valid ZNetView is destroyed directly by
				// Unity.
				if (nv != null && nv.IsValid() && ZNetScene.instance != null)
				{
					Container ch = ward2.GetComponent<Container>();
					if (ch != null && ch.GetInventory() != null) ch.GetInventory().RemoveAll();
					if (!nv.IsOwner()) nv.ClaimOwnership();
					ZNetScene.instance.Destroy(ward2);
				}
				else if (ward2 != null) UnityEngine.Object.Destroy(ward2);
			}
		}
	}
}
