using System;
using System.Collections.Generic;
using System.Linq;
using DorveDex;
using GarnoTia;
using IxteVel;
using ObriRen;
using TelveTra;
using UnityEngine;
using Xunit;

namespace CalvaTec.Tests
{
    [Collection("world")]
    public class DrinksTests
    {
        // One frame of the world: the game camera and the player run the attached drunk hooks.
        private static void Frame(float dt)
        {
            StubEngine.Frame(dt);
        }

        private static bool Drink(Player p, string item)
        {
            ItemDrop.ItemData d = p.GetInventory().AddItem(item, 1, 1, 0, 0L, "", false, false);
            return d != null && p.ConsumeItem(p.GetInventory(), d, false);
        }

        // Odin's Kingdom's ale (another mod's item) stands in the database while the test runs; a long ttl gives many sounds.
        [Fact]
        public void KingdomAleSoundsEverySixToFifteenSecondsNeverFourAlikeAndPukesOnceAtTheEnd()
        {
            var holder = new GameObject("odin");
            holder.SetActive(false);
            GameObject ale = new GameObject("GB_Kingdom_Ale");
            ale.transform.SetParent(holder.transform, false);
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = "SE_Kingdom_Ale";
            se.m_ttl = 600f;
            se.m_category = FunDrinks.Category;
            ItemDrop drop = ale.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "Kingdom Ale";
            drop.m_itemData.m_shared.m_consumeStatusEffect = se;
            ObjectDB.instance.m_items.Add(ale);
            Player p = Player.m_localPlayer;
            try
            {
                DrunkLook.SetAleTestOverride(0);
                Assert.Equal(0, DrunkLook.AleHash());
                DrunkLook.SetAleTestOverride(1);
                DrunkLook.ResetCounters();
                Assert.True(Drink(p, "GB_Kingdom_Ale"));
                Assert.Equal(DrinkLook.Ale, DrunkLook.Active);

                var sounds = new List<KeyValuePair<float, bool>>();
                float start = Time.time;
                int seen = 0;
                bool heatSeen = false;
                while (p.GetSEMan().HaveStatusEffect(se.NameHash()) && Time.time - start < 620f)
                {
                    Frame(0.1f);
                    heatSeen |= DrunkLook.HeatScreenValue(out bool on) > 0f && on;
                    if (DrunkLook.Burps + DrunkLook.Hiccups > seen)
                    {
                        seen++;
                        sounds.Add(new KeyValuePair<float, bool>(Time.time - start, DrunkLook.Hiccups > sounds.Count(s => s.Value)));
                    }
                }
                Frame(0.1f);
                Assert.True(DrunkLook.SwayFrames > 0 && DrunkLook.BlurFrames > 0 && heatSeen && DrunkLook.DofSaved == false);
                Assert.InRange(sounds.Count, 600 / 15, 600 / 6);
                float last = 0f;
                int run = 0;
                for (int i = 0; i < sounds.Count; i++)
                {
                    Assert.InRange(sounds[i].Key - last, 6f - 0.01f, 15f + 0.2f);
                    last = sounds[i].Key;
                    run = i > 0 && sounds[i].Value == sounds[i - 1].Value ? run + 1 : 1;
                    Assert.True(run <= 3, "four of a kind in a row at " + i);
                }
                Assert.Contains(sounds, s => s.Value);
                Assert.Contains(sounds, s => !s.Value);

                // The end: every look given back and exactly one puke, which stays one.
                Assert.Equal(DrinkLook.None, DrunkLook.Active);
                Assert.Equal(1, DrunkLook.Pukes);
                Assert.True(DrunkLook.LastRoll == 0f && !DrunkLook.HeatTouched && !DrunkLook.PostSaved);
                Assert.False(GameCamera.instance.m_heatDistortImageEffect.enabled);
                for (int i = 0; i < 30; i++) { Frame(0.1f); }
                Assert.Equal(1, DrunkLook.Pukes);
            }
            finally
            {
                DrunkLook.SetAleTestOverride(-1);
                ObjectDB.instance.m_items.Remove(ale);
                UnityEngine.Object.Destroy(holder);
            }
        }

        // The fun drinks, registered as the game's ObjectDB wakes, are made from the meads, brewed at the Mead ketill and
        // fermented in the Fermenter;
        // Moonshine's look tints the view and leaves footprints, with no light and no harm, and is given back.
        [Fact]
        public void FunDrinksRegisterAndMoonshineLooksThenRestores()
        {
            FunDrinks.SetTestOverride(1);
            Player p = Player.m_localPlayer;
            try
            {
                foreach (DrinkDef d in FunDrinks.Drinks)
                {
                    Assert.NotNull(ObjectDB.instance.GetItemPrefab(d.BaseName));
                    Assert.Equal(0f, ObjectDB.instance.GetItemPrefab(d.DrinkName).GetComponent<ItemDrop>().m_itemData.m_shared.m_food);
                    StatusEffect dse = ObjectDB.instance.GetStatusEffect(d.Se.NameHash());
                    Assert.True(dse.m_ttl == 120f && dse.m_category == "zalnenex_drunk");
                    Assert.True(d.Recipe.m_enabled && d.Recipe.m_craftingStation.m_name == "$piece_MeadCauldron");
                }
                Fermenter fer = ZNetScene.instance.GetPrefab("fermenter").GetComponent<Fermenter>();
                foreach (DrinkDef d in FunDrinks.Drinks)
                {
                    Assert.Equal(6, fer.m_conversion.Single(c => c.m_from.name == d.BaseName).m_producedItems);
                }
                Assert.Contains("GB_Kingdom_Ale_Keg not found", FunDrinks.KegNote);

                bool vignetteWas = CameraEffects.instance.m_postProcessing.profile.vignette.enabled;
                DrunkLook.ResetCounters();
                Assert.True(Drink(p, "ZalneNex_Moonshine"));
                Vector3 from = p.transform.position;
                for (int i = 0; i < 100; i++)
                {
                    p.transform.position = from + Vector3.forward * (i * 0.05f);
                    Frame(0.1f);
                }
                Assert.Equal(DrinkLook.Moonshine, DrunkLook.Active);
                Assert.True(DrunkLook.VignetteFrames > 0 && CameraEffects.instance.m_postProcessing.profile.vignette.enabled);
                Assert.True(DrunkLook.Footprints >= 4 && DrunkLook.LiveCount > 0);
                Assert.Equal(0, DrunkLook.LiveLightsOn() + DrunkLook.LiveHarmful());
                Assert.False(p.CanConsumeItem(ObjectDB.instance.GetItemPrefab("ZalneNex_WraithGin").GetComponent<ItemDrop>().m_itemData));

                for (int i = 0; i < 1150; i++) { Frame(0.1f); }
                Assert.Equal(DrinkLook.None, DrunkLook.Active);
                Assert.True(DrunkLook.LiveCount == 0 && !DrunkLook.PostSaved && DrunkLook.Pukes == 0);
                Assert.Equal(vignetteWas, CameraEffects.instance.m_postProcessing.profile.vignette.enabled);
                p.transform.position = from;
            }
            finally
            {
                FunDrinks.SetTestOverride(-1);
            }
        }

        // Pets through a portal: a stone portal takes every tame, stone_only never goes through a wood one,
        // the wood list goes, and others go by body size against the wolf's.
        [Fact]
        public void PetFitsPortalByListThenBodySize()
        {
            GameObject Body(float radius, float height, bool capsule)
            {
                var go = new GameObject("pet");
                if (capsule)
                {
                    var c = go.AddComponent<CapsuleCollider>();
                    c.radius = radius;
                    c.height = height;
                    c.direction = 2;
                }
                return go;
            }

            GameObject lox = ZNetScene.instance.GetPrefab("Lox"), wolf = ZNetScene.instance.GetPrefab("Wolf");
            GameObject small = Body(0.4f, 1.5f, true), big = Body(0.8f, 2f, true), none = Body(0f, 0f, false);
            try
            {
                Assert.True(PetPortals.Fits("Lox", lox, true, out _));
                Assert.False(PetPortals.Fits("Lox", lox, false, out string why));
                Assert.Equal("stone_only list", why);
                Assert.True(PetPortals.Fits("Wolf", wolf, false, out _));
                Assert.True(PetPortals.Fits("Fox", small, false, out _));
                Assert.False(PetPortals.Fits("Bear", big, false, out why));
                Assert.Contains("x a wolf", why);
                Assert.False(PetPortals.Fits("Ghost", none, false, out _));
            }
            finally
            {
                foreach (GameObject go in new[] { small, big, none }) { UnityEngine.Object.Destroy(go); }
            }
        }
        // A listed player on a ship in a storm: the camera rolls 0.4 of the hull's roll, at most 3 degrees, after a
        // 1.5 s fade; off the list it fades back to level. The game camera's LateUpdate runs it (attached postfix).
        [Fact]
        public void StormCameraRollsWithTheHullCappedAndFades()
        {
            StormCamera.TestListed = 1;
            StormCamera.TestStorm = 1;
            StormCamera.TestOnShip = 1;
            try
            {
                foreach (float roll in new[] { 5f, 10f })
                {
                    StormCamera.TestShipRoll = roll;
                    StormCamera.ForceEvaluate();
                    for (int i = 0; i < 40; i++) { StubEngine.Frame(0.05f); }
                    Assert.InRange(StormCamera.LastRoll, Mathf.Min(roll * 0.4f, 3f) - 0.001f, Mathf.Min(roll * 0.4f, 3f) + 0.001f);
                    Assert.True(StormCamera.RollApplied);
                }
                StubEngine.Frame(0.05f);
                Assert.InRange(StormCamera.RollAngleWritten, 2.95f, 3.05f);
                StormCamera.TestListed = 0;
                StormCamera.ForceEvaluate();
                for (int i = 0; i < 40; i++) { StubEngine.Frame(0.05f); }
                Assert.Equal(0f, StormCamera.Blend);
                Assert.False(StormCamera.RollApplied);
            }
            finally
            {
                StormCamera.TestListed = StormCamera.TestStorm = StormCamera.TestOnShip = -1;
                StormCamera.TestShipRoll = float.NaN;
                StormCamera.ForceEvaluate();
                StubEngine.Frame(0.05f);
            }
        }

        // Ship speed follows the wind: the sail force is scaled by (target / vanilla speed) to the force law, and the
        // heel lever is divided by the same factor around the ship's step and put back after it (the game's step).
        [Fact]
        public void ShipWindScalesSailForceAndKeepsTheHeel()
        {
            var c = new ShipWind.Cfg { Enabled = true, RefWind = 0.5f, Power = 1f, Min = 0.3f, Max = 1.5f };
            float power = ShipWind.ForcePower();
            Assert.Equal(Mathf.Pow(1.5f / Mathf.Sqrt(1f / 0.625f), power), ShipWind.ForceFactor(1f, c), 3);
            Assert.Equal(1f, ShipWind.ForceFactor(0.5f, c), 3);
            Assert.Equal(Mathf.Pow(0.3f / ShipWind.VanillaSpeed(0f, 0.5f), power), ShipWind.ForceFactor(0f, c), 3);
            ShipWind.TestEnabled = 0;
            Assert.Equal(1f, ShipWind.ForceFactor(1f, c));
            ShipWind.TestEnabled = 1;

            var go = new GameObject("Karve");
            go.AddComponent<ZNetView>();
            Rigidbody body = go.AddComponent<Rigidbody>();
            Ship ship = go.AddComponent<Ship>();
            // Crewed, so that the storm does not drift it as an empty ship.
            ship.m_players.Add(Player.m_localPlayer);
            // One step of the game's sail from rest, with the wind rule off or on.
            Vector3 Step(int on)
            {
                ShipWind.TestEnabled = on;
                ship.m_sailForce = ship.m_windChangeVelocity = body.linearVelocity = Vector3.zero;
                ship.CustomFixedUpdate(0.02f);
                return body.linearVelocity;
            }
            float wind = EnvMan.instance.m_windIntensity;
            try
            {
                EnvMan.instance.m_windIntensity = 1f;
                ship.m_speed = Ship.Speed.Full;
                ship.m_sailForceOffset = 2f;
                float f = ShipWind.ForceFactor(1f, ShipWind.Get());
                Assert.Equal(f, Step(1).magnitude / Step(0).magnitude, 3);
                ShipWind.TestEnabled = 1;
                Assert.Equal(2f, ship.m_sailForceOffset);
                var h = default(ShipWind.Heel);
                ShipWind.HeelApply(ship, ref h);
                Assert.True(h.Applied);
                Assert.Equal(2f / f, ship.m_sailForceOffset, 4);
                ShipWind.HeelRestore(ship, ref h);
                Assert.Equal(2f, ship.m_sailForceOffset);
                ShipWind.HeelApply(ship, ref h);
                ship.m_sailForceOffset = 3f;
                ShipWind.HeelRestore(ship, ref h);
                Assert.Equal(3f * f, ship.m_sailForceOffset, 4);
                ship.m_speed = Ship.Speed.Slow;
                ShipWind.HeelApply(ship, ref h);
                Assert.False(h.Applied);
            }
            finally
            {
                ShipWind.TestEnabled = -1;
                EnvMan.instance.m_windIntensity = wind;
                UnityEngine.Object.Destroy(go);
            }
        }

        // Giant Mead (registered at the start, run by the player's Update): the body eases to 4x in about a second and shares it through the ZDO, walks at 2/3 speed,
        // refuses Tiny Mead while it runs, has no room under a low roof, and goes back to size 1 when it ends.
        [Fact]
        public void GiantMeadGrowsSlowsAndShrinksBack()
        {
            Player p = Player.m_localPlayer;
            MeadDef giant = DorveDex.SizeMeads.ByKind(1), tiny = DorveDex.SizeMeads.ByKind(2);
            var roof = new GameObject("roof");
            try
            {
                // What earlier tests destroyed leaves the room at the end of a frame.
                StubEngine.Frame();
                Assert.True(Drink(p, giant.DrinkName));
                for (int i = 0; i < 30; i++) { StubEngine.Frame(0.05f); }
                Assert.Equal(4f, p.transform.localScale.y);
                Assert.Equal(4f, p.GetComponent<ZNetView>().GetZDO().GetFloat(DorveDex.SizeMeads.ScaleKey, 1f));
                float speed = 10f;
                p.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
                Assert.Equal(6.667f, speed, 3);
                Assert.False(p.CanConsumeItem(ObjectDB.instance.GetItemPrefab(tiny.DrinkName).GetComponent<ItemDrop>().m_itemData));

                Assert.True(DorveDex.SizeMeads.Room(p, 4f, out _));
                roof.transform.position = p.transform.position + Vector3.up * 4f;
                roof.AddComponent<BoxCollider>().size = new Vector3(4f, 0.5f, 4f);
                Assert.False(DorveDex.SizeMeads.Room(p, 4f, out string what));
                Assert.Equal("roof", what);
                Assert.True(DorveDex.SizeMeads.Room(p, 1f, out _));

                p.GetSEMan().RemoveStatusEffect(giant.Se.NameHash(), true);
                for (int i = 0; i < 30; i++) { StubEngine.Frame(0.05f); }
                Assert.Equal(1f, p.transform.localScale.y);
            }
            finally
            {
                p.GetSEMan().RemoveStatusEffect(giant.Se.NameHash(), true);
                p.transform.localScale = Vector3.one;
                UnityEngine.Object.Destroy(roof);
            }
        }

        // Vanilla recipes: the costs captured before other mods load are forced back while the switch is on, a
        // later mod's recipe for a vanilla item leaves the list, and switching off gives the live state back.
        [Fact]
        public void VanillaRecipesForceCapturedCostsAndGiveThemBack()
        {
            Piece wall = ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>();
            Recipe modded = ScriptableObject.CreateInstance<Recipe>();
            modded.m_item = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
            try
            {
                // On since the world woke (the built-in balance): off first, so switching on saves the live state below.
                GarnoTia.VanillaRecipes.SetTestOverride(0);
                wall.m_resources[0].m_amount = 5;
                ObjectDB.instance.m_recipes.Add(modded);
                GarnoTia.VanillaRecipes.SetTestOverride(1);
                Assert.Equal(2, wall.m_resources[0].m_amount);
                Assert.DoesNotContain(modded, ObjectDB.instance.m_recipes);
                Assert.True(GarnoTia.VanillaRecipes.SkipZalneNexCost("wood_wall"));
                // A later change is forced back by the game's own piece-list and recipe-list updates.
                wall.m_resources[0].m_amount = 5;
                ObjectDB.instance.m_recipes.Add(modded);
                var table = new GameObject("table").AddComponent<PieceTable>();
                table.m_pieces.Add(wall.gameObject);
                table.UpdateAvailable(new HashSet<string>(), Player.m_localPlayer, false, true);
                UnityEngine.Object.Destroy(table.gameObject);
                Assert.Equal(2, wall.m_resources[0].m_amount);
                var args = new object[] { new List<Recipe>() };
                typeof(Player).GetMethod("GetAvailableRecipes", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(Player.m_localPlayer, args);
                Assert.DoesNotContain(modded, (List<Recipe>)args[0]);

                GarnoTia.VanillaRecipes.SetTestOverride(0);
                Assert.Equal(5, wall.m_resources[0].m_amount);
                Assert.Contains(modded, ObjectDB.instance.m_recipes);
                Assert.False(GarnoTia.VanillaRecipes.SkipZalneNexCost("wood_wall"));
            }
            finally
            {
                wall.m_resources[0].m_amount = 2;
                ObjectDB.instance.m_recipes.Remove(modded);
                GarnoTia.VanillaRecipes.SetTestOverride(-1);
            }
        }

        // A tame on a moving ship settles: it is held at its deck spot, its AI pauses and its weight goes to the
        // ship; a slow ship wakes it after wake_seconds; a big pet never settles on a small ship. Run by the creatures'
        // own physics step and AI.
        [Fact]
        public void PetSettlesOnAMovingShipAndWakesWhenItStops()
        {
            var shipGo = new GameObject("Karve");
            shipGo.transform.position = new Vector3(500f, 0f, 500f);
            shipGo.AddComponent<ZNetView>();
            Rigidbody hull = shipGo.AddComponent<Rigidbody>();
            Ship ship = shipGo.AddComponent<Ship>();
            var deck = new GameObject("deck");
            deck.transform.SetParent(shipGo.transform, false);
            ship.m_floatCollider = deck.AddComponent<BoxCollider>();
            ship.m_floatCollider.size = new Vector3(3f, 1f, 10f);
            GameObject wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), shipGo.transform.position + Vector3.up * 0.5f, Quaternion.identity);
            GameObject lox = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Lox"), shipGo.transform.position + Vector3.forward * 3f, Quaternion.identity);
            wolf.GetComponent<Character>().SetTamed(true);
            lox.GetComponent<Character>().SetTamed(true);
            try
            {
                hull.linearVelocity = new Vector3(0f, 0f, 6f);
                for (int i = 0; i < 20; i++) { StubEngine.Frame(0.05f); }
                Assert.True(PetShips.IsSettled(wolf));
                Assert.False(PetShips.IsSettled(lox));
                Assert.True(PetShips.KgOn(ship) > 0f);
                shipGo.transform.position += new Vector3(0f, 0f, 2f);
                StubEngine.Frame(0.05f);
                Assert.Equal(shipGo.transform.position.z, wolf.transform.position.z, 3);

                hull.linearVelocity = Vector3.zero;
                for (int i = 0; i < 50; i++) { StubEngine.Frame(0.05f); }
                Assert.True(PetShips.IsSettled(wolf));
                for (int i = 0; i < 40; i++) { StubEngine.Frame(0.05f); }
                Assert.False(PetShips.IsSettled(wolf));
                Assert.Equal(0f, PetShips.KgOn(ship));

                // Under way again it settles and the game's AI step stands it still; a command (RPC_Command) wakes it.
                hull.linearVelocity = new Vector3(0f, 0f, 6f);
                for (int i = 0; i < 20; i++) { StubEngine.Frame(0.05f); }
                Assert.True(PetShips.IsSettled(wolf));
                wolf.GetComponent<BaseAI>().m_path.Add(Vector3.zero);
                StubEngine.Frame(0.05f);
                Assert.Empty(wolf.GetComponent<BaseAI>().m_path);
                typeof(Tameable).GetMethod("RPC_Command", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(wolf.GetComponent<Tameable>(), new object[] { 0L, Player.m_localPlayer.GetZDOID(), false });
                for (int i = 0; i < 20; i++) { StubEngine.Frame(0.05f); }
                Assert.False(PetShips.IsSettled(wolf));
            }
            finally
            {
                foreach (GameObject go in new[] { wolf, lox, shipGo }) { UnityEngine.Object.Destroy(go); }
            }
        }

        // No ship friendly fire: a player's or a tame's hit on a ship piece is blocked while [ships] player_damage is
        // off; a hit with no attacker, from a wild creature, or on a piece that is not a ship still lands. The game's
        // RPC_Damage on the piece asks it.
        [Fact]
        public void ShipPiecesTakeNoFriendlyFire()
        {
            var shipGo = new GameObject("Karve");
            shipGo.AddComponent<Ship>();
            var plank = new GameObject("plank");
            plank.transform.SetParent(shipGo.transform, false);
            WearNTear onShip = plank.AddComponent<WearNTear>();
            WearNTear wall = new GameObject("wall").AddComponent<WearNTear>();
            GameObject wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), new Vector3(600f, 0f, 0f), Quaternion.identity);
            Character wild = wolf.GetComponent<Character>();
            HitData From(ZDOID who) { return new HitData { m_attacker = who }; }
            ShipPlayerDamage.TestAllow = 0;
            try
            {
                int blocked = ShipPlayerDamage.Blocked;
                Assert.False(ShipPlayerDamage.Allow(onShip, From(Player.m_localPlayer.GetZDOID())));
                Assert.Equal(blocked + 1, ShipPlayerDamage.Blocked);
                Assert.True(ShipPlayerDamage.Allow(onShip, From(ZDOID.None)));
                Assert.True(ShipPlayerDamage.Allow(onShip, From(wild.GetZDOID())));
                wild.SetTamed(true);
                Assert.False(ShipPlayerDamage.Allow(onShip, From(wild.GetZDOID())));
                Assert.True(ShipPlayerDamage.Allow(wall, From(Player.m_localPlayer.GetZDOID())));
                HitData blow = From(Player.m_localPlayer.GetZDOID());
                blow.m_damage.m_blunt = 10f;
                onShip.RPC_Damage(0L, blow);
                Assert.Equal(1f, onShip.GetHealthPercentage());
                ShipPlayerDamage.TestAllow = 1;
                Assert.True(ShipPlayerDamage.Allow(onShip, From(Player.m_localPlayer.GetZDOID())));
                onShip.RPC_Damage(0L, blow);
                Assert.True(onShip.GetHealthPercentage() < 1f);
            }
            finally
            {
                ShipPlayerDamage.TestAllow = -1;
                foreach (GameObject go in new[] { shipGo, wall.gameObject, wolf }) { UnityEngine.Object.Destroy(go); }
            }
        }

        // Through a wood portal a following wolf comes along and is placed beside the player on arrival; the lox
        // (stone_only) stays, and the player is told it is too big. The game's Teleport and the player's Update run it.
        [Fact]
        public void PetFollowsThroughAPortalAndTheLoxStays()
        {
            Player p = Player.m_localPlayer;
            float land = ZoneSystem.instance.GetGroundHeight(new Vector3(-700f, 0f, 0f));
            Vector3 home = p.transform.position, a = new Vector3(-700f, land, 0f), b = new Vector3(-700f, land, 220f);
            GameObject portalA = new GameObject("portal_wood"), portalB = new GameObject("portal_wood");
            portalA.transform.position = a;
            portalB.transform.position = b;
            portalA.AddComponent<ZNetView>();
            portalB.AddComponent<ZNetView>();
            TeleportWorld tw = portalA.AddComponent<TeleportWorld>();
            portalA.GetComponent<ZNetView>().GetZDO().SetConnection(ZDOExtraData.ConnectionType.Portal, portalB.GetComponent<ZNetView>().GetZDO().m_uid);
            GameObject wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), a + Vector3.right * 5f, Quaternion.identity);
            GameObject lox = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Lox"), a + Vector3.left * 5f, Quaternion.identity);
            foreach (GameObject pet in new[] { wolf, lox })
            {
                pet.GetComponent<Character>().SetTamed(true);
                pet.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_follow, p.GetPlayerName());
            }
            PetPortals.TestEnabled = 1;
            try
            {
                p.transform.position = a;
                int handled = PetPortals.Handled;
                tw.Teleport(p);
                Assert.True(p.IsTeleporting());
                Assert.Contains("too big for this portal", PetPortals.LastMessage);
                for (int i = 0; i < 200 && PetPortals.HasJob; i++) { StubEngine.Frame(0.05f); }
                Assert.False(PetPortals.HasJob);
                Assert.True(Vector3.Distance(p.transform.position, b) < 3f);
                Assert.InRange(Vector3.Distance(wolf.GetComponent<ZNetView>().GetZDO().GetPosition(), p.transform.position), 1f, 6f);
                Assert.InRange(Vector3.Distance(wolf.transform.position, p.transform.position), 1f, 6f);
                Assert.InRange(Vector3.Distance(lox.transform.position, a), 4f, 6f);
                Assert.Equal(1, PetPortals.Handled - handled);
            }
            finally
            {
                PetPortals.TestEnabled = -1;
                p.transform.position = home;
                foreach (GameObject go in new[] { portalA, portalB, wolf, lox }) { UnityEngine.Object.Destroy(go); }
            }
        }

        // Not So Blissful Death: every affliction at once, fed damage and kept on, for its seconds; a hit while it
        // may not kill leaves one health; then they go, the drinker dies, and that death loses no skill.
        [Fact]
        public void BlissfulDeathAfflictsThenKillsWithoutSkillLoss()
        {
            Player p = Player.m_localPlayer;
            List<string> neg = BlissfulDeath.Negatives().Select(s => s.name).ToList();
            Assert.Subset(new HashSet<string>(neg), new HashSet<string> { "Burning", "Poison", "Frost", "Smoked", "Encumbered" });
            Assert.DoesNotContain("Rested", neg);
            Assert.DoesNotContain("Wet", neg);
            BlissfulDeath.TestSeconds = 2f;
            try
            {
                Assert.True(Drink(p, DorveDex.SizeMeads.ByKind(3).DrinkName));
                for (int i = 0; i < 10; i++) { StubEngine.Frame(0.05f); }
                Assert.True(BlissfulDeath.Active);
                Assert.All(neg, n => Assert.True(p.GetSEMan().HaveStatusEffect(n.GetStableHashCode()), n));
                p.GetSEMan().RemoveStatusEffect("Poison".GetStableHashCode(), true);
                for (int i = 0; i < 12; i++) { StubEngine.Frame(0.05f); }
                Assert.True(p.GetSEMan().HaveStatusEffect("Poison".GetStableHashCode()));
                Assert.Equal(BlissfulDeath.Dot, ((SE_Burning)p.GetSEMan().GetStatusEffect("Burning".GetStableHashCode())).m_fireDamage);
                PrireTo.Balance.UseServer("[size_meads]\nblissful_death_can_kill = false\n");
                try
                {
                    p.m_health = 30f;
                    var generic = new HitData();
                    generic.m_damage.m_damage = 50f;
                    p.ApplyDamage(generic, false, false);
                    Assert.Equal(1f, p.GetHealth(), 3);
                }
                finally { PrireTo.Balance.ResetToLocal(); }

                for (int i = 0; i < 30; i++) { StubEngine.Frame(0.05f); }
                Assert.False(BlissfulDeath.Active);
                Assert.DoesNotContain(p.GetSEMan().GetStatusEffects(), s => neg.Contains(s.name));
                Assert.True(p.IsDead());
                Assert.True(BlissfulDeath.SkipSkillLoss(p));
            }
            finally
            {
                BlissfulDeath.TestSeconds = -1f;
                p.m_health = p.GetMaxHealth();
            }
        }

        // A vanilla boat's hold shrinks back to its captured grid: the load first grows the grid so nothing stored
        // outside it is lost, then the stacks outside go on deck and the grid shrinks (the game's Container.Load).
        [Fact]
        public void VanillaBoatHoldShrinksAndDropsTheOverflowOnDeck()
        {
            GameObject karve = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(-300f, 0f, -300f), Quaternion.identity);
            Container hold = karve.GetComponent<Container>();
            hold.m_width = 3;
            var grown = new Inventory("grown", null, 3, 2);
            grown.AddItem("Wood", 7, 1, 0, 0L, "", new Vector2i(0, 0), false, false, false);
            grown.AddItem("Stone", 5, 1, 0, 0L, "", new Vector2i(2, 1), false, false, false);
            var pkg = new ZPackage();
            grown.Save(pkg);
            karve.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
            var load = typeof(Container).GetMethod("Load", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            try
            {
                load.Invoke(hold, null);
                Inventory inv = hold.GetInventory();
                Assert.True(inv.GetWidth() == 2 && inv.GetHeight() == 2 && hold.m_width == 2);
                Assert.Equal(7, inv.CountItems("$item_wood"));
                Assert.Equal(0, inv.CountItems("$item_stone"));
                ItemDrop deck = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Single(d => d.m_itemData.m_shared.m_name == "$item_stone");
                Assert.Equal(5, deck.m_itemData.m_stack);
                Assert.True(Vector3.Distance(deck.transform.position, karve.transform.position) < 3f);
                UnityEngine.Object.Destroy(deck.gameObject);
            }
            finally
            {
                GarnoTia.VanillaShips.Forget(karve.GetComponent<Ship>());
                UnityEngine.Object.Destroy(karve);
            }
        }

        // A vanilla boat while the look-only switch is on with shipyard_boosts off: the game's ship step puts the captured
        // vanilla stats back over another mod's boost on every step; with the switch off a boost stays.
        [Fact]
        public void VanillaBoatSailsOnCapturedStatsWhileLookOnly()
        {
            GameObject karve = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(-320f, 0f, -300f), Quaternion.identity);
            Ship ship = karve.GetComponent<Ship>();
            float vanilla = ZNetScene.instance.GetPrefab("Karve").GetComponent<Ship>().m_sailForceFactor;
            ShipsLookOnly.TestKeys = new Dictionary<string, bool> { { "shipyard_boosts", false } };
            ZoneSystem.instance.SetGlobalKey(CalvaTec.SeasonsLookOnly.Key);
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    ship.m_sailForceFactor = vanilla * 3f;
                    ship.CustomFixedUpdate(0.02f);
                    Assert.Equal(vanilla, ship.m_sailForceFactor);
                }
                ZoneSystem.instance.RemoveGlobalKey(CalvaTec.SeasonsLookOnly.Key);
                ship.CustomFixedUpdate(0.02f);
                ship.m_sailForceFactor = vanilla * 3f;
                ship.CustomFixedUpdate(0.02f);
                Assert.Equal(vanilla * 3f, ship.m_sailForceFactor);
            }
            finally
            {
                ZoneSystem.instance.RemoveGlobalKey(CalvaTec.SeasonsLookOnly.Key);
                ShipsLookOnly.TestKeys = null;
                GarnoTia.VanillaShips.Forget(ship);
                UnityEngine.Object.Destroy(karve);
            }
        }

        // Raids through the game's roll and start: a started raid's type leaves the next rolls (no-repeat); while only
        // look-only players are online, only the game's own raids (captured as the world woke) stay in the roll, and
        // another mod's raid is refused and not recorded.
        [Fact]
        public void RaidRollLeavesOutRecentTypesAndNonVanillaRaidsForLookOnly()
        {
            RandEventSystem rs = RandEventSystem.instance;
            var pool = typeof(RandEventSystem).GetMethod("GetPossibleRandomEvents", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            string[] Roll() { return ((List<KeyValuePair<RandomEvent, Vector3>>)pool.Invoke(rs, null)).Select(e => e.Key.m_name).ToArray(); }
            // Another mod's raid, added to the game's list as that mod does.
            RandomEvent march = new RandomEvent { m_name = "GiantsMarch_T2", m_enabled = true, m_random = true };
            rs.m_events.Add(march);
            RaidNoRepeat.Clear();
            RaidNoRepeat.TestLast = 2;
            try
            {
                rs.SetRandomEventByName("army_theelder", Vector3.zero);
                Assert.Equal("army_theelder", rs.GetCurrentRandomEvent().m_name);
                Assert.Equal("army_theelder", RaidNoRepeat.Recent);
                Assert.DoesNotContain("army_theelder", Roll());
                Assert.Contains("GiantsMarch_T2", Roll());
                rs.ResetRandomEvent();

                RaidGroup.SimOnlyLookOnly();
                RaidGroup.TestSwitch = 1;
                Assert.Equal(new[] { "army_eikthyr", "wolves" }, Roll());
                rs.SetRandomEventByName("GiantsMarch_T2", Vector3.zero);
                Assert.Null(rs.GetCurrentRandomEvent());
                Assert.Equal("army_theelder", RaidNoRepeat.Recent);
            }
            finally
            {
                RaidGroup.SimReal();
                rs.ResetRandomEvent();
                rs.m_events.Remove(march);
                RaidNoRepeat.TestLast = -1;
                RaidNoRepeat.Clear();
            }
        }

        // Creatures climb: every agent's step height is doubled (capped below its height), fish agents keep theirs;
        // the game's own SetupAgents (run when Pathfinding wakes) does it through the attached postfix.
        [Fact]
        public void ClimbingDoublesNavmeshStepsExceptFish()
        {
            Pathfinding was = Pathfinding.instance;
            Pathfinding pf = new GameObject("pf").AddComponent<Pathfinding>();
            try
            {
                foreach (Pathfinding.AgentSettings a in pf.m_agentSettings)
                {
                    float want = Climbing.IsFishAgent((int)a.m_agentType) ? 0.4f : 0.8f;
                    Assert.Equal(want, a.m_build.agentClimb, 4);
                    Assert.Equal(want, Climbing.StepOf((int)a.m_agentType), 4);
                }
            }
            finally
            {
                UnityEngine.Object.Destroy(pf.gameObject);
                Pathfinding.instance = was;
            }
        }
        // A creature walking a path that rises onto a ledge within its doubled step is pushed up and over it by its
        // own physics step (Character.CustomFixedUpdate).
        [Fact]
        public void CreatureIsPushedUpALedgeOnItsPath()
        {
            Vector3 at = new Vector3(900f, 200f, 900f);
            GameObject wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), at, Quaternion.identity);
            wolf.layer = LayerMask.NameToLayer("character");
            var ledge = new GameObject("ledge") { layer = LayerMask.NameToLayer("terrain") };
            ledge.transform.position = at + new Vector3(0f, -0.7f, 1.8f);
            ledge.AddComponent<BoxCollider>().size = new Vector3(4f, 2.6f, 2f);
            ledge.AddComponent<Heightmap>();
            Character c = wolf.GetComponent<Character>();
            Climbing.TestPush = 1;
            try
            {
                c.m_moveDir = Vector3.forward;
                wolf.GetComponent<BaseAI>().m_path.Add(at + new Vector3(0f, 1f, 3f));
                int pushes = Climbing.Pushes;
                StubEngine.Frame(0.02f);
                Assert.Equal(pushes + 1, Climbing.Pushes);
                Vector3 v = wolf.GetComponent<Rigidbody>().linearVelocity;
                Assert.True(v.y >= Climbing.PushSpeed && v.z >= 1.5f, v.ToString());
            }
            finally
            {
                Climbing.TestPush = -1;
                foreach (GameObject go in new[] { wolf, ledge }) { UnityEngine.Object.Destroy(go); }
            }
        }
    }

    public class RaidNoRepeatTests
    {
        // The last N raid types stay out of the roll; variants count as one type; a roll is never emptied; 0 is off.
        [Fact]
        public void RecentRaidTypesLeaveTheRollWithinTheWindow()
        {
            RandomEvent Ev(string n) { return new RandomEvent { m_name = n }; }
            List<KeyValuePair<RandomEvent, Vector3>> Roll(params string[] names) { return names.Select(n => new KeyValuePair<RandomEvent, Vector3>(Ev(n), Vector3.zero)).ToList(); }
            string[] Names(List<KeyValuePair<RandomEvent, Vector3>> l) { return l.Select(e => e.Key.m_name).ToArray(); }

            RaidNoRepeat.Clear();
            RaidNoRepeat.TestLast = 2;
            try
            {
                Assert.Equal("army_theelder", RaidNoRepeat.TypeOf("Vanilla_army_theelder_Hard_S5_2"));
                Assert.Equal("horde", RaidNoRepeat.TypeOf("Horde_T2b"));
                var roll = Roll("Vanilla_army_theelder_3", "Horde_T1");
                RaidNoRepeat.Filter(ref roll);
                Assert.Equal(2, roll.Count);

                RaidNoRepeat.Started("Vanilla_army_theelder_Hard_S5_2");
                roll = Roll("Vanilla_army_theelder_3", "Horde_T1");
                RaidNoRepeat.Filter(ref roll);
                Assert.Equal(new[] { "Horde_T1" }, Names(roll));

                RaidNoRepeat.Started("Horde_T0");
                RaidNoRepeat.Started("GiantsMarch_T2");
                roll = Roll("Vanilla_army_theelder_3", "Horde_T1", "GiantsMarch");
                RaidNoRepeat.Filter(ref roll);
                Assert.Equal(new[] { "Vanilla_army_theelder_3" }, Names(roll));
                Assert.Equal("giantsmarch, horde, army_theelder", RaidNoRepeat.Recent);

                roll = Roll("Horde_T3", "GiantsMarch_T1");
                RaidNoRepeat.Filter(ref roll);
                Assert.Equal(2, roll.Count);

                RaidNoRepeat.TestLast = 0;
                roll = Roll("GiantsMarch", "Vanilla_army_theelder_3");
                RaidNoRepeat.Filter(ref roll);
                Assert.Equal(2, roll.Count);
            }
            finally
            {
                RaidNoRepeat.TestLast = -1;
                RaidNoRepeat.Clear();
            }
        }
    }
}
