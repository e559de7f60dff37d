/*
 * Holds the shared static tables this plugin reads while fighting: mood styles, stances, enemy
 * windups and weights, behaviour and state name sets, the armed style map, the strike table and
 * the give pages. They start with built-in or empty defaults at type initialisation and can be
 * replaced later. The sets of behaviour, state and group names compare case-insensitively, while
 * the dictionaries keyed by group or style name, and HeavyEnemies, use the default case-sensitive
 * comparer.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using KelvinFights.Logic;
using Sons.Ai.Vail;
using Sons.Gameplay.GrabBag;

namespace KelvinFights;

public partial class Plugin : BasePlugin
{
    internal static Dictionary<Mood, MoodStyle> BrawlerMoods = new Dictionary<Mood, MoodStyle>();
    internal static Dictionary<string, (float, float)> StyleStances = new Dictionary<string, (float, float)>();
    internal static StrikeShapes Shapes = new StrikeShapes();
    /// <summary>
    /// Lookups through Blows.Windup trim the group name but keep case, so keys must match exactly
    /// apart from surrounding spaces.
    /// </summary>
    internal static Dictionary<string, float> EnemyWindups = new Dictionary<string, float>();
    internal static Dictionary<string, float> EnemyLastBlows = new Dictionary<string, float>();
    internal static Dictionary<string, float> GroupWeights = new Dictionary<string, float>();
    internal static Dictionary<string, float> GroupWeightsNoTaunt = new Dictionary<string, float>();
    internal static HashSet<string> EnemyAttackGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    internal static Dictionary<string, float> DodgeShares = new Dictionary<string, float>();
    internal static HashSet<string> HeavyEnemies = new HashSet<string>();
    internal static HashSet<string> EnemyDownBehaviours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    internal static string[] EnemyDownClips = Array.Empty<string>();
    internal static HashSet<string> StunnedStates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    internal static HashSet<string> OutOfReachStates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    internal static string[] AimBones = Array.Empty<string>();
    internal static string[] FearAnimatorSwitches = Array.Empty<string>();
    /// <summary>
    /// Indexing Styles.All[1] requires at least two styles, or type initialisation throws.
    /// </summary>
    internal static string DefaultStyle = Styles.All[1];
    internal static string[] NotepadStyles = Styles.All;
    internal static Dictionary<string, string[]> DemoMoves = new Dictionary<string, string[]>();
    internal static HashSet<string> FleeBehaviours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    internal static HashSet<string> IdleBehaviours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    internal static HashSet<string> SoundKinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    internal static HashSet<string> AllowedWhileFighting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    internal static HashSet<VailActorClassId> EnemyKinds = new HashSet<VailActorClassId>();
    /// <summary>
    /// This is parsed once from the built-in defaults, and its order is the order For tests words
    /// in.
    /// </summary>
    internal static List<(string, string)> ArmedStyleMap = ArmedStyles.Parse(ArmedStyles.Default);
    /// <summary>
    /// The strike table starts parsed from empty text until real data is loaded.
    /// </summary>
    internal static MoveTable Strikes = MoveTable.Parse("");
    internal static GrabBagCategory[] GivePages = Array.Empty<GrabBagCategory>();
    /// <summary>
    /// While this is true, GivePages starts empty, and GivePagesFallback supplies two fixed
    /// categories.
    /// </summary>
    internal static bool GivePagesAuto = true;
    internal static readonly GrabBagCategory[] GivePagesFallback = { (GrabBagCategory)6, (GrabBagCategory)10 };
    static Dictionary<string, string> _customTexts = new Dictionary<string, string>();

    public enum Who
    {
        Everyone,
        HostOnly,
    }
}
