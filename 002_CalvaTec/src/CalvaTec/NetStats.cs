/*
 * Counts, on a dedicated server only, how full each player's send queue is whenever
 * ZDOMan.SendZDOs runs, and gathers server frame times from ZNet.Update; both feed one shared set
 * of static counters. The first patch call that has a ZNet decides the mode once, and mode 2
 * silences both patches, so an exception in the SendZDOs prefix stops the whole probe. Either
 * patch calls Tick, which arms a one-minute timer on its first call and later fires Report. Report
 * logs per-player lines from the per-uid stats, clears them and appends the frame-rate line, whose
 * counters ServerLine resets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
  /// <summary>
  /// Read-only network probe on a dedicated server. It counts, per player, how often
  /// vanilla ZDOMan.SendZDOs finds the send queue too full to send, and it tracks the
  /// server's frame times. One report line per player and one frame-rate line are
  /// written every minute.
  /// </summary>
  [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
  internal static class ZDOMan_SendZDOs_NetStats
  {
    /// <summary>
    /// Report period in milliseconds, which Tick compares against Environment.TickCount.
    /// </summary>
    private const int LogEveryMs = 60000;
    /// <summary>
    /// Window and MinFree together set the blocked test in Prefix: a round counts as blocked once
    /// Window - queue drops below MinFree, that is, for any queue above 10240 - 2048 = 8192 bytes,
    /// the figure the Decide log line states.
    /// </summary>
    private const int Window = 10240;
    private const int MinFree = 2048;
    /// <summary>
    /// Frame time in seconds above which AddFrame counts a slow frame; 0.05 s is the 50 ms in
    /// ServerLine's text.
    /// </summary>
    private const float SlowFrame = 0.05f;
    /// <summary>
    /// Resolved once from the runtime type of the first peer Prefix sees, then reused for every
    /// later peer.
    /// </summary>
    private static FieldInfo s_peerField;
    // 0 = not decided yet, 1 = on (dedicated server), 2 = off
    internal static int s_mode;
    /// <summary>
    /// Tick time, in Environment.TickCount milliseconds, at which the next report is due; it means
    /// nothing until s_timerOn is set.
    /// </summary>
    private static int s_next;
    private static bool s_timerOn;
    private static int s_frames;
    private static int s_slowFrames;
    private static double s_frameSum;
    private static float s_frameWorst;
    // Steam game-server status lookup: 0 = not resolved, 1 = ready, 2 = not available
    private static int s_gsState;
    private static FieldInfo s_conField;
    private static MethodInfo s_gsStatus;
    private static Type s_statusType;
    private static Type s_laneType;
    private static FieldInfo s_fPing;
    private static FieldInfo s_fOut;
    private static FieldInfo s_fIn;
    private static FieldInfo s_fRate;

    /// <summary>
    /// Per-player counters keyed by ZNetPeer.m_uid; Report empties them after logging, so every
    /// line covers one period.
    /// </summary>
    private static readonly Dictionary<long, Stat> s_stats = new Dictionary<long, Stat>();

    private sealed class Stat
    {
      public string Name;
      /// <summary>
      /// Rounds counts prefix calls, Blocked counts rounds over the threshold, Sum adds queue bytes
      /// for the average and Peak keeps the largest queue seen.
      /// </summary>
      public long Rounds;
      public long Blocked;
      public long Sum;
      public int Peak;
    }

    /// <summary>
    /// Caches the mode on the first call that has a ZNet; a null ZNet returns false without
    /// caching, so the next call tries again.
    /// </summary>
    internal static bool Decide(ZNet zn)
    {
      if (s_mode != 0)
        return s_mode == 1;
      if (ReferenceEquals(zn, null))
        return false;
      s_mode = zn.IsServer() && zn.IsDedicated() ? 1 : 2;
      if (s_mode == 1)
        QualityOfLifePlugin.Log.LogInfo("Net probe on (server, read-only): vanilla sends nothing to a player whose queue is over " + 8192 + " bytes; one line per player and one server frame-rate line every " + 60 + " s.");
      return s_mode == 1;
    }

    /// <summary>
    /// dt is in seconds; the sum yields both the average and the fps, and ServerLine resets the
    /// worst value.
    /// </summary>
    internal static void AddFrame(float dt)
    {
      s_frames++;
      s_frameSum += dt;
      if (dt > s_frameWorst)
        s_frameWorst = dt;
      if (dt > SlowFrame)
        s_slowFrames++;
    }

    /// <summary>
    /// The first call only arms the timer, so the first report comes a full minute after the probe
    /// starts. Comparing now - s_next with zero, rather than now with s_next, keeps working when
    /// Environment.TickCount wraps from int.MaxValue to negative values.
    /// </summary>
    internal static void Tick()
    {
      int now = Environment.TickCount;
      if (!s_timerOn)
      {
        s_timerOn = true;
        s_next = now + LogEveryMs;
        return;
      }
      if (now - s_next >= 0)
      {
        s_next = now + LogEveryMs;
        Report();
      }
    }

    /// <summary>
    /// Example: 3000 frames summing 60 s give avg 20.0 ms and 50.0 fps. Returns null when no frame
    /// was counted, but resets the counters in both cases.
    /// </summary>
    internal static string ServerLine()
    {
      string line = null;
      if (s_frames > 0)
      {
        CultureInfo inv = CultureInfo.InvariantCulture;
        double avg = s_frameSum / s_frames;
        line = "Net: server - frames " + s_frames
          + ", avg " + (avg * 1000d).ToString("0.0", inv)
          + " ms (" + (s_frameSum > 0d ? (s_frames / s_frameSum).ToString("0.0", inv) : "0.0")
          + " fps), worst " + (s_frameWorst * 1000d).ToString("0.0", inv)
          + " ms, slow frames (>50 ms) " + s_slowFrames;
      }
      s_frames = 0;
      s_slowFrames = 0;
      s_frameSum = 0d;
      s_frameWorst = 0f;
      return line;
    }

    /// <summary>
    /// The peer arrives as object and is read through reflection; its m_peer field holds the
    /// ZNetPeer. Example of the blocked test: a queue of 9000 gives 10240 - 9000 = 1240 &lt; 2048,
    /// so the round counts as blocked whether or not flush is set.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(object peer, bool flush)
    {
      if (s_mode == 2 || peer == null)
        return;
      try
      {
        if (s_mode == 0 && !Decide(ZNet.instance))
          return;
        if (s_peerField == null)
          s_peerField = AccessTools.Field(peer.GetType(), "m_peer");
        ZNetPeer netPeer = s_peerField == null ? null : s_peerField.GetValue(peer) as ZNetPeer;
        if (netPeer == null || netPeer.m_socket == null)
          return;
        int queue = netPeer.m_socket.GetSendQueueSize();
        Stat stat;
        if (!s_stats.TryGetValue(netPeer.m_uid, out stat))
        {
          stat = new Stat();
          s_stats[netPeer.m_uid] = stat;
        }
        // The name is refreshed every round, so the report shows the latest player name.
        stat.Name = netPeer.m_playerName;
        stat.Rounds++;
        stat.Sum += queue;
        if (queue > stat.Peak)
          stat.Peak = queue;
        if ((!flush && queue > Window) || Window - queue < MinFree)
          stat.Blocked++;
        Tick();
      }
      catch (Exception e)
      {
        // Setting mode 2 here also stops the ZNet.Update postfix, so frame stats end as well.
        s_mode = 2;
        PrireTo.Quiet.Once("NetStats: ZDOMan.SendZDOs", e);
      }
    }

    /// <summary>
    /// Walks the peers connected now rather than the stats dictionary, so a peer with no SendZDOs
    /// round still gets a line of zeros, and the Clear below drops stats of peers that have left.
    /// </summary>
    internal static void Report()
    {
      ZNet zn = ZNet.instance;
      List<ZNetPeer> peers = !ReferenceEquals(zn, null) ? zn.GetPeers() : null;
      if (peers != null)
      {
        CultureInfo inv = CultureInfo.InvariantCulture;
        foreach (ZNetPeer p in peers)
        {
          if (p == null || p.m_socket == null)
            continue;
          Stat stat;
          s_stats.TryGetValue(p.m_uid, out stat);
          long rounds = stat != null ? stat.Rounds : 0L;
          // The queue average divides two longs, so it is truncated to whole bytes.
          string line = "Net: " + (string.IsNullOrEmpty(p.m_playerName) ? "?" : p.m_playerName)
            + " - send rounds " + rounds
            + ", blocked by the queue " + (rounds > 0L ? (100d * stat.Blocked / rounds).ToString("0.0", inv) : "0.0")
            + "%, queue avg " + (rounds > 0L ? (stat.Sum / rounds).ToString() : "0")
            + " B / peak " + (stat != null ? stat.Peak : 0) + " B";
          string quality = "";
          string rate = "";
          // Steam sockets go through the game-server status call; other sockets use
          // GetConnectionQuality, and PlayFab sockets skip the send-rate query.
          if (p.m_socket is ZSteamSocket)
          {
            int ping;
            float outBytes;
            float inBytes;
            int sendRate;
            if (GameServerStatus(p.m_socket, out ping, out outBytes, out inBytes, out sendRate))
            {
              rate = ", send rate " + sendRate;
              quality = ", ping " + ping + " ms, out " + (outBytes / 1024f).ToString("0.0", inv)
                + " KB/s, in " + (inBytes / 1024f).ToString("0.0", inv) + " KB/s";
            }
          }
          else
          {
            try
            {
              float localQuality;
              float remoteQuality;
              int ping;
              float outBytes;
              float inBytes;
              p.m_socket.GetConnectionQuality(out localQuality, out remoteQuality, out ping, out outBytes, out inBytes);
              quality = ", ping " + ping + " ms, out " + (outBytes / 1024f).ToString("0.0", inv)
                + " KB/s, in " + (inBytes / 1024f).ToString("0.0", inv) + " KB/s";
            }
            catch (Exception e)
            {
              PrireTo.Quiet.Once("NetStats: socket quality", e);
            }
            if (!(p.m_socket is ZPlayFabSocket))
            {
              try
              {
                rate = ", send rate " + p.m_socket.GetCurrentSendRate();
              }
              catch (Exception e)
              {
                PrireTo.Quiet.Once("NetStats: send rate", e);
              }
            }
          }
          // Rate comes before quality, and either part stays empty when its lookup failed.
          line = line + rate + quality;
          QualityOfLifePlugin.Log.LogInfo(line);
        }
      }
      // Clear runs even when ZNet is gone, so a period's counts never carry into the next.
      s_stats.Clear();
      string server = ServerLine();
      if (server != null)
        QualityOfLifePlugin.Log.LogInfo(server);
    }

    /// <summary>
    /// State 2 is permanent: from then on GameServerStatus returns false at once.
    /// </summary>
    private static void Unavailable(string why)
    {
      s_gsState = 2;
      QualityOfLifePlugin.Log.LogInfo("Net probe: ping / send rate / KB/s not available on this server (" + why + ") - those fields are left out; the queue numbers are unaffected.");
    }

    /// <summary>
    /// On the first call it resolves the Steamworks types from the assembly that defines the field
    /// type of ZSteamSocket.m_con; later calls only invoke. A result other than 1 returns false but
    /// keeps the lookup, while any exception turns it off for good through Unavailable.
    /// </summary>
    private static bool GameServerStatus(ISocket socket, out int ping, out float outBytes, out float inBytes, out int sendRate)
    {
      ping = 0;
      outBytes = 0f;
      inBytes = 0f;
      sendRate = 0;
      if (s_gsState == 2)
        return false;
      try
      {
        if (s_gsState == 0)
        {
          s_conField = AccessTools.Field(typeof(ZSteamSocket), "m_con");
          if (s_conField == null)
          {
            Unavailable("ZSteamSocket.m_con not found");
            return false;
          }
          Assembly steam = s_conField.FieldType.Assembly;
          Type sockets = steam.GetType("Steamworks.SteamGameServerNetworkingSockets");
          s_statusType = steam.GetType("Steamworks.SteamNetConnectionRealTimeStatus_t");
          s_laneType = steam.GetType("Steamworks.SteamNetConnectionRealTimeLaneStatus_t");
          if (sockets == null || s_statusType == null || s_laneType == null)
          {
            Unavailable("Steamworks game-server types not found");
            return false;
          }
          s_gsStatus = sockets.GetMethod("GetConnectionRealTimeStatus", BindingFlags.Static | BindingFlags.Public, null,
            new Type[] { s_conField.FieldType, s_statusType.MakeByRefType(), typeof(int), s_laneType.MakeByRefType() }, null);
          s_fPing = s_statusType.GetField("m_nPing");
          s_fOut = s_statusType.GetField("m_flOutBytesPerSec");
          s_fIn = s_statusType.GetField("m_flInBytesPerSec");
          s_fRate = s_statusType.GetField("m_nSendRateBytesPerSecond");
          if (s_gsStatus == null || s_fPing == null || s_fOut == null || s_fIn == null || s_fRate == null)
          {
            Unavailable("GetConnectionRealTimeStatus signature changed");
            return false;
          }
          s_gsState = 1;
        }
        // Invoke writes the by-ref outputs back into args, so the filled status struct is read
        // from args[1] and not from the instance created here.
        object[] args = new object[] { s_conField.GetValue(socket), Activator.CreateInstance(s_statusType), 0, Activator.CreateInstance(s_laneType) };
        object result = s_gsStatus.Invoke(null, args);
        if (Convert.ToInt32(result) != 1)
          return false;
        object status = args[1];
        ping = (int)s_fPing.GetValue(status);
        outBytes = (float)s_fOut.GetValue(status);
        inBytes = (float)s_fIn.GetValue(status);
        sendRate = (int)s_fRate.GetValue(status);
        return true;
      }
      catch (Exception e)
      {
        // Reflection wraps errors thrown inside the invoked method in TargetInvocationException;
        // the inner exception carries the useful message.
        Exception cause = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
        Unavailable(cause.GetType().Name + ": " + cause.Message);
        return false;
      }
    }
  }

  /// <summary>
  /// Adds a frame time and drives Tick on each ZNet.Update, so reports still come when no SendZDOs
  /// round runs.
  /// </summary>
  [HarmonyPatch(typeof(ZNet), "Update")]
  internal static class ZNet_Update_ServerFrames
  {
    private static bool s_off;

    /// <summary>
    /// Unscaled delta time ignores Time.timeScale, so it measures the real frame length.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static float Dt()
    {
      return Time.unscaledDeltaTime;
    }

    private static void Postfix(ZNet __instance)
    {
      // s_off stops only this postfix, while mode 2 stops the SendZDOs prefix as well.
      if (s_off || ZDOMan_SendZDOs_NetStats.s_mode == 2)
        return;
      try
      {
        if (ZDOMan_SendZDOs_NetStats.s_mode == 0 && !ZDOMan_SendZDOs_NetStats.Decide(__instance))
          return;
        ZDOMan_SendZDOs_NetStats.AddFrame(Dt());
        ZDOMan_SendZDOs_NetStats.Tick();
      }
      catch (Exception e)
      {
        s_off = true;
        PrireTo.Quiet.Once("NetStats: ZNet.Update frames", e);
      }
    }
  }
}
