/*
 * Hooks Risk of Rain 2 through BepInEx so that a player whose body dies is brought back a few
 * seconds later in the body of a random allied character, or in a stock drone if the config allows
 * it. Static sets and maps shared by every hook track which players are currently drones, which
 * character each player started with, and which body each drone was last given. The death hook
 * marks the player as a drone and starts the RespawnAs coroutine. The stage and respawn hooks give
 * players back their recorded character and clear their drone status. Other hooks stop drones from
 * buying, and from picking up items unless the config allows it. When the last player still in
 * their own character dies, the remaining drones are killed so the run can end.
 */
using BepInEx;
using System.Collections.Generic;
using System;
using R2API.Utils;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx.Configuration;
using System.Linq;


namespace Obravan.FallenFriends
{
    /// <summary>
    /// BepInEx will not load this plugin unless the R2API plugin is present.
    /// </summary>
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin("com.obravan.fallenfriends", "Fallen Friends", "5.1.0")]
    public class FallenFriends : BaseUnityPlugin
    {
        /// <summary>
        /// Picks which ally or stock drone is used; rnd.Next(0, n) returns an index from 0 to n-1.
        /// </summary>
        public System.Random rnd = new System.Random();
        /// <summary>
        /// Players currently playing as a borrowed body. Entries are added as soon as the
        /// conversion is decided and are removed by the stage and respawn hooks.
        /// </summary>
        public static HashSet<CharacterMaster> dronePlayers = new HashSet <CharacterMaster>();
        /// <summary>
        /// The body prefab name a player had before becoming a drone. setOldPrefab stores it the
        /// first time the respawn hook sees that player as a non-drone.
        /// </summary>
        public static Dictionary<CharacterMaster, string> oldPrefabs = new Dictionary<CharacterMaster, string>();
        /// <summary>
        /// The prefab name RespawnAs assigned to each drone. The respawn hook compares against it
        /// to tell a drone respawn apart from a respawn into some other body.
        /// </summary>
        public static Dictionary<CharacterMaster, string> lastPrefab = new Dictionary<CharacterMaster, string>();
        /// <summary>
        /// Once true, no further deaths turn into drones. Only Run_Start sets it back to false.
        /// </summary>
        public static bool gameHasEnded = false;
        /// <summary>
        /// Holds all four coroutine arguments, because StartCoroutine by method name passes only
        /// one object.
        /// </summary>
        public class RespawnAsClass
        {
            public PlayerCharacterMasterController player;
            public string prefab_name;
            public Vector3 position;
            public Quaternion rotation;
            public RespawnAsClass(PlayerCharacterMasterController player, string prefab_name, Vector3 position, Quaternion rotation)
            {
                this.player = player;
                this.prefab_name = prefab_name;
                this.position = position;
                this.rotation = rotation;
            }
        }

        /// <summary>
        /// Config is bound before the hooks are attached, so the entries exist before any handler
        /// reads their values.
        /// </summary>
        public void Awake()
        {
            setupConfigOptions();
            On.RoR2.Run.Start += Run_Start;
            On.RoR2.GenericPickupController.BodyHasPickupPermission += GenericPickupController_BodyHasPickupPermission;
            On.RoR2.PurchaseInteraction.CanBeAffordedByInteractor += PurchaseInteraction_CanBeAffordedByInteractor;
            On.RoR2.CharacterMaster.Respawn += CharacterMaster_Respawn;
            On.RoR2.CharacterMaster.OnBodyDeath += CharacterMaster_OnBodyDeath;
            On.RoR2.GlobalEventManager.OnPlayerCharacterDeath += GlobalEventManager_OnPlayerCharacterDeath;
            On.RoR2.Stage.RespawnCharacter += Stage_RespawnCharacter;
        }

        /// <summary>
        /// Before a drone player is spawned on a new stage, they are taken out of the drone set and
        /// their recorded character prefab is restored, so orig spawns them as their own character.
        /// A drone with no recorded prefab keeps its drone status.
        /// </summary>
        private void Stage_RespawnCharacter(On.RoR2.Stage.orig_RespawnCharacter orig, Stage self, CharacterMaster characterMaster)
        {
            if (characterMaster.GetComponent<PlayerCharacterMasterController>() && dronePlayers.Contains(characterMaster) && getOldPrefab(characterMaster) != null)
            {
                dronePlayers.Remove(characterMaster);
                characterMaster.bodyPrefab = BodyCatalog.FindBodyPrefab(getOldPrefab(characterMaster));
                Print(characterMaster.GetComponent<PlayerCharacterMasterController>().GetDisplayName() + "'s body prefab has been reset!");
            }

            orig(self, characterMaster);
        }

        /// <summary>
        /// orig runs only for a non-drone with a master, so a drone's death never reaches the
        /// game's own player-death handling.
        /// </summary>
        private void GlobalEventManager_OnPlayerCharacterDeath(On.RoR2.GlobalEventManager.orig_OnPlayerCharacterDeath orig, GlobalEventManager self, DamageReport damageReport, NetworkUser victimNetworkUser)
        {
            if (victimNetworkUser.master != null && !dronePlayers.Contains(victimNetworkUser.master))
            {
                orig(self, damageReport, victimNetworkUser);
            }
        }

        /// <summary>
        /// Counts the other players who are still in their own character and currently have a body.
        /// A result of zero means the dying player was the last one.
        /// </summary>
        public List<PlayerCharacterMasterController> getOtherNonDronePlayers(PlayerCharacterMasterController self)
        {
            List<PlayerCharacterMasterController> otherNonDronePlayers = new List<PlayerCharacterMasterController>();
            PlayerCharacterMasterController.instances.ForEachTry(player =>
            {
                if (player != self && !dronePlayers.Contains(player.master) && player.master.hasBody)
                {
                    otherNonDronePlayers.Add(player);
                }
                
            });

            Print(otherNonDronePlayers.Count.ToString() + " non drone players found!");
           
            return otherNonDronePlayers;
        }

        
        /// <summary>
        /// Mirror of getOtherNonDronePlayers. It lists the other drone players that have a body, so
        /// they can be killed when the run should end.
        /// </summary>
        public List<PlayerCharacterMasterController> getOtherDronePlayers(PlayerCharacterMasterController self)
        {
            List<PlayerCharacterMasterController> otherDronePlayers = new List<PlayerCharacterMasterController>();
            PlayerCharacterMasterController.instances.ForEachTry(player =>
            {
                if (player != self && dronePlayers.Contains(player.master) && player.master.hasBody)
                {
                    otherDronePlayers.Add(player);
                }

            });

            Print(otherDronePlayers.Count.ToString() + " drone players found!");

            return otherDronePlayers;
        }
        public void Print(string message)
        {
            UnityEngine.Debug.Log("[Fallen Friends] " + message);
        }

        private void CharacterMaster_OnBodyDeath(On.RoR2.CharacterMaster.orig_OnBodyDeath orig, CharacterMaster self, CharacterBody body)
        {
            Print("A creature has died!");

            
            if (body.isPlayerControlled)
            {
                PlayerCharacterMasterController player = self.GetComponent<PlayerCharacterMasterController>();
                if (player != null)
                {
                    Print("Player exists!");

                    // No other player is alive with their own character, so the remaining drone
                    // players are killed too. gameHasEnded is set first, so neither their deaths
                    // nor this one turn into drones, and the run can end.
                    if (getOtherNonDronePlayers(player).Count == 0)
                    {
                        gameHasEnded = true;
                        Print("Killing all drone players.");
                        getOtherDronePlayers(player).ForEach(pl =>
                        {
                            // TrueKill is only called on the server, so on a client this loop only
                            // logs.
                            if (NetworkServer.active)
                            {
                                Print("Killing player: " + pl.GetDisplayName());
                                pl.master.TrueKill();
                            }

                        });

                        Print("Game should end now!");
                    }


                    PlayerCharacterMasterController currentplayer = self.GetComponent<PlayerCharacterMasterController>();
                    if (currentplayer != null)
                    {
                        bool prevent = false;
                        // A player holding at least one ExtraLife item is not converted, which
                        // leaves the revive to the game's own handling.
                        if (self.inventory.GetItemCount(ItemIndex.ExtraLife) > 0)
                        {
                            prevent = true;
                        }

                        Print("Prevent game over? " + prevent);
                        Print("Checking if player should become drone.");
                        if (!prevent && !gameHasEnded)
                        {

                         
                            Print("Game has not ended and gameover is allowed.");
                            //if the player is not a drone or if the unlimited respawns option is enabled, then respawn the player as a drone.
                            if (!dronePlayers.Contains(self) || UnlimitedRespawns.Value)
                            {
                                // Candidates are allies on the player team that have a body and
                                // are not player-controlled, belonging to any owner, minus the
                                // listed prefab names and any master carrying a
                                // MasterSuicideOnTimer.
                                List<CharacterMaster> npcs = CharacterMaster.readOnlyInstancesList.Where(
                                x => x.GetBody() != null && !x.GetBody().isPlayerControlled
                                && x.teamIndex == TeamIndex.Player
                                && x.bodyPrefab.name != "Turret1Body"
                                && x.bodyPrefab.name != "SniperDecoy"
                                && x.bodyPrefab.name != "LemurianMonsterMaster"
                                && x.bodyPrefab.name != "SquidTurretBody"
                                && (x.gameObject.GetComponent<MasterSuicideOnTimer>() == null)
                                ).ToList();
                                Print(npcs.ToString());
                                // An ally is taken over whenever one exists. With no candidates
                                // the stock drones are used only when RespawnWithoutAllies is on.
                                if (npcs.Count != 0)
                                {
                                    
                                    // With 3 candidates, rnd.Next(0, 3) picks index 0, 1 or 2.
                                    CharacterMaster npc = npcs[rnd.Next(0, npcs.Count)];
                                    if (npc.hasBody)
                                    {

                                        Print("Trying to respawn " + currentplayer.GetDisplayName());
                                    
                                        // The name, foot position and rotation are read before the
                                        // ally is killed, so the player reappears exactly where
                                        // the ally stood.
                                        string char_name = npc.bodyPrefab.name;
                                        Vector3 position = npc.GetBody().footPosition;
                                        Quaternion rotation = npc.GetBodyObject().transform.rotation;
                                        // The ally is killed on the server so the player replaces
                                        // it rather than duplicating it.
                                        if (NetworkServer.active)
                                        {
                                            npc.TrueKill();
                                        }

                                      
                                        // The player is registered as a drone before the 2-second
                                        // wait. During the wait they already count as a drone for
                                        // the other hooks and for getOtherNonDronePlayers.
                                        dronePlayers.Add(self);
                                        //respawn player body as one of npcs that were alive.
                                        StartCoroutine("RespawnAs", new RespawnAsClass(currentplayer, char_name, position, rotation));
                                       


                                    }
                                }
                                else if (alwaysRespawn.Value)
                                {
                                    // Fallback pool of four stock drone prefab names. For example,
                                    // rnd.Next(0, 4) returning 2 picks FlameDroneBody.
                                    List<string> defaultdrones = new List<string>();
                                    Print("Trying to respawn " + currentplayer.GetDisplayName());
                                    //adding default drones to the list in case the player has no NPCs.
                                    defaultdrones.Add("Drone1Body");
                                    defaultdrones.Add("Drone2Body");
                                    defaultdrones.Add("FlameDroneBody");
                                    defaultdrones.Add("MissileDroneBody");

                                    string char_name = defaultdrones[rnd.Next(0, defaultdrones.Count)];
                                    // With no ally to replace, the player respawns where their own
                                    // body fell. That body still exists at this point, because
                                    // orig has not run yet.
                                    Vector3 position = self.GetBody().footPosition;
                                    Quaternion rotation = self.GetBodyObject().transform.rotation;
                                    // The player is registered before the delay, as in the ally
                                    // branch.
                                    dronePlayers.Add(self);
                                    //respawn player body as one of the default drones.
                                    StartCoroutine("RespawnAs", new RespawnAsClass(currentplayer, char_name, position, rotation));

                                }
                                
                                
                                
                            }
                        }
                    }
                }

               
            }

            orig(self, body);
        }

        

        /// <summary>
        /// Before orig, a non-drone player gets their recorded prefab back, or has their current
        /// prefab recorded if none exists yet. After orig, a drone whose new prefab differs from
        /// lastPrefab loses drone status. Trace: a Commando dies and RespawnAs sets bodyPrefab and
        /// lastPrefab to Drone1Body, then calls Respawn. The player is a drone, so the first branch
        /// is skipped, and the names match afterwards, so they stay a drone.
        /// </summary>
        private CharacterBody CharacterMaster_Respawn(On.RoR2.CharacterMaster.orig_Respawn orig, CharacterMaster self, Vector3 footPosition, Quaternion rotation, bool tryToGroundSafely)
        {

            if (self.GetComponent<PlayerCharacterMasterController>() != null && !dronePlayers.Contains(self))
            {
                
                if (getOldPrefab(self) != null)
                {
                    self.bodyPrefab = BodyCatalog.FindBodyPrefab(getOldPrefab(self));
                    Print(self.GetComponent<PlayerCharacterMasterController>().GetDisplayName() + "'s body prefab has been reset!");
                }
                else
                {
                    setOldPrefab(self);
                }
            }
           
            
            


            CharacterBody result = orig(self, footPosition, rotation, tryToGroundSafely);
            if (self.GetComponent<PlayerCharacterMasterController>() != null && dronePlayers.Contains(self) && lastPrefab.ContainsKey(self) && self.bodyPrefab.name != lastPrefab[self])
            {
                dronePlayers.Remove(self);
            }
            return result;
        }

        //disable purchases for drone players
        private bool PurchaseInteraction_CanBeAffordedByInteractor(On.RoR2.PurchaseInteraction.orig_CanBeAffordedByInteractor orig, PurchaseInteraction self, Interactor activator)
        {
            // Any drone body makes every purchase unaffordable, whatever its money. Other
            // activators fall through to the game's normal check.
            if (activator.GetComponent<CharacterBody>())
            {
                CharacterBody body = activator.GetComponent<CharacterBody>();
                if (body.master != null && dronePlayers.Contains(body.master))
                {
                    return false;
                }
            }
            return orig(self, activator);
        }

        //disable pickups on drone players unless AllowItemPickup is on
        private bool GenericPickupController_BodyHasPickupPermission(On.RoR2.GenericPickupController.orig_BodyHasPickupPermission orig, CharacterBody body)
        {
            // AllowItemPickup defaults to false, so by default drones cannot pick items up.
            if (body.master != null && dronePlayers.Contains(body.master) && !PickupItems.Value)
            {
                return false;
            }
            return orig(body);
        }

        /// <summary>
        /// Clears the drone set and the recorded prefabs, and re-enables conversions, before each
        /// run starts. This stops masters from an earlier run from carrying state over.
        /// </summary>
        private void Run_Start(On.RoR2.Run.orig_Start orig, Run self)
        {
            dronePlayers.Clear();
            oldPrefabs.Clear();
            gameHasEnded = false;
            orig(self);
        }

        //setup config options.
        public static ConfigEntry<bool> alwaysRespawn;
        /// <summary>
        /// When false, a player already in dronePlayers who dies is not converted again.
        /// </summary>
        public static ConfigEntry<bool> UnlimitedRespawns;
        /// <summary>
        /// Read by the pickup hook. True lets drones pick up items.
        /// </summary>
        public static ConfigEntry<bool> PickupItems;


        /// <summary>
        /// Binds three entries under "Settings", all defaulting to false. The key names differ from
        /// the field names: alwaysRespawn is RespawnWithoutAllies and PickupItems is
        /// AllowItemPickup.
        /// </summary>
        public void setupConfigOptions()
        {
            alwaysRespawn = Config.Bind<bool>("Settings", "RespawnWithoutAllies", false, "Respawn players as drones if they do not own any allies.");
            UnlimitedRespawns = Config.Bind<bool>("Settings", "UnlimitedRespawns", false, "Respawn any amount of times instead of the default only 1 respawn per stage.");
            PickupItems = Config.Bind<bool>("Settings", "AllowItemPickup", false, "Allow players controlling drones to pick up items.");

        }


        //setOldPrefab and getOldPrefab functions are used to store and get the old body prefab of a player.
        public void setOldPrefab(CharacterMaster player)
        {
            // Overwrites an existing entry or adds a new one, so a master is never stored twice.
            if (oldPrefabs.ContainsKey(player))
            {
                oldPrefabs[player] = player.bodyPrefab.name;
            }
            else
            {
                oldPrefabs.Add(player, player.bodyPrefab.name);
            }
            // Callers only pass masters that already passed a PlayerCharacterMasterController
            // check, so the display name lookup has a controller to use.
            Print(player.playerCharacterMasterController.GetDisplayName() + "'s body prefab has been stored!");
        }

        /// <summary>
        /// Returns null when no character was recorded. Both the stage hook and the respawn hook
        /// treat null as nothing to restore.
        /// </summary>
        public string getOldPrefab(CharacterMaster player)
        {
            if (oldPrefabs.ContainsKey(player))
            {
                Print(player.playerCharacterMasterController.GetDisplayName() + "'s body prefab has been retrieved!");
                return oldPrefabs[player];
            }
            return null;
        }



        //RespawnAs function is used to respawn a player as a certain character.
        private System.Collections.IEnumerator RespawnAs(RespawnAsClass obj)
        {

            // Waits 2 seconds before respawning. The coroutine runs on this plugin's component.
            yield return new WaitForSeconds(2f);
            PlayerCharacterMasterController player = obj.player;
            string prefab_name = obj.prefab_name;
            Vector3 position = obj.position;
            Quaternion rotation = obj.rotation;

            
            // Looks up the body prefab by the name captured when the player died.
            GameObject body_prefab = BodyCatalog.FindBodyPrefab(prefab_name);

            // Unity's null check also catches a controller that was destroyed during the wait.
            if (player != null)
            {
                // Changing the prefab and respawning happen only on the server.
                if (NetworkServer.active && player.master)
                {
                    // The prefab is set before Respawn so orig spawns this body. lastPrefab is
                    // written to match it, so the respawn hook keeps this player a drone.
                    player.master.bodyPrefab = body_prefab;
                    if (lastPrefab.ContainsKey(player.master))
                    {
                        lastPrefab[player.master] = player.master.bodyPrefab.name;
                    }
                    else
                    {
                        lastPrefab.Add(player.master, player.master.bodyPrefab.name);
                    }
                    player.master.Respawn(position, rotation, false);
                }

                // This message is logged even when the server branch above did not run.
                Print(player.GetDisplayName() + " has been respawned as " + prefab_name + "!");
            }

        }
    }
}
