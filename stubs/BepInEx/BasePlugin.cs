/*
 * Stand-in for BepInEx's IL2CPP plug-in base class. As the host does before Load, Config is the
 * file <BepInExRootPath>/config/<GUID>.cfg, the GUID read from the class's BepInPlugin attribute.
 */
using System;
using System.IO;
using BepInEx.Configuration;

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var plugin = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", plugin.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }

        public abstract void Load();
    }
}
