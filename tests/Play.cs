using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;

namespace Tests
{
    // Starts a lobby in a fresh folder, with the settings each player's .cfg should hold.
    internal static class Play
    {
        internal static string NewFolder() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "infected-tests", Guid.NewGuid().ToString("N"))).FullName;

        internal static string ConfigFile(string folder, int player) =>
            Path.Combine(folder, "player" + player, "BepInEx", "config", "taldador.infected.cfg");

        // settings: "player:Section.Key=value".
        internal static Lobby Start(int players, params string[] settings) => StartIn(NewFolder(), players, settings);

        internal static Lobby StartIn(string folder, int players, params string[] settings)
        {
            foreach (var group in settings.GroupBy(s => int.Parse(s.Substring(0, s.IndexOf(':')))))
            {
                var file = ConfigFile(folder, group.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllLines(file, group.SelectMany(s =>
                {
                    var setting = s.Substring(s.IndexOf(':') + 1);
                    var dot = setting.IndexOf('.');
                    return new[] { "[" + setting.Substring(0, dot) + "]", setting.Substring(dot + 1) };
                }));
            }
            return new Lobby(players, folder);
        }

        // Runs the commands and gives back the lines they printed.
        internal static List<string> Type(this Lobby lobby, params string[] commands)
        {
            var from = lobby.Lines.Count;
            foreach (var command in commands) lobby.Run(command);
            return lobby.Lines.Skip(from).ToList();
        }

        // Runs frame by frame until a printed line holds the text, for at most the given seconds.
        internal static bool WaitFor(this Lobby lobby, string text, float seconds)
        {
            for (var waited = 0f; waited < seconds; waited += Lobby.FrameSeconds)
                if (lobby.Type("wait 0.05").Has(text)) return true;
            return false;
        }

        internal static List<string> Of(this IEnumerable<string> lines, int player) =>
            lines.Where(line => line.Contains(" Player " + player + ": ")).ToList();

        internal static int Count(this IEnumerable<string> lines, string text) => lines.Count(line => line.Contains(text));

        internal static bool Has(this IEnumerable<string> lines, string text) => lines.Count(text) > 0;

        // The host's settings that bring one rat 5 s after a player goes in, infecting for sure.
        internal static readonly string[] QuickRats =
        {
            "0:Rats.MinSecondsBetween=5", "0:Rats.MaxSecondsBetween=5", "0:Rats.InfectionChance=1",
        };

        internal static string[] With(this string[] settings, params string[] more) => settings.Concat(more).ToArray();
    }
}
