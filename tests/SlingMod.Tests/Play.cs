using System;
using System.Diagnostics;
using System.IO;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SlingMod.Tests
{
    // The mod keeps its state in static classes, so every test runs in this one collection, one at a
    // time, against one game started once in a working folder of its own.
    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Play> { }

    /// <summary>
    /// The collection fixture: it starts the single game that all tests share.
    /// </summary>
    public sealed class Play
    {
        /// <summary>
        /// Static, with the guard below, so the game starts only once even if the fixture is built
        /// again.
        /// </summary>
        private static Game? game;
        private static readonly StringWriter Output = new StringWriter();
        /// <summary>
        /// The process id in the name keeps two test runs at once out of each other's files.
        /// </summary>
        public static string Folder { get; } = Path.Combine(Path.GetTempPath(), "sling-tests-" + Environment.ProcessId);

        public Play()
        {
            if (game != null) return;
            Directory.CreateDirectory(Folder);
            // The game writes UserData and MelonLoader under the working folder, which is where
            // the tests read them.
            Directory.SetCurrentDirectory(Folder);
            // Console output is redirected before the game starts, so its start output is captured
            // too.
            Console.SetOut(Output);
            game = new Game();
            game.Start();
            // The mod simplifies itself when frames take long, and a busy test machine would make
            // the looks and the swing of one run differ from the next.
            SlingSettings.AutoSimplify.Value = false;
        }

        public static string DataDir => Path.Combine(Folder, "UserData", "WeaponSling");

        // Runs host commands, one a line, and gives back what the player saw meanwhile.
        public static string Run(params string[] lines)
        {
            // Clearing first returns only what these lines printed.
            Output.GetStringBuilder().Clear();
            foreach (string line in lines) game!.Run(line);
            return Output.ToString();
        }

        // A new level with nothing left of the last test: no straps, no guns, the rig where it starts.
        public static string Fresh(params string[] lines)
        {
            // Straps are removed while the level still holds them, then the level is reloaded.
            Run("press Sling/Remove and forget/Remove all straps", "unload", "load");
            return Run(lines);
        }

        // A second game in a folder of its own: the host program started afresh, fed the lines.
        public static string NewGame(string folder, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(folder, "s.txt"), lines);
            // Output is read to the end before WaitForExit, so a full pipe cannot block the child.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            // The host assembly is run through dotnet with the script path as its argument.
            start.ArgumentList.Add(typeof(Game).Assembly.Location);
            start.ArgumentList.Add("s.txt");
            using Process p = Process.Start(start)!;
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }
}
