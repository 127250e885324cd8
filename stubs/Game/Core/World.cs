// Stand-in for the game's world objects: network clock, scene and item registries, environment, game loop and players.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public void Awake() { instance = this; }
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public double m_netTime = 2040.0;

    public void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = ZRoutedRpc.instance ?? new ZRoutedRpc();
    }

    public void OnDestroy() { if (instance == this) { instance = null; } }
    public void Update()
    {
        m_netTime += Time.deltaTime;
        if (ZDOMan.instance != null) { ZDOMan.instance.Update(Time.deltaTime); }
    }
    public double GetTimeSeconds() { return m_netTime; }
    public void SetNetTime(double time) { m_netTime = time; }
    public bool IsServer() { return m_isServer; }
    public bool m_dedicated;
    public bool IsDedicated() { return m_dedicated; }
}

public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly Dictionary<string, Delegate> m_handlers = new Dictionary<string, Delegate>();

    public void Register<T1, T2>(string name, Action<long, T1, T2> f) { m_handlers[name] = f; }

    // One machine: every target is this one, so the call reaches the local handler.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (!m_handlers.TryGetValue(methodName, out Delegate d)) { return; }
        var args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        parameters.CopyTo(args, 1);
        // A package arrives as the bytes that were sent, read from the start.
        for (int i = 1; i < args.Length; i++) { if (args[i] is ZPackage z) { args[i] = new ZPackage(z.GetArray()); } }
        d.DynamicInvoke(args);
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();
    public TMPro.TMP_Text m_messageCenterText;

    public void Awake()
    {
        instance = this;
        m_messageCenterText = new GameObject("CenterText", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
        m_messageCenterText.transform.SetParent(transform, false);
        ZRoutedRpc.instance?.Register<int, string>("ShowMessage", (sender, type, text) => ShowMessage((MessageType)type, text));
    }

    // A centre message stays on the centre text until the next one.
    public void ShowMessage(MessageType type, string text)
    {
        m_shown.Add(text);
        if (type == MessageType.Center) { m_messageCenterText.text = text; }
    }
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public bool m_skipTime;
    public double m_skipToTime;
    public double m_timeSkipSpeed = 1.0;

    public void Awake() { instance = this; }

    public bool IsTimeSkipping() { return m_skipTime; }

    // Skips to the next morning (a quarter into the next day) over about 12 seconds.
    public void SkipToMorning()
    {
        double now = ZNet.instance.GetTimeSeconds();
        long day = (long)(now / m_dayLengthSec);
        m_skipToTime = (day + 1) * m_dayLengthSec + m_dayLengthSec * 0.25;
        m_timeSkipSpeed = (m_skipToTime - now) / 12.0;
        m_skipTime = true;
    }

    public void Update()
    {
        // The active event's weather takes the sky while it lasts; the stand-in's own sky is clear.
        string env = (RandEventSystem.instance != null ? RandEventSystem.instance.GetEnvOverride() : null) ?? "Clear";
        if (m_currentEnv.m_name != env) { m_currentEnv = m_environments.Find(e => e.m_name == env) ?? new EnvSetup { m_name = env }; }
        if (!m_skipTime || ZNet.instance == null) { return; }
        double t = ZNet.instance.GetTimeSeconds() + m_timeSkipSpeed * Time.deltaTime;
        if (t >= m_skipToTime) { t = m_skipToTime; m_skipTime = false; }
        ZNet.instance.SetNetTime(t);
    }
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public bool m_sleeping;

    public void Awake() { instance = this; }
    // A dedicated server has no player of its own; the local player spawns on the ground at the world's centre.
    public void Start() { if (!ZNet.instance.IsDedicated()) { SpawnPlayer(new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f)); } }

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var go = new GameObject("Player");
        go.transform.position = spawnPoint;
        go.AddComponent<ZNetView>();
        Player p = go.AddComponent<Player>();
        Player.m_localPlayer = p;
        p.OnSpawned();
        return p;
    }

    public void Update() { UpdateSleeping(); }

    public void UpdateSleeping()
    {
        if (EnvMan.instance == null) { return; }
        if (m_sleeping) { m_sleeping = EnvMan.instance.IsTimeSkipping(); return; }
        if (!EnvMan.instance.IsTimeSkipping() && EverybodyIsTryingToSleep())
        {
            EnvMan.instance.SkipToMorning();
            m_sleeping = true;
        }
    }

    public bool EverybodyIsTryingToSleep()
    {
        if (Player.s_players.Count == 0) { return false; }
        foreach (Player p in Player.s_players) { if (!p.InBed()) { return false; } }
        return true;
    }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public bool m_inBed;

    public override void Awake() { base.Awake(); s_players.Add(this); }
    public override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); }
    public bool InBed() { return m_inBed; }
    public void OnSpawned() { }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    // Full before Awake, as the game's list is saved on its prefab.
    public List<GameObject> m_prefabs = new List<GameObject>(GameContent.Prefabs);
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) { m_namedPrefabs[p.name.GetStableHashCode()] = p; }
    }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null; }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    // Full before Awake, as the game's lists are saved on its prefab.
    public List<GameObject> m_items = GameContent.Prefabs.FindAll(p => p.GetComponent<ItemDrop>() != null);
    public List<Recipe> m_recipes = new List<Recipe>(GameContent.Recipes);

    public void Awake() { instance = this; }

    // The menu's copy of the database is copied into the world's.
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
    }

    public GameObject GetItemPrefab(string name) { return m_items.Find(p => p.name == name); }
    public GameObject GetItemPrefab(int hash) { return m_items.Find(p => p.name.GetStableHashCode() == hash); }
}
