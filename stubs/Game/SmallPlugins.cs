// Stand-in for the game's console commands, connections, status effects, fireplaces and attack animation events.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal
{
    public delegate List<string> ConsoleOptionsFetcher();

    public bool m_commandsInitialized;

    // Builds the command table when the terminal wakes; the game's own commands are not stood in.
    public void InitTerminal() { m_commandsInitialized = true; }

    public partial class ConsoleEventArgs
    {
        public int Length { get { return Args.Length; } }
        public string this[int i] { get { return Args[i]; } }

        public int TryParameterInt(int parameterIndex, int defaultValue = 1)
        {
            return parameterIndex < Args.Length && int.TryParse(Args[parameterIndex], out int v) ? v : defaultValue;
        }
    }

    public partial class ConsoleCommand
    {
        public ConsoleEventFailable actionFailable;
        public bool OnlyServer;
        public bool RemoteCommand;
        public bool OnlyAdmin;

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool hidden = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefetch = false, bool remoteCommand = false, bool onlyAdmin = false)
            : this(command, description, (ConsoleEvent)null)
        {
            actionFailable = action;
            OnlyServer = onlyServer;
            RemoteCommand = remoteCommand;
            OnlyAdmin = onlyAdmin;
        }
    }
}

public static partial class ZLog
{
    public static void Log(object o) { System.Console.WriteLine("[Game] " + o); }
    public static void LogWarning(object o) { System.Console.WriteLine("[Game warning] " + o); }
}

public partial class ZNet
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed }

    public static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    public bool m_isServer = true;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public List<ZNetPeer> GetPeers() { return m_peers; }
    public static ConnectionStatus GetConnectionStatus() { return m_connectionStatus; }

    // A socket connected: the peer joins the list, and its RPCs are registered; the peer info follows.
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
    }

    // The server takes the peer into the session.
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer != null) { peer.m_ready = true; }
    }

    // A client told by the server why it was dropped.
    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        m_peers.RemoveAll(p => p.m_rpc == rpc);
    }
}

public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public bool m_ready;
    public bool m_server;

    public ZNetPeer(ISocket socket, bool server) { m_rpc = new ZRpc(socket); m_server = server; }
    public bool IsReady() { return m_ready; }
}

// One RPC end of a connection: Invoke reaches the handlers registered on the other end.
public partial class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<string, Action<ZRpc, object>> m_functions = new Dictionary<string, Action<ZRpc, object>>();
    public ZRpc m_remote;

    public ZRpc(ISocket socket) { m_socket = socket; }
    public ISocket GetSocket() { return m_socket; }

    public void Register<T>(string name, Action<ZRpc, T> f) { m_functions[name] = (rpc, arg) => f(rpc, (T)arg); }

    public void Invoke(string method, params object[] parameters)
    {
        if (m_remote == null || !m_socket.IsConnected()) { return; }
        if (m_remote.m_functions.TryGetValue(method, out Action<ZRpc, object> f)) { f(m_remote, parameters.Length > 0 ? parameters[0] : null); }
    }
}

// A connection inside this machine between two peers; each side has its own socket end.
public partial class ZLoopbackSocket : ISocket
{
    public bool m_connected = true;
    public string m_endPoint;

    public ZLoopbackSocket(string endPoint) { m_endPoint = endPoint; }
    public bool IsConnected() { return m_connected; }
    public string GetEndPointString() { return m_endPoint; }

    // The two ends of one connection: this machine's peer for the other side, and the other side's.
    public static ZNetPeer[] Connect(string endPoint)
    {
        var a = new ZNetPeer(new ZLoopbackSocket(endPoint), false);
        var b = new ZNetPeer(new ZLoopbackSocket("local"), false);
        a.m_rpc.m_remote = b.m_rpc;
        b.m_rpc.m_remote = a.m_rpc;
        return new[] { a, b };
    }
}

public partial interface ISocket
{
    bool IsConnected();
    string GetEndPointString();
}

public partial class FejdStartup
{
    public UnityEngine.UI.Text m_connectionFailedError = new UnityEngine.UI.Text();

    // The join screen's error panel, with the game's text for the connection status.
    public void ShowConnectError()
    {
        m_connectionFailedError.text = ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.ErrorVersion
            ? "Incompatible version" : ZNet.GetConnectionStatus().ToString();
    }
}

public partial class ItemDrop
{
    // Each copy of a drop has its own item data, as the engine's copy of a prefab gives it.
    public void Awake() { m_itemData = m_itemData.Clone(); }
}

public partial class Character
{
    public HitData.DamageModifiers m_damageModifiers;

    public HitData.DamageModifiers GetDamageModifiers() { return m_damageModifiers; }
}

public partial class HitData
{
    public partial struct DamageModifiers
    {
        public DamageModifier m_fire;
        public DamageModifier GetModifier(DamageType type) { return type == DamageType.Fire ? m_fire : DamageModifier.Normal; }
    }
}

// The status effects a character has, by name hash.
public partial class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();

    public void ApplyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (StatusEffect s in m_statusEffects) { s.ModifyDamageMods(ref mods); }
    }
}

public partial class EnvMan
{
    public static bool s_isFreezing;

    public static bool IsFreezing() { return s_isFreezing; }
    public static bool IsCold() { return s_isCold; }
}

public partial class Humanoid
{
    public VisEquipment m_visEquipment;

    // The swing itself plays on the animator; the stand-in only reports that it started.
    public bool StartAttack(Character target, bool secondaryAttack) { return true; }
}

public partial class VisEquipment
{
    public GameObject m_rightItemInstance;
    public GameObject m_leftItemInstance;
}

public partial class Player
{
    public float m_nearFireTimer = 1000f;
    public bool m_inShelter;
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.None;

    public bool InShelter() { return m_inShelter; }
    public bool InInterior() { return transform.position.y > 3000f; }

    public new void FixedUpdate() { base.FixedUpdate(); UpdateEnvStatusEffects(Time.fixedDeltaTime); }

}

public partial class Fireplace
{
    public GameObject m_enabledObject;

    // Lit: the enabled object shows; a player near it feels the fire.
    private void Start() { if (m_enabledObject != null) { m_enabledObject.SetActive(true); } }

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p != null && Vector3.Distance(p.transform.position, transform.position) < 3f) { p.m_nearFireTimer = 0f; }
    }
}

public partial class EffectArea
{
    public bool m_isHeatType;
}

public partial class CharacterAnimEvent
{
    public Character m_character;
    public Animator m_animator;
    public float m_pauseTimer;

    private void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }

    // Hit pauses count down; when one ends the animator runs at normal speed again.
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_pauseTimer <= 0f) { return; }
        m_pauseTimer -= fixedDeltaTime;
        if (m_pauseTimer <= 0f && m_animator != null) { m_animator.speed = 1f; }
    }

    // An animation event sets the animator's speed.
    public void Speed(float speedScale)
    {
        if (m_animator != null) { m_animator.speed = speedScale; }
    }
}
