using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace KelvinFights.Tests;

/// <summary>His body in a fight: his own steps, the borrowed cannibal clips, the feet held, his grip.</summary>
public class BodyTests
{
    /// <summary>Kelvin in the notepad style <paramref name="style"/> against a cannibal 5 m away, with FullLogging and
    /// <paramref name="settings"/>, then the <paramref name="more"/> lines.</summary>
    static string Fight(string folder, int style, string[] settings, params string[] more)
    {
        var script = new[] { "set Debug.FullLogging true" }.Concat(settings).Concat(new[]
        {
            "spawn player 0 0", "spawn kelvin 1 0", "notepad", "pick 0 64", $"pick 64 {style}", "spawn cannibal 6 0",
        }).Concat(more).ToArray();
        return ExampleRun.Run(folder, script);
    }

    [Fact]
    public void OwnStepsCarryHimAndHisFeetStayPlanted()
    {
        string folder = ExampleRun.NewFolder();
        string output = Fight(folder, 2, new string[0], "run 12");

        // His own loops carry him: their root motion is taken out of the game's mover and his step handed to it.
        Assert.Contains("his own step handed to it instead", output);
        var carried = Regex.Matches(output, @"moved by his own loops .*?: body (\d+\.\d+) m");
        Assert.True(carried.Any(m => float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > 0.2f), output);
        // While he stands no planted foot slides, and his body stays over his root: the animator writes his pose
        // each frame, so no writer's shift carries over into the next.
        Assert.DoesNotContain("slide by his stance", output);
        Assert.DoesNotContain("body shown away from him", output);
        Assert.DoesNotContain("body away from root", output);
        // The fist clip is loaded, and his arms (under his hips, as his spine is) are not taken for legs.
        Assert.DoesNotContain("not found among the loaded clips", output);
        var arms = Regex.Match(output, @"lets his arms follow his steps \((\d+) arm bones");
        Assert.True(arms.Success && int.Parse(arms.Groups[1].Value) > 0, output);
        // Nor do his hips turn off his facing: in the pose recording (PoseRecorder's format) the line across his
        // up-legs stays within 45 degrees of square to his facing in all but a few of his fought frames.
        using var poses = new BinaryReader(File.OpenRead(ExampleRun.BepInEx(folder, "KelvinFights-poses.bin")));
        poses.ReadBytes(8);
        string[] names = null;
        int frames = 0, off = 0;
        while (poses.BaseStream.Position < poses.BaseStream.Length)
            if (poses.ReadByte() == 0)
            {
                poses.ReadInt32();
                poses.ReadString();
                names = new string[poses.ReadInt32()];
                for (int i = 0; i < names.Length; i++, poses.ReadInt32()) names[i] = poses.ReadString();
            }
            else
            {
                var v = Enumerable.Range(0, 3 * (3 + names.Length) + 3).Select(i => i == 11 ? poses.ReadByte() : poses.ReadSingle()).ToArray();
                int l = 12 + 3 * Array.IndexOf(names, "LeftUpLeg"), r = 12 + 3 * Array.IndexOf(names, "RightUpLeg");
                float x = v[r] - v[l], z = v[r + 2] - v[l + 2];
                frames++;
                if (x * v[7] - z * v[5] < 0.7071f * MathF.Sqrt((x * x + z * z) * (v[5] * v[5] + v[7] * v[7]))) off++;
            }
        Assert.True(frames > 100 && off < frames / 20, $"hips off his facing in {off} of {frames} frames");
    }

    [Fact]
    public void ArmedHePlaysThePlayersClipGripsAndHoldsHisWeaponBareHandedHeClosesBothFists()
    {
        string output = Fight(ExampleRun.NewFolder(), 2, new string[0], "additem Katana", "give Katana", "run 10", "takeback Katana", "run 3");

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
        string output = Fight(ExampleRun.NewFolder(), 7, new[] { $"set Fight.HumanoidRetarget {humanoid}", "set Advanced.TauntClips MaleCannibalTauntA" }, "run 5");

        Assert.Contains("plays the cannibals' clip MaleCannibalTauntA", output);
        var shown = Regex.Match(output, @"shown 'MaleCannibalTauntA' \(MaleCannibalTauntA\) over (\d+) frames: hips 0\.9\d-0\.9\d m");
        Assert.True(shown.Success && int.Parse(shown.Groups[1].Value) > 100, output);
        Assert.Equal(humanoid, output.Contains("KelvinFightsCannibalRig plays on Kelvin through Unity's humanoid retarget"));
    }
}
