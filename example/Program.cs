using System;
using System.IO;
using Example;

// The start: `dotnet run --project example -- [N] [DIR]`, N players (default 2), their files
// under DIR/playerN. Commands are read from standard input, one a line.
var players = args.Length > 0 && int.TryParse(args[0], out var n) && n > 0 ? n : 2;
var folder = Path.GetFullPath(args.Length > 1 ? args[1] : "infected-run");
using var lobby = new Lobby(players, folder, Console.WriteLine);
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Split('#')[0].Trim().Length > 0) Console.WriteLine("> " + line.Trim());
    lobby.Run(line);
}
