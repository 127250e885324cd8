/*
 * Runs an in-game test of swapping armor, capes included, between the local player and an armor
 * stand, written as a hand-built iterator that a coroutine driver advances one MoveNext at a time.
 * Setup checks for a world, CalvaTec.RunicLink and the test item prefabs. It then records the
 * player's god and ghost modes, takes off worn armor, puts the player's own test-named items aside
 * and spawns a stand in front of the player. Numbered checks follow, each doing swaps, draining a
 * nested enumerator from AutoTest.AsDrain and then checking stand and player. Every exit from
 * state 2 onward runs Cleanup, which hands everything recorded to AutoTest.ArmorStandSwapCleanup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SelvaVo;

internal static partial class AutoTest
{
	private sealed partial class ArmorStandSwapRun : IEnumerator<object>, IEnumerator, IDisposable
	{
		/// <summary>
		/// Value handed to the driver on each yield: either the Current of a nested drain
		/// enumerator or the result of AutoTest.Rt.
		/// </summary>
		private object current;
		/// <summary>
		/// Resume point for the next MoveNext. -1 means finished or not yet set up, 0 means not
		/// started, 13 to 35 are resume points after a yield, and 2 marks "player changed, no yield
		/// pending" so Dispose knows to clean up.
		/// </summary>
		private int state;
		public Player player;
		public GameObject standPrefab;
		public List<string> testNames;
		public Inventory inventory;
		/// <summary>
		/// Armor pieces (Helmet, Chest, Legs, Shoulder) the player wore before the test, unequipped
		/// in setup and passed to the teardown.
		/// </summary>
		public List<ItemDrop.ItemData> takenOff;
		/// <summary>
		/// Player-owned items whose names match a test item, collected by CraftyBoxTest.Stash so
		/// that they are kept apart from the items this test adds.
		/// </summary>
		public List<ItemDrop.ItemData> stashed;
		/// <summary>
		/// Stone items placed in the empty bag cells for check 7, listed so that they can be
		/// removed afterwards and passed to the teardown.
		/// </summary>
		public List<ItemDrop.ItemData> stones;
		/// <summary>
		/// Names of every item this test added to the inventory; AsConserve, AsWearOneEach and the
		/// bust step all work from this list.
		/// </summary>
		public List<string> added;
		public GameObject standObject;
		public GameObject bustObject;
		public Vector3 startPosition;
		/// <summary>
		/// Modes the player had before setup forced both on; Cleanup passes them to the teardown.
		/// </summary>
		public bool wasGodMode;
		public bool wasGhostMode;
		public Vector3 standPosition;
		public ArmorStand stand;
		public string standNote;
		public ItemDrop.ItemData[] standItems;
		/// <summary>
		/// Each Drain field holds the nested enumerator started after a swap; its step pumps it
		/// until it is exhausted and only then runs that step's check.
		/// </summary>
		public IEnumerator primeDrain;
		public IEnumerator bypassedCapeDrain;
		public IEnumerator swapBackDrain;
		public IEnumerator capeOnDrain;
		public IEnumerator capeOffDrain;
		public IEnumerator resetDrain;
		public IEnumerator twoCapesDrain;
		/// <summary>
		/// Player's action queue count read right before the second swap in check 5; the checks
		/// need it above zero to prove the swap came while the equip queue was still running.
		/// </summary>
		public int queueCount;
		public IEnumerator bypassedQueueDrain;
		/// <summary>
		/// RunicStand_SwapEquip_Timed.Finished read right after the mid-queue swap, shown only in
		/// the check 5 message.
		/// </summary>
		public int finishedAtOnce;
		public IEnumerator queueDrain;
		/// <summary>
		/// Check 6 runs twice: round 0 with RunicStand_SwapEquip_Timed.Bypass on, round 1 with it
		/// off.
		/// </summary>
		public int round;
		public ItemDrop.ItemData[] before;
		/// <summary>
		/// Names of the stand's four slots before the check 6 swap, with index 3 being the cape
		/// slot, so the stand can be compared with them after the wiped queue.
		/// </summary>
		public string[] beforeNames;
		public string capeNote;
		public IEnumerator wipedDrain;
		/// <summary>
		/// True when all four stand slots, cape included, carry the same names after the check 6
		/// swaps as before them.
		/// </summary>
		public bool wholeSet;
		public IEnumerator wipedResetDrain;
		public GameObject stonePrefab;
		public bool bagFullSwap;
		public IEnumerator bagFullDrain;
		public GameObject bustPrefab;
		public ArmorStand bustPrefabStand;
		public Vector3 bustPosition;
		public ArmorStand bustStand;
		public string bustCape;
		public bool bustSwap;
		public IEnumerator bustDrain;

		/// <summary>
		/// Resumes at the point saved in state, runs until the next yield (returns true with
		/// current set) or the end (returns false). The first switch restores the step to resume;
		/// the while loop then runs steps in order until one yields or StepEnd runs Cleanup.
		/// </summary>
		bool IEnumerator.MoveNext()
		{
			const int StepNone = 0;
			const int StepPrime = 1;
			const int StepBypassedCape = 2;
			const int StepSwapBack = 3;
			const int StepCapeOn = 4;
			const int StepCapeOff = 5;
			const int StepReset = 6;
			const int StepTwoCapes = 7;
			const int StepBypassedQueue = 8;
			const int StepQueue = 9;
			const int StepRound = 10;
			const int StepWiped = 11;
			const int StepWipedReset = 12;
			const int StepBagFull = 13;
			const int StepBagFullDrain = 14;
			const int StepNoCapeStand = 15;
			const int StepBust = 16;
			const int StepEnd = 17;

			// Set only when the body completes; if an exception escapes, the finally block sees
			// false and disposes, so the player is restored.
			bool finished = false;
			try
			{
				bool result = false;
				// StepNone stops the step loop, so a case that yields or fails leaves step at
				// StepNone and returns directly.
				int step = StepNone;
				switch (this.state)
				{
				case 0:
					// Before setup changes the player, state stays -1, so a failure or skip here
					// leaves nothing to undo and Dispose does nothing.
					this.state = -1;
					this.player = Player.m_localPlayer;
					if (this.player == null || ZNetScene.instance == null || ObjectDB.instance == null)
					{
						AutoTest.Fail("armorstandswap", "needs a world with a player");
						break;
					}
					// Without the RunicLink hookup the test is skipped rather than failed, since
					// the behavior under test depends on it.
					if (!CalvaTec.RunicLink.Init())
					{
						AutoTest.Skip("armorstandswap", "Runic Display Stands is not loaded");
						break;
					}
					this.standPrefab = ZNetScene.instance.GetPrefab("ArmorStand");
					// Test names are AsSetA, then AsSetB, then the two capes AsCapeD and AsCapeT;
					// each must resolve to an item prefab or the run is skipped before the player
					// is touched.
					this.testNames = new List<string>(AutoTest.AsSetA);
					this.testNames.AddRange(AutoTest.AsSetB);
					this.testNames.Add(AsCapeD);
					this.testNames.Add(AsCapeT);
					string missing = null;
					foreach (string name in this.testNames)
					{
						if (ObjectDB.instance.GetItemPrefab(name) == null)
						{
							missing = name;
							break;
						}
					}
					if (missing != null)
					{
						AutoTest.Skip("armorstandswap", "no item prefab " + missing);
						break;
					}
					if (this.standPrefab == null)
					{
						AutoTest.Skip("armorstandswap", "no ArmorStand prefab");
						break;
					}
					this.inventory = this.player.GetInventory();
					this.takenOff = new List<ItemDrop.ItemData>();
					this.stashed = new List<ItemDrop.ItemData>();
					this.stones = new List<ItemDrop.ItemData>();
					this.added = new List<string>();
					this.standObject = null;
					this.bustObject = null;
					this.startPosition = this.player.transform.position;
					this.wasGodMode = this.player.InGodMode();
					this.wasGhostMode = this.player.InGhostMode();
					// State 2 is set before god mode, ghost mode and unequipping, so any exit from
					// here on runs Cleanup and restores the player.
					this.state = 2;
					this.player.SetGodMode(true);
					this.player.SetGhostMode(true);
					// Worn armor pieces are collected first and unequipped in a second pass.
					foreach (ItemDrop.ItemData item in this.inventory.GetEquippedItems())
					{
						ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
						if (type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest
							|| type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder)
						{
							this.takenOff.Add(item);
						}
					}
					foreach (ItemDrop.ItemData item in this.takenOff)
					{
						this.player.UnequipItem(item, false);
					}
					// Stash is given each prefab's shared m_name, the display-name key, not the
					// prefab name.
					foreach (string name in this.testNames)
					{
						GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(name);
						CalvaTec.CraftyBoxTest.Stash(this.inventory, itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, this.stashed);
					}
					AutoTest.Log("armorstandswap: took off " + this.takenOff.Count + " worn piece(s), put " + this.stashed.Count + " own item(s) with the test names aside");
					// Stand spot: 2.5 units ahead of the player, dropped to ground height.
					this.standPosition = this.startPosition + AutoTest.Fwd(this.player) * 2.5f;
					this.standPosition.y = ZoneSystem.instance.GetGroundHeight(this.standPosition);
					// A ward denying access at the spot skips the test; Dispose is called here
					// because state is already 2 and the player needs restoring.
					if (!PrivateArea.CheckAccess(this.standPosition, 0f, false, false))
					{
						AutoTest.Skip("armorstandswap", "a ward blocks the test spot");
						((IDisposable)this).Dispose();
						break;
					}
					// The stand faces back toward the player (rotation from the negated forward
					// vector).
					this.standObject = Object.Instantiate<GameObject>(this.standPrefab, this.standPosition, Quaternion.LookRotation(-AutoTest.Fwd(this.player)));
					AutoTest.CsArmour(this.standObject);
					this.stand = this.standObject.GetComponent<ArmorStand>();
					// Yields the result of Rt(0.5f) and resumes at state 13, where the
					// precondition is checked.
					this.current = AutoTest.Rt(0.5f);
					this.state = 13;
					result = true;
					break;
				case 13:
					// Each resume case sets state back to 2 first, so an exception in the work
					// that follows still leads Dispose to Cleanup.
					this.state = 2;
					// A failed precondition ends the run: nothing later makes sense without a
					// managed stand that has a Shoulder slot.
					if (!AutoTest.Check("armorstandswap: precondition - Runic manages the spawned ArmorStand and it has a cape (Shoulder) slot",
						this.stand != null && CalvaTec.RunicLink.Managed(this.standObject) && CalvaTec.RunicStand_SwapEquip_Timed.HasCapeSlot(this.stand),
						"managed " + (this.stand != null && CalvaTec.RunicLink.Managed(this.standObject)) + ", Shoulder slot " + CalvaTec.RunicStand_SwapEquip_Timed.HasCapeSlot(this.stand)))
					{
						((IDisposable)this).Dispose();
						break;
					}
					// One of each test item is added except AsCapeT, so until check 4 there is
					// only one cape, AsCapeD.
					foreach (string name in this.testNames)
					{
						if (!(name == AsCapeT))
						{
							this.inventory.AddItem(name, 1, 1, 0, 0L, "", false, false);
							this.added.Add(name);
						}
					}
					// Check 1 setup: wear set A, swap with the empty stand, then drain.
					AutoTest.AsWear(this.player, AutoTest.AsSetA);
					AutoTest.AsSwap(this.stand, this.player);
					this.primeDrain = AutoTest.AsDrain(this.player);
					step = StepPrime;
					break;
				// Resume points after a drain yield map back to the step that pumps that drain.
				case 15:
					this.state = 2;
					step = StepPrime;
					break;
				case 16:
					this.state = 2;
					step = StepBypassedCape;
					break;
				case 17:
					this.state = 2;
					step = StepSwapBack;
					break;
				case 18:
					this.state = 2;
					step = StepCapeOn;
					break;
				case 19:
					this.state = 2;
					step = StepCapeOff;
					break;
				case 20:
					this.state = 2;
					step = StepReset;
					break;
				case 21:
					this.state = 2;
					step = StepTwoCapes;
					break;
				case 22:
					this.state = 2;
					// Resumed 0.5 after a swap made with the timed-swap Bypass on; the queue count
					// is read before the second swap so it shows whether that swap came mid-queue.
					this.queueCount = this.player.GetActionQueueCount();
					AutoTest.AsSwap(this.stand, this.player);
					this.standItems = AutoTest.AsStand(this.stand, out this.standNote);
					// With the Bypass on, the expected stand is still set B with AsCapeD, that is,
					// the mid-queue swap was refused.
					AutoTest.Check("armorstandswap: 5 fail-first - with the fix bypassed a swap during the equip queue is refused (stand unchanged)",
						this.queueCount > 0 && AutoTest.AsStandIs(this.standItems, AutoTest.AsSetB, AsCapeD),
						"queue " + this.queueCount + " when pressed, stand " + AutoTest.AsStandText(this.standItems));
					// Bypass goes off before the drain, so the swap at the end of
					// StepBypassedQueue and the mid-queue swap in state 24 both run with the
					// timed-swap behavior active.
					CalvaTec.RunicStand_SwapEquip_Timed.Bypass = false;
					this.bypassedQueueDrain = AutoTest.AsDrain(this.player);
					step = StepBypassedQueue;
					break;
				case 23:
					this.state = 2;
					step = StepBypassedQueue;
					break;
				case 24:
					this.state = 2;
					this.queueCount = this.player.GetActionQueueCount();
					AutoTest.AsSwap(this.stand, this.player);
					// Read before draining, so it reflects what the mid-queue swap finished at
					// once.
					this.finishedAtOnce = CalvaTec.RunicStand_SwapEquip_Timed.Finished;
					this.queueDrain = AutoTest.AsDrain(this.player);
					step = StepQueue;
					break;
				case 25:
					this.state = 2;
					step = StepQueue;
					break;
				case 26:
					this.state = 2;
					// ClearActionQueue is looked up by name through Harmony's AccessTools and
					// called by reflection, emptying the queue 1.6 after the round's swap.
					AccessTools.Method(typeof(Player), "ClearActionQueue").Invoke(this.player, null);
					this.current = AutoTest.Rt(0.3f);
					this.state = 27;
					result = true;
					break;
				case 27:
					this.state = 2;
					// Notes whether the stand's former cape ended up in the bag rather than worn
					// after the queue was wiped, reported with the check 6 result.
					this.capeNote = this.beforeNames[3] != null && !AutoTest.AsWorn(this.player, this.beforeNames[3]) && AutoTest.AsFind(this.player, this.beforeNames[3]) != null
						? "the cape is in the bag, not worn"
						: "the cape was already on";
					AutoTest.AsSwap(this.stand, this.player);
					this.wipedDrain = AutoTest.AsDrain(this.player);
					step = StepWiped;
					break;
				case 28:
					this.state = 2;
					step = StepWiped;
					break;
				case 29:
					this.state = 2;
					step = StepWipedReset;
					break;
				case 31:
					this.state = 2;
					step = StepBagFullDrain;
					break;
				case 33:
					this.state = 2;
					this.bustStand = this.bustObject.GetComponent<ArmorStand>();
					this.bustCape = null;
					foreach (ItemDrop.ItemData item in this.inventory.GetAllItems())
					{
						if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder && this.added.Contains(AutoTest.AsName(item)))
						{
							this.player.EquipItem(item, false);
							this.bustCape = AutoTest.AsName(item);
							break;
						}
					}
					this.bustSwap = AutoTest.AsSwap(this.bustStand, this.player);
					this.bustDrain = AutoTest.AsDrain(this.player);
					step = StepBust;
					break;
				case 35:
					this.state = 2;
					step = StepBust;
					break;
				}

				// Steps chain by setting step; a step that needs to wait sets state and result and
				// breaks out with StepNone.
				while (step != StepNone)
				{
					switch (step)
					{
					case StepPrime:
						// Drain pattern: while the nested enumerator has items, pass its Current
						// through and resume here via state 15; once it is exhausted, check and
						// move on.
						if (this.primeDrain.MoveNext())
						{
							this.current = this.primeDrain.Current;
							this.state = 15;
							result = true;
							step = StepNone;
							break;
						}
						this.standItems = AutoTest.AsStand(this.stand, out this.standNote);
						// Expected after check 1: stand holds set A with an empty cape slot and
						// the player no longer wears AsSetA[0].
						AutoTest.Check("armorstandswap: 1 prime - set A onto the empty stand",
							AutoTest.AsStandIs(this.standItems, AutoTest.AsSetA, null) && !AutoTest.AsWorn(this.player, AutoTest.AsSetA[0]),
							"stand " + AutoTest.AsStandText(this.standItems) + ", wearing " + AutoTest.AsWornText(this.player) + ((this.standNote != null) ? (", " + this.standNote) : ""));
						// AsConserve is called after each check with the list of added items,
						// labeled by check.
						AutoTest.AsConserve("1 prime", this.player, this.stand, this.added);
						AutoTest.AsWear(this.player, AutoTest.AsSetB);
						AutoTest.AsWear(this.player, new string[] { AsCapeD });
						// Check 2 first runs with RunicLoadoutSwap_ArmorOnly.Bypass on, so the
						// check expects the worn cape to stay on the player.
						CalvaTec.RunicLoadoutSwap_ArmorOnly.Bypass = true;
						AutoTest.AsSwap(this.stand, this.player);
						this.bypassedCapeDrain = AutoTest.AsDrain(this.player);
						step = StepBypassedCape;
						break;
					case StepBypassedCape:
						if (this.bypassedCapeDrain.MoveNext())
						{
							this.current = this.bypassedCapeDrain.Current;
							this.state = 16;
							result = true;
							step = StepNone;
							break;
						}
						this.standItems = AutoTest.AsStand(this.stand, out this.standNote);
						AutoTest.Check("armorstandswap: 2 fail-first - with the fix bypassed the worn cape stays on and the stand's cape slot stays empty",
							AutoTest.AsStandIs(this.standItems, AutoTest.AsSetB, null) && AutoTest.AsWorn(this.player, AsCapeD),
							"stand " + AutoTest.AsStandText(this.standItems) + ", wearing " + AutoTest.AsWornText(this.player));
						// Swaps back while still bypassed, so stand and player are exchanged again
						// before the Bypass is turned off.
						AutoTest.AsSwap(this.stand, this.player);
						this.swapBackDrain = AutoTest.AsDrain(this.player);
						step = StepSwapBack;
						break;
					case StepSwapBack:
						if (this.swapBackDrain.MoveNext())
						{
							this.current = this.swapBackDrain.Current;
							this.state = 17;
							result = true;
							step = StepNone;
							break;
						}
						// Bypass off: the same swap now is expected to carry AsCapeD onto the
						// stand's empty cape slot.
						CalvaTec.RunicLoadoutSwap_ArmorOnly.Bypass = false;
						AutoTest.AsSwap(this.stand, this.player);
						this.capeOnDrain = AutoTest.AsDrain(this.player);
						step = StepCapeOn;
						break;
					case StepCapeOn:
						if (this.capeOnDrain.MoveNext())
						{
							this.current = this.capeOnDrain.Current;
							this.state = 18;
							result = true;
							step = StepNone;
							break;
						}
						this.standItems = AutoTest.AsStand(this.stand, out this.standNote);
						AutoTest.Check("armorstandswap: 2 cape always swaps - the worn cape goes onto the stand's empty cape slot with the set",
							AutoTest.AsStandIs(this.standItems, AutoTest.AsSetB, AsCapeD) && AutoTest.AsWorn(this.player, AutoTest.AsSetA[1]) && AutoTest.AsFind(this.player, AsCapeD) == null,
							"stand " + AutoTest.AsStandText(this.standItems) + ", wearing " + AutoTest.AsWornText(this.player));
						AutoTest.AsConserve("2 cape onto the stand", this.player, this.stand, this.added);
						AutoTest.AsSwap(this.stand, this.player);
						this.capeOffDrain = AutoTest.AsDrain(this.player);
						step = StepCapeOff;
						break;
					case StepCapeOff:
						if (this.capeOffDrain.MoveNext())
						{
							this.current = this.capeOffDrain.Current;
							this.state = 19;
							result = true;
							step = StepNone;
							break;
						}
						this.standItems = AutoTest.AsStand(this.stand, out this.standNote);
						AutoTest.Check("armorstandswap: 3 cape from the stand - the player wears set B and the Deer hide cape, the stand holds A without a cape",
							AutoTest.AsStandIs(this.standItems, AutoTest.AsSetA, null) && AutoTest.AsWorn(this.player, AsCapeD) && AutoTest.AsWorn(this.player, AutoTest.AsSetB[1]),
							"stand " + AutoTest.AsStandText(this.standItems) + ", wearing " + AutoTest.AsWornText(this.player));
						AutoTest.AsConserve("3 cape from the stand", this.player, this.stand, this.added);
						AutoTest.AsSwap(this.stand, this.player);
						this.resetDrain = AutoTest.AsDrain(this.player);
						step = StepReset;
						break;
					case StepReset:
						if (this.resetDrain.MoveNext())
						{
							this.current = this.resetDrain.Current;
							this.state = 20;
							result = true;
							step = StepNone;
							break;
						}
						// The second cape, AsCapeT, is added only now, so check 4 is the first
						// with a cape on each side.
						this.inventory.AddItem(AsCapeT, 1, 1, 0, 0L, "", false, false);
						this.added.Add(AsCapeT);
						AutoTest.AsWear(this.player, new string[] { AsCapeT });
						AutoTest.AsSwap(this.stand, this.player);
						this.twoCapesDrain = AutoTest.AsDrain(this.player);
						step = StepTwoCapes;
						break;
					case StepTwoCapes:
						if (this.twoCapesDrain.MoveNext())
						{
							this.current = this.twoCapesDrain.Current;
							this.state = 21;
							result = true;
							step = StepNone;
							break;
						}
						this.standItems = AutoTest.AsStand(this.stand, out this.standNote);
						AutoTest.Check("armorstandswap: 4 two capes - exchanged (stand A + Troll hide, player B + Deer hide)",
							AutoTest.AsStandIs(this.standItems, AutoTest.AsSetA, AsCapeT) && AutoTest.AsWorn(this.player, AsCapeD) && AutoTest.AsWorn(this.player, AutoTest.AsSetB[0]),
							"stand " + AutoTest.AsStandText(this.standItems) + ", wearing " + AutoTest.AsWornText(this.player));
						AutoTest.AsConserve("4 two capes", this.player, this.stand, this.added);
						// Begins check 5: swap with the timed-swap Bypass on, wait 0.5, then swap
						// again in state 22 while the equip queue runs.
						CalvaTec.RunicStand_SwapEquip_Timed.Bypass = true;
						AutoTest.AsSwap(this.stand, this.player);
						this.current = AutoTest.Rt(0.5f);
						this.state = 22;
						result = true;
						step = StepNone;
						break;
					case StepBypassedQueue:
						if (this.bypassedQueueDrain.MoveNext())
						{
							this.current = this.bypassedQueueDrain.Current;
							this.state = 23;
							result = true;
							step = StepNone;
							break;
						}
						AutoTest.AsSwap(this.stand, this.player);
						this.current = AutoTest.Rt(0.5f);
						this.state = 24;
						result = true;
						step = StepNone;
						break;
					case StepQueue:
						if (this.queueDrain.MoveNext())
						{
							this.current = this.queueDrain.Current;
							this.state = 25;
							result = true;
							step = StepNone;
							break;
						}
						this.standItems = AutoTest.AsStand(this.stand, out this.standNote);
						AutoTest.Check("armorstandswap: 5 a swap during the equip queue is accepted - it finishes the queued pieces and the stand gets the whole set incl. the cape",
							this.queueCount > 0 && AutoTest.AsStandIs(this.standItems, AutoTest.AsSetB, AsCapeD) && AutoTest.AsWorn(this.player, AutoTest.AsSetA[0]) && AutoTest.AsWorn(this.player, AsCapeT),
							"queue " + this.queueCount + " when pressed, " + this.finishedAtOnce + " finished at once, stand " + AutoTest.AsStandText(this.standItems) + ", wearing " + AutoTest.AsWornText(this.player));
						AutoTest.AsConserve("5 swap during the queue", this.player, this.stand, this.added);
						this.round = 0;
						step = StepRound;
						break;
					case StepRound:
						// Round 0 and round 1 are run; after round 1, StepWiped jumps to
						// StepBagFull directly.
						if (this.round >= 2)
						{
							step = StepBagFull;
							break;
						}
						// Round 0 turns the Bypass on and round 1 off; for example round 0 expects
						// wholeSet false and round 1 expects it true with a cape in slot 3.
						CalvaTec.RunicStand_SwapEquip_Timed.Bypass = (this.round == 0);
						this.before = AutoTest.AsStand(this.stand, out this.standNote);
						// AsName is taken for slots 0 to 3 of the stand snapshot; a null name
						// means an empty slot.
						this.beforeNames = new string[4];
						for (int i = 0; i < 4; i++)
						{
							this.beforeNames[i] = AutoTest.AsName(this.before[i]);
						}
						AutoTest.AsSwap(this.stand, this.player);
						// Waits 1.6 after the swap and then wipes the action queue in state 26,
						// mid-equip.
						this.current = AutoTest.Rt(1.6f);
						this.state = 26;
						result = true;
						step = StepNone;
						break;
					case StepWiped:
						if (this.wipedDrain.MoveNext())
						{
							this.current = this.wipedDrain.Current;
							this.state = 28;
							result = true;
							step = StepNone;
							break;
						}
						this.standItems = AutoTest.AsStand(this.stand, out this.standNote);
						// Compares all four slots by name with the snapshot taken before the
						// round's swap.
						this.wholeSet = AutoTest.AsName(this.standItems[0]) == this.beforeNames[0] && AutoTest.AsName(this.standItems[1]) == this.beforeNames[1]
							&& AutoTest.AsName(this.standItems[2]) == this.beforeNames[2] && AutoTest.AsName(this.standItems[3]) == this.beforeNames[3];
						if (this.round == 0)
						{
							AutoTest.Check("armorstandswap: 6 fail-first - with the fix bypassed a wiped queue leaves pieces behind: the next swap does not give the stand the whole set back",
								!this.wholeSet,
								this.capeNote + "; stand before " + string.Join(",", this.beforeNames) + ", now " + AutoTest.AsStandText(this.standItems));
						}
						else
						{
							AutoTest.Check("armorstandswap: 6 a wiped queue - the next swap finishes the left-over pieces and the stand gets the whole set back incl. the cape",
								this.wholeSet && this.beforeNames[3] != null,
								this.capeNote + "; stand before " + string.Join(",", this.beforeNames) + ", now " + AutoTest.AsStandText(this.standItems) + ", " + CalvaTec.RunicStand_SwapEquip_Timed.Finished + " finished at once");
						}
						// Bypass is switched off after either round so that later steps run with
						// it off.
						CalvaTec.RunicStand_SwapEquip_Timed.Bypass = false;
						AutoTest.AsConserve("6 queue wiped (" + ((this.round == 0) ? "bypassed" : "fixed") + ")", this.player, this.stand, this.added);
						// Round 1 ends check 6; round 0 goes on to bring stand and player back
						// before round 1.
						if (this.round == 1)
						{
							step = StepBagFull;
							break;
						}
						// Equips one of each added item, runs a swap and, after it drains, equips
						// again, so round 1 starts from a known state.
						AutoTest.AsWearOneEach(this.player, this.added);
						AutoTest.AsSwap(this.stand, this.player);
						this.wipedResetDrain = AutoTest.AsDrain(this.player);
						step = StepWipedReset;
						break;
					case StepWipedReset:
						if (this.wipedResetDrain.MoveNext())
						{
							this.current = this.wipedResetDrain.Current;
							this.state = 29;
							result = true;
							step = StepNone;
							break;
						}
						AutoTest.AsWearOneEach(this.player, this.added);
						this.round++;
						step = StepRound;
						break;
					case StepBagFull:
						// Check 7 needs a cape on the stand; the player's worn cape is taken off
						// first.
						this.standItems = AutoTest.AsStand(this.stand, out this.standNote);
						// Only the first equipped Shoulder item is unequipped.
						foreach (ItemDrop.ItemData item in this.inventory.GetEquippedItems())
						{
							if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)
							{
								this.player.UnequipItem(item, false);
								break;
							}
						}
						// Slot 3 is the stand's cape slot; without a cape there the bag-full case
						// is skipped, not failed.
						if (this.standItems[3] == null)
						{
							AutoTest.Skip("armorstandswap: 7 bag full", "the stand holds no cape at this point (" + AutoTest.AsStandText(this.standItems) + ")");
							step = StepNoCapeStand;
							break;
						}
						this.stonePrefab = ObjectDB.instance.GetItemPrefab("Stone");
						// Every empty cell gets a one-item stack of Stone, cloned from the prefab
						// item data, filling the bag.
						for (int y = 0; y < this.inventory.GetHeight(); y++)
						{
							for (int x = 0; x < this.inventory.GetWidth(); x++)
							{
								if (this.inventory.GetItemAt(x, y) == null)
								{
									ItemDrop.ItemData stone = this.stonePrefab.GetComponent<ItemDrop>().m_itemData.Clone();
									stone.m_stack = 1;
									stone.m_dropPrefab = this.stonePrefab;
									// Only stones that were added are recorded, read back from
									// that cell.
									if (this.inventory.AddItem(stone, new Vector2i(x, y)))
									{
										this.stones.Add(this.inventory.GetItemAt(x, y));
									}
								}
							}
						}
						// The swap result is only logged for check 7 along with the stand and worn
						// items; AsConserve still runs on it.
						this.bagFullSwap = AutoTest.AsSwap(this.stand, this.player);
						this.bagFullDrain = AutoTest.AsDrain(this.player);
						step = StepBagFullDrain;
						break;
					case StepBagFullDrain:
						if (this.bagFullDrain.MoveNext())
						{
							this.current = this.bagFullDrain.Current;
							this.state = 31;
							result = true;
							step = StepNone;
							break;
						}
						this.standItems = AutoTest.AsStand(this.stand, out this.standNote);
						AutoTest.Log("armorstandswap: 7 bag full (" + this.stones.Count + " cells filled with Stone): swap " + this.bagFullSwap + ", stand " + AutoTest.AsStandText(this.standItems) + ", wearing " + AutoTest.AsWornText(this.player));
						AutoTest.AsConserve("7 bag full", this.player, this.stand, this.added);
						// Stones are removed only if still in the inventory; the list is then
						// cleared, so teardown receives it empty on this path.
						foreach (ItemDrop.ItemData stone in this.stones)
						{
							if (stone != null && this.inventory.ContainsItem(stone))
							{
								this.inventory.RemoveItem(stone);
							}
						}
						this.stones.Clear();
						step = StepNoCapeStand;
						break;
					case StepNoCapeStand:
						// The bust check needs the BustStand_bal prefab with an ArmorStand that
						// has no Shoulder slot; otherwise it is skipped.
						this.bustPrefab = ZNetScene.instance.GetPrefab("BustStand_bal");
						this.bustPrefabStand = (this.bustPrefab != null) ? this.bustPrefab.GetComponent<ArmorStand>() : null;
						AutoTest.Log("armorstandswap: BustStand_bal " + ((this.bustPrefab == null) ? "not in this game"
							: (this.bustPrefabStand == null) ? "has no ArmorStand"
							: ("is an ArmorStand, Shoulder slot " + CalvaTec.RunicStand_SwapEquip_Timed.HasCapeSlot(this.bustPrefabStand) + ", managed by Runic " + CalvaTec.RunicLink.Managed(this.bustPrefab))));
						if (this.bustPrefabStand == null || CalvaTec.RunicStand_SwapEquip_Timed.HasCapeSlot(this.bustPrefabStand))
						{
							AutoTest.Skip("armorstandswap: 8 no-cape stand", "no managed armor-type stand without a Shoulder slot in this game");
							step = StepEnd;
							break;
						}
						// Bust spot: 2.5 units behind the start position, ground height, turned to
						// face the player's forward direction.
						this.bustPosition = this.startPosition - AutoTest.Fwd(this.player) * 2.5f;
						this.bustPosition.y = ZoneSystem.instance.GetGroundHeight(this.bustPosition);
						// bustObject is set before the yield, so a failure later still lets
						// teardown get it.
						this.bustObject = Object.Instantiate<GameObject>(this.bustPrefab, this.bustPosition, Quaternion.LookRotation(AutoTest.Fwd(this.player)));
						AutoTest.CsArmour(this.bustObject);
						this.current = AutoTest.Rt(0.5f);
						this.state = 33;
						result = true;
						step = StepNone;
						break;
					case StepBust:
						if (this.bustDrain.MoveNext())
						{
							this.current = this.bustDrain.Current;
							this.state = 35;
							result = true;
							step = StepNone;
							break;
						}
						// Passes when the swap reported true, a test cape was found and equipped
						// in state 33, and it is still worn after the drain.
						AutoTest.Check("armorstandswap: 8 a stand without a cape slot - the swap still runs and the worn cape stays on",
							this.bustSwap && this.bustCape != null && AutoTest.AsWorn(this.player, this.bustCape),
							"swap " + this.bustSwap + ", cape " + this.bustCape + " worn " + (this.bustCape != null && AutoTest.AsWorn(this.player, this.bustCape)));
						step = StepEnd;
						break;
					case StepEnd:
						// The normal end; Cleanup sets state to -1 so a later Dispose does
						// nothing.
						this.Cleanup();
						result = false;
						step = StepNone;
						break;
					}
				}
				finished = true;
				return result;
			}
			finally
			{
				// Only reached unfinished when an exception escapes; Dispose then cleans up if
				// state is 2 or a resume point.
				if (!finished)
				{
					((IDisposable)this).Dispose();
				}
			}
		}

		object IEnumerator<object>.Current
		{
			[DebuggerHidden]
			get
			{
				return this.current;
			}
		}

		[DebuggerHidden]
		void IEnumerator.Reset()
		{
			// The run cannot restart; a new instance is needed.
			throw new NotSupportedException();
		}

		void IDisposable.Dispose()
		{
			// These are the states from 2 onward; Cleanup runs only when setup has changed the player.
			switch (this.state)
			{
			case 2:
			case 13:
			case 15:
			case 16:
			case 17:
			case 18:
			case 19:
			case 20:
			case 21:
			case 22:
			case 23:
			case 24:
			case 25:
			case 26:
			case 27:
			case 28:
			case 29:
			case 31:
			case 33:
			case 35:
				this.Cleanup();
				break;
			}
		}

		object IEnumerator.Current
		{
			[DebuggerHidden]
			get
			{
				return this.current;
			}
		}

		// The cleanup: state -1 first so a second Dispose does nothing, then the shared teardown.
		private void Cleanup()
		{
			this.state = -1;
			// Objects that were never spawned are still null here and are passed as such.
			AutoTest.ArmorStandSwapCleanup(this.player, this.testNames, this.inventory, this.takenOff, this.stashed, this.stones,
				this.standObject, this.bustObject, this.startPosition, this.wasGodMode, this.wasGhostMode);
		}

		[DebuggerHidden]
		public ArmorStandSwapRun(int initialState)
		{
			// MoveNext runs setup only when state is 0.
			this.state = initialState;
		}
	}
}
