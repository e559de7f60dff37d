// Stand-in for BepInEx's plug-in attribute and folder paths (namespace BepInEx). The host sets the BepInEx folder
// with Paths.SetRoot; until then it is a BepInEx folder beside the running program, as it sits beside the game.
using System;
using System.IO;

namespace BepInEx
{
    /// <summary>Marks a plug-in class with its id, name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        /// <summary>The plug-in's unique id; its config file is named after it.</summary>
        public string GUID { get; }

        /// <summary>The plug-in's name; its log source is named after it.</summary>
        public string Name { get; }

        /// <summary>The plug-in's version, null when the text is not a dotted version.</summary>
        public Version Version { get; }

        /// <summary>Describes a plug-in.</summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version parsed) ? parsed : null;
        }
    }

    /// <summary>The folders BepInEx works in.</summary>
    public static class Paths
    {
        static Paths() => SetRoot(Path.Combine(AppContext.BaseDirectory, "BepInEx"));

        /// <summary>The BepInEx folder.</summary>
        public static string BepInExRootPath { get; private set; }

        /// <summary>The folder of the plug-ins' config files: config under the BepInEx folder.</summary>
        public static string ConfigPath { get; private set; }

        /// <summary>Stand-in only: makes <paramref name="bepInExRoot"/> the BepInEx folder, and its config folder the config path.</summary>
        public static void SetRoot(string bepInExRoot)
        {
            BepInExRootPath = Path.GetFullPath(bepInExRoot);
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }
}
