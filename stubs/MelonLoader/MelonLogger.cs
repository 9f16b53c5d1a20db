// Stands in for MelonLoader's MelonLogger: each line goes to standard output and is appended to
// MelonLoader/Latest.log under the working folder, prefixed with the time of day
// ("[13:05:22.123] "), warnings and errors also tagged "[WARNING] " / "[ERROR] ".
// Latest.log is started afresh by the first line of a run.
using System;
using System.IO;

namespace MelonLoader
{
    public static class MelonLogger
    {
        private static readonly object gate = new object();
        private static bool started;

        public static void Msg(string txt) => Write("", txt);

        public static void Warning(string txt) => Write("[WARNING] ", txt);

        public static void Error(string txt) => Write("[ERROR] ", txt);

        private static void Write(string tag, string txt)
        {
            string line = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + tag + txt;
            lock (gate)
            {
                Console.WriteLine(line);
                string dir = Path.Combine(Directory.GetCurrentDirectory(), "MelonLoader");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "Latest.log");
                if (!started)
                {
                    started = true;
                    File.WriteAllText(path, "");
                }
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
    }
}
