/*
 * Starts the stand-in game with TalleDex (dotnet run --project example -- <world file> [data folder])
 * and reads chat lines from stdin: '.' lines go to the client, '/' lines to the server. Prints every
 * reply, log line and message.
 */
using System;
using System.IO;
using StandIn;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <world file> [data folder]");
    return 1;
}
string data = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "talledex-data");
using var game = new Game(args[0], data, typeof(TalleDex.WeatherMod).Assembly);
game.Output += Console.WriteLine;
game.Start();
Console.WriteLine($"[game] started; player at {game.Player.Entity.Pos.X:0.#}, {game.Player.Entity.Pos.Y:0.#}, {game.Player.Entity.Pos.Z:0.#}; data in {data}");
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
    Console.WriteLine("> " + line);
    Console.WriteLine(game.Command(line));
}
return 0;
