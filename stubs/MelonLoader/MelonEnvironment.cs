// Stands in for MelonLoader's MelonEnvironment: where the game's UserData folder is
// (UserData under the working folder, made when missing).
using System.IO;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory
        {
            get
            {
                string dir = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
