/*
 * Derives read-only settings from config entries on every access: warp limits for the gesture
 * pilot, the strike sound text, and whether changes are host-only or hidden from a networked
 * guest.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using KelvinFights.Logic;
using System.Text.Json.Serialization;



namespace KelvinFights {
    public partial class Plugin : BasePlugin {
        /// <summary>
        /// Builds a fresh Limits on each read, so config edits take effect at once.
        /// </summary>
        internal static GesturePilot.Limits Warp => new() {
            WarpMin = DefendWarpMin.Value,
            WarpMax = DefendWarpMax.Value,
            AddedMaxSeconds = DefendWarpAddedSeconds.Value
        };
        internal static string StrikeSoundsSetting => _strikeSounds.Value;
        internal static bool HostOnly => WhoCanChange.Value == Who.HostOnly;
        internal static bool IsGuest => BoltNetwork.isClient;
        internal static bool HiddenForGuest { get {
            if (!IsGuest) { return false; }
            var info = HostInfo.HostSays();
            // Hidden when HostSays gives no value, or its value reports host-only.
            return info == null || info.Value.HostOnly;
        } }
    }
}
