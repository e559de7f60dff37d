using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using KelvinFights.Logic;
using Steamworks;
using Xunit;

namespace KelvinFights.Tests;

/// <summary>Guests see the host's Kelvin fight, and their notepad picks, gives and take-backs reach the
/// host under WhoCanChange: a host and a guest run of the example meet through one Steam folder.</summary>
public class GuestTests
{
    /// <summary>The mod's P2P channel (GuestView.Channel).</summary>
    const int Channel = 19270;

    [Fact]
    public async Task HostStrikeStartsTheSameMoveOnTheGuest()
    {
        Environment.SetEnvironmentVariable("KF_STEAM_DIR", ExampleRun.NewFolder());
        // Both run at once, their frames kept to the clock: the host waits 5 s for the guest before Kelvin's strike.
        var host = Task.Run(() => ExampleRun.Run(ExampleRun.NewFolder(),
            "host 1 100", "set Debug.FullLogging true", "set Performance.GuestCheckSeconds 0.25",
            "spawn player 0 0", "spawn kelvin 1 0", "run 5", "notepad", "pick 0 64", "pick 64 7", "run 1"));
        string guest = await Task.Run(() => ExampleRun.Run(ExampleRun.NewFolder(),
            "join 1 200", "set Debug.FullLogging true", "set Performance.GuestCheckSeconds 0.25",
            "spawn player 0 1", "spawn kelvin 1 0", "run 8"));
        string hosted = await host;

        Assert.Contains("Multiplayer: guest 200 answered our hello", hosted);
        // The cannibal style's demo is a strike of its table, sent as one.
        Match sent = Regex.Match(hosted, @"first Kelvin move sent to guest 200: 'KF1 play 1 0 cannibal (\S+)'");
        Assert.True(sent.Success, hosted);
        Assert.Contains("Multiplayer: the host runs KelvinFights 3.16.0 (lobby 1, host 100)", guest);
        Assert.Contains("the host's hello received, answered (Steam took it)", guest);
        Assert.Contains($"Kelvin1 (id 1) plays {sent.Groups[1].Value} ", guest);
        Assert.Matches(@"Multiplayer: Kelvin1 \(id 1\) shows the host's .+ \(cannibal\)", guest);
        Assert.DoesNotContain("[Error:", hosted + guest);
    }

    [Fact]
    public async Task GuestsPickGiveAndTakeBackReachTheHost()
    {
        Environment.SetEnvironmentVariable("KF_STEAM_DIR", ExampleRun.NewFolder());
        // The guest picks karate (the page's line 3) for the second Kelvin, gives him a Machete, then asks for it back.
        var host = Task.Run(() => ExampleRun.Run(ExampleRun.NewFolder(),
            "host 2 100", "set Debug.FullLogging true", "spawn player 0 0", "spawn kelvin 1 0", "spawn kelvin 2 0", "spawn cannibal 5 0", "run 12"));
        string guest = await Task.Run(() => ExampleRun.Run(ExampleRun.NewFolder(),
            "join 2 200", "set Debug.FullLogging true", "set Performance.GuestCheckSeconds 0.25",
            "spawn player 0 1", "spawn kelvin 1 0", "spawn kelvin 2 0", "spawn cannibal 5 0", "additem Machete", "run 1",
            "notepad Kelvin2", "pick 0 64 Kelvin2", "pick 64 3 Kelvin2", "run 3", "give Machete Kelvin2", "run 2", "takeback Machete Kelvin2", "run 1"));
        string hosted = await host;

        Assert.Contains("[world] Kelvin2 takes order 64/3 from a guest", hosted);
        Assert.Matches(@"Kelvin2 \(id 2, game \S+\): style karate \(notepad\)", hosted);
        Assert.Matches(@"Kelvin2 \(id 2\) fights Cannibal#\d+ at [\d.]+ m \(karate\)", hosted);
        Assert.Contains("Kelvin2 (id 2) holds Machete (item 2)", hosted);
        Assert.Contains("Multiplayer: Kelvin2 (id 2) shows item 2 in his hand, as the host says", guest);
        Assert.Matches(@"\[actor\] Kelvin2 hands the Machete back\r?\n\[hud\] \+1 Machete", guest);
    }

    [Fact]
    public async Task UnderHostOnlyTheHostRefusesAGuestsPickAndTakeBackAndDropsHisGive()
    {
        Environment.SetEnvironmentVariable("KF_STEAM_DIR", ExampleRun.NewFolder());
        // The guest's notepad page and bag are opened before the host turns HostOnly on, and used after it (room for a
        // guest that starts a few seconds late).
        var host = Task.Run(() => ExampleRun.Run(ExampleRun.NewFolder(),
            "host 3 100", "set Debug.FullLogging true", "spawn player 0 0", "spawn kelvin 1 0", "additem Katana", "give Katana", "run 8",
            "set Multiplayer.WhoCanChange HostOnly", "notepad", "pick 0 64", "pick 64 2", "run 9", "print"));
        await Task.Run(() => ExampleRun.Run(ExampleRun.NewFolder(),
            "join 3 200", "spawn player 0 1", "spawn kelvin 1 0", "additem Machete", "run 1", "notepad", "pick 0 64", "bag", "run 9",
            "pick 64 3", "takeback Katana", "give Machete"));
        string hosted = await host;

        Assert.Contains("Multiplayer: a guest's order 64 for Kelvin1 refused (WhoCanChange = HostOnly)", hosted);
        Assert.Contains("Kelvin1 (id 1) keeps item 1: a guest asked (WhoCanChange = HostOnly)", hosted);
        Assert.Matches(@"the guest's item 2 put on the ground \(WhoCanChange = HostOnly\)\r?\n\[world\] MachetePickup lies on the ground", hosted);
        // The host's own pick is his to make.
        Assert.Matches(@"Kelvin1: .*, style boxing, .*, holds Katana", hosted);
    }

    [Fact]
    public async Task MessageFromSomeoneOtherThanTheLobbyOwnerIsDropped()
    {
        SteamStandIn.Folder = ExampleRun.NewFolder();
        Environment.SetEnvironmentVariable("KF_STEAM_DIR", SteamStandIn.Folder);
        // This process is the host 100 (its lobby says it runs the mod) and a stranger 300.
        SteamStandIn.LogOn(100);
        SteamStandIn.CreateLobby(1);
        SteamMatchmaking.SetLobbyData(new CSteamID(1), HostAdvert.Key, HostAdvert.Format("3.16.0", false));
        var guest = Task.Run(() => ExampleRun.Run(ExampleRun.NewFolder(),
            "join 1 200", "set Debug.FullLogging true", "spawn player 0 1", "spawn kelvin 1 0", "run 3"));

        // The guest reads the channel once it has told the lobby it runs the mod.
        var clock = Stopwatch.StartNew();
        while (SteamMatchmaking.GetLobbyMemberData(new CSteamID(1), new CSteamID(200), HostAdvert.Key) == "" && clock.Elapsed.TotalSeconds < 30)
            await Task.Delay(20);
        // The same strike, first from the stranger, then from the lobby owner.
        byte[] strike = Encoding.UTF8.GetBytes("KF1 play 1 0 cannibal cmu_13_17_215_punch_right_hand");
        SteamStandIn.LogOn(300);
        SteamNetworking.SendP2PPacket(new CSteamID(200), strike, (uint)strike.Length, EP2PSend.k_EP2PSendReliable, Channel);
        SteamStandIn.LogOn(100);
        SteamNetworking.SendP2PPacket(new CSteamID(200), strike, (uint)strike.Length, EP2PSend.k_EP2PSendReliable, Channel);
        string output = await guest;

        Assert.Contains("Multiplayer: message dropped (logged once): from 300, lobby owner 100", output);
        Assert.Single(Regex.Matches(output, "shows the host's Swing right"));
    }
}
