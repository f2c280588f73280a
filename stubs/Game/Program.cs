/*
 * Stand-in for the game's start: does the host's part and no more. It sets the BepInEx folder,
 * creates the plug-in and calls Load as BepInEx's loader would, then reads the bundle through the
 * game's loader and writes the text that came back to standard output.
 */
using System;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Game <BepInEx folder> <path>/main.bundle");
    return 1;
}

BepInEx.Paths.BepInExRootPath = args[0];
new BlacksmithProbe.Plugin().Load();
Console.Out.Write(new NTSEnv.NTSLoader().ReadFile(args[1]));
return 0;
