using System;
using System.IO;
using System.Linq;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TameLab.Tests
{
    /// <summary>A stand-in game server with the mod loaded on a fresh game folder, driven by console lines.</summary>
    public sealed class World : IDisposable
    {
        public readonly string Dir;
        public GameServer Server;

        public World(string dir = null)
        {
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "tamelab-" + Guid.NewGuid().ToString("N"));
            Output.Lines.Clear();
            Server = new GameServer(Dir, typeof(Plugin).Assembly);
        }

        public string Config => Path.Combine(Dir, "BepInEx", "config");

        /// <summary>Runs the lines and returns what they printed.</summary>
        public string Run(params string[] lines)
        {
            int from = Output.Lines.Count;
            foreach (string line in lines)
                Server.Execute(line);
            return string.Join("\n", Output.Lines.Skip(from));
        }

        /// <summary>The server stops and starts again on the same folder.</summary>
        public void Restart()
        {
            Server.Dispose();
            Server = new GameServer(Dir, typeof(Plugin).Assembly);
        }

        public void Dispose() => Server.Dispose();
    }
}
