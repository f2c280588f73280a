using System.IO;
using BepInEx;
using BlacksmithProbe;
using HarmonyLib;
using Xunit;

// Plugin's settings are static and Load patches the loader again each time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlacksmithProbe.Tests
{
    /// <summary>
    /// Does the start's part in a new BepInEx folder: Plugin.Load, then the game's loader reads a
    /// bundle file.
    /// </summary>
    internal sealed class GameRun
    {
        public readonly string Root = Directory.CreateTempSubdirectory("blacksmith-").FullName;

        public string CfgPath => Path.Combine(Root, "config", Plugin.PluginGuid + ".cfg");

        public string Start(string bundle, string cfg = null, string file = "main.bundle")
        {
            if (cfg != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
                File.WriteAllText(CfgPath, cfg);
            }
            Paths.BepInExRootPath = Root;
            new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
            new Plugin().Load();
            var path = Path.Combine(Root, file);
            File.WriteAllText(path, bundle);
            return new NTSEnv.NTSLoader().ReadFile(path);
        }
    }
}
