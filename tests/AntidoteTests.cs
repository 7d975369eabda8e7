/*
 * Drives a two-player lobby with typed commands and counts the printed lines across both machines,
 * so a count of 2 means each machine printed the line once. The number before the colon in a
 * setting picks the machine that gets it. The tests check when and where the antidote appears,
 * that each machine's own Announce setting decides its delivery tip, and what injecting it does to
 * an infected or a clean player.
 */
using Xunit;

namespace Tests
{
    // Jobs 10 and 11: the antidote appears in the facility and cures.
    public class AntidoteTests
    {
        private const string Delivered = "TIP: Antidote delivered - The Company has left one antidote somewhere in the facility.";

        [Fact]
        public void OneAntidoteAppearsPastTheHourAtAFreeScrapSpawnOnEveryMachine()
        {
            using var lobby = Play.Start(2, "0:Antidote.SpawnHour=7");
            // 39 seconds after landing is still before the spawn hour, and the 60 further seconds
            // below pass it.
            var early = lobby.Type("land", "wait 39", "status");
            Assert.Equal(2, early.Count("ANTIDOTES: none"));
            var lines = lobby.Type("wait 60", "status");
            Assert.Equal(2, lines.Count(Delivered));
            Assert.Equal(2, lines.Count("ANTIDOTE at (8.0, 0.3, 4.0)"));
            // A second landing delivers one more antidote, so each machine's status now lists two.
            var next = lobby.Type("leave", "land", "wait 60", "status");
            Assert.Equal(2, next.Count(Delivered));
            Assert.Equal(4, next.Count("ANTIDOTE at"));
        }

        [Fact]
        public void NoTipWithAnnounceOffAndNoAntidoteAtTheCompany()
        {
            // Machine 1 alone turns the tip off, so only machine 0 prints it, while both still
            // list the antidote.
            using var lobby = Play.Start(2, "0:Antidote.SpawnHour=7", "1:Antidote.Announce=false");
            var lines = lobby.Type("land", "wait 60", "status");
            Assert.Equal(1, lines.Count(Delivered));
            Assert.Equal(2, lines.Count("ANTIDOTE at"));
            // The count stays at the one antidote per machine left from the first landing, so none
            // is added at the company.
            Assert.Equal(2, lobby.Type("leave", "land company", "wait 60", "status").Count("ANTIDOTE at"));
        }

        [Fact]
        public void InjectingAnInfectedPlayerCuresThemAndTheItemIsGoneEverywhere()
        {
            using var lobby = Play.Start(2, Play.QuickRats.With("0:Antidote.SpawnHour=7"));
            Assert.True(lobby.Type("land", "wait 40", "enter 1", "wait 10", "status").Of(1).Has("INFECTED label shown"));
            // Player 0 takes the antidote, both go aboard and player 0 faces player 1 before using
            // it.
            var lines = lobby.Type("grab 0", "ship 0", "ship 1", "face 0 1", "use 0", "wait 1", "status");
            Assert.True(lines.Of(0).Has("SOUND: AntidoteHiss"));
            Assert.True(lines.Of(0).Has("TIP: Antidote used - You injected Player 1."));
            Assert.True(lines.Of(1).Has("TIP: The fever breaks - The antidote worked. You're no longer infected."));
            Assert.True(lines.Of(1).Has("no label"));
            // Both machines list no antidote, so the used item is removed on each.
            Assert.Equal(2, lines.Count("ANTIDOTES: none"));
        }

        [Theory]
        [InlineData("ship 1", "TIP: Someone injected you - A sharp prick in the arm. You don't feel any different.", 0)]
        [InlineData("enter 1", "TIP: Nothing happens - You weren't infected. The antidote is wasted.", 1)]
        public void ACleanTargetIsToldWhoInjectedThem(string move, string told, int target)
        {
            using var lobby = Play.Start(2, "0:Antidote.SpawnHour=7");
            // Player 1 takes the antidote and faces player 0; in the second row player 1 has gone
            // inside, so the wasted-antidote line reaches player 1 itself.
            var lines = lobby.Type("land", "wait 41", "grab 1", "ship 0", move, "face 1 0", "use 1", "wait 1");
            Assert.True(lines.Of(target).Has(told));
            // Only the row where both are aboard prints the injection line for player 0 as the
            // target.
            Assert.Equal(target == 0, lines.Of(1).Has("You injected Player 0."));
        }
    }
}
