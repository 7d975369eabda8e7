// Stand-in for the host game's own types (global namespace and GameNetcodeStuff): the round,
// the players, the HUD, the clock, the facility's round manager and the items, with only the
// members that src/ and example/ use. The HUD prints its tips and shakes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath { Unknown, Mauling, Burning }

public enum ScreenShakeType { Small, Big, Long }

public class Item : ScriptableObject
{
    public int itemId;
    public string itemName;
    public GameObject spawnPrefab;
    public bool isScrap;
    public int creditsWorth, minValue, maxValue;
    public float weight = 1f;
    public string[] toolTips;
    public bool twoHanded, twoHandedAnimation, holdButtonUse, requiresBattery, automaticallySetUsingPower;
    public bool syncUseFunction, syncGrabFunction, syncDiscardFunction, syncInteractLRFunction, saveItemVariable;
    public bool isDefensiveWeapon, isConductiveMetal, canBeGrabbedBeforeGameStart, itemSpawnsOnGround;
    public string useAnim;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public List<ItemGroup> spawnPositionTypes;
    public Vector3 restingRotation;
    public float verticalOffset;
}

public class ItemGroup : ScriptableObject { }

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class SelectableLevel : ScriptableObject
{
    public int levelID;
    public string sceneName;
    public bool spawnEnemiesAndScrap;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, minRange, maxRange, creatureScanID;
    public bool requiresLineOfSight;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class RandomScrapSpawn : MonoBehaviour
{
    public bool spawnUsed;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }
    public GameObject[] insideAINodes;
    public Transform spawnedScrapContainer;

    private void Awake() => Instance = this;
}

// The day's clock: from 0 at landing to 1 over a 720-second day.
public class TimeOfDay : MonoBehaviour
{
    public const float SecondsPerDay = 720f;

    public static TimeOfDay Instance { get; private set; }
    public int numberOfHours = 18;
    public float normalizedTimeOfDay;

    private void Awake() => Instance = this;

    private void Update()
    {
        var round = StartOfRound.Instance;
        if (round != null && round.shipHasLanded && !round.inShipPhase)
            normalizedTimeOfDay = Mathf.Min(1f, normalizedTimeOfDay + Time.deltaTime / SecondsPerDay);
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    public CanvasGroup selfRedCanvasGroup;
    public TextMeshProUGUI weightCounter;

    private void Awake() => Instance = this;

    /// <summary>
    /// Only prints the tip and ignores useSave and prefsKey; the game shows the tip on its HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Engine.Print((isWarning ? "WARNING: " : "TIP: ") + headerText + " - " + bodyText);

    /// <summary>
    /// Prints the shake type instead of shaking the camera as the game does.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType) => Engine.Print("SHAKE: " + shakeType);
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts;
    public AllItemsList allItemsList;
    public int playersMask, collidersAndRoomMaskAndDefault;
    public AudioClip playerHitGroundSoft;
    public SelectableLevel currentLevel;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents()
    {
        shipHasLanded = true;
        inShipPhase = false;
        shipIsLeaving = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave() => shipIsLeaving = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        shipHasLanded = false;
        shipIsLeaving = false;
        inShipPhase = true;
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable, grabbableToEnemies, isInFactory, isInShipRoom, isInElevator;
    public MeshRenderer mainObjectRenderer;
    public PlayerControllerB playerHeldBy;
    public float fallTime = 1f;

    public virtual void Start() { }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public string playerUsername;
        public int health = 100;
        public bool isPlayerDead, isPlayerControlled, isInHangarShipRoom, isInElevator, isInsideFactory;
        public bool inTerminalMenu, isTypingChat, inSpecialInteractAnimation, isClimbingLadder;
        public bool disableMoveInput, isCrouching, isGrabbingObjectAnimation;
        public float sprintMeter = 1f;
        public Camera gameplayCamera;
        public AudioSource movementAudio;
        public CharacterController thisController;
        public QuickMenuManager quickMenuManager;
        public GrabbableObject currentlyHeldObjectServer;

        /// <summary>
        /// Update is empty in this stub, so nothing moves, falls or drains the sprint meter here,
        /// whereas the game's Update drives the player every frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() { }

        public void Crouch(bool crouch) => isCrouching = crouch;

        /// <summary>
        /// hasDamageSFX and callRPC are ignored in this stub, so the damage stays on the machine
        /// that calls it, whereas the game sends damage over the network when callRPC is set.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            Engine.Print("DAMAGE: " + damageNumber + ", health " + health);
            if (health == 0) KillPlayer(Vector3.zero, true, causeOfDeath);
        }

        // The death reaches every machine.
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool quiet = false)
        {
            if (isPlayerDead) return;
            Die(causeOfDeath);
            NetworkManager.Singleton?.SendToOthers(NetworkManager.KillSync,
                NetworkManager.Bytes(w => { w.Write(actualClientId); w.Write((int)causeOfDeath); }));
        }

        internal void Die(CauseOfDeath cause)
        {
            isPlayerDead = true;
            health = 0;
            Engine.Print("DIED: " + playerUsername + " (" + cause + ")");
        }

        // The held item falls at the player's feet, on every machine.
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            if (currentlyHeldObjectServer == null) return;
            Drop();
            NetworkManager.Singleton?.SendToOthers(NetworkManager.DropSync, System.BitConverter.GetBytes(actualClientId));
        }

        internal void Drop()
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            item.transform.SetParent(null, true);
            item.transform.position = transform.position;
            item.playerHeldBy = null;
            currentlyHeldObjectServer = null;
        }

        // The held item is removed on every machine.
        public void DespawnHeldObject()
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            currentlyHeldObjectServer = null;
            NetworkManager.Singleton.Despawn(item.NetworkObject.NetworkObjectId, true);
        }

        internal static PlayerControllerB Find(ulong clientId)
        {
            var round = StartOfRound.Instance;
            if (round == null) return null;
            foreach (var player in round.allPlayerScripts)
                if (player != null && player.actualClientId == clientId) return player;
            return null;
        }
    }
}
