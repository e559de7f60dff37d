// Stand-in for the game's saves (Sons.Save) and game setup (Sons.Gameplay.GameSetup): a save is a
// folder per slot (the slot id is the folder's name) holding the world (the game's id, each actor's
// health and the items given to him) and the player (his inventory), as JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Sons.Ai.Vail;
using Sons.Gameplay.GameSetup;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.StatSystem;
using TheForest.Utils;

namespace Sons.Save
{
    /// <summary>What a load is for.</summary>
    public enum SaveGameType
    {
        /// <summary>A world played alone.</summary>
        SinglePlayer,
        /// <summary>A multiplayer world, on its host.</summary>
        Multiplayer,
        /// <summary>A guest's own character in someone else's world.</summary>
        MultiplayerClient,
    }

    /// <summary>Saves the game into a slot folder and loads it back.</summary>
    public static class SaveGameManager
    {
        const string WorldFile = "World.json";
        const string PlayerFile = "Player.json";
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>The world as saved.</summary>
        sealed class WorldSave
        {
            /// <summary>The save's name.</summary>
            public string Name { get; set; }
            /// <summary>The game's id.</summary>
            public string GameId { get; set; }
            /// <summary>The actors of the world.</summary>
            public List<ActorSave> Actors { get; set; } = new List<ActorSave>();
        }

        /// <summary>One actor as saved.</summary>
        sealed class ActorSave
        {
            /// <summary>His unique id in the world.</summary>
            public int UniqueId { get; set; }
            /// <summary>His name, for whoever reads the file.</summary>
            public string Name { get; set; }
            /// <summary>His health.</summary>
            public float Health { get; set; }
            /// <summary>The item ids of his store.</summary>
            public List<int> Items { get; set; } = new List<int>();
        }

        /// <summary>The player as saved.</summary>
        sealed class PlayerSave
        {
            /// <summary>The item ids of his inventory.</summary>
            public List<int> Items { get; set; } = new List<int>();
        }

        /// <summary>Saves into the folder <paramref name="dir"/> (made when missing): the player, and
        /// unless <paramref name="savePlayerOnly"/> (a guest saving his own character) the world,
        /// under the name <paramref name="saveName"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Save(string dir, string saveName, bool savePlayerOnly)
        {
            Directory.CreateDirectory(dir);
            PlayerSave player = new PlayerSave();

            if (LocalPlayer.Inventory != null)
            {
                foreach (ItemInstance item in LocalPlayer.Inventory.Instances)
                {
                    player.Items.Add(item._itemId);
                }
            }

            File.WriteAllText(Path.Combine(dir, PlayerFile), JsonSerializer.Serialize(player, Json));

            if (!savePlayerOnly)
            {
                WorldSave world = new WorldSave { Name = saveName, GameId = GameSetupManager.GetGameId() };
                NpcItemManager.TryGetInstance(out NpcItemManager items);
                Il2CppSystem.Collections.Generic.List<VailActor> actors = VailActorManager.GetActiveActors();

                for (int i = 0; actors != null && i < actors.Count; i++)
                {
                    VailActor actor = actors[i];
                    world.Actors.Add(new ActorSave
                    {
                        UniqueId = actor.UniqueId,
                        Name = actor.name,
                        Health = actor.GetHealth(),
                        Items = items != null ? items.ItemsOf(actor.UniqueId) : new List<int>(),
                    });
                }

                File.WriteAllText(Path.Combine(dir, WorldFile), JsonSerializer.Serialize(world, Json));
            }

            Console.WriteLine($"[hud] Game saved ({(savePlayerOnly ? "your character" : saveName)})");
        }

        /// <summary>Loads the save in the folder <paramref name="dir"/>: the player, and but for a
        /// guest's own character the world: the game's id, each actor's health (alive again when
        /// saved alive), and the items
        /// given to actors (the item stores are made anew, then told through OnPostLoad).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load(string dir, SaveGameType saveGameType)
        {
            string playerPath = Path.Combine(dir, PlayerFile);

            if (File.Exists(playerPath) && LocalPlayer.Inventory != null)
            {
                PlayerSave player = JsonSerializer.Deserialize<PlayerSave>(File.ReadAllText(playerPath), Json);

                foreach (ItemInstance item in new List<ItemInstance>(LocalPlayer.Inventory.Instances))
                {
                    LocalPlayer.Inventory.RemoveItem(item);
                }

                foreach (int itemId in player.Items)
                {
                    LocalPlayer.Inventory.AddItem(itemId, 1, false, true, null);
                }
            }

            string worldPath = Path.Combine(dir, WorldFile);

            if (saveGameType != SaveGameType.MultiplayerClient && File.Exists(worldPath))
            {
                WorldSave world = JsonSerializer.Deserialize<WorldSave>(File.ReadAllText(worldPath), Json);
                GameSetupManager.SetGameId(world.GameId);
                Dictionary<int, ActorSave> byId = new Dictionary<int, ActorSave>();
                Dictionary<int, List<int>> stores = new Dictionary<int, List<int>>();

                foreach (ActorSave saved in world.Actors)
                {
                    byId[saved.UniqueId] = saved;

                    if (saved.Items.Count > 0)
                    {
                        stores[saved.UniqueId] = saved.Items;
                    }
                }

                Il2CppSystem.Collections.Generic.List<VailActor> actors = VailActorManager.GetActiveActors();

                for (int i = 0; actors != null && i < actors.Count; i++)
                {
                    if (byId.TryGetValue(actors[i].UniqueId, out ActorSave saved))
                    {
                        SetHealth(actors[i], saved.Health);

                        // One who died since is alive again when the save holds him alive.
                        if (saved.Health > 0f)
                        {
                            actors[i].SetDead(false);
                        }
                    }
                }

                if (NpcItemManager.TryGetInstance(out NpcItemManager items))
                {
                    items.SetLoaded(stores);
                    items.OnPostLoad();
                }
            }

            Console.WriteLine($"[hud] Game loaded ({Path.GetFileName(dir.TrimEnd('/', '\\'))})");
        }

        /// <summary>Puts the actor's health stat at <paramref name="health"/>.</summary>
        static void SetHealth(VailActor actor, float health)
        {
            Il2CppSystem.Collections.Generic.List<Stat> stats = actor._statsManager?._statsManager?.Stats;

            for (int i = 0; stats != null && i < stats.Count; i++)
            {
                HealthStat stat = stats[i]?.TryCast<HealthStat>();

                if (stat != null)
                {
                    stat.SetCurrentValue(health);
                    return;
                }
            }
        }
    }
}

namespace Sons.Gameplay.GameSetup
{
    /// <summary>The running game's setup: its id.</summary>
    public static class GameSetupManager
    {
        static string _gameId;

        /// <summary>The running game's id; null before a game is set up.</summary>
        public static string GetGameId() => _gameId;

        /// <summary>Sets the running game's id: a new game's, a loaded save's, or the host's on a guest.</summary>
        public static void SetGameId(string gameId)
        {
            _gameId = gameId;
        }
    }
}
