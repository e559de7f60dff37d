using Xunit;

namespace KelvinFights.Tests;

/// <summary>Giving Kelvin weapons through the give bag: its weapon pages and places, his hand, taking back,
/// his blows with it, and his weapon through death and a loaded save.</summary>
public class BagTests
{
    [Fact]
    public void GivenWeaponIsInHisHandWithItsArmedStyleAndANonWeaponIsNotOffered()
    {
        string output = ExampleRun.Run(ExampleRun.NewFolder(), "spawn player 0 0", "spawn kelvin 1 0",
            "additem Katana", "additem PistolAmmo 5", "run 0.5", "bag", "give PistolAmmo", "give Katana", "print",
            "spawn cannibal 4 0", "run 4");

        // The katana has no place in the game's bag: it shows on the weapon place made for it; the ammunition's place
        // on the weapon page is hidden for him.
        Assert.Contains("[bag] page MeleeWeapons: Katana", output);
        Assert.Contains("[bag] page RangedWeapons: (empty)", output);
        Assert.Contains("[bag] Pistol Ammo can't be given", output);
        Assert.Contains("style none, move none, holds Katana in RightHandWeapon", output);
        Assert.Contains("Kelvin1 (id 1) fights holding Katana (item 1): armed style katana", output);
        // The blade, held ahead of his fist, reaches the cannibal he swings at.
        Assert.Matches(@"\[hit\] cannibal2 takes [\d.]+ from Kelvin1", output);
    }

    [Fact]
    public void TakenBackHeHandsItOverDeadHeDropsItLoadedHeHoldsItAgain()
    {
        string output = ExampleRun.Run(ExampleRun.NewFolder(), "spawn player 0 0", "spawn kelvin 1 0",
            "additem Katana", "run 0.5", "give Katana", "takeback Katana", "print",
            "give Katana", "save 1", "kill Kelvin1", "run 5", "print", "load 1", "print");

        Assert.Contains("[actor] Kelvin1 hands the Katana back", output);
        Assert.Contains("[hud] +1 Katana", output);
        Assert.Contains("(alive), doing 'Robby Stand Idle', style none, move none, holds nothing", output);
        Assert.Contains("[world] KatanaPickup lies on the ground", output);
        Assert.Contains("(dead), doing '', style none, move none, holds nothing", output);
        Assert.Matches(@"Kelvin1: at [^,]*, health 100 \(alive\), doing '[^']*', style none, move \S+, holds Katana in RightHandWeapon\s*$", output);
    }
}
