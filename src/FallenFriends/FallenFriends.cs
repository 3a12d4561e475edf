/*
 * Lets a dead player come back by taking over a random AI ally on the player team: the ally is
 * true-killed and the player's body is respawned from the ally's prefab at the ally's spot.
 * Per-player state is keyed by resolved display name. Run.Start records each player's starting
 * body prefab and clears the counters. The death hook spends the stage's respawn and performs the
 * swap through SetPrefab, and Stage.RespawnCharacter restores the recorded prefab and resets the
 * counter. A per-frame stage check ends the run once every living player is in a borrowed body,
 * and the shared gameEnded flag stops takeovers and stage respawns while it is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using R2API.Utils;

namespace FallenFriends
{
    [BepInPlugin("com.obravan.fallenfriends", "Fallen Friends", "3.5.2")]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    public class FallenFriends : BaseUnityPlugin
    {
        /// <summary>
        /// Name of the body prefab each player had when the run started, keyed by resolved player
        /// name; read on stage respawn to put the player back in their own body.
        /// </summary>
        public Dictionary<string, string> oldBodyPrefabs = new Dictionary<string, string>();
        /// <summary>
        /// Respawn state per player name: no entry or 0 means in their own body, 1 means one ally
        /// taken this stage, and 2 means they died again after that. Only the stage respawn hook
        /// resets it to 0.
        /// </summary>
        public Dictionary<string, int> hasTakenAlly = new Dictionary<string, int>();
        HashSet<string> controllingAllies = new HashSet<string>();
        /// <summary>
        /// Set by a death when at most one player is left in their own body, and by the stage check
        /// before it true-kills. It is cleared on run start and by the stage check while someone
        /// still has their own body.
        /// </summary>
        public bool gameEnded;
        public bool doSpawnAnyways;
        /// <summary>
        /// When true, a dying player with no eligible ally is respawned as a random drone at their
        /// own position.
        /// </summary>
        public static ConfigEntry<bool> alwaysRespawn;
        /// <summary>
        /// When true, the respawn counter is never touched, so takeovers are not limited per stage.
        /// </summary>
        public static ConfigEntry<bool> UnlimitedRespawns;
        /// <summary>
        /// Counts players whose master currently has a body, borrowed bodies included.
        /// </summary>
        public int livingPlayers()
        {
            return PlayerCharacterMasterController.instances.Count(v => v.master.hasBody);
        }
        /// <summary>
        /// Players with a body, whether it is their own or a borrowed one.
        /// </summary>
        public List<PlayerCharacterMasterController> GetLivingPlayers()
        {
            List<PlayerCharacterMasterController> players = new List<PlayerCharacterMasterController>();
            PlayerCharacterMasterController.instances.ForEachTry(instance =>
            {
                if (instance.master.hasBody)
                {
                    players.Add(instance);
                }
            });
            return players;
        }
        /// <summary>
        /// Living players still in their own body: those with no counter entry yet, or a counter of
        /// 0. A player who took an ally keeps counter 1 until the next stage respawn, so they are
        /// left out.
        /// </summary>
        public List<PlayerCharacterMasterController> GetLivingNonDronePlayers()
        {
            List<PlayerCharacterMasterController> players = new List<PlayerCharacterMasterController>();
            PlayerCharacterMasterController.instances.ForEachTry(instance =>
            {
                if (instance.master.hasBody )
                {
                    if (hasTakenAlly.ContainsKey(instance.networkUser.GetNetworkPlayerName().GetResolvedName()))
                    {
                        if (hasTakenAlly[instance.networkUser.GetNetworkPlayerName().GetResolvedName()] == 0)
                        {
                            players.Add(instance);
                        }
                    } else
                    {
                        players.Add(instance);
                    }
                }
            });
            return players;
        }
        public void Awake()
        {
            alwaysRespawn = Config.Bind<bool>("Settings", "RespawnWithoutAllies", false, "Respawn players as drones if they do not own any allies.");
            UnlimitedRespawns = Config.Bind<bool>("Settings", "UnlimitedRespawns", false, "Respawn any amount of times instead of the default only 1 respawn per stage.");

            // Resets all per-run state after the original start runs and records every current
            // player's body prefab name. A player who joins later has no record, so stage respawns
            // leave their prefab as it is.
            On.RoR2.Run.Start += (orig, self) =>
            {
                orig(self);
                gameEnded = false;
                hasTakenAlly.Clear();
                oldBodyPrefabs.Clear();
                controllingAllies.Clear();
                for (int i = 0; i < PlayerCharacterMasterController.instances.Count; i++)
                {
                    string playerName = PlayerCharacterMasterController.instances[i].networkUser.GetNetworkPlayerName().GetResolvedName();
                    oldBodyPrefabs.Add(playerName, PlayerCharacterMasterController.instances[i].master.bodyPrefab.name);
                }
            };
            // Runs before the original update on each physics frame. end_game stays true unless
            // some living player has no counter or a counter of 0. With no living players it also
            // stays true, and the kill loop then has nothing to act on.
            On.RoR2.Stage.FixedUpdate += (orig, self) =>
            {
                bool end_game = true;
                GetLivingPlayers().ForEachTry(player =>
                {
                    if(hasTakenAlly.ContainsKey(player.networkUser.GetNetworkPlayerName().GetResolvedName()))
                    {
                        if(hasTakenAlly[player.networkUser.GetNetworkPlayerName().GetResolvedName()] == 0)
                        {
                            end_game = false;
                        }
                    } else
                    {
                        end_game = false;
                    }
                });
                if(end_game)
                {
                    // Example: A took an ally (counter 1), then B dies in their own body with no
                    // takeover. A is now the only living player and is not at 0, so A is
                    // true-killed and the run ends.
                    GetLivingPlayers().ForEachTry(player =>
                    {
                        Debug.Log("True kill");
                        gameEnded = true;
                        player.master.TrueKill();
                    });
                }
                else
                {
                    // A living player still in their own body means the run goes on, so a
                    // game-over flag that a death set is cleared before the next stage's respawns.
                    gameEnded = false;
                }
                orig(self);
            };
            // The body-count checks run after the original death handling.
            On.RoR2.CharacterMaster.OnBodyDeath += (orig, self, masterbody) =>
            {
                orig(self, masterbody);
                // With one or fewer players left with a body, no takeover happens and the
                // game-over flag stays set until a player is seen alive in their own body.
                if (GetLivingPlayers().Count <= 1)
                {
                    gameEnded = true;
                }
                // Non-drone players are a subset of living players, so this check alone decides
                // whenever the one above would. Two living players with one of them in a borrowed
                // body is already enough to stop takeovers.
                if (GetLivingNonDronePlayers().Count <= 1)
                {
                    gameEnded = true;
                }
                if (!gameEnded)
                {
                    PlayerCharacterMasterController player = self.GetComponent<PlayerCharacterMasterController>();
                    // Only player masters take over, and not when preventGameOver is set on the
                    // dying master.
                    if (player != null && !self.preventGameOver)
                    {
                        controllingAllies.Add(player.networkUser.GetNetworkPlayerName().GetResolvedName());

                        if (PlayerCharacterMasterController.instances[0] != null)
                        {
                            System.Random random = new System.Random();
                            // Candidates are player-team masters with a body that is not
                            // player-controlled. A master with no body gives null, which is not
                            // equal to false, so it is dropped. Turret1Body is excluded in every
                            // case.
                            var masters = CharacterMaster.readOnlyInstancesList.Where(x => x.GetBody()?.isPlayerControlled == false && x.teamIndex == TeamIndex.Player && x.bodyPrefab.name != "Turret1Body");
                            // With fewer than two player controllers, Drone2Body and
                            // EngiTurretBody are excluded too.
                            if (PlayerCharacterMasterController.instances.Count < 2)
                            {
                                masters = CharacterMaster.readOnlyInstancesList.Where(x => x.GetBody()?.isPlayerControlled == false && x.teamIndex == TeamIndex.Player && x.bodyPrefab.name != "Drone2Body" && x.bodyPrefab.name != "EngiTurretBody" && x.bodyPrefab.name != "Turret1Body");
                            }
                            List<CharacterMaster> masterList = masters.ToList();

                            // The respawn is charged before the candidate list is checked, so a
                            // death with no ally still moves the counter from none or 0 to 1. A
                            // second death at 1 sets it to 2 and returns with no takeover, leaving
                            // the player dead until the next stage respawn.
                            if (!UnlimitedRespawns.Value)
                            {
                                if (hasTakenAlly.ContainsKey(player.networkUser.GetNetworkPlayerName().GetResolvedName()))
                                {
                                    if (hasTakenAlly[player.networkUser.GetNetworkPlayerName().GetResolvedName()] == 1)
                                    {
                                        hasTakenAlly[player.networkUser.GetNetworkPlayerName().GetResolvedName()] = 2;
                                        return;
                                    }
                                    if (hasTakenAlly[player.networkUser.GetNetworkPlayerName().GetResolvedName()] == 0)
                                    {
                                        hasTakenAlly[player.networkUser.GetNetworkPlayerName().GetResolvedName()] = 1;
                                    }
                                }
                                else
                                {
                                    hasTakenAlly[player.networkUser.GetNetworkPlayerName().GetResolvedName()] = 1;
                                }
                            }
                            
                            if (masterList.Count != 0)
                            {
                                // Random.Next excludes its upper bound, so the index falls in 0 to
                                // Count-1.
                                CharacterMaster ally = masterList[random.Next(0, masterList.Count)];

                                // If the picked ally's health component is not alive, nothing
                                // happens for this death, and no other candidate is tried.
                                if (ally.GetBodyObject().GetComponent<HealthComponent>().alive)
                                {
                                    string playerName = player.networkUser.GetNetworkPlayerName().GetResolvedName();
                                    GameObject playerBody = player.master.GetBodyObject();
                                    GameObject body = BodyCatalog.FindBodyPrefab(ally.bodyPrefab.name);
                                    Vector3 position = ally.GetBodyObject().transform.position;
                                    Quaternion rotation = ally.GetBodyObject().transform.rotation;
                                    // The dead player's body object is moved onto the ally before
                                    // SetPrefab reads it. The ally's transform is also passed, so
                                    // SetPrefab spawns there unless the ally stands at the origin
                                    // with identity rotation.
                                    playerBody.transform.position = position;
                                    playerBody.transform.rotation = rotation;

                                    
                                    // The ally is true-killed only after its transform and prefab
                                    // have been read, so the player takes its place.
                                    ally.TrueKill();

                                    SetPrefab(playerName, body, position, rotation);
                                    
                                    return;
                                }
                            }
                            else if (alwaysRespawn.Value)
                            {
                                // Solo runs leave out Drone2Body, in line with the ally filter
                                // above.
                                List<string> droneTypes = new List<string>();
                                if (PlayerCharacterMasterController.instances.Count < 2)
                                {
                                    droneTypes.Add("Drone1Body");
                                    droneTypes.Add("MissileDroneBody");
                                }
                                else
                                {
                                    droneTypes.Add("Drone1Body");
                                    droneTypes.Add("Drone2Body");
                                    droneTypes.Add("MissileDroneBody");
                                }

                                string randomDrone = droneTypes[random.Next(0, droneTypes.Count)];

                                string playerName = player.networkUser.GetNetworkPlayerName().GetResolvedName();
                                GameObject playerBody = player.master.GetBodyObject();
                                GameObject body = BodyCatalog.FindBodyPrefab(randomDrone);
                                // The drone spawns at the dead player's own body transform.
                                Vector3 position = playerBody.transform.position;
                                Quaternion rotation = playerBody.transform.rotation;
                                playerBody.transform.position = position;
                                playerBody.transform.rotation = rotation;

                                SetPrefab(playerName, body, position, rotation);
                            }
                        }

                    }
                }


            };
            // While gameEnded is set, the original respawn is not called, so no character
            // respawns. Otherwise the recorded prefab is restored and the counter reset to 0
            // before the original spawns the body.
            On.RoR2.Stage.RespawnCharacter += (orig, self, characterMaster) =>
            {
                if (!gameEnded)
                {
                    PlayerCharacterMasterController player = characterMaster.GetComponent<PlayerCharacterMasterController>();
                    string playerName = player.networkUser.GetNetworkPlayerName().GetResolvedName();
                    if (player != null && oldBodyPrefabs.ContainsKey(playerName) && oldBodyPrefabs[playerName] != null)
                    {
                        GameObject body = BodyCatalog.FindBodyPrefab(oldBodyPrefabs[playerName]);
                        
                        // If the recorded name is not found in BodyCatalog, the counter is left as
                        // it is and the current prefab, possibly an ally's, is used.
                        if (body != null)
                        {
                            hasTakenAlly[player.networkUser.GetNetworkPlayerName().GetResolvedName()] = 0;
                            player.master.bodyPrefab = body;
                        }

                        

                    }

                    orig(self, characterMaster);
                }
            };
        }
        /// <summary>
        /// Looks up a player controller by resolved display name across all loaded controllers and
        /// returns the first match.
        /// </summary>
        public static PlayerCharacterMasterController GetPlayer(string name)
        {
            foreach (PlayerCharacterMasterController instance in UnityEngine.Object.FindObjectsOfType<PlayerCharacterMasterController>())
            {
                if (instance != null && instance.networkUser != null)
                {
                    if (instance.networkUser.GetNetworkPlayerName().GetResolvedName() == name)
                    {
                        return instance;
                    }
                } else
                {
                    return null;
                }
                
            }
            return null;
        }
        /// <summary>
        /// Replaces a player's body: it destroys the current body, sets bodyPrefab, and spawns the
        /// new body. Because bodyPrefab is changed, later respawns use the new prefab unless the
        /// stage hook restores the recorded one. Returns true only when prefab is not null and a
        /// player by that name, its master and an existing body object were all found.
        /// </summary>
        public static bool SetPrefab(string name, GameObject prefab, Vector3 position, Quaternion rotation)
        {
            
            
                if (prefab != null)
                {
                    PlayerCharacterMasterController current = GetPlayer(name);
                if (current != null)
                    {
                        CharacterMaster master = current.master;
                        if (master != null)
                        {
                            
                       


                            GameObject old = master.GetBodyObject();
                            if (old != null) {
                                Vector3 spawnpos = Vector3.zero;
                                Quaternion spawnrot = Quaternion.identity;
                                // The given transform is used unless neither is given (the
                                // origin with identity); only then the old body's transform.
                                if (position != Vector3.zero || rotation != Quaternion.identity)
                                {
                                    spawnpos = position;
                                    spawnrot = rotation;
                                }
                                else
                                {
                                    spawnpos = old.transform.position;
                                    spawnrot = old.transform.rotation;
                                }
                            
                    
                                // The old body is destroyed before the prefab is swapped and the
                                // new body spawned, so the player never has two bodies at once.
                                master.DestroyBody();
                                master.bodyPrefab = prefab;
                    

                                master.SpawnBody(prefab, spawnpos, spawnrot);

                                return true;
                            }
                    }
                }
                }
            
            return false;
        }

    }
}
