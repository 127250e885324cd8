using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace CalvaTec.Tests
{
    // Part CalvaTec A's features (weapon sets to fire wear), through the hooks QoL attached at the
    // host's start, on the stand-in world and its other mods.
    [Collection("world")]
    public class CalvaTecATests
    {
        private static ItemDrop.ItemData Add(Player p, string item, int stack = 1)
        {
            return p.GetInventory().AddItem(item, stack, 1, 0, 0L, "", false, false);
        }

        // A key pressed for a frame and let go the next.
        private static void Press(params KeyCode[] keys)
        {
            ZInput.s_down.Add(keys[0]);
            ZInput.s_keys.UnionWith(keys);
            StubEngine.Frame(0.05f);
            ZInput.s_down.Clear();
            ZInput.s_keys.Clear();
            StubEngine.Frame(0.05f);
        }

        // A one-handed weapon brings the carried shield back (auto-shield); Shift+R stows the pair on
        // the back, a tap of R draws it, a tap puts it back; the game's save writes the pair into the
        // player's data and a relog finds it again.
        [Fact]
        public void WeaponSetsPickTapAutoShieldAndSave()
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData sword = Add(p, "SwordBronze"), shield = Add(p, "ShieldWood");
            try
            {
                p.EquipItem(shield);
                p.UnequipItem(shield);
                p.EquipItem(sword);
                Assert.Same(shield, p.LeftItem);
                Press(KeyCode.R, KeyCode.LeftShift);
                Assert.Same(sword, WeaponSets.BackRight);
                Assert.Same(shield, WeaponSets.BackLeft);
                Assert.Null(p.RightItem);
                Assert.Contains("Back weapons: $item_sword_bronze + $item_shield_wood - tap R to swap", p.m_messages);

                Press(KeyCode.R);
                Assert.Equal("draw", WeaponSets.LastTap);
                Assert.Same(sword, p.RightItem);
                Assert.Same(shield, p.LeftItem);
                Press(KeyCode.R);
                Assert.Equal("stow", WeaponSets.LastTap);
                Assert.Null(p.RightItem);
                Assert.Null(p.LeftItem);

                p.Save(new ZPackage());
                Assert.Equal("L=ShieldWood@" + shield.m_gridPos.x + "," + shield.m_gridPos.y + ";R=SwordBronze@" + sword.m_gridPos.x + "," + sword.m_gridPos.y,
                    p.m_customData[WeaponSets.DataBack]);
                WeaponSets.SetBack(null, null);
                WeaponSets.Owner = null;
                WeaponSets.Validate(p);
                Assert.Same(sword, WeaponSets.BackRight);
                Assert.Same(shield, WeaponSets.BackLeft);
                Assert.Same(shield, WeaponSets.LastShield);
            }
            finally
            {
                p.UnequipItem(sword); p.UnequipItem(shield);
                p.GetInventory().RemoveItem(sword); p.GetInventory().RemoveItem(shield);
                WeaponSets.Validate(p);
                p.m_customData.Clear();
            }
        }

        // The swap key: a release inside the hold time is a tap, holding past it is the vanilla
        // hide, no back pair is vanilla at once, and the pick key wins over a swap.
        [Fact]
        public void WeaponKeyTapHoldAndPick()
        {
            var s = new WeaponKeyState();
            Assert.Equal(WeaponKeyAct.None, WeaponSets.Step(s, true, true, false, true, 0f, 0.4f));
            Assert.Equal(WeaponKeyAct.Tap, WeaponSets.Step(s, false, false, false, true, 0.3f, 0.4f));
            Assert.Equal(WeaponKeyAct.None, WeaponSets.Step(s, true, true, false, true, 1f, 0.4f));
            Assert.Equal(WeaponKeyAct.Hold, WeaponSets.Step(s, false, true, false, true, 1.5f, 0.4f));
            Assert.Equal(WeaponKeyAct.None, WeaponSets.Step(s, false, false, false, true, 1.6f, 0.4f));
            Assert.Equal(WeaponKeyAct.Vanilla, WeaponSets.Step(s, true, true, false, false, 2f, 0.4f));
            Assert.Equal(WeaponKeyAct.Pick, WeaponSets.Step(s, true, true, true, true, 3f, 0.4f));
        }

        // Keys read "Left Shift + R"; an action the pack does not hold shows its shipped key.
        [Fact]
        public void KeyBindingsShowTheKeyOrTheShippedOne()
        {
            Assert.Equal("Left Shift + R", KeyBindings.Display(new BepInEx.Configuration.KeyboardShortcut(KeyCode.R, KeyCode.LeftShift)));
            Assert.Equal("1", KeyBindings.Display(new BepInEx.Configuration.KeyboardShortcut(KeyCode.Alpha1)));
            Assert.Equal("", KeyBindings.Display(BepInEx.Configuration.KeyboardShortcut.Empty));
            Assert.Equal("P", KeyBindings.Current("qss.quickstack", "P"));
        }

        // Settings > Controls gets the pack's rows: a key set there and kept with OK is the swap key
        // the controls page shows; Reset puts the shipped key in the row and Back drops it unsaved.
        [Fact]
        public void KeyBindingsPageRebindsTheSwapKey()
        {
            Settings settings = new GameObject("Settings").AddComponent<Settings>();
            try
            {
                settings.Initialize();
                Assert.Contains(settings.m_keys, k => k.m_keyName == "qol.weaponpick" && k.m_label.StartsWith("ZalneNex: "));
                settings.SetKeys("qol.weaponswap", "T");
                settings.Ok();
                Assert.DoesNotContain(settings.m_keys, k => k.m_keyName == "qol.weaponswap");
                Assert.Equal("T", KeyBindings.Current("qol.weaponswap", "R"));
                Assert.Equal("T", WeaponSetKeys.SwapName());

                settings.Initialize();
                settings.Reset();
                Assert.Equal("R", settings.m_keys.Find(k => k.m_keyName == "qol.weaponswap").m_keys);
                settings.Back();
                Assert.Empty(settings.m_keys);
                Assert.Equal("T", KeyBindings.Current("qol.weaponswap", "R"));
            }
            finally
            {
                settings.Initialize();
                settings.Reset();
                settings.Ok();
                Object.Destroy(settings.gameObject);
            }
            Assert.Equal("R", WeaponSetKeys.SwapName());
        }

        // Bosses take less and hit harder by their ladder step, never below the flat floor while it
        // is on: a 10 blunt hit costs Bonemass (step 3) 10 / 1.3 of its health, its hit costs a player 12.5;
        // generic damage is scaled once, as every other type.
        [Fact]
        public void BossLadderStepsAndFloor()
        {
            Assert.Equal(1, BossLadder.Step("Eikthyr"));
            Assert.Equal(3, BossLadder.Step("Bonemass"));
            Assert.Equal(8, BossLadder.Step("FrozenKing_Mk2"));
            Assert.Equal(0, BossLadder.Step("Troll"));
            Assert.Equal(1.3f, BossLadder.Health("Bonemass"), 4);
            Assert.Equal(1.25f, BossLadder.Health("Eikthyr"), 4);
            Assert.Equal(1.25f, BossLadder.Damage("Bonemass"), 4);
            Assert.Equal(1.4f, BossLadder.Damage("FrozenKing"), 4);
            try
            {
                BossLadder.TestFloor = 0;
                Assert.Equal(1.1f, BossLadder.Health("Eikthyr"), 4);
                BossLadder.TestLadder = 0;
                Assert.Equal(1.25f, BossLadder.Health("Fader"), 4);
            }
            finally { BossLadder.TestFloor = BossLadder.TestLadder = -1; }

            var bossGo = new GameObject("Bonemass");
            bossGo.AddComponent<ZNetView>();
            var boss = bossGo.AddComponent<Character>();
            boss.m_boss = true;
            float health = Player.m_localPlayer.m_health;
            try
            {
                boss.m_health = 100f;
                var hit = new HitData();
                hit.m_damage.m_blunt = 10f;
                boss.ApplyDamage(hit, false, false);
                Assert.Equal(100f - 10f / 1.3f, boss.m_health, 3);

                var onPlayer = new HitData();
                onPlayer.m_damage.m_blunt = 10f;
                onPlayer.SetAttacker(boss);
                Player.m_localPlayer.ApplyDamage(onPlayer, false, false);
                Assert.Equal(health - 12.5f, Player.m_localPlayer.m_health, 3);

                boss.m_health = 100f;
                var generic = new HitData();
                generic.m_damage.m_damage = 10f;
                boss.ApplyDamage(generic, false, false);
                Assert.Equal(100f - 10f / 1.3f, boss.m_health, 3);
                Player.m_localPlayer.m_health = health;
                var genericOnPlayer = new HitData();
                genericOnPlayer.m_damage.m_damage = 10f;
                genericOnPlayer.SetAttacker(boss);
                Player.m_localPlayer.ApplyDamage(genericOnPlayer, false, false);
                Assert.Equal(health - 12.5f, Player.m_localPlayer.m_health, 3);
            }
            finally
            {
                Player.m_localPlayer.m_health = health;
                Object.Destroy(boss.gameObject);
            }
        }

        // With the shipped rates a death costs combat skills 4 %, the listed non-combat ones 2 % and
        // the stamina ones 3 %; a player on the vanilla list loses the game's share everywhere.
        [Fact]
        public void DeathSkillLossByGroup()
        {
            var sk = new GameObject("skills").AddComponent<Skills>();
            sk.m_player = Player.m_localPlayer;
            PrireTo.Balance b = PrireTo.Balance.Current;
            float loss = b.DeathSkillLoss;
            try
            {
                foreach (Skills.SkillType t in new[] { Skills.SkillType.Swords, Skills.SkillType.Cooking, Skills.SkillType.Run }) sk.GetSkill(t).m_level = 50f;
                sk.OnDeath();
                Assert.Equal(48f, sk.GetSkill(Skills.SkillType.Swords).m_level, 3);
                Assert.Equal(49f, sk.GetSkill(Skills.SkillType.Cooking).m_level, 3);
                Assert.Equal(48.5f, sk.GetSkill(Skills.SkillType.Run).m_level, 3);
                Assert.Contains("$msg_skills_lowered", Player.m_localPlayer.m_messages);

                b.DeathSkillLossVanillaPlayers.Add(Player.m_localPlayer.GetPlayerID());
                sk.OnDeath();
                Assert.Equal(48f * 0.75f, sk.GetSkill(Skills.SkillType.Swords).m_level, 3);
                Assert.Equal(49f * 0.75f, sk.GetSkill(Skills.SkillType.Cooking).m_level, 3);

                // An overall share equal to the game's own still leaves the group rates in force.
                b.DeathSkillLossVanillaPlayers.Remove(Player.m_localPlayer.GetPlayerID());
                b.DeathSkillLoss = sk.m_DeathLowerFactor;
                sk.GetSkill(Skills.SkillType.Cooking).m_level = 50f;
                sk.OnDeath();
                Assert.Equal(49f, sk.GetSkill(Skills.SkillType.Cooking).m_level, 3);
            }
            finally
            {
                b.DeathSkillLoss = loss;
                b.DeathSkillLossVanillaPlayers.Remove(Player.m_localPlayer.GetPlayerID());
                Object.Destroy(sk.gameObject);
            }
        }

        private static List<KeyValuePair<GameObject, int>> Drops(CharacterDrop cd)
        {
            return cd.GenerateDropList();
        }

        // Common drops scale their amount by the star curve, rare drops their chance; a raider
        // takes the raid cut per star, a quest spawn does not; fixed items and trophies follow
        // their own rules.
        [Fact]
        public void DropRatesFollowTheStarCurve()
        {
            Assert.Equal(new[] { 1f, 1.5f, 2f, 3f, 4f }, System.Array.ConvertAll(new[] { 0, 1, 2, 3, 4 }, CharacterDrop_DropRates.CommonFactor));
            Assert.Equal(new[] { 0.5f, 0.75f, 1f, 1.5f, 2f }, System.Array.ConvertAll(new[] { 0, 1, 2, 3, 4 }, CharacterDrop_DropRates.RareFactor));
            Assert.Equal(2, CharacterDrop_DropRates.Stars(3));
            Assert.Equal(4, CharacterDrop_DropRates.Stars(9));
            Assert.Equal(0.7f, CharacterDrop_DropRates.RaidCut(2), 4);
            Assert.True(CharacterDrop_DropRates.IsFixed("MoldArmorBlack"));
            Assert.True(CharacterDrop_DropRates.IsRare(new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab("TrophyBoar"), m_chance = 0.9f }, 0.5f));

            var go = new GameObject("Boar");
            go.AddComponent<ZNetView>();
            Character c = go.AddComponent<Character>();
            MonsterAI ai = go.AddComponent<MonsterAI>();
            CharacterDrop cd = go.AddComponent<CharacterDrop>();
            cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab("RawMeat"), m_amountMin = 10, m_amountMax = 10, m_chance = 1f });
            Dictionary<string, string> sec = PrireTo.Balance.Current.Extra["drop_rates"];
            string cut = sec["raid_star_cut"];
            try
            {
                c.m_level = 3;
                Assert.Equal(20, Drops(cd)[0].Value);
                sec["raid_star_cut"] = "0.25";
                ai.SetEventCreature(true);
                Assert.True(CharacterDrop_RaidDrops.IsRaidNotQuest(go));
                Assert.Equal(10, Drops(cd)[0].Value);
                go.GetComponent<ZNetView>().GetZDO().Set(CharacterDrop_RaidDrops.QuestKey, true);
                Assert.False(CharacterDrop_RaidDrops.IsRaidNotQuest(go));
                Assert.Equal(20, Drops(cd)[0].Value);
            }
            finally
            {
                sec["raid_star_cut"] = cut;
                Object.Destroy(go);
            }
        }

        // Ctrl+right click takes the larger half (5 -> 3, 1 -> 1); while carrying, a right click puts
        // one down, and the right button no longer cancels the drag; switched off, both are the game's.
        [Fact]
        public void RightClickSplitTakesHalfAndPutsOneDown()
        {
            var guiGo = new GameObject("InventoryGui");
            InventoryGui gui = guiGo.AddComponent<InventoryGui>();
            InventoryGrid grid = guiGo.AddComponent<InventoryGrid>();
            var inv = new Inventory("test", null, 4, 2);
            grid.m_inventory = inv;
            bool was = PrireTo.Balance.Current.RightClickSplit;
            PrireTo.Balance.Current.RightClickSplit = true;
            ZInput.s_keys.Add(KeyCode.LeftControl);
            try
            {
                ItemDrop.ItemData wood = inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 5);
                ItemDrop.ItemData stone = inv.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 1);
                gui.OnRightClickItem(grid, stone, stone.m_gridPos);
                Assert.Equal(1, gui.m_dragAmount);
                Assert.Same(stone, gui.m_dragItem);
                gui.SetupDragItem(null, null, 1);
                gui.OnRightClickItem(grid, wood, wood.m_gridPos);
                Assert.Equal(3, gui.m_dragAmount);
                Assert.Same(wood, gui.m_dragItem);

                ZInput.s_keys.Clear();
                gui.OnRightClickItem(grid, null, new Vector2i(3, 1));
                Assert.Equal(1, inv.GetItemAt(3, 1).m_stack);
                Assert.Equal(4, wood.m_stack);
                Assert.Equal(2, gui.m_dragAmount);
                ZInput.s_mouse.Add(1);
                gui.UpdateItemDrag();
                Assert.Same(wood, gui.m_dragItem);

                PrireTo.Balance.Current.RightClickSplit = false;
                gui.OnRightClickItem(grid, null, new Vector2i(3, 0));
                Assert.Null(inv.GetItemAt(3, 0));
                gui.UpdateItemDrag();
                Assert.Null(gui.m_dragItem);
            }
            finally
            {
                PrireTo.Balance.Current.RightClickSplit = was;
                ZInput.s_keys.Clear();
                ZInput.s_mouse.Clear();
                Object.Destroy(gui.m_dragGo);
                Object.Destroy(guiGo);
            }
        }

        // Triangles sharing a corner position form one part, split vertices included; the board
        // underside runs along a board, across a gap and on past the ends.
        [Fact]
        public void GatePartsAndBoardUnderside()
        {
            var world = new List<Vector3>();
            var tris = new List<int>();
            // Two quads of two triangles each, their second triangle on copies of the corners.
            foreach (float x in new[] { 0f, 5f })
            {
                int o = world.Count;
                world.AddRange(new[] { new Vector3(x, 0, 0), new Vector3(x + 1, 0, 0), new Vector3(x + 1, 1, 0), new Vector3(x + 1, 1, 0), new Vector3(x, 1, 0), new Vector3(x, 0, 0) });
                tris.AddRange(new[] { o, o + 1, o + 2, o + 3, o + 4, o + 5 });
            }
            var parts = new List<List<int>>(GateGeo.Parts(world.ToArray(), tris.ToArray()));
            Assert.Equal(2, parts.Count);
            Assert.Equal(new List<int> { 0, 1 }, parts[0]);
            Assert.Equal(new List<int> { 2, 3 }, parts[1]);
            Bounds b = GateGeo.PartBounds(world.ToArray(), tris.ToArray(), parts[1]);
            Assert.Equal(new Vector3(5, 0, 0), b.min);
            Assert.Equal(new Vector3(6, 1, 0), b.max);

            var unders = new List<Vector4> { new Vector4(0, 2, 1, 3), new Vector4(2, 3, 3, 1) };
            Assert.Equal(2.5f, GateGeo.Curve(unders, 0.5f), 4);
            Assert.Equal(3f, GateGeo.Curve(unders, 1.5f), 4);
            Assert.Equal(2f, GateGeo.Curve(unders, 2.5f), 4);
            Assert.Equal(1f, GateGeo.Curve(unders, -1f), 4);
            Assert.Equal(-1f, GateGeo.Curve(unders, 4f), 4);
        }

        // AzuCraftyBoxes counts nothing from a chest whose YAML rule excludes the item's prefab, and
        // counts other chests as before.
        [Fact]
        public void CraftyBoxesHonourTheExclusion()
        {
            Assert.True(CraftyBoxExclude.Ready());
            var yaml = (System.Collections.IDictionary)CraftyBoxExclude.s_yaml.GetValue(null);
            yaml["FireController"] = new Dictionary<string, List<string>> { { "exclude", new List<string> { "Wood" } } };
            var lk = new GameObject("FireController").AddComponent<Container>();
            var chest = new GameObject("piece_chest_wood").AddComponent<Container>();
            try
            {
                lk.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
                chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 5);
                Assert.False(CraftyBoxExclude.Allowed(System.Activator.CreateInstance(CraftyBoxExclude.VanillaType, new object[] { lk }), "$item_wood"));
                Assert.True(CraftyBoxExclude.Allowed(System.Activator.CreateInstance(CraftyBoxExclude.VanillaType, new object[] { lk }), "$item_stone"));
                Assert.True(CraftyBoxExclude.Allowed(System.Activator.CreateInstance(CraftyBoxExclude.VanillaType, new object[] { chest }), "$item_wood"));
            }
            finally
            {
                yaml.Remove("FireController");
                Object.Destroy(lk.gameObject); Object.Destroy(chest.gameObject);
            }
        }

        // FineWood's Heavy Gate gets a regular-wood twin at the world's start: FineWood becomes Wood
        // in the cost, the rest stays, health 1000 on Wood support; FineWood's own gate is untouched.
        // On the Hammer it follows the grand FineWood gate, which follows FineWood's gate.
        [Fact]
        public void HeavyGateWoodFromFineWoodsGate()
        {
            GameObject wood = ZNetScene.instance.GetPrefab("BFP_HeavyGate_wood_dh");
            Assert.NotNull(wood);
            var cost = new List<string>();
            foreach (Piece.Requirement r in wood.GetComponent<Piece>().m_resources) cost.Add(r.m_resItem.name + " " + r.m_amount);
            Assert.Equal(new[] { "Wood 16", "Bronze 6", "BronzeNails 10" }, cost);
            Assert.Equal(1000f, wood.GetComponent<WearNTear>().m_health);
            Assert.Equal(WearNTear.MaterialType.Wood, wood.GetComponent<WearNTear>().m_materialType);
            Assert.Equal("Heavy Wood Gate", wood.GetComponentInChildren<Door>(true).m_name);
            GameObject fine = ZNetScene.instance.GetPrefab("BFP_HeavyGate");
            Assert.Equal("FineWood", fine.GetComponent<Piece>().m_resources[0].m_resItem.name);
            List<GameObject> hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            Assert.Equal(GrandGates.FineName, hammer[hammer.IndexOf(fine) + 1].name);
            Assert.Equal(hammer.IndexOf(fine) + 2, hammer.IndexOf(wood));
        }

        // The grand gates are the heavy gates at 1.5 times the size, costing 2.25 times as much
        // (rounded up): Bronze 6 -> 14.
        [Fact]
        public void GrandGatesScaleTheHeavyGates()
        {
            foreach (string name in new[] { GrandGates.FineName, GrandGates.WoodName })
            {
                GameObject grand = ZNetScene.instance.GetPrefab(name);
                Assert.NotNull(grand);
                Assert.Equal(Vector3.one * 1.5f, grand.transform.localScale);
                var cost = new Dictionary<string, int>();
                foreach (Piece.Requirement r in grand.GetComponent<Piece>().m_resources) cost[r.m_resItem.name] = r.m_amount;
                Assert.Equal(14, cost["Bronze"]);
                Assert.Equal(23, cost["BronzeNails"]);
                Assert.Equal(36, cost[name == GrandGates.FineName ? "FineWood" : "Wood"]);
            }
        }

        // From Balrond's 3 m fence and 2 m gate: a 2 m fence (Wood 1, health 200) after the 1 m one,
        // and a 3 m gate (Wood 6 and 3 nails, health 600) whose door takes the new name.
        [Fact]
        public void FenceSizesByTheMetre()
        {
            GameObject fence = ZNetScene.instance.GetPrefab("wood_plot_2m_dh"), gate = ZNetScene.instance.GetPrefab("wood_plot_gate_3m_dh");
            Assert.Equal(new[] { "Wood 1" }, Cost(fence));
            Assert.Equal(200f, fence.GetComponent<WearNTear>().m_health);
            Assert.Equal(new[] { "Wood 6", "BronzeNails 3" }, Cost(gate));
            Assert.Equal(600f, gate.GetComponent<WearNTear>().m_health);
            Assert.Equal("Plot Fence Gate 3m", gate.GetComponentInChildren<Door>(true).m_name);
            Assert.Equal(2f, FenceSizes.SnapSpan(fence, out float mid, out int snaps), 3);
            List<GameObject> hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            Assert.Equal(hammer.IndexOf(ZNetScene.instance.GetPrefab("wood_plot_1m_bal")) + 1, hammer.IndexOf(fence));
        }

        private static List<string> Cost(GameObject piece)
        {
            var cost = new List<string>();
            foreach (Piece.Requirement r in piece.GetComponent<Piece>().m_resources) cost.Add(r.m_resItem.name + " " + r.m_amount);
            return cost;
        }

        // The explore radius grows with height (base 165.3 at sea, 413.3 at 400 m: 289.3 at 215 m)
        // and shrinks at night (x0.7); the minimap zooms in twice as close.
        [Fact]
        public void MapRevealByHeightAndNightAndZoomCloser()
        {
            Minimap world = Minimap.instance;
            Minimap mm = new GameObject("Minimap").AddComponent<Minimap>();
            MapReveal.TestOn = true;
            MapReveal.TestY = 215f;
            try
            {
                StubEngine.Frame();
                Assert.Equal(289.3f, mm.m_exploreRadius, 1);
                MapReveal.TestNight = true;
                StubEngine.Frame();
                Assert.Equal(202.5f, mm.m_exploreRadius, 1);
                float min = mm.m_minZoom;
                Minimap_UpdateMap_ZoomCloser.Original = -1f;
                mm.UpdateMap(Player.m_localPlayer, 0f, false);
                mm.UpdateMap(Player.m_localPlayer, 0f, false);
                Assert.Equal(min / 2f, mm.m_minZoom, 5);
            }
            finally
            {
                MapReveal.TestOn = MapReveal.TestNight = false;
                Object.Destroy(mm.gameObject);
                Minimap.instance = world;
            }
        }

        // From the world's start a modded gate whose Door sits on a child has the Doors tab tag;
        // switched off, the tag goes again; on again, it comes back.
        [Fact]
        public void DoorCategoryTagsDoorPieces()
        {
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Piece gate = ZNetScene.instance.GetPrefab("BFP_HeavyGate").GetComponent<Piece>();
            Piece wall = ZNetScene.instance.GetPrefab("woodwall").GetComponent<Piece>();
            try
            {
                Assert.Equal(Piece.UsageTagFlags.Door, gate.m_usage & Piece.UsageTagFlags.Door);
                Assert.Equal((Piece.UsageTagFlags)0, wall.m_usage & Piece.UsageTagFlags.Door);
                DoorCategory.ApplyTable(hammer, false);
                Assert.Equal((Piece.UsageTagFlags)0, gate.m_usage & Piece.UsageTagFlags.Door);
            }
            finally { DoorCategory.ApplyTable(hammer, true); }
            Assert.Equal(Piece.UsageTagFlags.Door, gate.m_usage & Piece.UsageTagFlags.Door);
        }

        // The game's 2 m beams as they stand: a look, a box collider and a snap point at each end.
        private static GameObject VanillaBeam(string name, float rise)
        {
            var go = new GameObject(name);
            go.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 2 } };
            go.AddComponent<WearNTear>().m_health = 200f;
            new GameObject("model").transform.SetParent(go.transform, false);
            var col = new GameObject("collider");
            col.transform.SetParent(go.transform, false);
            col.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(rise, 1f) * Mathf.Rad2Deg);
            col.AddComponent<BoxCollider>().size = new Vector3(2f * Mathf.Sqrt(1f + rise * rise), 0.2f, 0.2f);
            foreach (float x in new[] { -1f, 1f })
            {
                var snap = new GameObject("_snappoint") { tag = "snappoint" };
                snap.transform.SetParent(go.transform, false);
                snap.transform.localPosition = new Vector3(x, x * rise, 0f);
            }
            go.SetActive(false);
            ZNetScene.instance.m_prefabs.Add(go);
            ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
            ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(go);
            return go;
        }

        // From the game's 45 degree beam: a 67 degree beam of run 1 and rise 2 (length sqrt 5), its
        // ends at (-0.5, 0) and (0.5, 2), costing and lasting by the metre of the 26 degree beam,
        // right after the 1 m 45 degree beam on the Hammer.
        [Fact]
        public void Beam67FromTheGamesBeams()
        {
            if (QualityOfLifePlugin.Log == null) QualityOfLifePlugin.Log = BepInEx.Logging.Logger.CreateLogSource("Quality of Life");
            if (ZNetScene.instance.GetPrefab("wood_beam_45") == null) { VanillaBeam("wood_beam_45", 1f); VanillaBeam("wood_beam_26", 0.5f); }
            Beam67.Register(ZNetScene.instance);
            GameObject beam = ZNetScene.instance.GetPrefab(Beam67.Name);
            Assert.True(Beam67.Ends(beam, out Vector3 bottom, out Vector3 top));
            Assert.True((bottom - new Vector3(-0.5f, 0f, 0f)).magnitude < 1e-3f && (top - new Vector3(0.5f, 2f, 0f)).magnitude < 1e-3f, bottom + " " + top);
            Assert.Equal(Mathf.Sqrt(5f), Beam67.Length, 4);
            Assert.Equal(new[] { "Wood 2" }, Cost(beam));
            Assert.Equal(200f, beam.GetComponent<WearNTear>().m_health);
            List<GameObject> hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            Assert.Equal(hammer.IndexOf(ZNetScene.instance.GetPrefab(Beam67.Name45)) + 1, hammer.IndexOf(beam));
        }

        // no_skill_drain_minutes 12: SoftDeath lasts 720 s and so does the death cooldown; 0 gives
        // the game's own values back.
        [Fact]
        public void NoSkillDrainMinutes()
        {
            if (QualityOfLifePlugin.Log == null) QualityOfLifePlugin.Log = BepInEx.Logging.Logger.CreateLogSource("Quality of Life");
            PrireTo.Balance b = PrireTo.Balance.Current;
            float was = b.NoSkillDrainMinutes;
            StatusEffect se = ObjectDB.instance.GetStatusEffect("SoftDeath".GetStableHashCode());
            Player p = Player.m_localPlayer;
            b.NoSkillDrainMinutes = 0f;
            NoSkillDrain.ApplyAll();
            float ttl = se.m_ttl, cooldown = p.m_hardDeathCooldown;
            try
            {
                b.NoSkillDrainMinutes = 12f;
                NoSkillDrain.ApplyAll();
                Assert.Equal(720f, se.m_ttl);
                Assert.Equal(720f, p.m_hardDeathCooldown);
                b.NoSkillDrainMinutes = 0f;
                NoSkillDrain.ApplyAll();
                Assert.Equal(ttl, se.m_ttl);
                Assert.Equal(cooldown, p.m_hardDeathCooldown);
            }
            finally
            {
                b.NoSkillDrainMinutes = was;
                NoSkillDrain.ApplyAll();
            }
        }

        // A fire's self-wearing hit on a player spares the fire (its wear restored after the hit); on
        // a boar only when characters are spared too; never with vanilla.
        [Fact]
        public void FireWearSparesPlayers()
        {
            var fire = new GameObject("fire_pit");
            fire.AddComponent<Fireplace>();
            WearNTear wear = fire.AddComponent<WearNTear>();
            var aoeGo = new GameObject("aoe");
            aoeGo.transform.SetParent(fire.transform, false);
            Aoe aoe = aoeGo.AddComponent<Aoe>();
            aoe.m_damageSelf = 1f;
            var boar = new GameObject("Boar");
            boar.AddComponent<Character>();
            Collider boarCol = boar.AddComponent<CapsuleCollider>();
            Collider me = Player.m_localPlayer.gameObject.AddComponent<CapsuleCollider>();
            int spared = FireWear.SparedHits;
            try
            {
                Assert.True(aoe.OnHit(me, Vector3.zero));
                Assert.Equal(spared + 1, FireWear.SparedHits);
                Assert.Equal(1f, aoe.m_damageSelf);
                Assert.Equal(1f, wear.GetHealthPercentage());
                Assert.True(aoe.OnHit(boarCol, Vector3.zero));
                Assert.Equal(spared + 1, FireWear.SparedHits);
                Assert.Equal(wear.m_health - 1f, wear.m_healthNow);
                Assert.True(FireWear.ShouldSpare(aoe, me, out Character hit) && hit == Player.m_localPlayer);
                Assert.False(FireWear.ShouldSpare(aoe, boarCol, out hit));
                FireWear.ForceSpare = "characters";
                Assert.True(FireWear.ShouldSpare(aoe, boarCol, out hit));
                FireWear.ForceSpare = "vanilla";
                Assert.False(FireWear.ShouldSpare(aoe, me, out hit));
            }
            finally
            {
                FireWear.ForceSpare = null;
                Object.Destroy(me);
                Object.Destroy(fire); Object.Destroy(boar);
            }
        }

        private static Pickable Mushroom(Vector3 at)
        {
            var go = new GameObject("Pickable_Mushroom");
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            go.AddComponent<SphereCollider>().radius = 0.05f;
            Pickable pk = go.AddComponent<Pickable>();
            pk.m_itemPrefab = ObjectDB.instance.GetItemPrefab("Raspberry");
            return pk;
        }

        // A hand pick also picks the same kind within harvest_radius_m (1.125): one 1.08 m away is
        // picked, one 1.2 m away is not.
        [Fact]
        public void HarvestRadiusPicksTheNearOnes()
        {
            Vector3 o = new Vector3(500f, 0f, 500f);
            Pickable trigger = Mushroom(o), near = Mushroom(o + new Vector3(1.08f, 0f, 0f)), far = Mushroom(o + new Vector3(0f, 0f, 1.2f));
            try
            {
                Assert.Equal(1.125f, PrireTo.Balance.Current.HarvestRadiusMeters);
                Player.m_localPlayer.Interact(trigger.gameObject, false, false);
                Assert.True(trigger.GetPicked());
                Assert.True(near.GetPicked());
                Assert.False(far.GetPicked());
            }
            finally { foreach (Pickable pk in new[] { trigger, near, far }) Object.Destroy(pk.gameObject); }
        }

        // A built chest takes a name through its "SetName" call (at most 32 characters) and shows it
        // in place of its label; inside someone else's ward the name is refused.
        [Fact]
        public void ChestNamesRenameAndHover()
        {
            var go = new GameObject("piece_chest_wood");
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>();
            Container chest = go.AddComponent<Container>();
            chest.m_name = "$piece_chestwood";
            PrivateArea ward = null;
            try
            {
                go.GetComponent<ZNetView>().InvokeRPC("SetName", "Ore");
                Assert.StartsWith("Ore", chest.GetHoverText());
                go.GetComponent<ZNetView>().InvokeRPC("SetName", new string('x', 40));
                Assert.Equal(32, go.GetComponent<ZNetView>().GetZDO().GetString(ChestNames.Key, "").Length);

                ward = new GameObject("guard_stone").AddComponent<PrivateArea>();
                go.GetComponent<ZNetView>().InvokeRPC("SetName", "Mine");
                Assert.Equal(new string('x', 32), go.GetComponent<ZNetView>().GetZDO().GetString(ChestNames.Key, ""));
            }
            finally
            {
                if (ward != null) Object.DestroyImmediate(ward.gameObject);
                Object.Destroy(go);
            }
        }

        // ward_locks_doors = false: inside someone else's ward a door still opens, the ward check
        // lifted for the call only; with the setting true the ward locks it again.
        [Fact]
        public void WardsDoNotLockDoors()
        {
            var go = new GameObject("wood_door");
            go.AddComponent<ZNetView>();
            Door door = go.AddComponent<Door>();
            PrivateArea ward = new GameObject("guard_stone").AddComponent<PrivateArea>();
            PrireTo.Balance b = PrireTo.Balance.Current;
            try
            {
                Assert.False(b.WardLocksDoors);
                Assert.True(door.Interact(Player.m_localPlayer, false, false));
                Assert.True(door.m_checkGuardStone);
                Assert.Equal(1, go.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0));
                Assert.DoesNotContain("$piece_noaccess", door.GetHoverText());
                b.WardLocksDoors = true;
                door.Interact(Player.m_localPlayer, false, false);
                Assert.Equal(1, go.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0));
                Assert.Contains("$piece_noaccess", door.GetHoverText());
            }
            finally
            {
                b.WardLocksDoors = false;
                Object.DestroyImmediate(ward.gameObject);
                Object.Destroy(go);
            }
        }

        // The compendium's list gets the "ZalneNex: Controls" page with the swap key, once however
        // often the list is rebuilt.
        [Fact]
        public void ControlsPageJoinsTheCompendiumOnce()
        {
            TextsDialog dialog = new GameObject("TextsDialog").AddComponent<TextsDialog>();
            try
            {
                dialog.UpdateTextsList();
                dialog.UpdateTextsList();
                Assert.Single(dialog.m_texts);
                Assert.Equal(ControlsPage.Topic, dialog.m_texts[0].m_topic);
                Assert.Contains("<b>tap R</b>", dialog.m_texts[0].m_text);
            }
            finally { Object.Destroy(dialog.gameObject); }
        }

        // taming_time and breeding_limit replace a new creature's values; 0 keeps them.
        [Fact]
        public void TamingTimeAndBreedingLimit()
        {
            PrireTo.Balance b = PrireTo.Balance.Current;
            float taming = b.TamingTime;
            int limit = b.BreedingLimit;
            var go = new GameObject("Boar");
            try
            {
                b.TamingTime = 1200f; b.BreedingLimit = 8;
                Assert.Equal(1200f, go.AddComponent<Tameable>().m_tamingTime);
                Assert.Equal(8, go.AddComponent<Procreation>().m_maxCreatures);
                b.TamingTime = 0f; b.BreedingLimit = 0;
                Assert.Equal(1800f, go.AddComponent<Tameable>().m_tamingTime);
                Assert.Equal(4, go.AddComponent<Procreation>().m_maxCreatures);
            }
            finally
            {
                b.TamingTime = taming; b.BreedingLimit = limit;
                Object.Destroy(go);
            }
        }
    }
}
