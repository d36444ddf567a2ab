/*
 * Test helper: starts the stand-in game with TalleDex on a world file from tests/worlds in a fresh
 * data folder, keeps what it printed, and ends it. Tests run one at a time: the mod keeps statics
 * and Harmony patches for the process, as in the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalleDex.Tests
{
    public sealed class TestGame : IDisposable
    {
        public readonly Game Game;
        public readonly string Data;
        public readonly List<string> Printed = new();

        public TestGame(string world = "small.json", string data = null, Action<Game> beforeStart = null)
        {
            Data = data ?? Path.Combine(Path.GetTempPath(), "talledex-test-" + Guid.NewGuid().ToString("N"));
            Game = new Game(Path.Combine(AppContext.BaseDirectory, "worlds", world), Data, typeof(WeatherMod).Assembly);
            Game.Output += Printed.Add;
            beforeStart?.Invoke(Game);
            Game.Start();
        }

        public string Do(string line) => Game.Command(line);
        public string Config(string file) => File.ReadAllText(Path.Combine(Data, "ModConfig", file));
        public void Dispose() => Game.Dispose();
    }
}
