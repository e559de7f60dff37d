using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace KelvinFights.Tests;

/// <summary>A fighting Kelvin meets a cannibal's blows and takes those he does not answer.</summary>
public class DefenceTests
{
    /// <summary>A boxing Kelvin who only defends, and a cannibal that comes at him once the notepad's demo is over.</summary>
    static string[] Fight(string defendChance, params string[] after) => new[]
    {
        "set Debug.FullLogging true",
        "set Fight.Aggression 0",
        "set Advanced.DefendChance " + defendChance,
        "spawn player 0 -3",
        "spawn kelvin 0 0",
        "notepad",
        "pick 0 64",
        "pick 64 2",
        "run 2",
        "spawn cannibal 0 3",
    }.Concat(after).ToArray();

    /// <summary>Kelvin's health in the last "print" before <paramref name="before"/> in the output.</summary>
    static float Health(string output, int before = int.MaxValue)
    {
        var all = Regex.Matches(output, @"  Kelvin1: at [^,]*, health ([\d.]+)").Where(m => m.Index < before).ToList();
        Assert.NotEmpty(all);
        return float.Parse(all[^1].Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
    }

    [Fact]
    public void BlowOnHimIsMetInTime()
    {
        string output = ExampleRun.Run(ExampleRun.NewFolder(), Fight("1", "run 1.5", "print"));

        Assert.Matches(@"answers Cannibal#\d+'s Attack \((Dodge|StepBack|Parry|Block|Take)", output);
        // The first blow is dodged, falls past him, is parried or is taken on his guard, whichever his plan
        // drew: never a whole hit.
        var first = Regex.Match(output, @"untouched|falls past Kelvin1|parried|on his held guard|hit while fighting");
        Assert.True(first.Success, output);
        Assert.NotEqual("hit while fighting", first.Value);
        Assert.True(Health(output) > 200f - 12f, output);
    }

    [Fact]
    public void BlowHeDoesNotAnswerHurtsHim()
    {
        string output = ExampleRun.Run(ExampleRun.NewFolder(), Fight("0", "run 2.5", "print"));

        Assert.Contains("fight health 100 of 100 -> 200 of 200", output);
        Assert.Matches(@"\[hit\] Kelvin1 takes 12 from cannibal2 \(Melee\), health 200 -> 188", output);
        Assert.Contains("after the hit: health 200 -> 188 (fight health)", output);
        Assert.DoesNotContain("answers Cannibal", output);
        Assert.True(Health(output) <= 188f, output);
        // The game's hit reaction lets him go when its clip ends, not HitHoldMaxSeconds after the blow.
        Assert.Contains("hit reaction lets him go", output);
        Assert.DoesNotContain("HitHoldMaxSeconds", output);
    }

    [Fact]
    public void SaveDuringFightKeepsHisRealHealth()
    {
        string folder = ExampleRun.NewFolder();
        string output = ExampleRun.Run(folder, Fight("0", "run 2.5", "print", "save 2", "print"));

        int saved = output.IndexOf("> save 2");
        float fight = Health(output, saved);
        Assert.True(fight < 200f, output);
        using var world = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "saves", "2", "World.json")));
        var kelvin = world.RootElement.GetProperty("Actors").EnumerateArray().Single(a => a.GetProperty("Name").GetString() == "Kelvin1");
        // The file gets his real health (fight health over FightHealthMultiplier 2); the fight goes on with his fight health.
        Assert.Equal(fight / 2f, kelvin.GetProperty("Health").GetSingle(), 2);
        Assert.Equal(fight, Health(output));
    }

    [Fact]
    public void AnsweredComboBlowOfALoneAttackerLeavesTheRestWatched()
    {
        // The third attack is the cannibal's combination: his answer to its first blow must not end the watch
        // on it, so its second blow is watched (and answered) too.
        string output = ExampleRun.Run(ExampleRun.NewFolder(), Fight("1", "run 30"));

        var answered = Regex.Match(output, @"answers Cannibal#\d+'s Combo Attack Reaction");
        Assert.True(answered.Success, output);
        Assert.Contains("Combo Attack Reaction: another blow comes in this swing, watched for it", output[answered.Index..]);
    }

    [Fact]
    public void BlowThatFillsHisKnockdownLevelStaggersHim()
    {
        // Four times the weight: the cannibal's first blow (1) fills his knockdown level (4) at once.
        string output = ExampleRun.Run(ExampleRun.NewFolder(), Fight("0", "set Advanced.DamageTakenMultiplier 4", "run 2.5"));

        Assert.Matches(@"Kelvin1 \(id 1\) is staggered by the game \(level 4 of 4, direction -?\d\): MaleCannibal\w+", output);
    }

    [Fact]
    public void KnockdownThrowsHimLyingAndHeGetsUpToFightOn()
    {
        // A blow that fills his knockdown level: he falls, lies, gets up and fights on.
        string output = ExampleRun.Run(ExampleRun.NewFolder(), Fight("0", "set Advanced.DamageTakenMultiplier 4", "run 8"));

        int up = output.IndexOf("Kelvin1 (id 1) is no longer down: his own getting up plays");
        Assert.True(up > output.IndexOf("Kelvin1 (id 1) lies down like a cannibal: "), output);
        Assert.Matches(@"Kelvin1 \(id 1\) (walks in to|strikes|runs to|picks ')", output[up..]);
    }

    [Fact]
    public void BlowOfASecondAttackerDuringHisDodgeIsHitOrCancelledNotBoth()
    {
        // Without its cannibal 3 m off: one in front of him and one at his side, both in reach at once.
        string output = ExampleRun.Run(ExampleRun.NewFolder(), Fight("1")[..^1].Concat(new[] { "spawn cannibal 0 1.5", "spawn cannibal 1.5 0", "run 12" }).ToArray());

        Assert.Contains("hit while fighting", output);
        // Counted as a hit, the blow lowers his health.
        Assert.DoesNotMatch(new Regex(@"\[hit\] Kelvin1 takes .*, health ([\d.]+) -> \1$", RegexOptions.Multiline), output);
    }

    [Fact]
    public void KelvinWhoDiesInHisFightStaysDeadAtZero()
    {
        string folder = ExampleRun.NewFolder();
        string output = ExampleRun.Run(folder, Fight("0", "set Fight.FightHealthMultiplier 3", "set Advanced.HealthAfterFight 95",
            "run 1", "kill Kelvin1", "run 3", "print", "save 1"));

        Assert.Contains("Kelvin1 (id 1): fight over, health 0 -> 0 of 100", output);
        Assert.Matches(@"  Kelvin1: at [^,]*, health 0 \(dead\)", output);
        using var world = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "saves", "1", "World.json")));
        var kelvin = world.RootElement.GetProperty("Actors").EnumerateArray().Single(a => a.GetProperty("Name").GetString() == "Kelvin1");
        Assert.Equal(0f, kelvin.GetProperty("Health").GetSingle());
    }
}
