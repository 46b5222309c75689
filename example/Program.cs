// The server console: starts the stand-in game server with the mod on a game folder, then runs one
// command a line from standard input and prints what the game shows.
using System;
using Stubs;

Output.Echo = true;
using var server = new GameServer(args.Length > 0 ? args[0] : "game", typeof(TameLab.Plugin).Assembly);
for (string line; (line = Console.ReadLine()) != null;)
    server.Execute(line);
