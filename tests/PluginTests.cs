/*
 * Tests the plug-in by placing locations, connecting peers and advancing the clock, then reading
 * the "andrev_" global keys, the icons sent for 0, or the console output captured since the
 * constructor ran. StartSession swaps in a fresh network and zone system while the test's single
 * Plugin keeps running. Parallel runs are off because Console output and the Player statics are
 * shared.
 */
using System;
using System.IO;
using AdminNoDiscovery;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test loads the plug-in as the loader does and starts a server session; the plug-in's
// static state outlives a session, so each test uses places and peers of its own.
public class PluginTests
{
    private readonly StringWriter output = new StringWriter();
    private ZNet net;
    private ZoneSystem zones;

    public PluginTests()
    {
        // Cancelling the previous test's invokes keeps its timers from ticking during this test's
        // waits; on the first test Instance is null and nothing is called.
        Plugin.Instance?.CancelInvoke();
        Console.SetOut(output);
        Player.m_localPlayer = null;
        Player.m_debugMode = false;
        new GameObject().AddComponent<Plugin>();
        StartSession(true);
    }

    private void StartSession(bool server)
    {
        net = new ZNet(server);
        zones = new ZoneSystem();
        new GameObject().AddComponent<Game>();
    }

    private void Place(string prefab, float x, float z, string group = null) =>
        zones.m_locationInstances.Add(new(new(new(prefab), group), new Vector3(x, 0, z), true));

    private ZNetPeer Join(long uid, float x, float z, bool admin = false)
    {
        // Admin rights follow the host name "host" plus the uid, the same name the socket carries.
        var peer = new ZNetPeer { m_uid = uid, m_socket = new ZSocket("host" + uid), m_refPos = new Vector3(x, 0, z) };
        net.m_peers.Add(peer);
        if (admin) net.m_adminList.Add("host" + uid);
        return peer;
    }

    private bool Revealed(string xz) => zones.GetGlobalKey("andrev_" + xz);

    private static void Wait(float seconds) => MonoBehaviour.PassTime(seconds);

    private static void Report(long uid, bool debugOn) => ZRoutedRpc.instance.HandleRoutedRPC(uid, "AND_DebugState", debugOn);

    /// <summary>
    /// Occurrences are the split pieces minus one: "a[ICONS]b[ICONS]" splits into three pieces,
    /// giving 2.
    /// </summary>
    private int Count(string text) => output.ToString().Split(text).Length - 1;

    [Fact]
    public void Loading_RegistersCommandAndTicksThreeSecondsAfterLoadThenEveryTwo()
    {
        Assert.True(Terminal.commands.ContainsKey("andreset"));
        Place("Hildir_camp", 5000, 5000);
        Join(101, 5000, 5000);
        // The first tick lands 3 s after load, so nothing is revealed at 2.9 s and the camp is
        // revealed at 3.0 s; the next tick comes 2 s later, at 5.0 s.
        Wait(2.9f);
        Assert.False(Revealed("5000_5000"));
        Wait(0.1f);
        Assert.True(Revealed("5000_5000"));
        Place("BogWitch_Camp", 5010, 5000);
        Wait(1.9f);
        Assert.False(Revealed("5010_5000"));
        Wait(0.1f);
        Assert.True(Revealed("5010_5000"));
    }

    [Fact]
    public void Hiding_LeavesOutUnrevealedTargetsAndKeepsOtherPins()
    {
        Place("Vendor_BlackForest", 6000, 0);
        Place("Hildir_camp", 6100, 0);
        Place("BogWitch_Camp", 6200, 0);
        Place("MountainCave02", 6300, 0, "AncientUpgradeStation");
        Place("MountainCave02", 6400, 0, "Other");
        Place("Crypt", 6500, 0);
        zones.SendLocationIcons(0);
        // The unrevealed vendor, Hildir and bog witch camps and the cave grouped
        // AncientUpgradeStation are left out, while the cave of another group and the crypt keep
        // their pins.
        Assert.Equal(new[] { "MountainCave02", "Crypt" }, zones.m_sentIcons[0].Values);
    }

    [Fact]
    public void Revealing_SetsKeyOfNearTargetAndSendsIconsOnce()
    {
        Place("Hildir_camp", 7000, 7000);
        Place("BogWitch_Camp", 7000, 9000);
        // The peer is 128 units from the first camp and 2000 from the second; the later tick
        // reveals nothing new, so icons are not sent again.
        Join(102, 7128, 7000);
        Wait(3);
        Assert.True(Revealed("7000_7000"));
        Assert.False(Revealed("7000_9000"));
        Assert.Equal(new[] { "Hildir_camp" }, zones.m_sentIcons[0].Values);
        Wait(2);
        Assert.Equal(1, Count("[ICONS]"));
    }

    [Fact]
    public void Key_RoundsXAndZ_AndLocationsThatRoundAlikeShareIt()
    {
        // -8000.6 and -8001.4 both round to -8001, and 8000.4 and 7999.6 both round to 8000, so
        // one key reveals both camps.
        Place("Hildir_camp", -8000.6f, 8000.4f);
        Place("Hildir_camp", -8001.4f, 7999.6f);
        zones.SetGlobalKey("andrev_-8001_8000");
        zones.SendLocationIcons(0);
        Assert.Equal(2, zones.m_sentIcons[0].Count);
    }

    [Fact]
    public void NearArea_IsASquareOfZonesInClassicModeElseACircle()
    {
        Place("Hildir_camp", 12832, 12832);
        // An offset of (192, 0) is outside, while in classic mode (128, -128), about 181 units
        // away, is inside, as the corner of a square would be.
        ZNetPeer peer = Join(107, 12832 + 3 * 64, 12832);
        Wait(3);
        Assert.False(Revealed("12832_12832"));
        peer.m_refPos = new Vector3(12832 + 2 * 64, 0, 12832 - 2 * 64);
        Wait(2);
        Assert.True(Revealed("12832_12832"));

        zones.m_simulationDistance.IsClassic = false;
        // A new camp gives a key that is not yet set; in circle mode the same diagonal offset
        // misses it, while (128, 0) reaches it.
        Place("Hildir_camp", 19232, 19232);
        peer.m_refPos = new Vector3(19232 + 2 * 64, 0, 19232 - 2 * 64);
        Wait(2);
        Assert.False(Revealed("19232_19232"));
        peer.m_refPos = new Vector3(19232 + 2 * 64, 0, 19232);
        Wait(2);
        Assert.True(Revealed("19232_19232"));
    }

    [Fact]
    public void Watchers_AdminRevealsOnlyAfterReportingDebugOff_HostOnlyOutsideDebug()
    {
        Place("Hildir_camp", 9000, 9000);
        // An admin peer reveals nothing until it has reported debug off; a report of true keeps
        // the camp hidden.
        Join(103, 9000, 9000, admin: true);
        Wait(3);
        Assert.False(Revealed("9000_9000"));
        Report(103, true);
        Wait(2);
        Assert.False(Revealed("9000_9000"));
        Report(103, false);
        Wait(2);
        Assert.True(Revealed("9000_9000"));

        Place("Hildir_camp", -9000, -9000);
        // On a server the local player is the host, and it reveals only while debug mode is off.
        Player.m_localPlayer = new GameObject().AddComponent<Player>();
        Player.m_localPlayer.transform.position = new Vector3(-9000, 0, -9000);
        Player.m_debugMode = true;
        Wait(2);
        Assert.False(Revealed("-9000_-9000"));
        Player.m_debugMode = false;
        Wait(2);
        Assert.True(Revealed("-9000_-9000"));
    }

    [Fact]
    public void DebugReports_ClientSendsOnChangeAndInANewSessionOnly()
    {
        StartSession(false);
        Join(0, 0, 0);
        // Two ticks with debug off send one report, since the client reports on change; a new
        // session resends the unchanged state once.
        Wait(3);
        Wait(2);
        Assert.Equal(1, Count("AND_DebugState(False)"));
        Player.m_debugMode = true;
        Wait(2);
        Assert.Equal(1, Count("AND_DebugState(True)"));
        StartSession(false);
        Join(0, 0, 0);
        Wait(2);
        Assert.Equal(2, Count("AND_DebugState(True)"));
    }

    [Fact]
    public void DebugReports_IgnoredOnAClient_KeptByTheServerWhilePeerIsConnected()
    {
        StartSession(false);
        // A report that reaches a client is ignored, so at the first server tick the admin peer
        // still counts as unreported.
        Report(104, false);
        StartSession(true);
        Place("Hildir_camp", 10000, 10000);
        ZNetPeer peer = Join(104, 10000, 10000, admin: true);
        Wait(3);
        Assert.False(Revealed("10000_10000"));
        Report(104, false);
        // A peer missing at a tick loses its stored report, so on rejoining it hides the camp
        // again.
        net.m_peers.Remove(peer);
        Wait(2);
        net.m_peers.Add(peer);
        Wait(2);
        Assert.False(Revealed("10000_10000"));
    }

    [Fact]
    public void Trader_SkipsDiscoveryOnlyForTheLocalPlayerInDebugMode()
    {
        var trader = new GameObject().AddComponent<Trader>();
        trader.m_items.Add("Coins");
        Player local = Player.m_localPlayer = new GameObject().AddComponent<Player>();
        var other = new GameObject().AddComponent<Player>();
        // Debug mode stops discovery only for the local player; another player still learns the
        // item, and the local one does once debug is off.
        Player.m_debugMode = true;
        trader.DiscoverItems(local);
        trader.DiscoverItems(other);
        Assert.Empty(local.m_knownItems);
        Assert.Contains("Coins", other.m_knownItems);
        Player.m_debugMode = false;
        trader.DiscoverItems(local);
        Assert.Contains("Coins", local.m_knownItems);
    }

    [Fact]
    public void Reset_RemovesOnlyThePluginsKeysAndHidesPinsAgain_RefusedOffTheServer()
    {
        Place("Hildir_camp", 11000, 11000);
        Join(106, 11000, 11000);
        Wait(3);
        // Clearing the peers keeps later ticks from revealing the camp again after the reset.
        net.m_peers.Clear();
        // Both andrev_ keys are counted whatever follows the prefix, and the unrelated key
        // survives.
        zones.SetGlobalKey("andrev_1_2 7");
        zones.SetGlobalKey("defeated_bonemass");
        new Terminal().TryRunCommand("andreset");
        Assert.Contains("[AdminNoDiscovery] 공개 기록 2개 초기화", output.ToString());
        Assert.Equal(new[] { "defeated_bonemass" }, zones.GetGlobalKeys());
        // Icons are not resent at once: at 0.4 s only the reveal tick's send is counted, and by
        // 0.5 s the list for 0 is empty because the camp is hidden again.
        Wait(0.4f);
        Assert.Equal(1, Count("[ICONS]"));
        Wait(0.1f);
        Assert.Empty(zones.m_sentIcons[0]);

        // On a client the command is refused with a message.
        StartSession(false);
        new Terminal().TryRunCommand("andreset");
        Assert.Contains("[AdminNoDiscovery] 서버/호스트/싱글 플레이에서만 실행할 수 있습니다", output.ToString());
    }
}
