// Stand-in for the game's FMOD sound system (FMODUnity): the sound events the game has, and playing one prints
// "[sound] <path> at <position>" where a person would hear it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FMODUnity
{
    /// <summary>The game's sound system: one per game, made as a component.</summary>
    public class FMOD_StudioSystem : MonoBehaviour
    {
        private static FMOD_StudioSystem _instance;
        // The paths of the game's sound events: the ones the plug-in's sound settings name, and others.
        private static readonly List<string> Events = new List<string>
        {
            "event:/SotF Events/Mutant SFX/mutantWhooshes/whoosh_medium",
            "event:/SotF Events/Mutant SFX/mutantWhooshes/whoosh_fast",
            "event:/combat/weapons/club/limb_hits_flesh",
            "event:/combat/weapons/club/arm_hits_flesh",
            "event:/combat/weapons/rock/rock_hits_flesh",
            "event:/combat/weapons/knife/knife_swing",
            "event:/combat/block/block_flesh",
            "event:/SotF Events/Mutant SFX/mutant_grunt",
            "event:/player/footsteps/dirt",
            "event:/ui/notepad/page_turn",
        };

        /// <summary>
        /// The sound system, once it is made; false before. The second argument is the game's own
        /// (the plug-in passes false); with a single sound system here it changes nothing.
        /// </summary>
        public static bool TryGetInstance(out FMOD_StudioSystem instance, bool gameFlag)
        {
            instance = _instance;
            return instance != null;
        }

        /// <summary>Every sound event's path.</summary>
        public Il2CppSystem.Collections.Generic.List<string> DumpAllEvents()
        {
            var paths = new Il2CppSystem.Collections.Generic.List<string>();
            foreach (string path in Events)
            {
                paths.Add(path);
            }
            return paths;
        }

        /// <summary>Plays a sound event once at a point; an event the game does not have throws, as FMOD does.</summary>
        public void PlayOneShot(string path, Vector3 position)
        {
            if (!Events.Contains(path))
            {
                throw new ArgumentException($"FMOD event not found: {path}");
            }
            Console.WriteLine($"[sound] {path} at {position}");
        }

        // Made with the game: from now on it is the sound system.
        private void Awake() => _instance = this;
    }
}
