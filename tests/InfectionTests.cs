/*
 * Every test starts from player 1 having been bitten and infected, then types further commands and
 * reads the timestamped lines of one machine or both. Trip timing is measured by parsing the
 * leading time of each trip sound line, which also bounds the gap between trips. The rest covers
 * how long a trip freezes the player, dropping the held item, spread to other players on take-off
 * and the purge on landing at the company.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    // Jobs 7 to 9: symptoms, spread on take-off and the Company purge, once Player 1 is infected.
    public class InfectionTests
    {
        /// <summary>
        /// Uses QuickRats with the extra settings and sends player 1 inside for 10 seconds, failing
        /// at once if the bite warning is missing, so each caller owns an infected lobby it must
        /// dispose.
        /// </summary>
        private static Example.Lobby Infected(params string[] settings)
        {
            var lobby = Play.Start(2, Play.QuickRats.With(settings));
            Assert.True(lobby.Type("land", "enter 1", "wait 10").Of(1).Has("WARNING: You were bitten"));
            return lobby;
        }

        /// <summary>
        /// Lines begin with a time in seconds; the invariant culture keeps "." as the decimal point
        /// on any machine.
        /// </summary>
        private static float Time(string line) => float.Parse(line.Trim().Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void AnInfectedPlayerTripsFrozenAndCrouchedThenStandsAgain()
        {
            using var lobby = Infected("1:Infection.MinSecondsBetweenTrips=5", "1:Infection.MaxSecondsBetweenTrips=5");
            var lines = lobby.Type("wait 15").Of(1);
            var trips = lines.Where(l => l.Contains("SOUND: PlayerHitGroundSoft")).Select(Time).ToArray();
            Assert.True(trips.Length >= 2);
            // Min and max are both 5, so the gap must be 5 seconds within a few hundredths of
            // slack.
            Assert.InRange(trips[1] - trips[0], 4.99f, 5.06f);
            // Every trip gives exactly one small shake.
            Assert.Equal(trips.Length, lines.Count("SHAKE: Small"));
            Assert.True(lobby.WaitFor("PlayerHitGroundSoft", 6f));
            // Health 98 is the 100 start less the default bite damage of 2.
            Assert.True(lobby.Type("status").Of(1).Has("health 98, inside, crouched, frozen"));
            Assert.True(lobby.Type("wait 1.6", "status").Of(1).Has("health 98, inside, standing, controls free"));
        }

        [Fact]
        public void TripsComeNoCloserThanFiveSecondsAndLastAtLeastAFewTenths()
        {
            using var lobby = Infected("1:Infection.MinSecondsBetweenTrips=1", "1:Infection.MaxSecondsBetweenTrips=2", "1:Infection.TripSeconds=0");
            var trips = lobby.Type("wait 12").Of(1).Where(l => l.Contains("PlayerHitGroundSoft")).Select(Time).ToArray();
            // Min 1 and max 2 still give a 5-second gap, so trips are never closer than 5 seconds.
            Assert.InRange(trips[1] - trips[0], 4.99f, 5.06f);
            Assert.True(lobby.WaitFor("PlayerHitGroundSoft", 6f));
            // TripSeconds is 0, yet the player is still frozen 0.2 seconds in and is only free by
            // 0.35 seconds.
            Assert.True(lobby.Type("wait 0.2", "status").Of(1).Has("frozen"));
            Assert.True(lobby.Type("wait 0.15", "status").Of(1).Has("controls free"));
        }

        [Fact]
        public void ATripDropsTheHeldItemWhenSetTo()
        {
            using var lobby = Play.Start(2, Play.QuickRats.With("0:Antidote.SpawnHour=6", "1:Infection.DropItemOnTrip=true",
                "1:Infection.MinSecondsBetweenTrips=5", "1:Infection.MaxSecondsBetweenTrips=5"));
            // Spawn hour 6 has the antidote out by the time player 1 has spent 10 seconds inside.
            Assert.True(lobby.Type("land", "enter 1", "wait 10", "grab 1", "status").Of(1).Has("holding Antidote"));
            Assert.True(lobby.Type("wait 6", "status").Of(1).Has("holding nothing"));
            // The dropped antidote's position is the same on both machines.
            Assert.Equal(2, lobby.Type("status").Count("ANTIDOTE at (0.0, 0.0, 1.5)"));
        }

        [Fact]
        public void TakingOffSpreadsItToACleanPlayerAboard()
        {
            using var lobby = Infected();
            // Both players go aboard before take-off, so clean player 0 catches it from player 1.
            var lines = lobby.Type("ship 0", "ship 1", "leave", "status");
            Assert.True(lines.Of(0).Has("WARNING: You feel feverish - Someone on the ship was carrying something. Now you are too."));
            Assert.True(lines.Of(0).Has("INFECTED label shown"));
        }

        [Theory]
        [InlineData("0:Infection.SpreadOnTakeoff=false", "ship 0")]
        [InlineData("0:Infection.SpreadOnTakeoff=true", "enter 0")]
        public void NoSpreadWhenItIsOffOrToAPlayerNotAboard(string spread, string move)
        {
            using var lobby = Infected(spread);
            // One row turns spreading off with both aboard, the other keeps it on but leaves
            // player 0 inside.
            Assert.False(lobby.Type(move, "ship 1", "leave", "wait 1").Has("feverish"));
        }

        [Fact]
        public void LandingAtTheCompanyWithAnInfectedPlayerKillsEveryone()
        {
            using var lobby = Infected();
            // After 4.9 seconds at the company both machines show the warning and a long shake but
            // no death yet.
            var lines = lobby.Type("ship 1", "leave", "land company", "wait 4.9");
            Assert.Equal(2, lines.Count("WARNING: BIOHAZARD DETECTED"));
            Assert.Equal(2, lines.Count("SHAKE: Long"));
            Assert.False(lines.Has("DIED"));
            // 0.2 seconds more passes the purge, so both players die by burning, as seen from both
            // machines.
            lines = lobby.Type("wait 0.2", "status");
            Assert.Equal(2, lines.Count("DIED: Player 0 (Burning)"));
            Assert.Equal(2, lines.Count("DIED: Player 1 (Burning)"));
            Assert.Equal(2, lines.Count("dead, aboard, standing, controls free, holding nothing, no label"));
        }

        [Fact]
        public void NoPurgeWhenItIsOff()
        {
            using var lobby = Infected("0:Infection.CompanyPurge=false");
            // Seven seconds outlasts the moment the purge would have struck.
            Assert.False(lobby.Type("ship 1", "leave", "land company", "wait 7").Has("BIOHAZARD"));
        }
    }
}
