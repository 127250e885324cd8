using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SelvaVo
{
    // The runner's start, the starters of the written-out steps, and the helpers they call.
    internal static partial class AutoTest
    {
        // When set, the watchdog leaves the big map up instead of closing it.
        internal static bool KeepMap;

        // The menu part: once, the watchdog and the menu watch on the host (a coroutine on
        // FejdStartup dies with the scene), then into the world.
        internal static IEnumerator Menu(FejdStartup fs)
        {
            if (s_menuDone) yield break;
            s_menuDone = true;
            s_scriptStart = Time.realtimeSinceStartup;
            Log("phase menu: script " + ScriptPath);
            Host().StartCoroutine(Watchdog());
            Host().StartCoroutine(MenuWatch());
            yield return Rt(1f);
            if (Player.m_localPlayer == null && fs != null) fs.OnWorldStart();
        }

        static IEnumerator RunBasic(string[] c) { return new BasicRun(0) { c = c }; }
        static IEnumerator DropsStep(string[] args) { return new DropsRun(0) { args = args }; }
        static IEnumerator PlaceCase(Player p, string piece, string tool, bool big, Dictionary<string, int> added)
        {
            return new PlaceCaseRun(0) { p = p, pieceName = piece, toolName = tool, big = big, added = added };
        }
        static IEnumerator WaterCost(int size) { return new WaterCostRun(0) { size = size }; }
        static IEnumerator ArmorStandSwapTest() { return new ArmorStandSwapRun(0); }
        static IEnumerator HearthDump() { return new HearthDumpRun(0); }
        static IEnumerator HiddenCheck() { return new HiddenCheckRun(0); }
        static IEnumerator PieceDump(string prefab) { return new PieceDumpRun(0) { prefab = prefab }; }
        static IEnumerator WardCraterTest() { return new WardCraterRun(0); }

        // Teleports at once (the other folders' self-tests call it as a statement): the game's
        // teleport for the zone load, and the player put there now.
        internal static void TeleportNow(Player p, Vector3 pos, Quaternion rot, bool distant)
        {
            p.TeleportTo(pos, rot, distant);
            p.transform.SetPositionAndRotation(pos, rot);
        }

        // The armour slot factor of blunt damage on c (1 unhurt by resistances).
        static float BluntFactor(Character c)
        {
            switch (c.GetDamageModifiers().GetModifier(HitData.DamageType.Blunt))
            {
                case HitData.DamageModifier.Resistant: return 0.5f;
                case HitData.DamageModifier.VeryResistant: return 0.25f;
                case HitData.DamageModifier.SlightlyResistant: return 0.75f;
                case HitData.DamageModifier.Weak: return 1.5f;
                case HitData.DamageModifier.VeryWeak: return 2f;
                case HitData.DamageModifier.SlightlyWeak: return 1.25f;
                case HitData.DamageModifier.Immune: case HitData.DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }

        // Three foods eaten and health and stamina topped up, so both are real numbers.
        static void Feed(Player p)
        {
            if (p == null || ObjectDB.instance == null) return;
            int eaten = 0;
            foreach (GameObject pr in ObjectDB.instance.m_items)
            {
                ItemDrop d = pr.GetComponent<ItemDrop>();
                if (eaten >= 3 || d == null || d.m_itemData.m_shared.m_food <= 0f) continue;
                ItemDrop.ItemData item = d.m_itemData.Clone();
                item.m_dropPrefab = pr;
                if (p.GetInventory().AddItem(item) && p.ConsumeItem(p.GetInventory(), item)) eaten++;
            }
            p.SetHealth(p.GetMaxHealth());
            p.AddStamina(p.GetMaxStamina());
        }

        static string BossKeyList()
        {
            var on = ZoneSystem.instance.GetGlobalKeys().Where(k => k.StartsWith("defeated_")).ToArray();
            return on.Length > 0 ? string.Join(",", on) : "none";
        }

        // The world for a fire tier: the first `tier` of the fire budget's boss keys, Fire key off, clear weather.
        // ExitFire puts back what was there.
        static FireEnv EnterFire(int tier)
        {
            var zs = ZoneSystem.instance;
            var env = new FireEnv { FireKey = zs.GetGlobalKey(GlobalKeys.Fire), Env = EnvMan.instance != null ? EnvMan.instance.m_debugEnv : "" };
            env.All.AddRange(zs.GetGlobalKeys().Where(k => k.StartsWith("defeated_")));
            foreach (string k in env.All) zs.RemoveGlobalKey(k);
            AlroVel.EFCfg.Refresh();
            string[] keys = AlroVel.EFCfg.BossKeys;
            for (int i = 0; i < tier && i < keys.Length; i++) { zs.SetGlobalKey(keys[i]); env.Keys.Add(keys[i]); }
            if (env.FireKey) zs.RemoveGlobalKey(GlobalKeys.Fire.ToString());
            if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = "Clear";
            env.Applied = true;
            return env;
        }

        static void ExitFire(FireEnv env)
        {
            if (env == null || !env.Applied) return;
            var zs = ZoneSystem.instance;
            foreach (string k in env.Keys) zs.RemoveGlobalKey(k);
            foreach (string k in env.All) zs.SetGlobalKey(k);
            if (env.FireKey) zs.SetGlobalKey(GlobalKeys.Fire.ToString());
            if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = env.Env;
            env.Applied = false;
        }

        // Removes what a fire case made and every fire left burning within 40 m of origin.
        static void FireCleanup(Vector3 origin, List<GameObject> made)
        {
            foreach (GameObject go in made) if (go != null) Kill(go);
            made.Clear();
            foreach (Fire f in Fire.s_fires.ToArray())
                if (f != null && Vector3.Distance(f.transform.position, origin) < 40f) Kill(f.gameObject);
        }

        static WearNTear SpawnWall(Vector3 pos, Vector3 facing)
        {
            GameObject go = SpawnAt("woodwall", pos);
            if (go == null) return null;
            go.transform.rotation = Quaternion.LookRotation(facing);
            return go.GetComponent<WearNTear>();
        }

        // Ladder geometry: a cleared spot on the ground, trees within r removed.
        static Vector3 LdSpot(Vector3 at, Vector3 fwd, float r, out int trees, out int cleared)
        {
            trees = 0; cleared = 0;
            foreach (TreeBase t in UnityEngine.Object.FindObjectsOfType<TreeBase>())
            {
                if (t == null || Vector3.Distance(t.transform.position, at) > r) continue;
                trees++;
                Kill(t.gameObject);
                cleared++;
            }
            return new Vector3(at.x, Ground(at.x, at.z), at.z);
        }

        // A ladder set against a slab: the slab `depth` thick behind it, both kept in extras.
        static GameObject LdRigLadder(GameObject prefab, Vector3 pivot, Vector3 fwd, float depth, List<GameObject> extras)
        {
            if (prefab == null) return null;
            Quaternion rot = Quaternion.LookRotation(fwd);
            GameObject go = UnityEngine.Object.Instantiate(prefab, pivot, rot);
            extras.Add(go);
            var slab = new GameObject("ld_slab");
            slab.transform.position = pivot + fwd * (0.5f * depth + 0.3f) + Vector3.up * 3f;
            slab.transform.rotation = rot;
            slab.AddComponent<BoxCollider>().size = new Vector3(2f, 6f, depth);
            slab.transform.SetParent(go.transform, true);
            return go;
        }

        static Collider LdColliderObject(GameObject go)
        {
            if (go == null) return null;
            foreach (Collider c in go.GetComponentsInChildren<Collider>())
                if (c.gameObject.name != "ld_slab") return c;
            return null;
        }

        // The slab's near face and its middle height, from the ladder's root.
        static void LdSlab(GameObject go, out float face, out float mid)
        {
            face = 0f; mid = 0f;
            Transform slab = go != null ? go.transform.Find("ld_slab") : null;
            if (slab == null) return;
            BoxCollider box = slab.GetComponent<BoxCollider>();
            Vector3 local = go.transform.InverseTransformPoint(slab.position);
            face = local.z - 0.5f * box.size.z;
            mid = local.y;
        }

        static void LdPlace(Player p, Vector3 pos, Vector3 facing)
        {
            facing.y = 0f;
            p.transform.position = pos;
            if (facing.sqrMagnitude > 0.001f) p.transform.rotation = Quaternion.LookRotation(facing.normalized);
        }

        static void LdInteract(Player p, Collider c)
        {
            Ladder l = c != null ? c.GetComponentInParent<Ladder>() : null;
            if (l != null) l.Interact(p, false, false);
        }

        // True when the player stands inside the slab behind the ladder.
        static bool LdPenetrates(Player p, GameObject go)
        {
            Transform slab = go != null ? go.transform.Find("ld_slab") : null;
            Collider c = slab != null ? slab.GetComponent<Collider>() : null;
            return c != null && c.bounds.Contains(p.transform.position + Vector3.up * 0.5f);
        }

        static Collider LdHover(Player p)
        {
            Vector3 eye = p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f;
            RaycastHit hit;
            return Physics.Raycast(eye, p.transform.forward, out hit, 3f) ? hit.collider : null;
        }

        // How far in front of the ladder's plane the player stands, at the given height and side.
        static float LdSurface(Player p, Transform ladder, float mid, float side)
        {
            Vector3 at = ladder.TransformPoint(new Vector3(side, mid, 0f));
            return Vector3.Dot(p.transform.position - at, ladder.forward);
        }

        // Armour-stand helpers of armorstandswap.
        static string AsName(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        }

        static ItemDrop.ItemData AsFind(Player p, string name)
        {
            return p.GetInventory().GetAllItems().FirstOrDefault(i => AsName(i) == name);
        }

        static bool AsWorn(Player p, string name)
        {
            ItemDrop.ItemData item = AsFind(p, name);
            return item != null && p.IsItemEquiped(item);
        }

        static string AsWornText(Player p)
        {
            var worn = p.GetInventory().GetEquippedItems().Select(AsName).ToArray();
            return worn.Length > 0 ? string.Join(", ", worn) : "nothing";
        }

        static void AsWear(Player p, string[] names)
        {
            foreach (string n in names)
            {
                ItemDrop.ItemData item = AsFind(p, n);
                if (item != null && !p.IsItemEquiped(item)) p.EquipItem(item, false);
            }
        }

        // One of each added test item worn, so every slot holds a test piece.
        static void AsWearOneEach(Player p, List<string> added)
        {
            var slots = new HashSet<ItemDrop.ItemData.ItemType>();
            foreach (string n in added)
            {
                ItemDrop.ItemData item = AsFind(p, n);
                if (item != null && slots.Add(item.m_shared.m_itemType)) p.EquipItem(item, false);
            }
        }

        // The stand's four slots (helmet, chest, legs, cape), read from its slot list.
        static ItemDrop.ItemData[] AsStand(ArmorStand stand, out string note)
        {
            var items = new ItemDrop.ItemData[4];
            note = null;
            var slots = stand != null ? AccessTools.Field(stand.GetType(), "m_slots")?.GetValue(stand) as IList : null;
            if (slots == null) { note = "the stand has no slot list"; return items; }
            foreach (object s in slots)
            {
                var item = AccessTools.Field(s.GetType(), "m_item")?.GetValue(s) as ItemDrop.ItemData;
                if (item == null) continue;
                switch (item.m_shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Helmet: items[0] = item; break;
                    case ItemDrop.ItemData.ItemType.Chest: items[1] = item; break;
                    case ItemDrop.ItemData.ItemType.Legs: items[2] = item; break;
                    case ItemDrop.ItemData.ItemType.Shoulder: items[3] = item; break;
                }
            }
            return items;
        }

        static bool AsStandIs(ItemDrop.ItemData[] items, string[] set, string cape)
        {
            for (int i = 0; i < 3; i++) if (AsName(items[i]) != set[i]) return false;
            return AsName(items[3]) == cape;
        }

        static string AsStandText(ItemDrop.ItemData[] items)
        {
            return string.Join(", ", items.Select(i => AsName(i) ?? "-").ToArray());
        }

        // Presses the stand's swap as a player would: the stand mod's SwapEquip on the stand.
        static bool AsSwap(ArmorStand stand, Player p)
        {
            if (stand == null) return false;
            foreach (Component c in stand.GetComponents<Component>())
            {
                var m = AccessTools.Method(c.GetType(), "SwapEquip");
                if (m == null) continue;
                m.Invoke(c, m.GetParameters().Length == 1 ? new object[] { p } : new object[0]);
                return true;
            }
            return false;
        }

        // Waits until the player's equip queue has run out (10 s at most).
        static IEnumerator AsDrain(Player p)
        {
            float t = 0f;
            while (p != null && p.GetActionQueueCount() > 0 && t < 10f) { t += 0.1f; yield return Rt(0.1f); }
            yield return Rt(0.2f);
        }

        // No test item is lost or doubled: each added name is in the bag or on the stand, once.
        static void AsConserve(string step, Player p, ArmorStand stand, List<string> added)
        {
            string note;
            var onStand = AsStand(stand, out note).Select(AsName).ToList();
            var bad = new List<string>();
            foreach (string n in added.Distinct())
            {
                int have = p.GetInventory().GetAllItems().Count(i => AsName(i) == n) + onStand.Count(s => s == n);
                if (have != added.Count(a => a == n)) bad.Add(n + " x" + have);
            }
            Check("armorstandswap: " + step + " - no test item lost or doubled", bad.Count == 0,
                bad.Count == 0 ? added.Count + " item(s) accounted for" : string.Join(", ", bad.ToArray()));
        }

        // Diagnostics: every fire in the world with its fuel.
        static void FireList()
        {
            foreach (Fire f in Fire.s_fires)
                if (f != null) Log("fire " + f.gameObject.name + " at " + f.transform.position.ToString("F0") + " fuel " + N(Fuel(f.gameObject), "0.0"));
            Log("firelist: " + Fire.s_fires.Count + " fire(s)");
        }

        // Diagnostics: pickables within 30 m of the player, picked or not.
        static void HarvestList()
        {
            Player p = Player.m_localPlayer;
            int n = 0;
            foreach (Pickable pk in UnityEngine.Object.FindObjectsOfType<Pickable>())
            {
                if (p != null && Vector3.Distance(pk.transform.position, p.transform.position) > 30f) continue;
                n++;
                Log("pickable " + pk.gameObject.name + " picked " + pk.GetPicked() + " respawn " + N(pk.m_respawnTimeMinutes, "0") + " min");
            }
            Log("harvestlist: " + n + " pickable(s) within 30 m");
        }

        // dropitem: the droptest of a prefab whose drops come from its CharacterDrop, with the
        // same expectations; a prefab without one is skipped.
        static void DropItem(string prefab, int level, int n, string[] expect)
        {
            GameObject pr = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (pr == null) { Fail("dropitem " + prefab, "no such prefab"); return; }
            if (pr.GetComponent<CharacterDrop>() == null) { Skip("dropitem " + prefab, "no drop list on " + prefab); return; }
            DropTest(prefab, level, n, expect);
        }

        // Diagnostics: which mod each piece near the player comes from.
        static IEnumerator TargetDump()
        {
            Player p = Player.m_localPlayer;
            if (p == null) { Skip("targetdump", "no player"); yield break; }
            var modQuery = AccessTools.Method(AccessTools.TypeByName("Jotunn.Utils.ModQuery"), "GetPrefab");
            int n = 0;
            foreach (Piece pc in UnityEngine.Object.FindObjectsOfType<Piece>())
            {
                if (Vector3.Distance(pc.transform.position, p.transform.position) > 30f) continue;
                string name = Utils.GetPrefabName(pc.gameObject.name);
                Log("target " + name + " from " + TargetMod(name, modQuery));
                n++;
            }
            Pass("targetdump", n + " piece(s) within 30 m listed");
            yield break;
        }

        // Lightkeeper fires: a Lightkeeper spawned near the player must burn with fuel.
        static IEnumerator LightkeeperFires()
        {
            Player p = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("FireController") : null;
            if (p == null || prefab == null) { Skip("lightkeeperfires", "no Lightkeeper (FireController) piece in this game"); yield break; }
            GameObject lk = SpawnEmptyFire(prefab, p.transform.position + Fwd(p) * 4f);
            try
            {
                yield return Rt(2f);
                Check("lightkeeperfires: a new Lightkeeper holds fuel", Fuel(lk) >= 0f, "fuel " + N(Fuel(lk), "0.0"));
            }
            finally { Kill(lk); }
        }

        // restoretest: a disturbed square of ground is put back by the Restore ground tool.
        static IEnumerator RestoreTest(string which)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { Skip("restoretest", "no player"); yield break; }
            float half = which != null ? F(which) : 2f;
            Vector3 c = p.transform.position + Fwd(p) * 8f;
            c.y = Ground(c.x, c.z);
            var before = TerrTake(c, half + 2f);
            int touched = Disturb(c, half);
            yield return Rt(0.5f);
            if (touched == 0) { TerrRestore(before); Skip("restoretest " + half, "no terrain to disturb here"); yield break; }
            TerrainComp tc = TerrainComp.FindTerrainCompiler(c);
            bool applied = tc != null && AlbeVik.RestoreOp.ApplyHere(tc, c, half, 1f);
            yield return Rt(0.5f);
            bool same;
            string diff = TerrVerify(before, out same);
            Check("restoretest " + half + ": the Restore ground square puts the ground back", applied && same, "applied " + applied + ", " + diff);
            TerrRestore(before);
        }

        // sailtest: each ship sails at full sail empty and loaded; the load must not speed it up.
        static IEnumerator SailTest(string which)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { Skip("sailtest", "no player"); yield break; }
            Vector3 start, heading;
            string why;
            if (!FindDeepRun(p.transform.position, out start, out heading, out why)) { Skip("sailtest", "no open water: " + why); yield break; }
            string[] ships = which != null && which != "all" ? new[] { which } : new[] { "Karve", "VikingShip" };
            var bag = new Dictionary<string, int>();
            try
            {
                foreach (string ship in ships)
                {
                    var empty = new SailRun();
                    yield return SailRunCo(p, ship, Ship.Speed.Full, 0, start, heading, bag, empty);
                    if (empty.Why != null) { Skip("sailtest " + ship, empty.Why); continue; }
                    var loaded = new SailRun();
                    yield return SailRunCo(p, ship, Ship.Speed.Full, 2, start, heading, bag, loaded);
                    Check("sailtest " + ship + ": sails empty and loaded, no faster loaded",
                        empty.Ok && loaded.Ok && loaded.Mps <= empty.Mps + 0.05f,
                        "empty " + N(empty.Mps, "0.00") + " m/s, max load " + N(loaded.Mps, "0.00") + " m/s" + (loaded.Why != null ? " (" + loaded.Why + ")" : ""));
                }
            }
            finally
            {
                LeaveHelm(p);
                if (s_sailShip != null) { Kill(s_sailShip); s_sailShip = null; }
                Unstock(p, bag);
            }
        }
    }
}
