using System.IO;
using System.Text;
using Xunit;

namespace KelvinFights.Tests;

/// <summary>Full logging on a fight: traces, cost meter, action log, pose recording, sound list.</summary>
public class DiagnosticsTests
{
    /// <summary>Kelvin boxes a cannibal for six seconds, then is told not to fight.</summary>
    static readonly string[] Fight =
    {
        "spawn player 0 0", "spawn kelvin 1 0", "notepad", "pick 0 64", "pick 64 2",
        "spawn cannibal 4 0", "run 6", "pick 64 0", "run 1",
    };

    [Fact]
    public void FullLoggingFightWritesPosesAndCostAndOffWritesNeither()
    {
        // Turned on by the script, after Load: the setting is read where it is used.
        string on = ExampleRun.NewFolder();
        string output = ExampleRun.Run(on, ["set Debug.FullLogging true", .. Fight]);
        Assert.Contains("Cost of the fight(s) just over", output);
        Assert.Contains("TEST action", output);
        Assert.Equal("KFPR", Encoding.ASCII.GetString(File.ReadAllBytes(ExampleRun.BepInEx(on, "KelvinFights-poses.bin")), 0, 4));
        Assert.Contains("event:/SotF Events/Mutant SFX/mutantWhooshes/whoosh_medium",
            File.ReadAllLines(ExampleRun.BepInEx(on, "KelvinFights-sounds.txt")));

        string off = ExampleRun.NewFolder();
        output = ExampleRun.Run(off, Fight);
        Assert.DoesNotContain("Cost of the fight", output);
        Assert.DoesNotContain("TEST ", output);
        // The line of a move shown worse than before is the plug-in's info log, not a trace.
        Assert.Contains(" shown '", output);
        Assert.False(File.Exists(ExampleRun.BepInEx(off, "KelvinFights-poses.bin")));
        Assert.False(File.Exists(ExampleRun.BepInEx(off, "KelvinFights-sounds.txt")));
    }

    [Fact]
    public void PoseRecordingReadsBackToTheFightsEnd()
    {
        // Turned on in the .cfg before the run, as a user edits it.
        string folder = ExampleRun.NewFolder();
        string cfg = ExampleRun.BepInEx(folder, "config/galteno.sotf.kelvinfights.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        File.WriteAllText(cfg, "[Debug]\nFullLogging = true\n");
        Assert.Contains("full logging on", ExampleRun.Run(folder, Fight));

        using var read = new BinaryReader(File.OpenRead(ExampleRun.BepInEx(folder, "KelvinFights-poses.bin")));
        Assert.Equal("KFPR", Encoding.ASCII.GetString(read.ReadBytes(4)));
        Assert.Equal(1, read.ReadInt32());
        // The bones record comes first and gives every frame record's length.
        Assert.Equal(0, read.ReadByte());
        read.ReadInt32();
        Assert.StartsWith("Kelvin", read.ReadString());
        int bones = read.ReadInt32();
        for (int i = 0; i < bones; i++)
        {
            read.ReadString();
            Assert.InRange(read.ReadInt32(), -1, bones - 1);
        }
        int frames = 0;
        float last = 0f;
        while (read.BaseStream.Position < read.BaseStream.Length)
        {
            Assert.Equal(1, read.ReadByte());
            float time = read.ReadSingle();
            Assert.True(time >= last, $"frame at {time} after {last}");
            last = time;
            read.ReadBytes(4 + 36 + 1 + 12 * bones);
            frames++;
        }
        Assert.True(frames > 100, $"{frames} frames");
        // The fight is called off at 6 s; its last second is on disk, not left in the buffer.
        Assert.InRange(last, 5.8f, 6.1f);
    }
}
