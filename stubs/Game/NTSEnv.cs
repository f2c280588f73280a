/*
 * Stand-in for the game's script environment: the loader that reads script files such as
 * main.bundle, and the file helper that the game's JavaScript reaches as CS.NTSHelper.
 */
using System.IO;
using System.Runtime.CompilerServices;

public class NTSEnv
{
    public class NTSLoader
    {
        // Not inlined, so that the plug-in's postfix sees every call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ReadFile(string path)
        {
            return File.ReadAllText(path);
        }
    }
}

public static class NTSHelper
{
    public static string ReadAllText(string path)
    {
        return File.ReadAllText(path);
    }

    public static void WriteAllText(string path, string text)
    {
        File.WriteAllText(path, text);
    }
}
