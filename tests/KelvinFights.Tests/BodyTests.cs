using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace KelvinFights.Tests;

/// <summary>His body in a fight (jobs 24 to 27): his own steps, the borrowed cannibal clips, the feet held, his grip.</summary>
public class BodyTests
{
    /// <summary>Kelvin in the notepad style <paramref name="style"/> against a cannibal 5 m away, with FullLogging and
    /// <paramref name="settings"/>, then the <paramref name="more"/> lines.</summary>
    static string Fight(int style, string[] settings, params string[] more)
    {
        var script = new[] { "set Debug.FullLogging true" }.Concat(settings).Concat(new[]
        {
            "spawn player 0 0", "spawn kelvin 1 0", "notepad", "pick 0 64", $"pick 64 {style}", "spawn cannibal 6 0",
        }).Concat(more).ToArray();
        return ExampleRun.Run(ExampleRun.NewFolder(), script);
    }

    [Fact]
    public void OwnStepsCarryHimAndHisFeetStayPlanted()
    {
        string output = Fight(2, new string[0], "run 12");

        // His own loops carry him: their root motion is taken out of the game's mover and his step handed to it.
        Assert.Contains("his own step handed to it instead", output);
        var carried = Regex.Matches(output, @"moved by his own loops .*?: body (\d+\.\d+) m");
        Assert.True(carried.Any(m => float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > 0.2f), output);
        // While he stands his feet hold him (the no-slide lock), no planted foot slides, and his body stays over
        // his root: the animator writes his pose each frame, so no writer's shift carries over into the next.
        Assert.Contains("the no-slide lock held his body back", output);
        Assert.DoesNotContain("slide by his stance", output);
        Assert.DoesNotContain("body shown away from him", output);
        Assert.DoesNotContain("body away from root", output);
        // The fist clip is loaded, and his arms (under his hips, as his spine is) are not taken for legs.
        Assert.DoesNotContain("not found among the loaded clips", output);
        var arms = Regex.Match(output, @"lets his arms follow his steps \((\d+) arm bones");
        Assert.True(arms.Success && int.Parse(arms.Groups[1].Value) > 0, output);
    }

    [Fact]
    public void ArmedHePlaysThePlayersClipGripsAndHoldsHisWeaponBareHandedHeClosesBothFists()
    {
        string output = Fight(2, new string[0], "additem Katana", "give Katana", "run 10", "takeback Katana", "run 3");

        // The katana's clip row: its clip played on his rig copy, his right hand's fingers posed from it, his arms too.
        Assert.Contains("plays the player's clip PlayerKatanaSwing", output);
        var grip = Regex.Match(output, @"grips his weapon: (\d+) finger bones");
        Assert.True(grip.Success && int.Parse(grip.Groups[1].Value) > 0, output);
        Assert.Contains("holds his weapon like the player", output);
        // Given back, he fights on with his fists: the fingers of both hands.
        var fists = Regex.Match(output, @"closes his fists: (\d+) finger bones");
        Assert.True(fists.Success && int.Parse(fists.Groups[1].Value) == 2 * int.Parse(grip.Groups[1].Value), output);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HumanoidRetargetOnAndOffBothPoseABorrowedCannibalClip(bool humanoid)
    {
        // Like a cannibal, he taunts as he enters the fight, with the one taunt left to him.
        string output = Fight(7, new[] { $"set Fight.HumanoidRetarget {humanoid}", "set Advanced.TauntClips MaleCannibalTauntA" }, "run 5");

        Assert.Contains("plays the cannibals' clip MaleCannibalTauntA", output);
        var shown = Regex.Match(output, @"shown 'MaleCannibalTauntA' \(MaleCannibalTauntA\) over (\d+) frames: hips 0\.9\d-0\.9\d m");
        Assert.True(shown.Success && int.Parse(shown.Groups[1].Value) > 100, output);
        Assert.Equal(humanoid, output.Contains("KelvinFightsCannibalRig plays on Kelvin through Unity's humanoid retarget"));
    }
}
