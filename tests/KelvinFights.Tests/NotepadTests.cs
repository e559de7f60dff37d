using System.IO;
using Xunit;

namespace KelvinFights.Tests;

/// <summary>Kelvin's notepad: a pick is stored per world and Kelvin and fought in, the choices follow the
/// world to another save slot, and the hand-back and other orders act. A guest's pick: GuestTests.</summary>
public class NotepadTests
{
    /// <summary>The choices file a run left.</summary>
    static string Choices(string folder) =>
        File.ReadAllText(ExampleRun.BepInEx(folder, "config/galteno.sotf.kelvinfights.kelvins.txt"));

    [Fact]
    public void PickOnFightPageIsStoredForHimAndHeFightsInIt()
    {
        string folder = ExampleRun.NewFolder();
        // The page lists the configured styles in their order: its second line is brawler.
        string output = ExampleRun.Run(folder, "set Debug.FullLogging true", "set Fight.NotepadStyles boxing,brawler",
            "spawn player 0 0", "spawn kelvin 1 0", "notepad", "pick 0 64", "pick 64 1", "spawn cannibal 4 0", "run 6");

        Assert.Contains("[notepad]   1: Brawler", output);
        Assert.Contains("[hud] Kelvin 1: Brawler", output);
        Assert.Contains("Kelvin1 (id 1) plays cmu_13_17_215_punch_right_hand + cmu_13_18_1375_punch_left_hand", output);
        Assert.Matches(@"(?m)^new-\d+ 1 brawler$", Choices(folder));
        Assert.Matches(@"Kelvin1 \(id 1\) fights Cannibal#\d+ at [\d.]+ m \(brawler\)", output);
    }

    [Fact]
    public void SavingToAnotherSlotCarriesHisStyleAndOwnSettings()
    {
        string folder = ExampleRun.NewFolder();
        ExampleRun.Run(folder, "spawn player 0 0", "spawn kelvin 1 0", "notepad", "pick 0 64", "pick 64 1", "run 0.5", "save 2");
        // Started again as a player would: the save loaded, then its world.
        string output = ExampleRun.Run(folder, "spawn player 0 0", "load 2", "spawn kelvin 1 0", "run 0.5", "print",
            "save 3", "set Kelvin 1.EngageMeters 12");

        Assert.Contains("Kelvin1: at 1.0 0.0, health 100 (alive), doing 'Robby Stand Idle', style brawler", output);
        string choices = Choices(folder);
        Assert.Contains("slot-3 1 brawler", choices);
        // His own settings are kept under the world's new key once it moved.
        Assert.Contains("slot-3 1 EngageMeters=12", choices);
        Assert.DoesNotContain("slot-2 1 EngageMeters", choices);
    }

    [Fact]
    public void AnotherOrderPausesHisFightAndHandBackReturnsHisWeapon()
    {
        string output = ExampleRun.Run(ExampleRun.NewFolder(), "set Debug.FullLogging true",
            "spawn player 0 0", "spawn kelvin 1 0", "additem Katana", "run 0.5", "give Katana",
            "spawn cannibal 4 0", "run 4", "notepad", "pick 0 1", "pick 0 65", "print");

        Assert.Contains("Kelvin1 (id 1) stops fighting (your order: he follows it for 10 s)", output);
        Assert.Contains("[notepad]   65: Hand back the weapon", output);
        Assert.Contains("Kelvin1 (id 1) gives item 1 back: into your inventory", output);
        Assert.Contains("holds nothing", output);
    }
}
