// Stand-in for BepInEx's IL2CPP plug-in base (BepInEx.Unity.IL2CPP): the constructor gives the plug-in its log
// source and config file from the [BepInPlugin] attribute on its class; the host then calls Load.
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>Base of an IL2CPP plug-in.</summary>
    public abstract class BasePlugin
    {
        /// <summary>Sets up Log and Config from the plug-in's [BepInPlugin] attribute.</summary>
        protected BasePlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(metadata.Name);
            // The config file is named after the plug-in's id, in BepInEx's config folder.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        /// <summary>The plug-in's log source, named after the plug-in.</summary>
        public ManualLogSource Log { get; }

        /// <summary>The plug-in's config file.</summary>
        public ConfigFile Config { get; }

        /// <summary>Called once by the host after the plug-in is made: the plug-in's entry point.</summary>
        public abstract void Load();
    }
}
