using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace KelvinFights.Tests;

/// <summary>The fight step and his blows, through the example as the game runs the plug-in.</summary>
public class FightTests
{
    /// <summary>A Kelvin given boxing on his notepad, with full logging.</summary>
    static readonly string[] Boxer =
    {
        "set Debug.FullLogging true",
        "spawn kelvin 0 0", "notepad", "pick 0 64", "pick 64 2",
    };

    /// <summary>The health the last "print" shows for an actor.</summary>
    static float HealthOf(string output, string name) => float.Parse(
        Regex.Matches(output, "  " + name + @": at [^,]*, health ([\d.]+)").Last().Groups[1].Value, CultureInfo.InvariantCulture);

    [Fact]
    public void StyledKelvinEngagesStrikesAndLowersHealth()
    {
        string output = ExampleRun.Run(ExampleRun.NewFolder(), Boxer.Concat(new[] { "spawn cannibal 3 0", "run 20", "print" }).ToArray());

        Assert.Matches(@"Kelvin1 \(id 1\) fights Cannibal#\d+ at 3\.0 m \(boxing\)", output);
        Assert.Matches(@"Kelvin1 \(id 1\) strikes Cannibal#\d+ at", output);
        Assert.Matches(@"\[hit\] cannibal2 takes [\d.]+ from Kelvin1 \(Melee\)", output);
        Assert.True(HealthOf(output, "cannibal2") < 80f, output);
        // His hitbox cuts as an axe does; his bare hands cut nothing.
        Assert.Contains("the game's impact carried its cut 1, taken off (bare hands never cut a limb)", output);
        Assert.DoesNotContain("loses a limb", output);
    }

    [Fact]
    public void EngagingStopsTheBehaviourHeRuns()
    {
        // You walk off, he follows; an enemy comes up close, so he has no run to it to stop his following.
        string output = ExampleRun.Run(ExampleRun.NewFolder(), Boxer.Concat(new[]
            { "set Fight.Aggression 0", "spawn player 0 -3", "run 2", "spawn player 0 -12", "run 0.5", "print", "spawn cannibal 0 0.3", "run 0.5", "print" }).ToArray());

        int engaged = output.IndexOf("Kelvin1 (id 1) fights Cannibal#");
        Assert.Contains("doing 'Follow Player'", output[..engaged]);
        Assert.DoesNotContain("doing 'Follow Player'", output[engaged..]);
    }

    [Fact]
    public void WalksInUnderTheNoSlideLockBringsHisEnemyDownAndStops()
    {
        // The no-slide lock on (its default): his guard steps and his walk-in carry him to striking distance.
        string output = ExampleRun.Run(ExampleRun.NewFolder(), Boxer.Concat(new[] { "spawn player -5 0", "spawn cannibal 3 0", "run 90", "print" }).ToArray());

        Assert.Equal(0f, HealthOf(output, "cannibal2"));
        Assert.Contains("Kelvin1 (id 1) stops fighting (no enemy left within EngageMeters)", output);
        Assert.Matches(@"  Kelvin1: at [^,]*, health [\d.]+ \(alive\)", output);
    }

    [Fact]
    public void RunsToAFarEnemyUnderTheNoSlideLock()
    {
        // The no-slide lock on (its default): his own loops plant each foot in turn, so the lock lets his run carry him.
        // (His plan may watch or walk in first: 30 s leave room for either.)
        string output = ExampleRun.Run(ExampleRun.NewFolder(),
            Boxer.Concat(new[] { "set Fight.EngageMeters 40", "spawn cannibal 0 35", "run 30", "print" }).ToArray());

        Assert.DoesNotMatch("no headway .* 5 of 5", output);
        Assert.Matches(@"Kelvin1 \(id 1\) strikes Cannibal#\d+ at", output);
        float[] PlaceOf(string name) => Regex.Matches(output, "  " + name + @": at (\S+) ([^,]+),").Last().Groups.Values.Skip(1)
            .Select(g => float.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray();
        float[] kelvin = PlaceOf("Kelvin1"), cannibal = PlaceOf("cannibal2");
        float dx = kelvin[0] - cannibal[0], dz = kelvin[1] - cannibal[1];
        Assert.True(dx * dx + dz * dz < 9f, output);
    }

    [Fact]
    public void StyleNoneOrDisabledLeavesHimOutOfTheFight()
    {
        // No style picked (none), and boxing picked with the plug-in switched off afterwards.
        string none = ExampleRun.Run(ExampleRun.NewFolder(),
            "set Debug.FullLogging true", "spawn kelvin 0 0", "spawn cannibal 3 0", "run 10", "print");
        string off = ExampleRun.Run(ExampleRun.NewFolder(),
            Boxer.Concat(new[] { "set General.Enabled false", "spawn cannibal 3 0", "run 10", "print" }).ToArray());

        foreach (string output in new[] { none, off })
        {
            Assert.Contains("  cannibal2: at", output);
            Assert.DoesNotMatch(@"Kelvin1 \(id 1\) fights ", output);
            Assert.DoesNotContain("from Kelvin1", output);
            Assert.Equal(80f, HealthOf(output, "cannibal2"));
        }
    }

    [Fact]
    public void BlowLandsOnItsTargetAndSparesThePlayerInTheSwing()
    {
        // The player stands where the cannibal stands, so a blow that reaches it reaches him too:
        // with FriendlyFire on he is hit, which shows he is in the swing; with it off he is spared.
        string Run(string friendlyFire) => ExampleRun.Run(ExampleRun.NewFolder(), Boxer.Concat(new[]
            { "set Fight.FriendlyFire " + friendlyFire, "spawn cannibal 1.5 0", "spawn player 1.5 0", "run 20", "print" }).ToArray());
        string off = Run("false");
        string on = Run("true");

        Assert.Matches(@"\[hit\] cannibal2 takes [\d.]+ from Kelvin1 \(Melee\)", off);
        Assert.True(HealthOf(off, "cannibal2") < 80f, off);
        Assert.Contains("[sound] event:/combat/weapons/club/limb_hits_flesh at", off);
        Assert.DoesNotContain("you are hit by Kelvin1", off);
        Assert.Contains("passes through you (the host or solo player) (FriendlyFire off)", off);
        Assert.Contains("[player] you are hit by Kelvin1", on);
    }

    [Fact]
    public void HeldGunFiresAtTheEnemy()
    {
        string output = ExampleRun.Run(ExampleRun.NewFolder(),
            "set Debug.FullLogging true", "spawn player -5 0", "spawn kelvin 0 0",
            "additem Pistol", "give Pistol", "spawn cannibal 8 0", "run 15", "print");

        Assert.Contains("holds Pistol", output);
        Assert.Matches(@"Kelvin1 \(id 1\) fires item 5 at Cannibal#\d+", output);
        Assert.Matches(@"\[hit\] cannibal2 takes [\d.]+ from Kelvin1 \(Projectile\)", output);
        Assert.True(HealthOf(output, "cannibal2") < 80f, output);
    }
}
