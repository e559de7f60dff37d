using System;
using System.Collections.Generic;
using System.IO;
using KelvinFights.Logic;
using Xunit;

namespace KelvinFights.Tests;

/// <summary>The rules of src/Logic the fight rests on: the tables, the kinds read by name or number, the feet.</summary>
public class LogicTests
{
    const string Table = @"# style move damage effect min max when lunge target recover [options] [name]
boxing jab 10 none 0.5 1.2 standing 0 head 0.3 class=close Quick jab
boxing clip:JabCross@0.2,0.5 8 none 0.5 1.1 standing 0 auto 0.2 end=0.8
boxing slip_left 0 dodge 0 0 defend 0 auto 0
boxing cover 0 block 0 0 defend 0 auto 0
armed axe_chop heavy none 0.5 1.5 standing 0.4 auto 0.5
armed cannibal:GrabA@0.3,0.6|GrabB@0.5#RightHand 5 none 0 1 any 0 chest 0
boxing hook 10 none 1.5 0.5 standing 0 head 0.3
boxing hook 10 none 0.5 1 standing 0 belly 0.3
boxing hook 10 none 0.5 1 standing 0 5 0.3";

    [Fact]
    public void MoveTableReadsRowsKindsAndSourcesAndRefusesBadLines()
    {
        var table = MoveTable.Parse(Table.Replace("\n", "\r\n"));

        // Min above max, a target with no name ("belly" is Hips) and a number past Legs.
        Assert.Equal(3, table.BadLines.Count);
        Assert.All(table.BadLines, l => Assert.StartsWith("boxing hook", l));

        var boxing = table.Of("BOXING");
        Assert.Equal(4, boxing.Count);
        var jab = boxing[0];
        Assert.Equal(("Quick jab", 10f, DamageSource.Animation, StrikeTarget.Head, StrikeClass.Close, StrikeWhen.Standing),
            (jab.Name, jab.Damage, jab.From, jab.Target, jab.Class, jab.When));
        Assert.True(jab.Strikes);
        Assert.Equal(ClipKind.Player, boxing[1].Kind);
        Assert.Equal(0.8f, boxing[1].EndShare);

        // A heavy row is the armed heavy source that may take a limb off; numeric damage is not.
        var armed = table.Of("armed");
        Assert.Equal(DamageSource.ItemHeavy, armed[0].From);
        Assert.Equal(0f, armed[0].Damage);
        Assert.True(Situations.MayDismember(armed[0].From));
        Assert.False(Situations.MayDismember(jab.From));

        var grab = armed[1];
        Assert.Equal(ClipKind.Cannibal, grab.Kind);
        Assert.Equal(new[] { "GrabA", "GrabB" }, grab.ClipNames);
        Assert.Equal("RightHand", grab.LimbBone);
        Assert.Equal(new[] { 0.5f }, grab.SharesFor("GrabB"));

        // Nearest range, then the least recently thrown, then the earliest row.
        Assert.Same(jab, table.Pick("boxing", 1f, null, null));
        Assert.Same(boxing[1], table.Pick("boxing", 1f, new Dictionary<string, float> { ["jab"] = 5f }, null));

        // A dodge of each wanted way is tried first, unless a block is asked for.
        var ways = new[] { DodgeWay.Right, DodgeWay.Left };
        Assert.Equal("slip_left", table.PickDefence("boxing", null, null, null, ways).Name);
        Assert.Equal("cover", table.PickDefence("boxing", null, null, StrikeEffect.Block, ways).Name);
    }

    [Fact]
    public void StrikeShapesReadEachLineKindAndShapeTheTable()
    {
        const string text = @"bind;Hips;0 0 0.7071 0.7071
shape;jab;moving;0.6;1.1;1;1.2,1.5;0.25;0.1,0.2;0.5,1.0;0.3;40;10
ground;jab;none;0.2;30;0;0.1;0.4;0
tier;jab;standing;1.5;0.6,1.3;0.3;40;10;0;0;1.1;0.1
shape;axe_chop;stationary;0.5;1;0;1.0
shape;kick;2;0.5;1;0;1.0";
        var bad = new List<string>();
        var shapes = StrikeShapes.Parse(text, bad);

        // A class given as a number is refused.
        Assert.Equal(new[] { "shape;kick;2;0.5;1;0;1.0" }, bad);
        Assert.Equal(new[] { 0f, 0f, 0.7071f, 0.7071f }, shapes.Bind["Hips"]);
        var jab = shapes.Of["jab"];
        Assert.Equal((StrikeClass.Moving, 0.6f, true, 0.25f), (jab.Class, jab.ImpactX, jab.Mirror, jab.FirstBlowSeconds));
        Assert.Equal((true, 0.5f, 1f), (jab.Standing.Lands, jab.Standing.Min, jab.Standing.Max));
        Assert.False(jab.Ground.Lands);
        Assert.Equal(0.6f, jab.ByTier[1.5f].Standing.Min);
        Assert.Equal(new[] { 1.5f }, shapes.Tiers);

        // A row's own class stays; heights and tier reaches come from the shape, and only
        // numeric-damage rows take a tier's range.
        var table = MoveTable.Parse(Table);
        Assert.Equal(new[] { "boxing clip:JabCross@0.2,0.5", "armed cannibal:GrabA@0.3,0.6|GrabB@0.5#RightHand" }, table.ApplyShapes(shapes));
        Assert.Equal(1, table.ApplyReach(null, 1.5f));
        var row = table.Of("boxing")[0];
        Assert.Equal((StrikeClass.Close, 0.6f, 1.3f), (row.Class, row.MinMeters, row.MaxMeters));
        Assert.Equal(new[] { 1.1f }, row.HeightsAt(1.5f));
        var axe = table.Of("armed")[0];
        Assert.Equal((StrikeClass.Stationary, 0.5f, 1.5f), (axe.Class, axe.MinMeters, axe.MaxMeters));

        // At a tier where the jab lands nowhere, the nearest-range pick takes another row, even up close.
        var nowhere = MoveTable.Parse(Table);
        nowhere.ApplyShapes(StrikeShapes.Parse("shape;jab;close;0.6;1;0;1.2\ntier;jab;standing;2;none;0.3;40;10;0;0;1.1;0.1", bad));
        Assert.Same(nowhere.Of("boxing")[1], nowhere.Pick("boxing", 0.1f, null, null, false, 2f));
    }

    [Fact]
    public void AttackClassOrderStartsWithEachClassAndRefinesByDistance()
    {
        foreach (StrikeClass c in Enum.GetValues<StrikeClass>())
            Assert.Equal(c, AttackClass.Order(c)[0]);
        var law = new AttackClassLaw { LowShare = 0.3f, CloseMeters = 1f };
        Assert.Equal(StrikeClass.Low, AttackClass.Choose(3f, false, false, 0.1f, law));
        Assert.Equal(StrikeClass.Close, AttackClass.Choose(0.5f, false, true, 0.9f, law));
        Assert.Equal(StrikeClass.Low, AttackClass.Choose(0.5f, true, true, 0.9f, law));
    }

    [Fact]
    public void KelvinChoicesKeepBadLinesAcrossSaves()
    {
        string path = Path.Combine(Path.GetTempPath(), $"kf-choices-{Guid.NewGuid():N}.txt");
        try
        {
            File.WriteAllLines(path, new[] { "g1 3 boxing", "g1 3 neck=1", "", "g1 3 =odd", "not a kelvin line" });
            var choices = new KelvinChoices(path);
            Assert.Equal(("boxing", "1"), (choices.StyleOf("g1", 3), choices.ValueOf("g1", 3, "neck")));
            Assert.Equal(new[] { "g1 3 =odd", "not a kelvin line" }, choices.BadLines);

            choices.SetStyle("g2", 3, "karate");
            // Copies what the new id lacks and leaves its own answers.
            Assert.Equal(1, choices.Adopt("g1", "g2"));
            choices.SetValue("g1", 3, "neck", null);

            var back = new KelvinChoices(path);
            Assert.Equal(("karate", "1", (string)null), (back.StyleOf("g2", 3), back.ValueOf("g2", 3, "neck"), back.ValueOf("g1", 3, "neck")));
            Assert.Equal(choices.BadLines, back.BadLines);
            Assert.True(back.HasAny("g1"));
            Assert.False(File.Exists(path + ".tmp"));
        }
        finally { File.Delete(path); }
    }

    static readonly AnchorLaw Feet = new AnchorLaw
    {
        StepMeters = 0.1f, MinRate = 2f, RatePerSpeed = 1.5f, RateBase = 1f,
        LiftMax = 0.1f, LiftPerSpeedSquared = 0.005f, ReachMeters = 0.4f, ReleaseSeconds = 0.1f,
    };

    static void Walk(FootAnchors a, float z, float speed, float seconds)
    {
        for (float t = 0; t < seconds; t += 1f / 60f)
            a.Step(0f, z, true, 0.3f, z, true, 0f, speed, 1f / 60f, in Feet, true);
    }

    [Fact]
    public void PlantedFeetHoldThenStepAfterTheBodyOneAtATime()
    {
        var a = new FootAnchors();
        Assert.False(a.LetGo(0f, 0f, 0.3f, 0f, 1f / 60f, in Feet));
        Walk(a, 0f, 0f, 1f / 60f);
        Assert.Equal(FootMode.Planted, a.Mode(FootAnchors.Left));

        // Under the step length the feet stay where they were planted.
        Walk(a, 0.05f, 0f, 1f / 60f);
        Assert.Equal((0f, 0f), (a.Z[0], a.Z[1]));

        // Past it one foot steps, lifted, while the other waits its turn.
        Walk(a, 0.2f, 1f, 0.1f);
        Assert.Equal((FootMode.Stepping, FootMode.Planted), (a.Mode(0), a.Mode(1)));
        Assert.True(a.Lift[0] > 0f && a.Z[0] > 0f && a.Z[0] < 0.2f);
        Assert.Equal(0f, a.Z[1]);

        Walk(a, 0.2f, 0f, 1.5f);
        Assert.Equal((0.2f, 0.2f, 0f, 0f), (a.Z[0], a.Z[1], a.Lift[0], a.Lift[1]));
        Assert.Equal((2, 0), (a.Steps, a.Hurried));

        // Past the reach both go at once, hurried.
        Walk(a, 0.8f, 0f, 0.02f);
        Assert.Equal((FootMode.Stepping, FootMode.Stepping), (a.Mode(0), a.Mode(1)));
        Walk(a, 0.8f, 0f, 1f);
        Assert.Equal((4, 2), (a.Steps, a.Hurried));
    }

    [Fact]
    public void LetGoEasesFeetBackToThePoseOverTheReleaseTime()
    {
        var a = new FootAnchors();
        Walk(a, 0f, 0f, 1f / 60f);
        Walk(a, 0.05f, 0f, 1f / 60f);
        Assert.True(a.LetGo(0f, 0.05f, 0.3f, 0.05f, 0.05f, in Feet));
        Assert.Equal(FootMode.Free, a.Mode(0));
        Assert.InRange(a.Z[0], 0.024f, 0.026f);
        Assert.False(a.LetGo(0f, 0.05f, 0.3f, 0.05f, 0.05f, in Feet));
        Assert.Equal(0.05f, a.Z[0], 5);

        // A step clip walking the legs hands them to the pose the same way.
        a.Restart();
        Walk(a, 0f, 0f, 1f / 60f);
        a.Step(0f, 0.05f, true, 0.3f, 0.05f, true, 0f, 0f, 0.1f, in Feet, false);
        Assert.Equal(FootMode.Free, a.Mode(1));
        Assert.Equal(0.05f, a.Z[1], 5);
    }

    static readonly Situation Close = new Situation { Distance = 1.5f, Facing = 0f, FightSeconds = 1f };

    [Fact]
    public void PathLookAheadGoesOnFromTheSegmentOutOfTheCorner()
    {
        // Past the corner at (10, 10), still his target, he looks 1 m on along the way out of it.
        PathAhead.Point(12f, 10f, new[] { 0f, 10f, 10f, 20f }, new float[4], new[] { 0f, 0f, 10f, 10f }, 4, 2, 1f,
            out float x, out _, out float z);
        Assert.Equal((13f, 10f), (x, z));
    }

    [Fact]
    public void CannibalChoiceTriesTiersFromTheTopAndInterruptsOnlyFromAbove()
    {
        var pick = CannibalChoice.Pick(Close, null, 0f, null, () => 0f);
        Assert.Equal((Tier.High, "Attack Reaction", Act.Strike), (pick.Group.Tier, pick.Group.Name, pick.Thought.Act));

        // With every High group cooling down, the Low tier is tried.
        var cool = new Dictionary<string, float>();
        foreach (var g in CannibalChoice.Table) if (g.Tier == Tier.High) cool[g.Name] = 10f;
        Assert.Equal(Tier.Low, CannibalChoice.Pick(Close, cool, 0f, null, () => 0f).Group.Tier);

        // Nothing in the table cuts short a thought that only VeryHigh may stop.
        Assert.Null(CannibalChoice.Pick(Close, null, 0f, null, () => 0f, CannibalChoice.InterruptFrom(pick, 0f)));
        // Back Away is lifted to its group's tier for its first second.
        var back = new Choice { Group = CannibalChoice.Table[2], Thought = CannibalChoice.Table[2].Thoughts[0] };
        Assert.Equal((Tier.VeryHigh, Tier.High), (CannibalChoice.InterruptFrom(back, 0.5f), CannibalChoice.InterruptFrom(back, 2f)));
        Assert.Equal(Act.BackAway, back.Thought.Act);
    }

    [Fact]
    public void ExchangeDodgeLeavesHimUntouchedAndBrawlersOnlyTakeOrStepBack()
    {
        // The impact patch refuses Evaded and Parried: a dodge on time must be that value.
        Assert.Equal(Outcome.Evaded, Exchange.Resolve(true, true, true));
        Assert.Equal(Outcome.Parried, Exchange.Resolve(false, true, true));
        Assert.Equal(Outcome.GuardedPassive, Exchange.Resolve(false, false, true));
        Assert.Equal(Outcome.Hit, Exchange.Resolve(false, false, false));

        Assert.Equal((Answer.StepBack, Answer.Take),
            (Exchange.Choose(null, BlowKind.Low, true, 0.2f, 0f), Exchange.Choose(null, BlowKind.Low, false, 0.2f, 0f)));
        Assert.Equal(Answer.Dodge, Situations.PerfectAnswer(true, Answer.Take));
        Assert.Equal((BlowKind.Vertical, BlowKind.Low), (Blows.Of("heavy_swing_down"), Blows.Of("jump_kick")));
        Assert.Equal(DodgeWay.Back, Blows.Ways(BlowKind.Low, true)[0]);
        Assert.True(Situations.DefendsAgainst(Aim.Unknown, true));
        Assert.False(Situations.DefendsAgainst(Aim.Away, true));
    }

    [Fact]
    public void GoalBaitsAboveTheBarAndAnAttackingFighterKeepsOnlyTheLeastGap()
    {
        var law = new GoalLaw { BaitAbove = 0.5f, BaitBelow = 0.2f, BaitHoldSeconds = 1f };
        Assert.Equal(Goal.Bait, KelvinMind.Read(0.6f, 1f, default, 0f, 5f, 0f, law));
        Assert.Equal(Goal.Press, KelvinMind.Read(0.3f, 1f, default, 0f, 5f, 0f, law));
        Assert.Equal(Goal.Bait, KelvinMind.Read(0.3f, 1f, Goal.Bait, 0f, 5f, 0f, law));
        Assert.Equal(Goal.Guard, KelvinMind.Read(0.1f, 1f, Goal.Bait, 0f, 5f, 0f, law));

        // FightDriver passes 1 for an attacking fighter and 0 otherwise.
        Assert.Equal(2f, Spacing.Wanted((SpacingState)0, 2f, 0.8f, 3f));
        Assert.Equal(0.8f, Spacing.Wanted((SpacingState)1, 2f, 0.8f, 3f));
        Assert.Equal(3f, Spacing.Wanted(SpacingState.Dodging, 2f, 0.8f, 3f));
    }

    [Fact]
    public void NamedSettingsParseTheirShippedText()
    {
        // The shipped OwnStepClips keeps the older start and stop roles.
        var bad = new List<string>();
        var plan = OwnStepPlan.Parse("WalkStart=IdleToWalkForward, Walk=WalkForward, RunStop=RunForwardToIdle, BackStart=B, "
            + "Back=RobbyWalkBack, TurnAround=IdleTurnAround, None=X, Fly=Y", bad);
        Assert.Equal(new[] { "None=X", "Fly=Y" }, bad);
        Assert.Equal(("WalkForward", "IdleTurnAround"), (plan[StepRole.Walk], plan[StepRole.TurnAround]));
        Assert.Equal(StepRole.TurnAround, FightMessage.Parse(FightMessage.Own(7, 1f, 0f, 1f, OwnStepPlan.Turn(150f, 10f))).Turn);

        var moods = BrawlerMood.Parse("charge=moving/0.3/1/yes, planted=stationary/0/0/no, dirty=close/0.3/0/yes, none=low/0/0/no", bad);
        Assert.Equal((StrikeClass.Moving, StrikeClass.Close), (moods[Mood.Charge].Class, moods[Mood.Dirty].Class));
        Assert.Equal(3, moods.Count);
        var moodLaw = new MoodLaw { DirtyBelowHealth = 0.3f, DirtyEnemies = 0, ChargeFromMeters = 5f };
        Assert.Equal(Mood.Charge, BrawlerMood.Read(2f, 1f, 4, Mood.Charge, false, moodLaw));

        // The body layers index the stored keys, and a stored level reads back by its number.
        Assert.Equal(LiveLevels.Keys.Length, Enum.GetValues<LiveLayer>().Length);
        Assert.Equal(("body.parries", "body.keyposes"), (LiveLevels.Keys[(int)LiveLayer.Parries], LiveLevels.Keys[(int)LiveLayer.KeyPoses]));
        Assert.Equal((BodyLevel.Strong, BodyLevel.Normal), (LiveLevels.FromStored(LiveLevels.Stored(BodyLevel.Strong)), LiveLevels.FromStored("x")));
    }
}
