// Stand-in for the game's own types (RoR2): only the members that the plugins and the host
// program call, each doing the game's part in its plainest form. A hooked method runs through
// the hooks of On.RoR2.cs, with the game's own part innermost.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex
    {
        Player = 1,
        Monster
    }

    public enum ItemIndex
    {
        ExtraLife
    }

    // A player's NetworkUser, PlayerCharacterMasterController and CharacterMaster share one
    // object, whose name is the player's name.
    public class NetworkUser : MonoBehaviour
    {
        public CharacterMaster master => GetComponent<CharacterMaster>();

        public NetworkPlayerName GetNetworkPlayerName() => new NetworkPlayerName(gameObject.name);
    }

    public struct NetworkPlayerName
    {
        private readonly string name;

        public NetworkPlayerName(string name)
        {
            this.name = name;
        }

        public string GetResolvedName() => name;
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static List<PlayerCharacterMasterController> instances => FindObjectsOfType<PlayerCharacterMasterController>().ToList();

        public CharacterMaster master => GetComponent<CharacterMaster>();

        public NetworkUser networkUser => GetComponent<NetworkUser>();

        public string GetDisplayName() => networkUser.GetNetworkPlayerName().GetResolvedName();
    }

    public class Inventory
    {
        private readonly List<ItemIndex> items = new List<ItemIndex>();

        public int GetItemCount(ItemIndex itemIndex) => items.Count(item => item == itemIndex);

        public void GiveItem(ItemIndex itemIndex) => items.Add(itemIndex);
    }

    public class CharacterMaster : MonoBehaviour
    {
        private GameObject bodyObject;

        public static List<CharacterMaster> readOnlyInstancesList => FindObjectsOfType<CharacterMaster>().ToList();

        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        public bool preventGameOver;

        public Inventory inventory { get; } = new Inventory();

        public bool hasBody => GetBodyObject() != null;

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public GameObject GetBodyObject() => bodyObject ? bodyObject : null;

        public CharacterBody GetBody() => GetBodyObject()?.GetComponent<CharacterBody>();

        public CharacterBody SpawnBody(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            bodyObject = new GameObject(prefab.name);
            bodyObject.transform.position = position;
            bodyObject.transform.rotation = rotation;
            bodyObject.AddComponent<HealthComponent>();
            bodyObject.AddComponent<Interactor>();
            CharacterBody body = bodyObject.AddComponent<CharacterBody>();
            body.master = this;
            return body;
        }

        public void DestroyBody() => Destroy(bodyObject);

        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool tryToGroundSafely)
        {
            return On.RoR2.CharacterMaster.RespawnChain((self, position, turn, ground) =>
            {
                self.DestroyBody();
                return self.SpawnBody(self.bodyPrefab, position, turn);
            })(this, footPosition, rotation, tryToGroundSafely);
        }

        public void TrueKill() => GetBody()?.Die();

        // The game's own part: an ExtraLife in the inventory prevents the game over.
        public void OnBodyDeath(CharacterBody body)
        {
            // Only preventGameOver is set here, unlike the game, which on an ExtraLife also uses
            // up the item and brings the body back.
            On.RoR2.CharacterMaster.OnBodyDeathChain((self, dead) => self.preventGameOver = self.inventory.GetItemCount(ItemIndex.ExtraLife) > 0)(this, body);
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;

        public bool isPlayerControlled => master && master.playerCharacterMasterController;

        public Vector3 footPosition => transform.position;

        // The body dies: a player's death is announced, then the master's OnBodyDeath runs while
        // the body still stands, and only then is the body removed.
        public void Die()
        {
            GetComponent<HealthComponent>().alive = false;
            if (isPlayerControlled)
            {
                new GlobalEventManager().OnPlayerCharacterDeath(new DamageReport(), master.playerCharacterMasterController.networkUser);
            }
            master.OnBodyDeath(this);
            Destroy(gameObject);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public bool alive = true;
    }

    public class Interactor : MonoBehaviour
    {
    }

    public class MasterSuicideOnTimer : MonoBehaviour
    {
    }

    public class DamageReport
    {
    }

    public class GlobalEventManager
    {
        public void OnPlayerCharacterDeath(DamageReport damageReport, NetworkUser victimNetworkUser)
        {
            // The game's own part here prints "<name> died" to the console, whereas the game sends
            // a chat message about the death.
            On.RoR2.GlobalEventManager.OnPlayerCharacterDeathChain((self, report, victim) => Debug.Log(victim.GetNetworkPlayerName().GetResolvedName() + " died"))(this, damageReport, victimNetworkUser);
        }
    }

    public class Run
    {
        /// <summary>
        /// The game's own part is empty here, unlike the game's Run.Start, which sets up the run.
        /// </summary>
        public void Start() => On.RoR2.Run.StartChain(self => { })(this);
    }

    public class Stage
    {
        public void FixedUpdate() => On.RoR2.Stage.FixedUpdateChain(self => { })(this);

        public void RespawnCharacter(CharacterMaster characterMaster)
        {
            On.RoR2.Stage.RespawnCharacterChain((self, master) => master.Respawn(Vector3.zero, Quaternion.identity, false))(this, characterMaster);
        }
    }

    public class GenericPickupController
    {
        public static bool BodyHasPickupPermission(CharacterBody body)
        {
            return On.RoR2.GenericPickupController.BodyHasPickupPermissionChain(self => self.master)(body);
        }
    }

    public class PurchaseInteraction
    {
        public bool CanBeAffordedByInteractor(Interactor activator)
        {
            // Every interactor can afford the purchase here, because the game's own part returns
            // true without looking at any cost, unlike the game, which checks the cost against
            // what the interactor has.
            return On.RoR2.PurchaseInteraction.CanBeAffordedByInteractorChain((self, interactor) => true)(this, activator);
        }
    }

    // The game's bodies that the plugins name, and a few for the host to use.
    public static class BodyCatalog
    {
        private static readonly GameObject[] bodies = new[]
        {
            "Drone1Body", "Drone2Body", "FlameDroneBody", "MissileDroneBody", "Turret1Body", "EngiTurretBody", "SquidTurretBody",
            "CommandoBody", "HuntressBody", "EngiBody", "BeetleGuardAllyBody", "BeetleBody", "LemurianBody"
        }.Select(name => new GameObject(name)).ToArray();

        public static GameObject FindBodyPrefab(string bodyName) => bodies.FirstOrDefault(body => body.name == bodyName);
    }
}
