using System;
using System.IO;
using System.Linq;
using BepInEx;
using Host;
using Xunit;

// The tests share the static world (the local player, the HUD, time, the patches): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BubbleGauge.Tests
{
    // A fresh game as stubs/Host starts it, with its settings file in a folder of its own.
    internal sealed class World : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("bubblegauge").FullName;
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();

        public World(string settings = null)
        {
            Paths.ConfigPath = _folder;
            if (settings != null)
            {
                File.WriteAllText(ConfigPath, settings);
            }
            Console.SetOut(_output);
            Game = new GameSession();
        }

        public GameSession Game { get; }
        public string Output => _output.ToString();
        public string ConfigPath => Path.Combine(_folder, Plugin.PluginGUID + ".cfg");

        public void Run(params string[] lines)
        {
            foreach (string line in lines)
            {
                Game.Run(line);
            }
        }

        // The named fields of one gauge's `show` line, e.g. Read("BubbleBar", "h", "fill").
        public string Read(string gauge, params string[] keys)
        {
            string line = Game.Show().Split(Environment.NewLine).First(l => l.StartsWith(gauge + " "));
            return string.Join(" ", keys.Select(k => line.Split(' ').First(f => f.StartsWith(k + "=")).Substring(k.Length + 1)));
        }

        public float Number(string gauge, string key) => float.Parse(Read(gauge, key), System.Globalization.CultureInfo.InvariantCulture);

        public void Dispose()
        {
            Game.Dispose();
            Console.SetOut(_console);
            Directory.Delete(_folder, true);
        }
    }
}
