using System.IO;
using MelonLoader.Utils;

namespace SlingMod;

internal static class Paths
{
    /// <summary>UserData/WeaponSling, made again on each read if it is missing.</summary>
    public static string DataDir
    {
        get
        {
            string dir = Path.Combine(MelonEnvironment.UserDataDirectory, "WeaponSling");
            // CreateDirectory does nothing when the folder already exists, so each read can call
            // it.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
