/*
 * Checks the 3.5.2 plugin by feeding the host scripted events and matching the status lines it
 * prints for each named master, plus one test that calls the plugin's static methods inside the
 * test process. Each Host.Run gets a fresh folder, so settings written for one run never reach
 * another.
 */
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 3.5.2, an older version. Its takeover needs two players alive or more.
    public class OlderTests
    {
        private const string Plugin = "FallenFriends.dll";
        /// <summary>
        /// Both tests and host expect two joined players; tests that add P3 keep two players in
        /// their own bodies after P1's takeover.
        /// </summary>
        private const string Players = "join P1 CommandoBody\njoin P2 HuntressBody\n";

        [Fact]
        public void LoadWritesEverySettingOff()
        {
            (string output, string settings) = Host.Run(Plugin, "");
            Assert.Contains("Fallen Friends 3.5.2", output);
            Assert.Contains("RespawnWithoutAllies = false", settings);
            Assert.Contains("UnlimitedRespawns = false", settings);
        }

        [Fact]
        public void ADyingPlayerTakesOverAnAllyAtOnce()
        {
            // P1 takes the later ally, Drone1Body; ally lines follow join order, so the drone's
            // master now shows no body while the turret stays.
            string output = Host.Run(Plugin, Players + "ally Turret1Body\nally Drone1Body\nstart\nkill P1\nstatus\n").output;
            Assert.Equal(["P1: Drone1Body alive"], Host.Status(output, "P1"));
            Assert.Equal(["ally: Turret1Body alive", "ally: no body"], Host.Status(output, "ally"));
        }

        [Theory]
        [InlineData("RespawnWithoutAllies = true", "P1: (Drone1Body|Drone2Body|MissileDroneBody) alive")]
        [InlineData("RespawnWithoutAllies = false", "P1: no body")]
        public void WithoutAlliesADroneOnlyWhenSet(string settings, string after)
        {
            // No allies exist; the regex accepts any of three drone bodies, and Single requires
            // exactly one P1 status line.
            Assert.Matches("^" + after + "$", Host.Status(Host.Run(Plugin, Players + "start\nkill P1\nstatus\n", settings).output, "P1").Single());
        }

        [Theory]
        [InlineData("UnlimitedRespawns = false", "P1: no body")]
        [InlineData("UnlimitedRespawns = true", "P1: (Drone1Body|BeetleGuardAllyBody) alive")]
        public void APlayerTakesOverOnceAStageUnlessUnlimited(string settings, string after)
        {
            // The second kill hits P1's minion body; only with unlimited respawns does P1 then
            // take the other ally, either one.
            string output = Host.Run(Plugin, Players + "join P3 EngiBody\nally Drone1Body\nally BeetleGuardAllyBody\nstart\nkill P1\nkill P1\nstatus\n", settings).output;
            Assert.Matches("^" + after + "$", Host.Status(output, "P1").Single());
        }

        [Fact]
        public void APlayerWithAnExtraLifeTakesNothingOver()
        {
            // With ExtraLife in hand P1 ends bodiless and the drone keeps its ally master.
            string output = Host.Run(Plugin, Players + "ally Drone1Body\nstart\npickup P1 ExtraLife\nkill P1\nstatus\n").output;
            Assert.Equal(["P1: no body"], Host.Status(output, "P1"));
            Assert.Equal(["ally: Drone1Body alive"], Host.Status(output, "ally"));
        }

        [Fact]
        public void OnceEveryLivingPlayerControlsAMinionTheStageKillsThemAll()
        {
            // P2's death leaves only P1, inside the drone; the first status still shows it, and
            // after the 0.02 wait it is gone.
            string output = Host.Run(Plugin, Players + "ally Drone1Body\nstart\nkill P1\nkill P2\nstatus\nwait 0.02\nstatus\n").output;
            Assert.Equal(["P1: Drone1Body alive", "P1: no body"], Host.Status(output, "P1"));
        }

        [Fact]
        public void NextStageGivesAPlayerTheirOwnCharacterBack()
        {
            // P3 stays alive, so the stage event is reached and returns CommandoBody.
            string output = Host.Run(Plugin, Players + "join P3 EngiBody\nally Drone1Body\nstart\nkill P1\nstatus\nstage\nstatus\n").output;
            Assert.Equal(["P1: Drone1Body alive", "P1: CommandoBody alive"], Host.Status(output, "P1"));
            // A minion's death leaves one player in their own body: the run goes on, and both spawn.
            output = Host.Run(Plugin, Players + "ally Drone1Body\nstart\nkill P1\nkill P1\nwait 0.02\nstage\nstatus\n").output;
            Assert.Equal(["P1: CommandoBody alive"], Host.Status(output, "P1"));
            Assert.Equal(["P2: HuntressBody alive"], Host.Status(output, "P2"));
        }

        [Fact]
        public void SetPrefabPutsThePlayerIntoTheNewBodyAndGetPlayerFindsThem()
        {
            // Built directly: a GameObject named "Direct" carrying master, network user and player
            // controller, found by that name.
            GameObject user = new GameObject("Direct");
            CharacterMaster master = user.AddComponent<CharacterMaster>();
            user.AddComponent<NetworkUser>();
            PlayerCharacterMasterController player = user.AddComponent<PlayerCharacterMasterController>();
            master.SpawnBody(BodyCatalog.FindBodyPrefab("CommandoBody"), new Vector3(1, 2, 3), Quaternion.identity);

            Assert.Same(player, FallenFriends.FallenFriends.GetPlayer("Direct"));
            Assert.True(FallenFriends.FallenFriends.SetPrefab("Direct", BodyCatalog.FindBodyPrefab("Drone1Body"), new Vector3(4, 5, 6), Quaternion.identity));
            Assert.Equal("Drone1Body", master.GetBodyObject().name);
            Assert.Equal(new Vector3(4, 5, 6), master.GetBody().footPosition);
            // A zero position keeps the foot at (4, 5, 6) instead of moving the body to the
            // origin.
            Assert.True(FallenFriends.FallenFriends.SetPrefab("Direct", BodyCatalog.FindBodyPrefab("EngiBody"), Vector3.zero, Quaternion.identity));
            Assert.Equal("EngiBody", master.GetBodyObject().name);
            Assert.Equal(new Vector3(4, 5, 6), master.GetBody().footPosition);
            // An unknown name returns false.
            Assert.False(FallenFriends.FallenFriends.SetPrefab("Nobody", BodyCatalog.FindBodyPrefab("Drone1Body"), Vector3.zero, Quaternion.identity));
        }
    }
}
