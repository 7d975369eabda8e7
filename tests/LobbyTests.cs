/*
 * Each test starts a lobby, often in a fresh folder, so it can read and edit the per-machine
 * config files the lobby writes. They check the load line and the written file's keys, sections
 * and comments, that an edited value is used and an unparseable one falls back to its default and
 * is rewritten, that quit and host end and restart a lobby, and that a bad command prints one
 * error and the run goes on.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    // Jobs 1 and 2: load and settings; a lobby's start and end.
    public class LobbyTests
    {
        [Fact]
        public void EveryMachineLoadsAndWritesAllSixteenSettings()
        {
            var folder = Play.NewFolder();
            using var lobby = Play.StartIn(folder, 2);
            for (var player = 0; player < 2; player++)
            {
                // Exactly one load line per machine.
                Assert.Single(lobby.Lines.Of(player), l => l.EndsWith("[Info: Infected] Infected 1.4.0 loaded."));
                var file = File.ReadAllText(Play.ConfigFile(folder, player));
                // Key lines are those that are not comments and hold " = ", so 16 means one line
                // per setting.
                var keys = File.ReadAllLines(Play.ConfigFile(folder, player)).Where(l => !l.StartsWith("#") && l.Contains(" = ")).ToArray();
                Assert.Equal(16, keys.Length);
                // Sections must come in the order Rats, Infection, Antidote.
                Assert.True(file.IndexOf("[Rats]") < file.IndexOf("[Infection]") && file.IndexOf("[Infection]") < file.IndexOf("[Antidote]"));
                Assert.Contains("## Damage a rat bite deals (players have 100 health).", file);
                // Carriage returns are removed so the check passes whether the file uses CRLF or
                // LF line ends.
                Assert.Contains("# Default value: 17\nSpawnHour = 17", file.Replace("\r", ""));
            }
        }

        [Fact]
        public void EditedValueIsUsedAndOneThatDoesNotParseGivesTheDefault()
        {
            var folder = Play.NewFolder();
            using (var first = Play.StartIn(folder, 2, Play.QuickRats.With("1:Rats.BiteDamage=7")))
                Assert.Contains("DAMAGE: 7, health 93", first.Type("land", "enter 1", "wait 20").Of(1).First(l => l.Contains("DAMAGE")));
            Assert.Contains("BiteDamage = 7", File.ReadAllText(Play.ConfigFile(folder, 1)));

            File.WriteAllText(Play.ConfigFile(folder, 1), File.ReadAllText(Play.ConfigFile(folder, 1)).Replace("BiteDamage = 7", "BiteDamage = lots"));
            // Started in the same folder, this run reads the files the first run wrote, with only
            // BiteDamage changed.
            using var second = Play.StartIn(folder, 2);
            // "lots" does not parse, so the default bite of 2 leaves health at 98, and the file is
            // rewritten with 2.
            Assert.Contains("DAMAGE: 2, health 98", second.Type("land", "enter 1", "wait 20").Of(1).First(l => l.Contains("DAMAGE")));
            Assert.Contains("BiteDamage = 2", File.ReadAllText(Play.ConfigFile(folder, 1)));
        }

        [Fact]
        public void QuitEndsTheLobbyAndHostStartsOneWhereMessagesCrossAgain()
        {
            using var lobby = Play.Start(2, Play.QuickRats);
            Assert.True(lobby.Type("land", "enter 1", "wait 6", "status").Has("RAT at"));
            // Status after quit prints the no-lobby error; after host each machine again shows no
            // rats.
            var ended = lobby.Type("quit", "status", "host", "status");
            Assert.Contains("error: no lobby is running; type host", ended);
            Assert.Equal(2, ended.Count("RATS: none"));
            var again = lobby.Type("land", "enter 1", "wait 20", "status");
            Assert.True(again.Of(1).Has("WARNING: You were bitten"));
            Assert.True(again.Of(1).Has("INFECTED label shown"));
        }

        [Fact]
        public void AWrongCommandOrPlayerPrintsOneLineAndTheRunGoesOn()
        {
            using var lobby = Play.Start(2);
            var lines = lobby.Type("jump", "enter 5", "face 0", "wait soon", "status");
            // The four bad commands give one error line each, in order, and status still reports
            // both players at full health.
            Assert.Equal(new[] { "error: no such command: jump", "error: no such player: 5", "error: face takes 2 player numbers", "error: wait takes a number of seconds" }, lines.Take(4));
            Assert.Equal(2, lines.Count("health 100, aboard"));
        }
    }
}
