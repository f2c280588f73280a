/*
 * Stand-in for BepInEx: the plug-in attribute and the host's paths, with only the members that
 * BlacksmithProbe calls. The host (here the game stand-in's start) sets BepInExRootPath.
 */
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
        }

        public string GUID { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; }
    }
}
