/*
 * Decides which planted objects Seasons should leave alone. Each grown object is keyed by its x/z
 * spot to the id of the player who planted it, and Seasons' ignored-position check answers true
 * when that player is on the exempt list. Register and Mark fill the spot tables, Forget empties
 * them and IgnoreNow reads them. Trees can also be gated on their planter being online: the server
 * rebuilds an online set and broadcasts the online exempt ids, and clients merge that list into
 * their own. Once a second, Tick reconciles tracked trees against Seasons' variant controller,
 * through reflection, whenever that state changes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalvaTec
{
    /// <summary>
    /// Seasons exemption per planter. The planter is stored on the object itself (ZDO vars),
    /// and exempt spots are answered to Seasons' IsIgnoredPosition.
    /// </summary>
    internal static class SeasonExempt
    {
        internal const string SeasonsGUID = "shudnal.Seasons";

        // ---- On / off -------------------------------------------------------------------------

        /// <summary>Where the planter is recorded.</summary>
        internal const string ZdoMark = "zalnenex_season_exempt";
        /// <summary>
        /// Hash of ZdoMark, the ZDO key that Mark writes the planter id under; PlanterOf reads it
        /// before falling back to the creator.
        /// </summary>
        private static readonly int s_mark = StringExtensionMethods.GetStableHashCode(ZdoMark);

        /// <summary>
        /// Spot-to-planter table keyed by world x and z only, so height is ignored; a lookup needs
        /// the exact same floats, so an object moved even slightly no longer matches.
        /// </summary>
        private static readonly Dictionary<Vector2, long> s_positions = new Dictionary<Vector2, long>();

        /// <summary>Switch for tests: -1 uses the balance flag.</summary>
        internal static int TestSwitch = -1;

        // ---- Which trees ----------------------------------------------------------------------

        /// <summary>Spots where a tree stands.</summary>
        private static readonly HashSet<Vector2> s_treeSpots = new HashSet<Vector2>();

        // ---- The trees themselves -------------------------------------------------------------

        private static readonly Dictionary<TreeBase, long> s_trees = new Dictionary<TreeBase, long>();

        /// <summary>
        /// Signature of the exempt list and online states at the last tree pass that reached the
        /// controller; Tick runs a new pass when a freshly computed signature differs.
        /// </summary>
        private static long s_sig = long.MinValue;

        /// <summary>Player id of the profile picked in the main menu.</summary>
        internal static long MenuPlayerId;

        /// <summary>
        /// The test list, when set, replaces the balance list entirely, so an empty non-null test
        /// list makes this false.
        /// </summary>
        internal static bool Any
        {
            get { return (TestExempt != null ? TestExempt.Count : PrireTo.Balance.Current.SeasonExempt.Count) > 0; }
        }

        /// <summary>
        /// False on a null graphics device, as in a headless run; TrackTree then still flags the
        /// tree spot but does not keep the TreeBase for controller passes.
        /// </summary>
        private static bool Graphics
        {
            get { return SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null; }
        }

        /// <summary>
        /// The mark written by Mark wins; with no mark the creator id is used, and a missing or
        /// invalid view gives 0, which every caller treats as "no planter". Example: mark 0 and
        /// creator 42 give 42.
        /// </summary>
        internal static long PlanterOf(ZNetView nv)
        {
            if (nv == null || !nv.IsValid()) return 0;
            ZDO z = nv.GetZDO();
            long v = z.GetLong(s_mark, 0);
            return v != 0 ? v : z.GetLong(ZDOVars.s_creator, 0);
        }

        /// <summary>
        /// Id 0 never counts, so an object with no known planter is never exempt, even if 0 is in
        /// the list.
        /// </summary>
        internal static bool IsExempt(long playerId)
        {
            if (playerId == 0) return false;
            return TestExempt != null
                ? TestExempt.Contains(playerId)
                : PrireTo.Balance.Current.SeasonExempt.Contains(playerId);
        }

        /// <summary>Whether the selected profile is exempt, also while still in the menu.</summary>
        internal static bool ProfileExempt
        {
            // Before a game exists there is no profile to ask, so the id picked in the start menu,
            // set by the SetProfile patch, is used instead.
            get
            {
                if (!Any) return false;
                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                return IsExempt(profile != null ? profile.GetPlayerID() : MenuPlayerId);
            }
        }

        /// <summary>Whether the local player in the world is exempt.</summary>
        internal static bool LocalExempt
        {
            // Unlike ProfileExempt this needs a spawned local player, so it is false in the menu
            // and until the character exists.
            get
            {
                if (!Any || Player.m_localPlayer == null || Game.instance == null) return false;
                PlayerProfile profile = Game.instance.GetPlayerProfile();
                return profile != null && IsExempt(profile.GetPlayerID());
            }
        }

        /// <summary>
        /// Reapplies season effects to the local player after look-only mode changes. When the mode
        /// is on, it strips summer heat and overheat and destroys the heat controller component. It
        /// then reruns Setup on the Season effect, and when the mode is off it calls the heat
        /// controller's static EnsureForPlayer. Each reflective lookup may come back null, and the
        /// step that needs it is then skipped.
        /// </summary>
        internal static void RefreshLookOnlyPlayer()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            SEMan sem = player.GetSEMan();
            if (sem == null) return;

            if (SeasonsLookOnly.Active)
            {
                sem.RemoveStatusEffect(SEMan_AddStatusEffect_SeasonExempt.SummerHeatHash, true);
                sem.RemoveStatusEffect(SEMan_AddStatusEffect_SeasonExempt.OverheatHash, true);
                System.Type heatType = AccessTools.TypeByName("Seasons.SummerHeatController");
                Component heat = heatType != null ? player.GetComponent(heatType) : null;
                if (heat != null) UnityEngine.Object.Destroy(heat);
            }

            StatusEffect season = sem.GetStatusEffect(SEMan_AddStatusEffect_SeasonExempt.SeasonHash);
            if (season != null) season.Setup(player);

            if (!SeasonsLookOnly.Active)
            {
                System.Type controllerType = AccessTools.TypeByName("Seasons.SummerHeatController");
                MethodInfo ensure = controllerType != null
                    ? AccessTools.Method(controllerType, "EnsureForPlayer", new System.Type[] { typeof(Player) })
                    : null;
                if (ensure != null) ensure.Invoke(null, new object[] { player });
            }
        }

        /// <summary>
        /// Reads the object's own ZDO rather than the spot table, so it answers for objects that
        /// were never registered.
        /// </summary>
        internal static bool IsExemptObject(ZNetView nv)
        {
            return Any && IsExempt(PlanterOf(nv));
        }

        /// <summary>
        /// When this is off, Register and Mark drop a pickable's spot instead of recording it.
        /// </summary>
        internal static bool PickablesExempt
        {
            get
            {
                return PrireTo.Balance.Current != null
                    && PrireTo.Balance.Current.SeasonExemptOwnPickables;
            }
        }

        /// <summary>
        /// Plants, and pickables unless PickablesExempt is on, remove their spot and are not
        /// recorded. Any other object with a planter is recorded at its spot, and a tree is also
        /// tracked for controller passes.
        /// </summary>
        internal static void Register(Component c)
        {
            if (c == null) return;
            Vector3 p = c.transform.position;
            Vector2 k = new Vector2(p.x, p.z);

            if (c is Plant || (c is Pickable && !PickablesExempt))
            {
                s_positions.Remove(k);
                s_treeSpots.Remove(k);
                return;
            }

            long who = PlanterOf(c.GetComponent<ZNetView>());
            // With no planter nothing is written, and an existing entry at this spot is left as it
            // is.
            if (who == 0) return;

            // Bounds memory: past 50000 spots both tables are emptied together, and entries come
            // back only as objects register again.
            if (s_positions.Count > 50000) { s_positions.Clear(); s_treeSpots.Clear(); }
            s_positions[k] = who;

            TreeBase tb = c as TreeBase;
            // A non-tree recorded where a tree stood clears the tree flag, so IgnoreNow stops
            // applying the online gate at that spot.
            if (tb != null) TrackTree(tb, who, k);
            else s_treeSpots.Remove(k);
        }

        /// <summary>Forget whatever stood here, including trees that are gone.</summary>
        internal static void Forget(Vector3 p)
        {
            // Spot keys are dropped by exact x/z. The s_trees table is keyed by component, so it
            // is matched within 0.01 on x and z, and destroyed TreeBase entries are swept out in
            // the same pass.
            Vector2 k = new Vector2(p.x, p.z);
            s_positions.Remove(k);
            s_treeSpots.Remove(k);

            // Matches are collected first because a Dictionary cannot be changed while it is being
            // enumerated.
            List<TreeBase> gone = new List<TreeBase>();
            foreach (KeyValuePair<TreeBase, long> kv in s_trees)
                if (kv.Key == null || (Mathf.Abs(kv.Key.transform.position.x - p.x) < 0.01f && Mathf.Abs(kv.Key.transform.position.z - p.z) < 0.01f))
                    gone.Add(kv.Key);
            foreach (TreeBase tb in gone) s_trees.Remove(tb);
        }

        /// <summary>
        /// Skips the online gate for trees; IgnoreNow is the check that applies it.
        /// </summary>
        public static bool IsExemptPosition(Vector3 p)
        {
            long who;
            return Any && s_positions.Count > 0 && s_positions.TryGetValue(new Vector2(p.x, p.z), out who) && IsExempt(who);
        }

        /// <summary>
        /// What the patch says: exempt here AND right now. The presence gate is for trees only.
        /// </summary>
        internal static bool IgnoreNow(Vector3 p)
        {
            long who;
            Vector2 k = new Vector2(p.x, p.z);
            // The spot is not registered or its planter is not exempt, so Seasons proceeds as
            // normal.
            if (!Any || s_positions.Count == 0 || !s_positions.TryGetValue(k, out who) || !IsExempt(who)) return false;
            // Non-tree spots, and trees while the gate is off, are ignored by Seasons whether or
            // not the planter is present.
            if (!s_treeSpots.Contains(k) || !TreesOnlyOnline) return true;

            // A gated tree is ignored only while its planter is online, so it follows the seasons
            // while the planter is away.
            return IsOnline(who);
        }

        /// <summary>Exempt trees switch on and off with their planter being online.</summary>
        internal static bool TreesOnlyOnline
        {
            get
            {
                if (TestSwitch >= 0) return TestSwitch == 1;

                // With no balance loaded the gate is off.
                return PrireTo.Balance.Current != null
                    && PrireTo.BalanceExtra.Flag("seasons", "exempt_trees_only_online", true);
            }
        }

        /// <summary>
        /// A test set replaces the real lookup. Otherwise the online set is rebuilt at most every
        /// OnlineEvery (3 s) before the check, so a player leaving can take a few seconds to show.
        /// </summary>
        internal static bool IsOnline(long id)
        {
            if (id == 0) return false;
            if (TestOnline != null) return TestOnline.Contains(id);

            RefreshOnline(false);
            return s_online.Contains(id);
        }

        /// <summary>
        /// A null set makes the received data stale at once. In both cases s_onlineAt is reset, so
        /// the next IsOnline rebuilds the set immediately.
        /// </summary>
        internal static void TestReceive(HashSet<long> ids) { s_received = ids; s_receivedAt = ids == null ? -100f : Time.unscaledTime; s_onlineAt = -100f; }
        /// <summary>
        /// Ages out the received list and forces a rebuild, as if ReceivedFresh had passed.
        /// </summary>
        internal static void TestExpireReceived() { s_receivedAt = -100f; s_onlineAt = -100f; }

        // ---- Tree reconciliation --------------------------------------------------------------

        private static void TrackTree(TreeBase tb, long who, Vector2 k)
        {
            // The spot is always flagged as a tree so the online gate applies. The TreeBase is
            // kept only with graphics and under 20000 entries, and s_dirty then asks Tick for a
            // pass.
            s_treeSpots.Add(k);
            if (Graphics && s_trees.Count < 20000) { s_trees[tb] = who; s_dirty = true; }
        }

        // ---- Who is here ----------------------------------------------------------------------

        private static readonly HashSet<long> s_online = new HashSet<long>();
        /// <summary>
        /// -100 makes the first RefreshOnline rebuild at once.
        /// </summary>
        private static float s_onlineAt = -100f;
        /// <summary>
        /// Time the last server list arrived; at -100 nothing counts as fresh until a list comes.
        /// </summary>
        private static float s_receivedAt = -100f;
        private static HashSet<long> s_received;

        /// <summary>
        /// If ZNet.GetPlayerList or the PlayerInfo character field cannot be found by reflection,
        /// RefreshOnline skips that source.
        /// </summary>
        private static readonly MethodInfo s_playerList = AccessTools.Method(typeof(ZNet), "GetPlayerList");
        private static readonly FieldInfo s_piChar = FindPlayerInfoField();

        /// <summary>Makes the receive path count as a client, for tests.</summary>
        internal static bool TestForceClient;

        /// <summary>
        /// Only clients merge the broadcast list; the server builds its set from its own sources.
        /// </summary>
        private static bool UseReceived { get { return TestForceClient || (ZNet.instance != null && !ZNet.instance.IsServer()); } }

        /// <summary>
        /// Rebuilds the online id set from loaded players, the local character, character ZDOs on
        /// the server, the player list's character ZDOs and, on clients, the server's recent
        /// broadcast. The set is cleared first, so an exception partway through leaves a partial
        /// set until the next rebuild.
        /// </summary>
        internal static void RefreshOnline(bool force)
        {
            float now = Time.unscaledTime;
            // Throttled to once per OnlineEvery unless forced; both IsOnline and Broadcast go
            // through here.
            if (!force && now - s_onlineAt < OnlineEvery) return;
            s_onlineAt = now;

            s_online.Clear();
            try
            {
                List<Player> all = Player.GetAllPlayers();
                if (all != null)
                    for (int i = 0; i < all.Count; i++) if (all[i] != null) AddId(all[i].GetPlayerID());

                // A client keeps its own character even before it is in the list.
                if (Player.m_localPlayer != null) AddId(Player.m_localPlayer.GetPlayerID());

                // Server: playerID lives on each character's ZDO.
                ZNet net = ZNet.instance;
                ZDOMan zm = ZDOMan.instance;
                if (net != null && zm != null)
                {
                    if (net.IsServer())
                        foreach (ZDO z in net.GetAllCharacterZDOS()) AddId(z.GetLong(ZDOVars.s_playerID, 0));

                    System.Collections.IList pl;
                    if (s_playerList != null && s_piChar != null)
                    {
                        pl = s_playerList.Invoke(net, null) as System.Collections.IList;
                        if (pl != null)
                            foreach (object pi in pl)
                            {
                                if (pi == null) continue;
                                // A character id of none means that peer has no character yet, so
                                // it adds nothing.
                                ZDOID zid = (ZDOID)s_piChar.GetValue(pi);
                                if (zid.IsNone()) continue;
                                ZDO z = zm.GetZDO(zid);
                                if (z != null) AddId(z.GetLong(ZDOVars.s_playerID, 0));
                            }
                    }
                }

                // A client also answers to what the server told it, while that is fresh.
                if (UseReceived && s_received != null && now - s_receivedAt < ReceivedFresh)
                    foreach (long id in s_received) s_online.Add(id);
            }
            catch (System.Exception ex) { PrireTo.Quiet.Once("SeasonExempt: RefreshOnline", ex); }
        }

        /// <summary>
        /// Drops 0, which a character ZDO without a player id gives.
        /// </summary>
        private static void AddId(long id) { if (id != 0) s_online.Add(id); }

        /// <summary>
        /// Finds ZNet's nested PlayerInfo type and its m_characterID field by name; a failure is
        /// logged once and yields null, which turns off that source.
        /// </summary>
        private static FieldInfo FindPlayerInfoField()
        {
            try
            {
                System.Type t = typeof(ZNet).GetNestedType("PlayerInfo", BindingFlags.Public | BindingFlags.NonPublic);
                return t != null ? t.GetField("m_characterID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) : null;
            }
            catch (System.Exception ex) { PrireTo.Quiet.Once("SeasonExempt: PlayerInfo field", ex); return null; }
        }

        /// <summary>
        /// Same list choice as Any and IsExempt, except that with no balance loaded it returns an
        /// empty list.
        /// </summary>
        private static List<long> ExemptIds()
        {
            if (TestExempt != null) return TestExempt;
            return PrireTo.Balance.Current != null ? PrireTo.Balance.Current.SeasonExempt : new List<long>();
        }

        private const float OnlineEvery = 3f;
        /// <summary>
        /// Received lists stay valid for 35 s, while the server resends every 10 s even when
        /// nothing changed, so a client gets about three chances per window.
        /// </summary>
        private const float ReceivedFresh = 35f;
        private const float BroadcastEvery = 10f;
        /// <summary>
        /// The server sends under this name and clients register it, so both sides must use the
        /// same string.
        /// </summary>
        internal const string RpcName = "ZalneNex_SeasonExemptOnline";

        /// <summary>Ids for tests. Null means the real balance file.</summary>
        internal static List<long> TestExempt;
        /// <summary>Ids that count as online, for tests.</summary>
        internal static HashSet<long> TestOnline;

        /// <summary>
        /// The comma-joined list last sent and the time it was sent, which Broadcast uses to skip
        /// unchanged lists.
        /// </summary>
        private static string s_lastSentKey = "";
        private static float s_lastSentAt = -100f;

        internal static int Broadcasts;
        internal static int Received;

        /// <summary>
        /// Registers the handler once per ZRoutedRpc instance; a new instance gets registered
        /// again.
        /// </summary>
        private static void RegisterRpc()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == s_registeredOn) return;
            s_registeredOn = rpc;

            // Register throws if this pack is loaded twice.
            try { rpc.Register<ZPackage>(RpcName, RPC_Online); }
            catch (System.ArgumentException) { }
        }

        /// <summary>
        /// Server side. It sends the sorted exempt ids that are online now, as a count followed by
        /// that many longs, to target 0, the routed-RPC address for everybody. Example: exempt [9,
        /// 4, 7] with 4 and 9 online gives the key "4,9," and a package of 2, 4, 9.
        /// </summary>
        private static void Broadcast(float now)
        {
            if (ZRoutedRpc.instance == null) return;

            RefreshOnline(false);
            List<long> ids = ExemptIds();
            List<long> onlineIds = new List<long>();
            for (int i = 0; i < ids.Count; i++) if (s_online.Contains(ids[i])) onlineIds.Add(ids[i]);
            // Sorting makes the key independent of list order, so the same set always produces the
            // same key.
            onlineIds.Sort();

            // Send only when the list changes, plus a slow refresh so a client that missed one
            // still recovers inside the stale window.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < onlineIds.Count; i++) sb.Append(onlineIds[i].ToString(CultureInfo.InvariantCulture)).Append(',');
            string key = sb.ToString();
            if (key == s_lastSentKey && now - s_lastSentAt < BroadcastEvery) return;
            s_lastSentKey = key;
            s_lastSentAt = now;

            ZPackage pkg = new ZPackage();
            pkg.Write(onlineIds.Count);
            for (int i = 0; i < onlineIds.Count; i++) pkg.Write(onlineIds[i]);

            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, pkg);
            Broadcasts++;
        }

        /// <summary>
        /// Applied only on clients; on the server the message is ignored.
        /// </summary>
        private static void RPC_Online(long sender, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance != null && !ZNet.instance.IsServer())
                    ApplyReceived(pkg);
            }
            catch (System.Exception ex) { PrireTo.Quiet.Once("SeasonExempt: RPC_Online", ex); }
        }

        /// <summary>Kept on its own so a headless test drives the receive path.</summary>
        internal static void ApplyReceived(ZPackage pkg)
        {
            if (pkg == null) return;
            int n = pkg.ReadInt();
            HashSet<long> ids = new HashSet<long>();
            // Reads at most 64 ids; with a larger count the remaining ids are left unread in the
            // package.
            for (int i = 0; i < n && i < 64; i++) ids.Add(pkg.ReadLong());

            // The new set replaces the previous one outright rather than merging with it.
            s_received = ids;
            s_receivedAt = Time.unscaledTime;
            // Reset so the next IsOnline rebuilds with the new list straight away.
            s_onlineAt = -100f;
            Received++;
        }

        /// <summary>
        /// Called on every network update, acting at most once a second. A tree pass only runs
        /// when an exempt planter's online state changed or new trees were tracked.
        /// </summary>
        internal static void Tick(ZNet net)
        {
            float now = Time.unscaledTime;
            // s_nextTick starts at 0, so the first call goes through.
            if (now < s_nextTick) return;
            s_nextTick = now + 1f;

            // Without Seasons loaded nothing below runs, not even the RPC registration.
            if (!HasSeasons) return;
            // Cheap once registered, because of the instance check inside.
            RegisterRpc();

            // Server announces who it can see.
            if (net != null && net.IsServer() && Any && TreesOnlyOnline) Broadcast(now);

            // No tracked trees and nothing pending, so there is no need to compute the signature.
            if (s_trees.Count == 0 && !s_dirty) return;

            long sig = Signature();
            bool changed = sig != s_sig;
            if (!changed && !s_dirty) return;

            // Controller not built yet: leave the pass pending.
            if (SyncTrees(changed) >= 0)
            {
                // Only a pass that reached the controller commits the signature and clears
                // s_dirty. On -1 both stay as they are, so the next second tries again.
                s_sig = sig;
                s_dirty = false;
            }
        }

        private static float s_nextTick;
        private static bool s_dirty;
        private static ZRoutedRpc s_registeredOn;

        /// <summary>
        /// Looks the type up once and caches the answer in s_hasSeasons: -1 unknown, 0 absent, 1
        /// present.
        /// </summary>
        private static bool HasSeasons
        {
            get
            {
                if (s_hasSeasons < 0)
                    s_hasSeasons = AccessTools.TypeByName("Seasons.Seasons") != null ? 1 : 0;
                return s_hasSeasons == 1;
            }
        }
        private static int s_hasSeasons = -1;

        /// <summary>
        /// Folds the gate setting, every exempt id and its online bit into one value, so a change
        /// in any of them forces a tree pass. Example: gate on and [7] online give 17*31+7 = 534,
        /// then 534*31+1 = 16555. Overflow wraps, which keeps the result deterministic.
        /// </summary>
        private static long Signature()
        {
            long h = TreesOnlyOnline ? 17 : 5;
            List<long> ids = ExemptIds();
            for (int i = 0; i < ids.Count; i++)
            {
                h = h * 31 + ids[i];
                h = h * 31 + (IsOnline(ids[i]) ? 1 : 0);
            }
            return h;
        }

        // ---- Driving Seasons' own tree controller ---------------------------------------------

        private static readonly HashSet<TreeBase> s_tried = new HashSet<TreeBase>();

        /// <summary>
        /// Reconcile our trees against Seasons' controller. Returns how many trees were changed,
        /// or -1 when the controller is not there yet.
        /// </summary>
        internal static int SyncTrees(bool ruleChanged)
        {
            // The counters are reset so they report only this pass.
            Added = 0; Removed = 0;
            // s_tried holds trees an add was already tried for, so a tree the controller does not
            // take is not retried on every pass; a rule change clears it to allow one more try.
            if (ruleChanged) s_tried.Clear();

            UnityEngine.Object ctl = Controller();
            if (ctl == null) return -1;
            System.Collections.IDictionary variants = s_variants.GetValue(ctl) as System.Collections.IDictionary;
            if (variants == null) return -1;

            // Iterates a copy, because destroyed trees are removed from s_trees inside the loop.
            List<KeyValuePair<TreeBase, long>> before = new List<KeyValuePair<TreeBase, long>>(s_trees);
            foreach (KeyValuePair<TreeBase, long> kv in before)
            {
                TreeBase tb = kv.Key;
                if (tb == null) { s_trees.Remove(tb); continue; }

                try
                {
                    ZNetView nv = tb.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;

                    GameObject go = nv.gameObject;
                    // want means Seasons should ignore this tree now; has means the controller
                    // holds a variant for it.
                    bool want = IgnoreNow(go.transform.position);
                    bool has = variants.Contains(go);

                    // Exempt now but still controlled: RevertState and then RemoveFromPrefabList
                    // are called on its variant.
                    if (want && has)
                    {
                        object variant = variants[go];
                        s_revert.Invoke(variant, null);
                        s_removeFromList.Invoke(variant, null);
                        Removed++;
                    }
                    else if (!want && !has && s_tried.Add(tb))
                    {
                        s_addController.Invoke(ctl, new object[] { go, true, nv, null, null, null });
                        if (variants.Contains(go)) Added++;
                    }
                }
                catch (System.Exception ex) { PrireTo.Quiet.Once("SeasonExempt: SyncTrees", ex); }
            }

            // 0 means the pass reached the controller but changed nothing, which still lets Tick
            // commit.
            return Added + Removed;
        }

        // ---- Reaching a variant we do not own -------------------------------------------------

        /// <summary>The tree controller, or null if it is not built.</summary>
        private static UnityEngine.Object Controller()
        {
            // Null when the type, a required member or the instance is missing.
            InitController();
            if (s_getInstance == null) return null;
            return s_getInstance.Invoke(null, null) as UnityEngine.Object;
        }

        /// <summary>
        /// False whenever the controller or its variant table is unavailable.
        /// </summary>
        internal static bool HasController(GameObject go)
        {
            UnityEngine.Object ctl = Controller();
            if (ctl == null || go == null) return false;
            System.Collections.IDictionary variants = s_variants.GetValue(ctl) as System.Collections.IDictionary;
            return variants != null && variants.Contains(go);
        }

        private static bool s_ctlInit;
        private static MethodInfo s_getInstance;
        private static MethodInfo s_addController;
        private static MethodInfo s_revert;
        private static MethodInfo s_removeFromList;
        private static MethodInfo s_updateColors;
        private static FieldInfo s_variants;

        /// <summary>
        /// Runs once per session: s_ctlInit is set before the lookups, so a failed lookup is not
        /// repeated.
        /// </summary>
        private static void InitController()
        {
            if (s_ctlInit) return;
            s_ctlInit = true;

            System.Type t = AccessTools.TypeByName("Seasons.PrefabVariantController");
            if (t == null) return;

            s_getInstance = AccessTools.Method(t, "get_instance");
            s_variants = AccessTools.Field(t, "m_prefabVariants");
            s_addController = AccessTools.Method(t, "AddControllerTo",
                new System.Type[] { typeof(GameObject), typeof(bool), typeof(ZNetView), typeof(WearNTear), typeof(string), typeof(MeshRenderer) });

            // Value type of the variants dictionary.
            System.Type value = s_variants != null && s_variants.FieldType.IsGenericType ? s_variants.FieldType.GetGenericArguments()[1] : null;
            // The variant methods come from the dictionary's value type, its second generic
            // argument.
            if (value != null)
            {
                s_revert = AccessTools.Method(value, "RevertState", System.Type.EmptyTypes);
                s_removeFromList = AccessTools.Method(value, "RemoveFromPrefabList", System.Type.EmptyTypes);
                s_updateColors = AccessTools.Method(value, "UpdateColors", System.Type.EmptyTypes);
            }

            // If any required member is missing, the whole controller path is switched off by
            // nulling s_getInstance, so Controller returns null and tree passes stay pending
            // rather than running halfway.
            if (s_getInstance == null || s_variants == null || s_addController == null || s_revert == null || s_removeFromList == null)
            {
                s_getInstance = null;
                QualityOfLifePlugin.Log.LogWarning("Seasons found, but its tree controller (PrefabVariantController) changed - an exempt player's trees will not switch with the player going on / offline until reload.");
            }
        }

        // ---- Marking grown objects ------------------------------------------------------------

        internal static void Mark(GameObject grown, long planter)
        {
            // Fed the object produced by Plant.Grow, with the planter read beforehand. Only the
            // owner writes the ZDO mark, but every peer records the spot locally.
            ZNetView nv = grown != null ? grown.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid() || planter == 0) return;

            if (nv.IsOwner()) nv.GetZDO().Set(s_mark, planter);

            Vector3 p = grown.transform.position;
            Vector2 k = new Vector2(p.x, p.z);

            // Same pickable rule as in Register.
            if (grown.GetComponent<Pickable>() != null && !PickablesExempt)
            {
                s_positions.Remove(k);
                s_treeSpots.Remove(k);
                return;
            }

            s_positions[k] = planter;

            TreeBase tb = grown.GetComponent<TreeBase>();
            if (tb != null) TrackTree(tb, planter, k);
            else s_treeSpots.Remove(k);
        }

        internal static int Added;
        internal static int Removed;
    }
}
