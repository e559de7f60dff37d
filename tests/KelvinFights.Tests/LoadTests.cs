using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace KelvinFights.Tests;

/// <summary>The plug-in started as BepInEx starts it (job 1) and its settings brought up once (job 2).</summary>
public class LoadTests
{
    [Fact]
    public void LoadLeavesSettingsPatchesAndRunningParts()
    {
        string folder = ExampleRun.NewFolder();
        string output = ExampleRun.Run(folder, "spawn player 0 0", "spawn kelvin 1 0", "run 1");

        var installed = Regex.Match(output, @"Patches installed: (\d+) of (\d+)");
        Assert.True(installed.Success, output);
        Assert.Equal(installed.Groups[2].Value, installed.Groups[1].Value);
        Assert.Contains("KelvinFights 3.16.0 loaded", output);
        Assert.DoesNotContain("[unity]", output);
        Assert.DoesNotContain("[Error:", output);

        string cfg = File.ReadAllText(ExampleRun.BepInEx(folder, "config/galteno.sotf.kelvinfights.cfg"));
        Assert.Contains("[General]", cfg);
        Assert.Contains("Enabled = true", cfg);
        // The attached Kelvin got his own section, written by the running plug-in.
        Assert.Contains("[Kelvin 1]", cfg);
        Assert.True(File.Exists(ExampleRun.BepInEx(folder, "config/galteno.sotf.kelvinfights.defaults-0.1.38.done")));
    }

    [Fact]
    public void OldDefaultIsRewrittenOnceAndThenKept()
    {
        string folder = ExampleRun.NewFolder();
        string cfg = ExampleRun.BepInEx(folder, "config/galteno.sotf.kelvinfights.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        File.WriteAllText(cfg, "[Advanced]\nDefendChance = 0.6\n");

        ExampleRun.Run(folder);
        Assert.Contains("DefendChance = 0.8", File.ReadAllText(cfg));

        // The marker stops the step: the old value typed again by hand stays.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("DefendChance = 0.8", "DefendChance = 0.6"));
        ExampleRun.Run(folder);
        Assert.Contains("DefendChance = 0.6", File.ReadAllText(cfg));
    }
}
