// Stand-in for the game's classes that the plug-in uses: one world held in memory, with no
// engine, no network and no rendering; deliveries to peers are printed lines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public record struct Vector2s(int x, int y);

public class ZoneSystem
{
    public static ZoneSystem instance;

    public record Prefab(string Name);

    public record ZoneLocation(Prefab m_prefab, string m_group);

    public record LocationInstance(ZoneLocation m_location, Vector3 m_position, bool m_placed);

    public class SimulationDistance
    {
        public int NearSimulationDistance = 2;
        public bool IsClassic = true;
    }

    public SimulationDistance m_simulationDistance = new SimulationDistance();
    public readonly List<LocationInstance> m_locationInstances = new();
    // The last icon set sent to each peer; peer 0 is everyone.
    public readonly Dictionary<long, Dictionary<Vector3, string>> m_sentIcons = new();
    // A global key may carry a value after a space, as in "name value".
    private readonly Dictionary<string, string> m_globalKeys = new();

    public ZoneSystem() => instance = this;

    public List<LocationInstance> GetLocationList() => m_locationInstances;

    public bool GetGlobalKey(string name) => m_globalKeys.ContainsKey(name);

    public void SetGlobalKey(string keyValue)
    {
        string[] parts = keyValue.Split(' ', 2);
        m_globalKeys[parts[0]] = parts.Length > 1 ? parts[1] : null;
    }

    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);

    public List<string> GetGlobalKeys() =>
        m_globalKeys.Select(key => key.Value == null ? key.Key : key.Key + " " + key.Value).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        foreach (LocationInstance loc in m_locationInstances)
            if (loc.m_placed) icons[loc.m_position] = loc.m_location.m_prefab.Name;
    }

    public void SendLocationIcons(long peer)
    {
        var icons = new Dictionary<Vector3, string>();
        GetLocationIcons(icons);
        m_sentIcons[peer] = icons;
        Console.WriteLine("[ICONS] to " + (peer == 0 ? "everyone" : peer.ToString()) + ": " + string.Join(", ", icons.Values));
    }

    public static Vector2s GetZone(Vector3 point) => new((int)Math.Floor(point.x / 64), (int)Math.Floor(point.z / 64));

    public bool ZonesWithinRadius(Vector2s center, Vector2s zone, int radius, bool _) =>
        (zone.x - center.x) * (zone.x - center.x) + (zone.y - center.y) * (zone.y - center.y) <= radius * radius;
}

public class ZSocket(string hostName)
{
    public string GetHostName() => hostName;
}

public class ZNetPeer
{
    public long m_uid;
    public ZSocket m_socket;
    public Vector3 m_refPos;
}

public class ZNet
{
    public static ZNet instance;

    private readonly bool m_isServer;
    public readonly List<ZNetPeer> m_peers = new();
    public readonly HashSet<string> m_adminList = new();

    // Each new session has its own routed RPC instance.
    public ZNet(bool server)
    {
        instance = this;
        m_isServer = server;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetConnectedPeers() => new(m_peers);

    // A client's connection to its server is its peer 0.
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(peer => peer.m_uid == 0);

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Delegate> m_functions = new();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        Console.WriteLine("[RPC] to server: " + methodName + "(" + string.Join(", ", parameters) + ")");

    // A call that arrives from peer sender goes to the handler registered under its name.
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters) =>
        m_functions[methodName].DynamicInvoke([sender, .. parameters]);
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public static bool m_debugMode;

    public readonly HashSet<string> m_knownItems = new();
}

public class Trader : MonoBehaviour
{
    public readonly List<string> m_items = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DiscoverItems(Player player) => player.m_knownItems.UnionWith(m_items);
}

public class Game : MonoBehaviour
{
    // The session's start, which the engine calls once the game object is made.
    private void Start()
    {
    }
}

public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new();

    public class ConsoleEventArgs
    {
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            this.action = action;
            commands[command] = this;
        }
    }

    public void AddString(string text) => Console.WriteLine(text);

    // Runs a typed line: its first word names the command.
    public void TryRunCommand(string text)
    {
        if (commands.TryGetValue(text.Split(' ')[0], out ConsoleCommand command))
            command.action(new ConsoleEventArgs { Context = this });
        else
            AddString("Unknown command: " + text);
    }
}
