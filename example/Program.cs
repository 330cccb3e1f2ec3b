// Plays the host's part: loads the plug-in as the BepInEx loader does, starts a game session
// (a server, or a client with the argument "client"), then plays the game's part from the lines
// typed on standard input, as the README lists them.
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;

// Attaches every type marked BepInPlugin in the plug-in's assembly to its own GameObject before
// any session object exists. It then builds the network, zone system, Game and terminal. Each
// input line is dispatched on its first word, and an unknown word sends the whole line to the
// terminal.
foreach (Type type in typeof(AdminNoDiscovery.Plugin).Assembly.GetTypes())
    if (type.IsDefined(typeof(BepInPlugin), false)) new GameObject().AddComponent(type);
// Any first argument other than "client", or no argument at all, starts a server.
var net = new ZNet(args.FirstOrDefault() != "client");
var zoneSystem = new ZoneSystem();
new GameObject().AddComponent<Game>();
var terminal = new Terminal();

string line;
while ((line = Console.ReadLine()) != null)
{
    // Dropping empty entries lets words be separated by several spaces; a blank line yields no
    // words and falls to the null case.
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // The invariant culture makes "1.5" parse the same under any system locale.
    float At(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
    // The local player is created on first use and reused by every later command.
    Player Local() => Player.m_localPlayer ??= new GameObject().AddComponent<Player>();
    switch (w.FirstOrDefault())
    {
        case null:
            break;
        case "location":
            // A group word after x and z is optional; ElementAtOrDefault gives null when it is
            // absent.
            var location = new ZoneSystem.ZoneLocation(new ZoneSystem.Prefab(w[1]), w.ElementAtOrDefault(4));
            zoneSystem.m_locationInstances.Add(new(location, new Vector3(At(2), 0, At(3)), true));
            break;
        case "peer":
            ZNetPeer peer = net.m_peers.Find(p => p.m_uid == long.Parse(w[1]));
            // Repeating a uid only moves the existing peer, and its host name stays the one given
            // on the first line.
            if (peer == null) net.m_peers.Add(peer = new ZNetPeer { m_uid = long.Parse(w[1]), m_socket = new ZSocket(w[2]) });
            peer.m_refPos = new Vector3(At(3), 0, At(4));
            // Admin rights go to the host name, not the uid, so "leave" does not take them away.
            if (w.ElementAtOrDefault(5) == "admin") net.m_adminList.Add(w[2]);
            break;
        case "leave":
            net.m_peers.RemoveAll(p => p.m_uid == long.Parse(w[1]));
            break;
        case "report":
            // Handles the report as though it had arrived from the peer with this uid.
            ZRoutedRpc.instance.HandleRoutedRPC(long.Parse(w[1]), "AND_DebugState", bool.Parse(w[2]));
            break;
        case "player":
            Local().transform.position = new Vector3(At(1), 0, At(2));
            break;
        case "debug":
            Player.m_debugMode = bool.Parse(w[1]);
            break;
        case "trade":
            var trader = new GameObject().AddComponent<Trader>();
            trader.m_items.AddRange(w.Skip(1));
            trader.DiscoverItems(Local());
            Console.WriteLine("Known items: " + string.Join(", ", Local().m_knownItems));
            break;
        case "wait":
            MonoBehaviour.PassTime(At(1));
            break;
        default:
            // The line is passed unchanged, so a command such as "andreset" runs as typed at the
            // console.
            terminal.TryRunCommand(line);
            break;
    }
}
