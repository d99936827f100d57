// Stand-in for the game's own types (items, players, round, HUD, enemies, doors, entrances): plain behaviour, only the
// members that the plug-in calls. The methods that the plug-in patches are kept out of inlining and do their plain work.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast }
public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public class Item : ScriptableObject
{
    public string itemName = "";
    public int itemId, minValue, maxValue;
    public bool isScrap, twoHanded, twoHandedAnimation, saveItemVariable, requiresBattery, syncUseFunction, holdButtonUse;
    public GameObject spawnPrefab;
    public float weight = 1, verticalOffset, grabAnimationTime;
    public Vector3 restingRotation, positionOffset, rotationOffset;
    public string grabAnim, useAnim, throwAnim, pocketAnim;
    public Sprite itemIcon;
    public string[] toolTips;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public class EnemyType : ScriptableObject
{
    public bool canDie = true;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "", subText = "";
}

public class InteractTrigger : MonoBehaviour { }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool isHeld, isPocketed, isHeldByEnemy, hasHitGround, reachedFloorTarget, isBeingUsed;
    public bool isInFactory, isInElevator, isInShipRoom, scrapPersistedThroughRounds, grabbable = true, grabbableToEnemies = true;
    public Vector3 targetFloorPosition, startFallingPosition;
    public float fallTime;
    public int scrapValue;

    public void SetScrapValue(int value)
    {
        scrapValue = value;
        var scan = GetComponentInChildren<ScanNodeProperties>(true);
        if (scan) scan.subText = "Value: $" + value;
    }

    /// <summary>
    /// Only records the button state, while the game's version of this call also activates the
    /// item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItemOnClient(bool buttonDown = true) => isBeingUsed = buttonDown;

    /// A loose item falls straight down onto the floor below it; a held one rides one unit above its holder's feet.
    protected virtual void LateUpdate()
    {
        // The game ties a held item to its holder's hand, not to a point above the feet.
        if (isHeld && playerHeldBy) { transform.position = playerHeldBy.transform.position + Vector3.up; return; }
        if (reachedFloorTarget || !StartOfRound.Instance) return;
        // The item lands within this one frame, while the game's items fall toward the floor over
        // several frames.
        if (Physics.Raycast(transform.position, Vector3.down, out var hit, 80, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            transform.position = hit.point + Vector3.up * itemProperties.verticalOffset;
        targetFloorPosition = transform.localPosition;
        fallTime = 1; reachedFloorTarget = hasHitGround = true;
    }
}

public class PhysicsProp : GrabbableObject { }

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead, isOutside;
    /// The last noise this enemy heard.
    public Vector3? heardNoise;

    /// Joins the round's list of spawned enemies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Start() { if (!RoundManager.Instance.SpawnedEnemies.Contains(this)) RoundManager.Instance.SpawnedEnemies.Add(this); }

    public void KillEnemyServerRpc(bool destroy)
    {
        isEnemyDead = true;
        if (destroy) NetworkObject.Despawn();
    }
}

public class EntranceTeleport : MonoBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool isBool, boolValue;
    public Animator triggerAnimator;
    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false)
    {
        // Only the flag flips, while the game's trigger also sets the value on its animator.
        if (isBool) boolValue = overrideBool ? !setBoolFalse : !boolValue;
    }
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked, openedByEnemy;
    public DoorLock twinDoor;
    public InteractTrigger doorTrigger;
    public void UnlockDoorServerRpc() => isLocked = false;
    public void OpenDoorAsEnemyServerRpc() => openedByEnemy = true;
}

public class TerminalAccessibleObject : NetworkBehaviour
{
    public bool isBigDoor, isDoorOpen;
    public void SetDoorOpenServerRpc(bool open) => isDoorOpen = open;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => Debug.Log("Network manager ready, listening: " + GetComponent<NetworkManager>().IsListening);
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public AllItemsList allItemsList;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public int randomMapSeed, collidersAndRoomMaskAndDefault = 1 << 0 | 1 << 8 | 1 << 11;
    public bool inShipPhase, shipHasLanded, shipIsLeaving, hangarDoorsClosed;
    public Transform elevatorTransform;
    public Collider shipBounds, shipInnerRoomBounds;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => Instance = this;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public Transform spawnedScrapContainer;
    public List<EnemyAI> SpawnedEnemies = new();
    public List<Item> spawnableScrap = new();
    /// Where indoor scrap may spawn.
    public List<Vector3> scrapSpots = new();
    public int scrapAmount = 30, totalScrapValueInLevel;
    void Awake() => Instance = this;

    /// Picks scrap by the map seed, spawns it at the scrap spots, then syncs the values.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var random = new System.Random(StartOfRound.Instance.randomMapSeed);
        var spawned = new List<NetworkObjectReference>(); var values = new List<int>();
        for (int n = 0; n < scrapAmount; n++)
        {
            // Every item here is as likely as any other, while the game weights its scrap draw by
            // each item's rarity for the level.
            Item item = spawnableScrap[random.Next(spawnableScrap.Count)];
            GameObject prefab = item.spawnPrefab;
            var grab = Instantiate(prefab, scrapSpots[random.Next(scrapSpots.Count)], Quaternion.identity, spawnedScrapContainer).GetComponent<GrabbableObject>();
            grab.isInFactory = true;
            grab.NetworkObject.Spawn();
            spawned.Add(grab.NetworkObject);
            values.Add(random.Next(item.minValue, item.maxValue + 1));
        }
        SyncScrapValuesClientRpc(spawned.ToArray(), values.ToArray());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int n = 0; n < spawnedScrap.Length; n++)
            if (spawnedScrap[n].TryGet(out var found) && found.TryGetComponent(out GrabbableObject grab))
            {
                grab.SetScrapValue(allScrapValue[n]);
                totalScrapValueInLevel += allScrapValue[n];
            }
    }

    /// Every living enemy within range hears the noise.
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10, float noiseLoudness = .5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip) noiseRange /= 2;
        // The noise is only written onto each enemy in range, while in the game the noise
        // listeners found around the spot are told of it and react.
        foreach (var enemy in SpawnedEnemies)
            if (enemy && !enemy.isEnemyDead && Vector3.Distance(enemy.transform.position, noisePosition) <= noiseRange) enemy.heardNoise = noisePosition;
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public TMP_InputField chatTextField;
    /// What the HUD shows: the last tip, the control tips, the last camera shake and the chat.
    public string tipHeader, tipBody;
    public string[] controlTips = new string[0];
    public ScreenShakeType? shake;
    public readonly List<string> chat = new();
    void Awake() => Instance = this;

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false) { tipHeader = headerText; tipBody = bodyText; }
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null) => controlTips = allLines;
    /// <summary>
    /// Records only the last shake type, while the game plays the shake through the HUD's animator.
    /// </summary>
    public void ShakeCamera(ScreenShakeType type) => shake = type;

    /// Posts the typed text to the chat and clears the field.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitChat_performed(InputAction.CallbackContext context)
    {
        var player = GameNetworkManager.Instance.localPlayerController;
        if (!context.performed || !player.isTypingChat) return;
        // The raw text goes only into the local chat list, while the game sends the message
        // through the server along with the player's name.
        if (!string.IsNullOrWhiteSpace(chatTextField.text)) chat.Add(chatTextField.text);
        chatTextField.text = "";
        player.isTypingChat = false;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public int health = 100;
        public CauseOfDeath causeOfDeath;
        public bool isPlayerDead, isPlayerControlled = true, isTypingChat, isInElevator, isInHangarShipRoom, isInsideFactory;
        public bool inTerminalMenu, inSpecialInteractAnimation, isGrabbingObjectAnimation, isCrouching;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public Camera gameplayCamera;
        public QuickMenuManager quickMenuManager;
        public TextMeshProUGUI cursorTip;
        public PlayerControllerB spectatedPlayerScript;

        /// Picks the item up into the first free slot and takes ownership of it.
        public void GrabObject(GrabbableObject item)
        {
            ItemSlots[Array.IndexOf(ItemSlots, null)] = currentlyHeldObjectServer = item;
            item.playerHeldBy = this; item.isHeld = true; item.hasHitGround = item.reachedFloorTarget = false;
            item.NetworkObject.ChangeOwnership(actualClientId);
        }

        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            var item = currentlyHeldObjectServer; if (!item) return;
            ItemSlots[Array.IndexOf(ItemSlots, item)] = currentlyHeldObjectServer = null;
            item.playerHeldBy = null; item.isHeld = false;
            if (placeObject) item.transform.position = placePosition;
        }

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            if (health <= 0) KillPlayer(force, true, causeOfDeath);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            if (isPlayerDead) return;
            health = 0; isPlayerDead = true; isPlayerControlled = false; this.causeOfDeath = causeOfDeath;
        }
    }
}
