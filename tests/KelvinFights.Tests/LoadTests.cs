/*
 * Drives the plug-in through ExampleRun in a fresh folder, feeding it console-style commands, then
 * checks the printed output and the .cfg it leaves under the BepInEx config folder. Tests start
 * either from an empty folder or from one that FolderWithCfg seeds with a hand-written .cfg, so
 * each run sees settings as a user left them.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace KelvinFights.Tests;

/// <summary>The plug-in started as BepInEx starts it and its settings brought up once.</summary>
public class LoadTests
{
    [Fact]
    public void LoadLeavesSettingsPatchesAndRunningParts()
    {
        string folder = ExampleRun.NewFolder();
        string output = ExampleRun.Run(folder, "spawn player 0 0", "spawn kelvin 1 0", "run 1");

        var installed = Regex.Match(output, @"Patches installed: (\d+) of (\d+)");
        Assert.True(installed.Success, output);
        // Compares the total with the installed count as strings, so every patch must apply, e.g.
        // "33 of 33".
        Assert.Equal(installed.Groups[2].Value, installed.Groups[1].Value);
        Assert.Contains("KelvinFights 3.16.0 loaded", output);
        Assert.DoesNotContain("[unity]", output);
        Assert.DoesNotContain("[Error:", output);

        string cfg = File.ReadAllText(ExampleRun.BepInEx(folder, "config/galteno.sotf.kelvinfights.cfg"));
        Assert.Contains("[General]", cfg);
        Assert.Contains("Enabled = true", cfg);
        // The attached Kelvin got his own section, written by the running plug-in.
        Assert.Contains("[Kelvin 1]", cfg);
        // Only the existence of this marker file is checked, not its contents.
        Assert.True(File.Exists(ExampleRun.BepInEx(folder, "config/galteno.sotf.kelvinfights.defaults-0.1.38.done")));
    }

    [Fact]
    public void OldDefaultIsRewrittenOnceAndThenKept()
    {
        string folder = FolderWithCfg("[Advanced]\nDefendChance = 0.6\n");
        string cfg = ExampleRun.BepInEx(folder, "config/galteno.sotf.kelvinfights.cfg");

        // The first run replaces the old value 0.6 with 0.8.
        ExampleRun.Run(folder);
        Assert.Contains("DefendChance = 0.8", File.ReadAllText(cfg));

        // The marker stops the step: the old value typed again by hand stays.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("DefendChance = 0.8", "DefendChance = 0.6"));
        // This run finds the marker left by the first one and leaves the hand-typed 0.6 alone.
        ExampleRun.Run(folder);
        Assert.Contains("DefendChance = 0.6", File.ReadAllText(cfg));
    }

    [Fact]
    public void MistypedGivePagesFallsBackOnAuto()
    {
        string folder = FolderWithCfg("[Weapons]\nGivePages = Bogus\n");

        // The wrong value must be reported, yet all patches still install and the Machete still
        // lands on the MeleeWeapons page.
        string output = ExampleRun.Run(folder, "spawn player 0 0", "spawn kelvin 1 0", "additem Machete", "bag");
        Assert.Contains("Setting Weapons.GivePages = 'Bogus' is wrong", output);
        Assert.Contains("Patches installed: 33 of 33", output);
        Assert.Contains("[bag] page MeleeWeapons: Machete", output);
    }

    [Fact]
    public void CorrectedLivingBodySettingTurnsItsLayerBackOn()
    {
        string folder = FolderWithCfg("[Advanced]\nLeanInertia = 1.2\n[Debug]\nFullLogging = true\n");

        // Two fights, the setting corrected between them.
        string[] fight = { "pick 64 2", "run 5", "pick 64 0", "run 6" };
        // The spread puts the same fight commands before and after the set command, so the run
        // holds two identical fights.
        string output = ExampleRun.Run(folder, ["spawn player 0 0", "spawn kelvin 1 0", "spawn cannibal 5 0", "notepad", "pick 0 64",
            .. fight, "set Advanced.LeanInertia 0.5", .. fight]);
        var leans = Regex.Matches(output, @"living body in this fight: leaned up to ([\d.]+)");
        Assert.Equal(2, leans.Count);
        // With LeanInertia 1.2 the first fight reports a lean of 0.0; after the change to 0.5 the
        // second must report a nonzero lean.
        Assert.Equal("0.0", leans[0].Groups[1].Value);
        Assert.NotEqual("0.0", leans[1].Groups[1].Value);
    }

    /// <summary>A fresh folder whose .cfg holds <paramref name="text"/>, as a user wrote it before the start.</summary>
    static string FolderWithCfg(string text)
    {
        string folder = ExampleRun.NewFolder();
        string cfg = ExampleRun.BepInEx(folder, "config/galteno.sotf.kelvinfights.cfg");
        // A new folder may have no config directory yet, so it is created before the file is
        // written.
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        File.WriteAllText(cfg, text);
        return folder;
    }
}
