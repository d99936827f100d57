// Part of the game stand-in: builds one host session the way the game sets up a landed round - the network manager
// started as host, the "V-type engine" scrap template, the round with its item list, the HUD, the local player on a
// floor, the facility below with an entrance pair, a locked door, a big door and an enemy.
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

public class Session
{
    /// The facility floor's height; the outside floor is at 0.
    public const float Below = -60;
    static Item engine, bottle;
    public NetworkManager Net;
    public StartOfRound Round;
    public RoundManager Map;
    public HUDManager Hud;
    public PlayerControllerB Player;
    public EnemyAI Enemy;
    public DoorLock Door;
    public TerminalAccessibleObject BigDoor;
    public EntranceTeleport Outside, Inside;

    static GameObject Box(string name, Vector3 at, Vector3 size, int layer, Transform parent = null)
    {
        var g = new GameObject(name) { layer = layer };
        g.transform.SetParent(parent, false);
        g.transform.position = at;
        g.AddComponent<BoxCollider>().size = size;
        return g;
    }

    static Item Scrap(string name, bool twoHanded, int value)
    {
        var prefab = Engine.Prefab(name);
        prefab.layer = 6;
        prefab.AddComponent<PhysicsProp>();
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<BoxCollider>();
        prefab.AddComponent<MeshFilter>();
        prefab.AddComponent<MeshRenderer>();
        var scan = new GameObject("ScanNode");
        scan.transform.SetParent(prefab.transform, false);
        scan.AddComponent<ScanNodeProperties>();
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name; item.isScrap = true; item.twoHanded = twoHanded; item.spawnPrefab = prefab;
        item.minValue = value; item.maxValue = value * 2; item.toolTips = new string[0];
        prefab.GetComponent<GrabbableObject>().itemProperties = item;
        return item;
    }

    /// Builds a fresh session, after a scene load that clears the previous one's scene objects.
    public static Session Host(int seed = 1)
    {
        Engine.NewScene();
        GraphicsSettings.currentRenderPipeline ??= ScriptableObject.CreateInstance<HDRenderPipelineAsset>();
        engine ??= Scrap("V-type engine", true, 40);
        bottle ??= Scrap("Bottles", false, 20);
        var s = new Session();

        var manager = new GameObject("NetworkManager");
        s.Net = manager.AddComponent<NetworkManager>();
        manager.AddComponent<GameNetworkManager>();
        s.Net.StartHost();
        Engine.Step();

        var hud = new GameObject("Systems");
        s.Hud = hud.AddComponent<HUDManager>();
        s.Hud.chatTextField = new GameObject("Chat").AddComponent<TMP_InputField>();
        s.Map = hud.AddComponent<RoundManager>();
        s.Map.spawnedScrapContainer = new GameObject("Scrap").transform;
        s.Map.spawnableScrap.AddRange(new[] { engine, bottle });
        for (int n = 0; n < 8; n++) s.Map.scrapSpots.Add(new Vector3(n * 3 - 10, Below + .5f, 10));

        Box("Floor", new Vector3(0, -.5f, 0), new Vector3(400, 1, 400), 8);
        Box("Facility floor", new Vector3(0, Below - .5f, 0), new Vector3(400, 1, 400), 8);
        var ship = Box("Ship", new Vector3(0, 1, -30), new Vector3(12, 3, 16), 11);
        ship.GetComponent<BoxCollider>().isTrigger = true;

        var round = new GameObject("StartOfRound");
        round.SetActive(false);
        s.Round = round.AddComponent<StartOfRound>();
        s.Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        s.Round.allItemsList.itemsList.AddRange(new[] { engine, bottle });
        s.Round.randomMapSeed = seed; s.Round.shipHasLanded = true;
        s.Round.elevatorTransform = ship.transform;
        s.Round.shipBounds = s.Round.shipInnerRoomBounds = ship.GetComponent<BoxCollider>();
        s.Player = s.AddPlayer(NetworkManager.ServerClientId);
        GameNetworkManager.Instance.localPlayerController = s.Player;
        round.SetActive(true);

        s.Outside = s.Entrance("Main entrance", new Vector3(0, 0, 40), true);
        s.Inside = s.Entrance("Main exit", new Vector3(0, Below, -40), false);
        var door = Box("Door", new Vector3(0, Below + 1, 20), new Vector3(1.2f, 2, .2f), 9);
        door.AddComponent<NetworkObject>().Spawn();
        s.Door = door.AddComponent<DoorLock>();
        s.Door.isLocked = true;
        s.Door.doorTrigger = door.AddComponent<InteractTrigger>();
        var trigger = door.AddComponent<AnimatedObjectTrigger>();
        trigger.isBool = true; trigger.triggerAnimator = door.AddComponent<Animator>();
        var big = Box("Big door", new Vector3(0, Below + 2, -20), new Vector3(4, 4, .3f), 9);
        big.AddComponent<NetworkObject>().Spawn();
        s.BigDoor = big.AddComponent<TerminalAccessibleObject>();
        s.BigDoor.isBigDoor = true;
        s.Enemy = s.AddEnemy(new Vector3(0, Below, 10), 10, true);
        Engine.Step();
        return s;
    }

    EntranceTeleport Entrance(string name, Vector3 at, bool toBuilding)
    {
        var g = Box(name, at + Vector3.up * 1.5f, new Vector3(3, 3, .4f), 9);
        g.GetComponent<BoxCollider>().isTrigger = true;
        var e = g.AddComponent<EntranceTeleport>();
        e.isEntranceToBuilding = toBuilding;
        e.entrancePoint = new GameObject(name + " point").transform;
        e.entrancePoint.position = at + Vector3.forward * (toBuilding ? -2 : 2);
        return e;
    }

    /// A player of the given client, standing on the outside floor; a client other than the host also joins.
    public PlayerControllerB AddPlayer(ulong client)
    {
        var g = new GameObject("Player " + client);
        g.transform.position = new Vector3(client * 2f, 0, 0);
        g.AddComponent<NetworkObject>().Spawn();
        g.GetComponent<NetworkObject>().ChangeOwnership(client);
        var p = g.AddComponent<PlayerControllerB>();
        p.actualClientId = client;
        var eye = new GameObject("Camera");
        eye.transform.SetParent(g.transform, false);
        eye.transform.localPosition = Vector3.up * 1.8f;
        p.gameplayCamera = eye.AddComponent<Camera>();
        p.quickMenuManager = g.AddComponent<QuickMenuManager>();
        p.cursorTip = g.AddComponent<TextMeshProUGUI>();
        var all = new List<PlayerControllerB>(Round.allPlayerScripts) { p };
        Round.allPlayerScripts = all.ToArray();
        if (client != NetworkManager.ServerClientId) Net.Join(client);
        return p;
    }

    /// An enemy that joins the round when it starts.
    public EnemyAI AddEnemy(Vector3 at, int health, bool canDie)
    {
        var g = new GameObject("Enemy");
        g.transform.position = at;
        g.AddComponent<NetworkObject>().Spawn();
        var enemy = g.AddComponent<EnemyAI>();
        enemy.enemyHP = health; enemy.isOutside = at.y > Below / 2;
        enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        enemy.enemyType.canDie = canDie;
        return enemy;
    }
}
