/*
 * Hides the map icons of three listed camp prefabs and of one forge-group location until a player
 * near it is not an admin in debug mode, and keeps the local debug player from discovering trader
 * items. A repeating tick has each client send its debug flag to the server over a routed RPC,
 * while the server checks watcher positions against the unrevealed targets. A reveal is stored as
 * a global key built from the location's rounded coordinates. A Harmony postfix on icon building
 * drops every target that lacks that key. A console command removes the keys and resends the
 * icons.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AdminNoDiscovery
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "examplemodder.AdminNoDiscovery";
        public const string PluginName = "Admin No Discovery";
        public const string PluginVersion = "1.0.1";

        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Applies every HarmonyPatch class in this assembly, including the Game.Start hook
            // that registers the debug-report RPC.
            Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly());
            Commands.Register();
            // Unity calls Tick by name, first after 3 seconds and then every 2 seconds.
            InvokeRepeating("Tick", 3f, 2f);
        }

        private void Tick()
        {
            DebugReport.Tick();
            RevealTracker.Tick();
        }

        /// <summary>
        /// Called by name from ResetAll after a delay, and only acts on the server, where the icon
        /// list is built.
        /// </summary>
        public void ResendIcons()
        {
            if (ZoneSystem.instance != null && ZNet.instance != null && ZNet.instance.IsServer())
            {
                ZoneSystem.instance.SendLocationIcons(0L);
            }
        }
    }

    internal static class Targets
    {
        /// <summary>
        /// ResetAll finds this mod's global keys by this prefix, so it must match what KeyFor
        /// produces.
        /// </summary>
        public const string KeyPrefix = "andrev_";

        private static readonly System.Collections.Generic.HashSet<string> Prefabs =
            new System.Collections.Generic.HashSet<string>
            {
                "Vendor_BlackForest",
                "Hildir_camp",
                "BogWitch_Camp"
            };

        private const string ForgePrefab = "MountainCave02";
        private const string ForgeGroup = "AncientUpgradeStation";

        /// <summary>
        /// A listed camp prefab matches by name alone, but the forge prefab also needs the matching
        /// group.
        /// </summary>
        public static bool IsTarget(ZoneSystem.LocationInstance loc)
        {
            if (loc.m_location == null || loc.m_location.m_prefab == null) return false;
            string name = loc.m_location.m_prefab.Name;
            if (Prefabs.Contains(name)) return true;
            return name == ForgePrefab && loc.m_location.m_group == ForgeGroup;
        }

        /// <summary>
        /// The height is ignored: (100.6, 30, -45.4) gives "andrev_101_-45", so locations that
        /// round to the same x and z share one key.
        /// </summary>
        public static string KeyFor(Vector3 pos)
        {
            return KeyPrefix + Mathf.RoundToInt(pos.x) + "_" + Mathf.RoundToInt(pos.z);
        }
    }

    internal static class DebugReport
    {
        public const string RpcName = "AND_DebugState";
        /// <summary>
        /// Server-side map from peer uid to the debug flag that peer last reported.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, bool> ByPeer =
            new System.Collections.Generic.Dictionary<long, bool>();
        /// <summary>
        /// A null value forces the next client tick to send, and a changed RPC instance after a
        /// reconnect also triggers a resend.
        /// </summary>
        private static bool? _lastSent;
        private static ZRoutedRpc _lastRpc;

        public static void Register()
        {
            ZRoutedRpc.instance.Register<bool>(RpcName, OnReport);
            // Clearing the last value makes the client report again after every Game.Start.
            _lastSent = null;
        }

        private static void OnReport(long sender, bool debugOn)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) ByPeer[sender] = debugOn;
        }

        public static bool IsDebugging(long peerUid)
        {
            // A peer that has never reported counts as debugging, so an admin stays excluded as a
            // watcher until a report says otherwise.
            return !ByPeer.TryGetValue(peerUid, out bool on) || on;
        }

        public static void Tick()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            if (ZNet.instance.IsServer())
            {
                // The server never reports its own flag, because GetWatcherPositions reads its
                // local player directly.
                Prune();
                return;
            }
            if (ZNet.instance.GetServerPeer() == null) return;
            bool on = Player.m_debugMode;
            // Sends only when the flag changes or the RPC instance is new.
            if (_lastSent == on && ReferenceEquals(_lastRpc, ZRoutedRpc.instance)) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcName, on);
            _lastSent = on;
            _lastRpc = ZRoutedRpc.instance;
        }

        /// <summary>
        /// Drops entries for uids that are no longer connected, so the map cannot grow with
        /// departed peers.
        /// </summary>
        private static void Prune()
        {
            if (ByPeer.Count == 0) return;
            var connected = new System.Collections.Generic.HashSet<long>();
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers()) connected.Add(peer.m_uid);
            System.Collections.Generic.List<long> remove = null;
            foreach (long uid in ByPeer.Keys)
                if (!connected.Contains(uid)) (remove ?? (remove = new System.Collections.Generic.List<long>())).Add(uid);
            if (remove != null)
                foreach (long uid in remove) ByPeer.Remove(uid);
        }
    }

    internal static class RevealTracker
    {
        /// <summary>
        /// Keys revealed since the last reset, checked alongside the global keys.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Pending =
            new System.Collections.Generic.HashSet<string>();

        public static bool IsRevealed(Vector3 pos)
        {
            string key = Targets.KeyFor(pos);
            // Dereferences ZoneSystem.instance, so callers must check it first.
            return Pending.Contains(key) || ZoneSystem.instance.GetGlobalKey(key);
        }

        public static void Tick()
        {
            if (ZNet.instance == null || ZoneSystem.instance == null || !ZNet.instance.IsServer()) return;
            var watchers = GetWatcherPositions();
            // With no eligible watcher, nothing can be revealed this tick.
            if (watchers.Count == 0) return;

            bool changed = false;
            foreach (ZoneSystem.LocationInstance loc in ZoneSystem.instance.GetLocationList())
            {
                if (!loc.m_placed || !Targets.IsTarget(loc)) continue;
                if (IsRevealed(loc.m_position)) continue;
                foreach (Vector3 p in watchers)
                {
                    // The first watcher in range reveals the location, and the break stops further
                    // checks for it.
                    if (!InZoneLoadArea(p, loc.m_position)) continue;
                    string key = Targets.KeyFor(loc.m_position);
                    Pending.Add(key);
                    ZoneSystem.instance.SetGlobalKey(key);
                    Plugin.Log.LogInfo("[REVEAL] " + loc.m_location.m_prefab.Name + " " + key);
                    changed = true;
                    break;
                }
            }

            // Icons are resent at most once per tick, and only when something was revealed.
            if (changed) ZoneSystem.instance.SendLocationIcons(0L);
        }

        private static bool InZoneLoadArea(Vector3 playerPos, Vector3 locPos)
        {
            ZoneSystem zs = ZoneSystem.instance;
            Vector2s zp = ZoneSystem.GetZone(playerPos);
            Vector2s zl = ZoneSystem.GetZone(locPos);
            int nsd = zs.m_simulationDistance.NearSimulationDistance;
            // Classic mode uses a square of zones. With nsd 2 and the player in zone (0,0), zone
            // (2,-2) counts as in range and zone (3,0) does not.
            if (zs.m_simulationDistance.IsClassic)
                return System.Math.Abs(zp.x - zl.x) <= nsd && System.Math.Abs(zp.y - zl.y) <= nsd;
            return zs.ZonesWithinRadius(zp, zl, nsd, false);
        }

        private static System.Collections.Generic.List<Vector3> GetWatcherPositions()
        {
            var list = new System.Collections.Generic.List<Vector3>();
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            {
                if (peer.m_socket == null) continue;
                // Admins are skipped only while debugging, and non-admin peers always count
                // whatever flag they report.
                if (ZNet.instance.IsAdmin(peer.m_socket.GetHostName()) && DebugReport.IsDebugging(peer.m_uid)) continue;
                list.Add(peer.m_refPos);
            }
            Player local = Player.m_localPlayer;
            // Adds the host's own player unless it is in debug mode. With no local player, nothing
            // is added here.
            if (local != null && !Player.m_debugMode) list.Add(local.transform.position);
            return list;
        }

        /// <summary>
        /// Returns how many prefixed keys were removed.
        /// </summary>
        public static int ResetAll()
        {
            int count = 0;
            foreach (string key in ZoneSystem.instance.GetGlobalKeys())
            {
                if (!key.StartsWith(Targets.KeyPrefix)) continue;
                int space = key.IndexOf(' ');
                // A key with text after a space is cut to the part before it, so "andrev_101_-45
                // 1" becomes "andrev_101_-45".
                string bare = space > 0 ? key.Substring(0, space) : key;
                ZoneSystem.instance.RemoveGlobalKey(bare);
                count++;
            }
            Pending.Clear();
            // Icons are resent half a second later through Plugin.ResendIcons.
            Plugin.Instance.Invoke("ResendIcons", 0.5f);
            return count;
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "GetLocationIcons")]
    internal static class ZoneSystem_GetLocationIcons_Patch
    {
        /// <summary>
        /// Runs on the server only and removes each unrevealed target from the icon dictionary,
        /// which is keyed by position.
        /// </summary>
        private static void Postfix(ZoneSystem __instance, System.Collections.Generic.Dictionary<Vector3, string> icons)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            foreach (ZoneSystem.LocationInstance loc in __instance.GetLocationList())
            {
                if (!loc.m_placed || !Targets.IsTarget(loc)) continue;
                if (RevealTracker.IsRevealed(loc.m_position)) continue;
                icons.Remove(loc.m_position);
            }
        }
    }

    [HarmonyPatch(typeof(Trader), "DiscoverItems")]
    internal static class Trader_DiscoverItems_Patch
    {
        /// <summary>
        /// Returning false skips the original discovery, which happens only for the local player
        /// while debug mode is on.
        /// </summary>
        private static bool Prefix(Player player)
        {
            return player == null || player != Player.m_localPlayer || !Player.m_debugMode;
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_Patch
    {
        /// <summary>
        /// Registers the RPC on each game start.
        /// </summary>
        private static void Postfix()
        {
            DebugReport.Register();
        }
    }

    internal static class Commands
    {
        public static void Register()
        {
            new Terminal.ConsoleCommand("andreset", "AdminNoDiscovery: reset revealed vendor/forge map pins (host or server only)",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    // Off the server the command prints a message and changes nothing.
                    if (ZNet.instance == null || ZoneSystem.instance == null || !ZNet.instance.IsServer())
                    {
                        args.Context.AddString("[AdminNoDiscovery] 서버/호스트/싱글 플레이에서만 실행할 수 있습니다");
                        return;
                    }
                    int n = RevealTracker.ResetAll();
                    args.Context.AddString("[AdminNoDiscovery] 공개 기록 " + n + "개 초기화");
                }, true);
        }
    }
}
