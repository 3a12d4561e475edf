/*
 * Runs the plugin through the host with a script of game events and a few settings lines, then
 * checks what the host printed. Each script starts with the two players of Players, may add allies
 * or a monster, sends start, and then kills, waits and asks for status. The asserts treat
 * Host.Status(output, name) as that master's status lines in the order printed, so an index, Skip
 * or TakeLast selects one status call. The expected lines set out the plugin's rules: a dead
 * player takes over an ally's body a little after two seconds, a player in a drone body loses
 * pickup, buying and death messages, and each setting widens one of those rules.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    // 5.1.0, the current version.
    public class CurrentTests
    {
        private const string Plugin = "Obravan.FallenFriends.dll";
        /// <summary>
        /// Two players with their own bodies. The start event later respawns both through
        /// Stage.RespawnCharacter, so plugin hooks on respawning run for them.
        /// </summary>
        private const string Players = "join P1 CommandoBody\njoin P2 HuntressBody\n";

        [Fact]
        public void LoadWritesEverySettingOff()
        {
            (string output, string settings) = Host.Run(Plugin, "");
            Assert.Contains("Fallen Friends 5.1.0", output);
            Assert.Contains("RespawnWithoutAllies = false", settings);
            Assert.Contains("UnlimitedRespawns = false", settings);
            Assert.Contains("AllowItemPickup = false", settings);
        }

        [Theory]
        [InlineData("RespawnWithoutAllies = false")]
        [InlineData("RespawnWithoutAllies = true")]
        public void ADyingPlayerTakesOverAnAllyTwoSecondsLater(string settings)
        {
            // The host runs wait 1.9 as Math.Round(1.9 / 0.02) = 95 steps of 0.02 s, and wait 0.2
            // as ten more steps, so the takeover must fall between 1.9 and 2.1 s of game clock
            // after the death.
            string output = Host.Run(Plugin, Players + "ally Turret1Body\nally SquidTurretBody\nally Drone1Body timed\nmonster BeetleBody\nally BeetleGuardAllyBody\nstart\nkill P1\nwait 1.9\nstatus\nwait 0.2\nstatus\n", settings).output;
            Assert.Equal(["P1: no body", "P1: BeetleGuardAllyBody alive"], Host.Status(output, "P1"));
            // Allies print in the order they were made, and TakeLast(4) keeps the second status
            // call. The last-made ally, BeetleGuardAllyBody, loses its body to P1, while the timed
            // drone and both turrets keep theirs.
            Assert.Equal(["ally: Turret1Body alive", "ally: SquidTurretBody alive", "ally: Drone1Body alive", "ally: no body"], Host.Status(output, "ally").TakeLast(4));
            // The monster's body is never taken, even though it stands when P1 dies.
            Assert.Equal("monster: BeetleBody alive", Host.Status(output, "monster").Last());
        }

        [Theory]
        [InlineData("RespawnWithoutAllies = true", "P1: (Drone1Body|Drone2Body|FlameDroneBody|MissileDroneBody) alive")]
        [InlineData("RespawnWithoutAllies = false", "P1: no body")]
        public void WithoutAlliesAStockDroneOnlyWhenSet(string settings, string after)
        {
            // status[0] comes from the call before the two-second mark and status[1] from the call
            // after it. With no ally present, only RespawnWithoutAllies gives P1 one of the four
            // drone bodies.
            string[] status = Host.Status(Host.Run(Plugin, Players + "start\nkill P1\nwait 1.9\nstatus\nwait 0.2\nstatus\n", settings).output, "P1");
            Assert.Equal("P1: no body", status[0]);
            Assert.Matches("^" + after + "$", status[1]);
        }

        [Fact]
        public void EveryStockDroneIsABodyOfTheGame()
        {
            // There are thirty deaths, each followed by 3 s for the takeover. Every status line
            // must end in alive, so any takeover that leaves P1 without a live body fails.
            string deaths = string.Concat(Enumerable.Repeat("kill P1\nwait 3\nstatus\n", 30));
            string output = Host.Run(Plugin, Players + "start\n" + deaths, "RespawnWithoutAllies = true\nUnlimitedRespawns = true").output;
            Assert.All(Host.Status(output, "P1"), line => Assert.EndsWith(" alive", line));
        }

        [Theory]
        [InlineData("AllowItemPickup = false", "P1 can't pick up ExtraLife")]
        [InlineData("AllowItemPickup = true", "P1 picks up ExtraLife")]
        public void DronePlayersCantBuyPickUpOrHaveTheirDeathAnnounced(string settings, string dronePickup)
        {
            // P2 keeps an own body and may pick up and buy. P1 dies, takes Drone1Body after 3 s,
            // and is then refused buying, while pickup follows AllowItemPickup. P1's second death,
            // as a drone, must print no second P1 died line, so exactly one match is expected.
            string output = Host.Run(Plugin, Players + "ally Drone1Body\nstart\npickup P2 ExtraLife\nbuy P2\nkill P1\nwait 3\npickup P1 ExtraLife\nbuy P1\nkill P1\n", settings).output;
            Assert.Contains("P2 picks up ExtraLife", output);
            Assert.Contains("P2 can buy", output);
            Assert.Contains(dronePickup, output);
            Assert.Contains("P1 can't buy", output);
            Assert.Single(Regex.Matches(output, "^P1 died", RegexOptions.Multiline));
        }

        [Theory]
        [InlineData("UnlimitedRespawns = false", "P1: no body")]
        [InlineData("UnlimitedRespawns = true", "P1: (Drone1Body|BeetleGuardAllyBody) alive")]
        public void ADronePlayerComesBackAgainOnlyWithUnlimitedRespawns(string settings, string after)
        {
            // Two allies are made so that a second takeover has a body to take. With
            // UnlimitedRespawns off, the second death leaves P1 with no body.
            string output = Host.Run(Plugin, Players + "ally Drone1Body\nally BeetleGuardAllyBody\nstart\nkill P1\nwait 3\nkill P1\nwait 3\nstatus\n", settings).output;
            Assert.Matches("^" + after + "$", Host.Status(output, "P1").Single());
        }

        [Fact]
        public void APlayerWithAnExtraLifeIsNotMadeADrone()
        {
            // The ExtraLife sets preventGameOver in OnBodyDeath, and the drone is expected to stay
            // an ally rather than go to P1.
            string output = Host.Run(Plugin, Players + "ally Drone1Body\nstart\npickup P1 ExtraLife\nkill P1\nwait 3\nstatus\n").output;
            Assert.Equal(["P1: no body"], Host.Status(output, "P1"));
            Assert.Equal(["ally: Drone1Body alive"], Host.Status(output, "ally"));
        }

        [Fact]
        public void WhenTheLastOwnBodyDiesTheDronePlayersDieAndNobodyComesBack()
        {
            // P1 becomes a drone first, so P2 holds the last own body. The status right after kill
            // P2 already shows P1 with no body, and the status 3 s later shows nobody back despite
            // UnlimitedRespawns.
            string output = Host.Run(Plugin, Players + "ally Drone1Body\nally BeetleGuardAllyBody\nstart\nkill P1\nwait 3\nstatus\nkill P2\nstatus\nwait 3\nstatus\n", "UnlimitedRespawns = true").output;
            string[] status = Host.Status(output, "P1");
            Assert.EndsWith(" alive", status[0]);
            Assert.Equal(["P1: no body", "P1: no body"], status.Skip(1));
            Assert.Equal(["P2: no body", "P2: no body"], Host.Status(output, "P2").Skip(1));
        }

        [Fact]
        public void NextStageGivesADronePlayerTheirOwnCharacterBack()
        {
            // The stage event destroys the players' bodies and respawns them, so P1 is expected
            // back as CommandoBody. The pickup then succeeds even though AllowItemPickup stays at
            // false.
            string output = Host.Run(Plugin, Players + "ally Drone1Body\nstart\nkill P1\nwait 3\nstatus\nstage\npickup P1 ExtraLife\nstatus\n").output;
            Assert.Equal(["P1: Drone1Body alive", "P1: CommandoBody alive"], Host.Status(output, "P1"));
            Assert.Contains("P1 picks up ExtraLife", output);
        }
    }
}
