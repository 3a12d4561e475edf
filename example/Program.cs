// The host program: it does the part of BepInEx and of the game that a plugin needs, and no
// more. It loads the plugin assembly named by its argument as BepInEx does, then plays the game
// events read from standard input, one a line, through the stand-in's own calls, so that the
// plugin's hooks run. README.md lists the events.
using System.Globalization;
using System.Reflection;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

Type pluginType = Assembly.LoadFrom(Path.GetFullPath(args[0])).GetTypes().Single(type => type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null);
BepInPlugin plugin = pluginType.GetCustomAttribute<BepInPlugin>()!;
Console.WriteLine($"Loading {plugin.Name} {plugin.Version}");
new GameObject(plugin.GUID).AddComponent(pluginType);
NetworkServer.active = true;
Stage stage = new Stage();

for (string? line; (line = Console.ReadLine()) != null;)
{
    try
    {
        if (!Play(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
        {
            Console.WriteLine("Unknown: " + line);
        }
    }
    catch (Exception exception)
    {
        // As the engine logs an exception from a plugin's code; the host reads on.
        Console.WriteLine(exception.GetBaseException());
    }
}

bool Play(string[] words)
{
    CharacterMaster? player = words.Length > 1 ? PlayerCharacterMasterController.instances.FirstOrDefault(p => p.GetDisplayName() == words[1])?.master : null;
    CharacterBody? body = player?.GetBody();
    switch (words)
    {
        case ["join", var name, var bodyName] when Master(name, bodyName, TeamIndex.Player) is { } joined:
            joined.gameObject.AddComponent<NetworkUser>();
            joined.gameObject.AddComponent<PlayerCharacterMasterController>();
            return true;
        case ["ally", var bodyName, .. var timed] when timed is [] or ["timed"] && Minion("ally", bodyName, TeamIndex.Player) is { } ally:
            if (timed.Length > 0)
            {
                ally.gameObject.AddComponent<MasterSuicideOnTimer>();
            }
            return true;
        case ["monster", var bodyName]:
            return Minion("monster", bodyName, TeamIndex.Monster) != null;
        case ["start"]:
            new Run().Start();
            RespawnPlayers();
            return true;
        case ["kill" or "pickup" or "buy", var name, ..] when player != null && body == null:
            Console.WriteLine(name + " has no body");
            return true;
        case ["kill", _] when body != null:
            body.Die();
            return true;
        case ["pickup", var name, var item] when body != null && Enum.GetNames<ItemIndex>().Contains(item):
            bool allowed = GenericPickupController.BodyHasPickupPermission(body);
            if (allowed)
            {
                player!.inventory.GiveItem(Enum.Parse<ItemIndex>(item));
            }
            Console.WriteLine($"{name} {(allowed ? "picks up" : "can't pick up")} {item}");
            return true;
        case ["buy", var name] when body != null:
            bool affordable = new PurchaseInteraction().CanBeAffordedByInteractor(body.GetComponent<Interactor>());
            Console.WriteLine($"{name} {(affordable ? "can" : "can't")} buy");
            return true;
        case ["wait", var text] when float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) && seconds >= 0:
            for (int step = 0; step < Math.Round(seconds / 0.02f); step++)
            {
                stage.FixedUpdate();
                UnityEngine.Time.Advance(0.02f);
            }
            return true;
        case ["stage"]:
            PlayerCharacterMasterController.instances.ForEach(p => p.master.DestroyBody());
            stage = new Stage();
            RespawnPlayers();
            return true;
        case ["status"]:
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
            {
                CharacterBody? standing = master.GetBody();
                Console.WriteLine(master.gameObject.name + ": " + (standing == null ? "no body" : standing.gameObject.name + (standing.GetComponent<HealthComponent>().alive ? " alive" : " dead")));
            }
            return true;
    }
    return false;
}

void RespawnPlayers()
{
    PlayerCharacterMasterController.instances.ForEach(p => stage.RespawnCharacter(p.master));
}

// A master of the team with that body, on an object of that name; null for an unknown body.
CharacterMaster? Master(string name, string bodyName, TeamIndex team)
{
    if (BodyCatalog.FindBodyPrefab(bodyName) is not { } prefab)
    {
        return null;
    }
    CharacterMaster master = new GameObject(name).AddComponent<CharacterMaster>();
    master.bodyPrefab = prefab;
    master.teamIndex = team;
    return master;
}

// A minion appears: its master, with its body standing.
CharacterMaster? Minion(string name, string bodyName, TeamIndex team)
{
    CharacterMaster? master = Master(name, bodyName, team);
    master?.SpawnBody(master.bodyPrefab, Vector3.zero, Quaternion.identity);
    return master;
}
