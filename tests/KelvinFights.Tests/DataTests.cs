using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KelvinFights.Logic;
using Xunit;

namespace KelvinFights.Tests;

/// <summary>The data shipped inside the plug-in (src/data), read as the plug-in reads it.</summary>
public class DataTests
{
    static readonly System.Reflection.Assembly Plugin = typeof(MoveTable).Assembly;

    static string Text(string resource)
    {
        using var stream = Plugin.GetManifestResourceStream(resource);
        Assert.True(stream != null, resource + " is not embedded");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    [Fact]
    public void ShippedDataLoadsWhole()
    {
        // As LoadStrikes: the table, the shapes written into it, no line refused and no strike left unshaped.
        var table = MoveTable.Parse(Text("KelvinFights.move-table.txt"));
        Assert.Empty(table.BadLines);
        var badShapes = new List<string>();
        var shapes = StrikeShapes.Parse(Text("KelvinFights.strike-shapes.txt"), badShapes);
        Assert.Empty(badShapes);
        Assert.Empty(table.ApplyShapes(shapes));
        table.ApplyReach(new List<string>(), KeyTiers.Snap(1f, shapes.Tiers));

        // Every style can strike, guard, block and dodge each way; the armed ones of the give bag have a reach.
        foreach (string style in Styles.All.Where(s => s != Styles.None))
        {
            Assert.True(table.Of(style).Any(s => s.Strikes), style + " has no strike");
            Assert.True(table.PickStance(style) != null, style + " has no stance");
            Assert.True(table.PickDefence(style, null, null, StrikeEffect.Block) != null, style + " has no block");
            foreach (var way in new[] { DodgeWay.Back, DodgeWay.Left, DodgeWay.Right })
                Assert.True(table.PickDefence(style, null, s => s.Way == way, StrikeEffect.Dodge) != null, $"{style} has no dodge {way}");
        }
        var armed = ArmedStyles.Parse(ArmedStyles.Default);
        foreach (string weapon in new[] { "Katana", "Machete", "Stick", "Crafted Axe", "Pistol" })
            Assert.True(table.Reach(ArmedStyles.For(weapon, armed)) > 0f, weapon + " has no armed style with a reach");

        // As MovePlayer: the bank holds every demo move and every move the table names (a clip row names the game's), and
        // the stances loop.
        MoveBank bank;
        using (var stream = Plugin.GetManifestResourceStream("KelvinFights.kelvin-moves.bin"))
            bank = MoveBank.Read(stream);
        Assert.Equal("Hips", bank.BonePaths[0]);
        foreach (var demos in new[] { MoveBank.DefaultDemos, MoveBank.EarlierDemos })
            foreach (var pair in MoveBank.ParseDemos(demos))
                foreach (string id in pair.Value)
                    Assert.True(bank.Moves.ContainsKey(id), $"demo move {id} ({pair.Key}) is not in the bank");
        foreach (string style in Styles.All)
            foreach (var row in table.Of(style).Where(r => r.Clip == null))
            {
                foreach (string part in row.Parts)
                    Assert.True(bank.Moves.ContainsKey(part), $"{style} {row.Name}: {part} is not in the bank");
                var move = bank.Moves[row.Parts[0]];
                if (row.When == StrikeWhen.Stance) Assert.Equal("guard", move.Kind);
                if (row.When == StrikeWhen.Step) Assert.True(move.Travels, $"{style} {row.Name} goes nowhere");
                if (row.Strikes && row.When != StrikeWhen.Down) Assert.NotEmpty(move.Impacts);
            }

        // The poses, rigs, limits and bag places parse; the rigs have their hips and root.
        string[] leaves = Array.ConvertAll(bank.BonePaths, p => p.Substring(p.LastIndexOf('/') + 1));
        Assert.True(KeyPoses.Parse(Text("KelvinFights.key-poses.txt"), leaves).Count > 0);
        var rest = CannibalRig.Parse(Text("KelvinFights.kelvin-rest.txt"));
        Assert.All(bank.BonePaths, p => Assert.Contains(rest.Bones, b => b.Path == p));
        Assert.Empty(HumanMap.Missing(HumanMap.ForKelvin(rest)));
        string[] rigs = Plugin.GetManifestResourceNames().Where(n => n.StartsWith("KelvinFights.rig-", StringComparison.Ordinal))
            .Append("KelvinFights.cannibal-rig.txt").ToArray();
        Assert.True(rigs.Length > 1);
        foreach (string name in rigs)
        {
            var rig = CannibalRig.Parse(Text(name));
            Assert.Contains(rig.Follows, f => f.Kelvin == "Hips" && rig.Bones.Any(b => b.Path == f.Source));
            Assert.Empty(HumanMap.Missing(HumanMap.ForRig(rig)));
        }
        var limits = BoneLimits.Parse(Text("KelvinFights.bone-limits.txt"));
        Assert.True(leaves.Where(n => n != "Hips").All(limits.Covers));
        var badPlaces = new List<string>();
        Assert.NotEmpty(BagPlaceTable.Parse(Text("KelvinFights.bag-places.txt"), badPlaces));
        Assert.Empty(badPlaces);
    }
}
