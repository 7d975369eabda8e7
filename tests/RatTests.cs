/*
 * Each test starts a two-player lobby, mostly with QuickRats plus a few settings, types commands
 * and reads rat status lines from both machines. RatX pulls a rat's x coordinate from a status
 * line, so the tests can tell where a rat appeared and how far apart the two machines' copies are.
 * The tests cover when and where rats come, the per-day and at-once caps, chasing and leaving,
 * bite damage and infection, the daily bite limit, and a dead infected player.
 */
using System.Globalization;
using System.Linq;
using Xunit;

namespace Tests
{
    // Jobs 3 to 6: rats come, hunt and bite, and the host knows who is infected.
    public class RatTests
    {
        private static float RatX(string line) =>
            float.Parse(line.Substring(line.IndexOf("RAT at (") + 8).Split(',')[0], CultureInfo.InvariantCulture);

        [Fact]
        public void ARatComesBehindTheWallAfterTheWaitAndEveryMachineShowsIt()
        {
            using var lobby = Play.Start(2, Play.QuickRats);
            // No rat yet 4.5 seconds after entering, and one per machine 0.7 seconds later.
            Assert.Equal(2, lobby.Type("land", "enter 1", "wait 4.5", "status").Count("RATS: none"));
            var seen = lobby.Type("wait 0.7", "status").Where(l => l.Contains("RAT at")).ToList();
            Assert.Equal(2, seen.Count);
            // Every copy of the rat stands past x 11.5, behind the wall.
            Assert.All(seen, line => Assert.True(RatX(line) > 11.5f, line));
        }

        [Theory]
        [InlineData("0:Rats.MaxBitesPerDay=0", "land,enter 1")]
        [InlineData("0:Rats.MaxBitesPerDay=1", "land,enter 1,ship 1")]
        [InlineData("0:Rats.MaxBitesPerDay=1", "enter 1")]
        public void NoRatComesWithNoBitesToGiveForAPlayerAboardOrInOrbit(string bites, string commands)
        {
            using var lobby = Play.Start(2, Play.QuickRats.With(bites));
            Assert.Equal(2, lobby.Type(commands.Split(',').Concat(new[] { "wait 30", "status" }).ToArray()).Count("RATS: none"));
        }

        [Theory]
        [InlineData("0:Rats.RatsPerDay=2", "0:Rats.MaxAtOnce=5")]
        [InlineData("0:Rats.RatsPerDay=5", "0:Rats.MaxAtOnce=2")]
        public void RatsPerDayAndMaxAtOnceCapTheRats(string perDay, string atOnce)
        {
            // DetectionRange 0 keeps rats from chasing, and either cap at 2 leaves machine 0
            // listing exactly 2 rats.
            using var lobby = Play.Start(2, Play.QuickRats.With(perDay, atOnce, "0:Rats.DetectionRange=0"));
            Assert.Equal(2, lobby.Type("land", "enter 1", "wait 40", "status").Of(0).Count("RAT at"));
        }

        [Fact]
        public void ARatChasesAPlayerInSightAndTheClientsCopyFollowsAndGoes()
        {
            using var lobby = Play.Start(2, Play.QuickRats);
            var lines = lobby.Type("land", "enter 1", "wait 5.2");
            // Polls every 0.1 seconds for up to 4 seconds until a status shows a chasing rat;
            // lines then keeps only those status lines, one per machine.
            for (var i = 0; i < 40 && !lines.Has("chasing"); i++)
                lines = lobby.Type("wait 0.1", "status").Where(l => l.Contains(", chasing")).ToList();
            Assert.Equal(2, lines.Count);
            // The two machines' copies of the chasing rat must be within one unit of each other on
            // x.
            Assert.InRange(RatX(lines[1]) - RatX(lines[0]), -1f, 1f);
            Assert.True(lobby.Type("wait 10").Of(1).Has("SOUND: RatSqueak"));
            Assert.Equal(2, lobby.Type("status").Count("RATS: none"));
        }

        [Fact]
        public void ARatThatSeesNobodyLeavesAfterItsLifetimeOnEveryMachine()
        {
            using var lobby = Play.Start(2, Play.QuickRats.With("0:Rats.RatsPerDay=1", "0:Rats.DetectionRange=0"));
            // After 90 seconds the unseen rat is still there but not chasing; 70 seconds more it
            // has left on both machines.
            Assert.Equal(2, lobby.Type("land", "enter 1", "wait 90", "status").Count("not chasing"));
            Assert.Equal(2, lobby.Type("wait 70", "status").Count("RATS: none"));
        }

        [Fact]
        public void ABiteHurtsTheVictimOnItsOwnMachineAndInfects()
        {
            using var lobby = Play.Start(2, Play.QuickRats);
            var lines = lobby.Type("land", "enter 1", "wait 30", "status");
            // Takes the three lines that start at the first DAMAGE line and drops each line's
            // prefix up to ": ".
            var bite = lines.Of(1).SkipWhile(l => !l.Contains("DAMAGE")).Take(3).Select(l => l.Substring(l.IndexOf(": ") + 2));
            Assert.Equal(new[] { "DAMAGE: 2, health 98", "SHAKE: Small", "WARNING: You were bitten - The wound is hot and swelling. You don't feel right." }, bite);
            Assert.False(lines.Of(0).Has("DAMAGE"));
            Assert.True(lines.Of(1).Has("INFECTED label shown"));
        }

        [Fact]
        public void ACleanBiteOnlyStings()
        {
            using var lobby = Play.Start(2, Play.QuickRats.With("0:Rats.InfectionChance=0"));
            var lines = lobby.Type("land", "enter 1", "wait 30", "status").Of(1);
            Assert.True(lines.Has("TIP: You were bitten - It stings, but the wound looks clean."));
            Assert.True(lines.Has("no label"));
        }

        [Fact]
        public void AFatalBiteDoesNotInfect()
        {
            // Damage 100 takes all of the victim's 100 health, so the bite kills and no bitten
            // message follows.
            using var lobby = Play.Start(2, Play.QuickRats.With("1:Rats.BiteDamage=100"));
            var lines = lobby.Type("land", "enter 1", "wait 30", "status");
            Assert.Equal(2, lines.Count("DIED: Player 1 (Mauling)"));
            Assert.False(lines.Has("You were bitten"));
            Assert.True(lines.Of(1).Has("dead, inside") && lines.Of(1).Has("no label"));
        }

        [Fact]
        public void OnceTheDaysBitesAreUsedTheOtherRatsRunOffAndNoneComeUntilTheNextLanding()
        {
            using var lobby = Play.Start(2, Play.QuickRats);
            // With both players inside for 60 seconds only one bite lands, then all rats are gone.
            var day = lobby.Type("land", "enter 0", "enter 1", "wait 60", "status");
            Assert.Equal(1, day.Count("DAMAGE"));
            Assert.Equal(2, day.Count("RATS: none"));
            // After a new landing the limit has reset and one more bite lands.
            Assert.Equal(1, lobby.Type("ship 0", "ship 1", "leave", "land", "enter 0", "enter 1", "wait 30").Count("DAMAGE"));
        }

        [Fact]
        public void TheHostForgetsAnInfectedPlayerWhoDied()
        {
            // Two bites of 60 allowed: the first infects and leaves 40 health, the second kills.
            var settings = Play.QuickRats.With("0:Rats.MaxBitesPerDay=2", "1:Rats.BiteDamage=60");
            using var lobby = Play.Start(2, settings);
            var lines = lobby.Type("land", "enter 1", "wait 60");
            Assert.True(lines.Has("WARNING: You were bitten") && lines.Has("DIED: Player 1 (Mauling)"));
            // The dead player is no longer counted as infected, so landing at the company brings
            // no purge.
            Assert.False(lobby.Type("ship 0", "leave", "land company", "wait 7").Has("BIOHAZARD"));
        }
    }
}
