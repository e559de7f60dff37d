// The host's part, and no more: loads KelvinFights as BepInEx does (paths under a folder, the .cfg in its config
// folder, a console log, new Plugin(), Load()), then plays the stand-in game: its world, its frame loop, and a
// player's actions read from a script file.
//
//   dotnet run --project example -- <folder> <script>
//
// Script commands, one a line (# starts a comment); names of actors are the ones "spawn" gives or prints:
//   spawn player|kelvin|cannibal|creepy X Z [name]   put the player or an actor into the world
//   set Section.Key value                            change a setting, as the user does in the .cfg ("set Kelvin 1.Key v")
//   additem Item [count]                             put an item into the player's inventory
//   notepad [kelvin]                                 open Kelvin's notepad (prints its pages)
//   pick PAGE LINE [kelvin]                          pick a line of the notepad
//   bag [kelvin]                                     open the give bag for Kelvin (prints its pages)
//   give Item [kelvin]                               give Kelvin the item through the bag (opened unless open to him)
//   takeback Item [kelvin]                           ask Kelvin for the item back
//   kill NAME                                        the actor's health runs out (he dies after his dying time)
//   save SLOT / load SLOT                            save the world to / load it from a slot
//   run SECONDS                                      let the game run
//   print                                            what a person would see: actors, health, moves, items
//   host LOBBY STEAMID                               (before spawning) be the multiplayer host: log on to Steam as
//                                                    STEAMID and open lobby LOBBY
//   join LOBBY STEAMID                               (before spawning) be a guest: log on as STEAMID and join lobby
//                                                    LOBBY once its host has opened it (waits up to 60 s)
// In a lobby, "run" keeps its frames to the clock, as the game does, so a host and a guest started at the same time
// (two folders, one Steam folder: KF_STEAM_DIR) meet. A guest spawns the same actors in the same order as its host,
// which gives them the same network ids; its notepad orders, gives and take-backs go to its host.
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using KelvinFights;
using Sons.Ai.Vail;
using Sons.Gui;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Save;
using UnityEngine;

namespace Example;

/// <summary>Runs the stand-in game with KelvinFights loaded, from a script.</summary>
public static class Program
{
    /// <summary>The engine's frame time.</summary>
    const float FrameSeconds = 1f / 60f;

    static readonly Dictionary<string, VailActor> Actors = new(StringComparer.OrdinalIgnoreCase);
    static string _folder;

    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Example <folder> <script>");
            return 2;
        }
        _folder = Path.GetFullPath(args[0]);
        BasePlugin plugin = LoadPlugin(_folder);
        StartGame();
        foreach (string raw in File.ReadAllLines(args[1]))
        {
            string line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            Console.WriteLine("> " + line);
            try { Do(plugin, line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) { Console.WriteLine($"! {e.Message}"); }
        }
        // Like quitting the game: out of the lobby, which closes once its last member has left.
        Steamworks.SteamStandIn.LeaveLobby();
        foreach (Exception e in EngineLoop.Errors) Console.WriteLine($"! engine: {e}");
        return EngineLoop.Errors.Count == 0 ? 0 : 1;
    }

    /// <summary>BepInEx's part: its folders under <paramref name="folder"/>, then every [BepInPlugin] type of the
    /// plug-in's assembly created and loaded.</summary>
    public static BasePlugin LoadPlugin(string folder)
    {
        Paths.SetRoot(Path.Combine(folder, "BepInEx"));
        Directory.CreateDirectory(Paths.ConfigPath);
        Type type = typeof(KelvinFights.Plugin).Assembly.GetTypes()
            .Single(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BasePlugin).IsAssignableFrom(t));
        var plugin = (BasePlugin)Activator.CreateInstance(type);
        plugin.Load();
        return plugin;
    }

    /// <summary>The game's part before a world: the ground, its item database, HUD, NPC items, give bag, animation clips and sound system.</summary>
    public static void StartGame()
    {
        GameClips.Load();
        var ground = new GameObject("Terrain").AddComponent<BoxCollider>();
        ground.size = new Vector3(400f, 1f, 400f);
        ground.center = new Vector3(0f, -0.5f, 0f);
        var game = new GameObject("Game");
        game.AddComponent<ItemDatabaseManager>();
        game.AddComponent<HudGui>();
        game.AddComponent<NpcItemManager>();
        game.AddComponent<GiveItemsController>();
        game.AddComponent<FMODUnity.FMOD_StudioSystem>();
    }

    static void Do(BasePlugin plugin, string[] w)
    {
        switch (w[0].ToLowerInvariant())
        {
            case "spawn": Spawn(w); break;
            case "set":
                // A section's name may hold spaces ("Kelvin 1"): the setting's name runs to the first word with a dot.
                int last = Array.FindIndex(w, 1, word => word.Contains('.'));
                string setting = string.Join(" ", w[1..(last + 1)]);
                int dot = setting.IndexOf('.');
                var entry = plugin.Config[setting[..dot], setting[(dot + 1)..]];
                entry.SetSerializedValue(string.Join(" ", w.Skip(last + 1)));
                Console.WriteLine($"  {setting} = {entry.GetSerializedValue()}");
                break;
            case "additem":
                LocalPlayerInventory().AddItem(Item(w[1]).Id, w.Length > 2 ? int.Parse(w[2]) : 1, true, false, null);
                break;
            case "notepad": Robby(w, 1).OpenTactipad(); break;
            case "pick": Robby(w, 3).PickOnTactipad(int.Parse(w[1]), int.Parse(w[2])); break;
            case "bag": Trigger(w, 1).BeginInteraction(); break;
            case "give":
                ItemData item = Item(w[1]);
                // Clicked in the bag as it was opened ("bag"), else the bag opens for it.
                if (GiveItemsController._instance._grabBagController._actor != Kelvin(w, 2)) Trigger(w, 2).BeginInteraction();
                GiveItemsController._instance._grabBagController.Give(LocalPlayerInventory().GetInstance(item.Id));
                GiveItemsController._instance._grabBagController.Close();
                break;
            case "takeback": Trigger(w, 2).RequestItemBack(Item(w[1]).Id); break;
            case "kill":
                // His health runs out: he falls, and dies once the game's dying time is over.
                var stats = Actors[w[1]]._statsManager._statsManager.Stats;
                for (int i = 0; i < stats.Count; i++) stats[i].TryCast<Sons.StatSystem.HealthStat>()?.SetCurrentValue(0f);
                break;
            case "save": SaveGameManager.Save(SlotDir(w[1]), "slot " + w[1], false); break;
            case "load": SaveGameManager.Load(SlotDir(w[1]), SaveGameType.SinglePlayer); break;
            case "run":
                int frames = (int)Math.Round(float.Parse(w[1], CultureInfo.InvariantCulture) / FrameSeconds);
                var clock = System.Diagnostics.Stopwatch.StartNew();
                for (int i = 0; i < frames; i++)
                {
                    EngineLoop.Step(FrameSeconds);
                    // In a lobby the other process plays at the same time: no frame runs ahead of the clock.
                    if (Steamworks.SteamStandIn.Lobby != 0) SleepUntil(clock, (i + 1) * FrameSeconds);
                }
                break;
            case "print": Print(); break;
            case "host":
                BoltNetwork.isServer = BoltNetwork.isRunning = true;
                Steamworks.SteamStandIn.LogOn(ulong.Parse(w[2]));
                Steamworks.SteamStandIn.CreateLobby(ulong.Parse(w[1]));
                new GameObject("Coop").AddComponent<CoopServerCallbacks>();
                Console.WriteLine($"  hosting lobby {w[1]} as {w[2]}");
                break;
            case "join": Join(ulong.Parse(w[1]), ulong.Parse(w[2])); break;
            default: throw new ArgumentException($"unknown command '{w[0]}'");
        }
    }

    /// <summary>A guest's start: logged on to Steam as <paramref name="me"/>, a Bolt client, in the lobby once its host has opened it.</summary>
    static void Join(ulong lobby, ulong me)
    {
        BoltNetwork.isClient = BoltNetwork.isRunning = true;
        Steamworks.SteamStandIn.LogOn(me);
        new GameObject("Coop").AddComponent<CoopClientCallbacks>();
        // The host is started at the same time and may not have opened the lobby yet.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!Steamworks.SteamStandIn.JoinLobby(lobby))
        {
            if (clock.Elapsed.TotalSeconds > 60) throw new TimeoutException($"lobby {lobby} was not opened within 60 s");
            Thread.Sleep(50);
        }
        Console.WriteLine($"  joined lobby {lobby} as {me}, after {clock.Elapsed.TotalSeconds:0.0} s");
    }

    /// <summary>Waits until <paramref name="clock"/> has run <paramref name="seconds"/>.</summary>
    static void SleepUntil(System.Diagnostics.Stopwatch clock, float seconds)
    {
        int ahead = (int)(seconds * 1000f - clock.ElapsedMilliseconds);
        if (ahead > 0) Thread.Sleep(ahead);
    }

    static void Spawn(string[] w)
    {
        var at = new Vector3(float.Parse(w[2], CultureInfo.InvariantCulture), 0f, float.Parse(w[3], CultureInfo.InvariantCulture));
        string kind = w[1].ToLowerInvariant();
        if (kind == "player")
        {
            VailWorld.SpawnPlayer(at);
            return;
        }
        VailActorTypeId type = kind == "kelvin" ? VailActorTypeId.Robby : Enum.Parse<VailActorTypeId>(w[1], true);
        string name = w.Length > 4 ? w[4] : (kind == "kelvin" ? "Kelvin" : w[1]) + (Actors.Count + 1);
        VailActor actor = VailWorld.Spawn(type, at, name);
        Actors[name] = actor;
        Console.WriteLine($"  {name} ({type}) at {at.x:0.#} {at.z:0.#}");
    }

    static VailActor Kelvin(string[] w, int at) =>
        w.Length > at ? Actors[w[at]] : Actors.Values.First(a => a.TypeId == VailActorTypeId.Robby);

    static Robby Robby(string[] w, int at) => Kelvin(w, at).GetComponent<Robby>();

    static ReceiveItemsInteractionTrigger Trigger(string[] w, int at) => Kelvin(w, at).GetComponent<ReceiveItemsInteractionTrigger>();

    static PlayerInventory LocalPlayerInventory() => TheForest.Utils.LocalPlayer.Inventory;

    static ItemData Item(string name) =>
        ItemDatabaseManager.Items.ToArray().First(i => i.Name.Replace(" ", "").Equals(name, StringComparison.OrdinalIgnoreCase));

    static string SlotDir(string slot) => Path.Combine(_folder, "saves", slot);

    /// <summary>What a person would see: each actor's place, health, what he plays and holds.</summary>
    static void Print()
    {
        Console.WriteLine($"  time {Time.time:0.0} s");
        foreach (var (name, actor) in Actors)
        {
            Vector3 p = actor.transform.position;
            string state = actor.IsDead() ? "dead" : actor.IsDying() ? "dying" : "alive";
            string line = $"  {name}: at {p.x:0.0} {p.z:0.0}, health {actor.GetHealth():0.#} ({state}), doing '{actor.GetActiveGroup()?._name}'";
            if (actor.TypeId == VailActorTypeId.Robby)
            {
                int held = WeaponSlot.HeldItem(actor);
                line += $", style {Kelvins.StyleOf(actor)}, move {MovePlayer.PlayingName(actor)}, holds {(held > 0 ? ItemDatabaseManager.ItemById(held)?.Name : "nothing")}";
                // Where the held weapon's model sits on him.
                Transform hand = WeaponSlot.HeldModel(actor)?.transform.parent;
                if (hand != null) line += $" in {hand.name}";
            }
            Console.WriteLine(line);
        }
    }
}
