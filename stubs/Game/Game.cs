// Stand-in for the host game's own types (global namespace, one assembly), with the members the mod uses
// and the plain behaviour it waits on: singletons, the player avatar and its parts, health, grabbing,
// extraction, the level's points and the run's state. Not the game: what nothing in the mod waits on is
// left out.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

// ----- the run and its singletons -----

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    /// <summary>0 singleplayer, 1 multiplayer.</summary>
    public int gameMode;
    void Awake() { instance = this; }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<PlayerVoiceChat> voiceChats = new List<PlayerVoiceChat>();
    /// <summary>What the run shows now: "level", "shop", "lobby", "lobbymenu" or "arena".</summary>
    public string levelCurrent = "level";
    void Awake() { instance = this; }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End }
    public static GameDirector instance;
    public gameState currentState = gameState.Main;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    void Awake() { instance = this; }
}

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;
    public GameObject playerAvatarPrefab;
    void Awake() { instance = this; }
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public List<Color> playerColors = new List<Color>();
    void Awake() { instance = this; }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, string> playerNames = new Dictionary<string, string>();
    public Dictionary<string, int> playerHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStamina = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeSpeed = new Dictionary<string, int>();
    public Dictionary<string, int> runStats = new Dictionary<string, int> { ["currency"] = 0 };
    /// <summary>What the team bought in the shop, by asset name, handed out at the next level.</summary>
    public List<string> itemsPurchased = new List<string>();
    /// <summary>Where SaveGame writes; the program sets it.</summary>
    public string saveFilePath;
    void Awake() { instance = this; }

    public void PlayerAdd(string steamID, string playerName)
    {
        playerNames[steamID] = playerName;
        if (!playerHealth.ContainsKey(steamID)) playerHealth[steamID] = 100;
        if (!playerUpgradeHealth.ContainsKey(steamID)) playerUpgradeHealth[steamID] = 0;
        if (!playerUpgradeStamina.ContainsKey(steamID)) playerUpgradeStamina[steamID] = 0;
    }

    public int GetPlayerHealth(string steamID) => playerHealth.TryGetValue(steamID, out var h) ? h : 100;
    public int GetPlayerMaxHealth(string steamID) => playerUpgradeHealth.TryGetValue(steamID, out var u) ? u * 20 : 0;
    public void SetPlayerHealth(string steamID, int health, bool setInShop) { playerHealth[steamID] = health; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame(string fileName)
    {
        if (string.IsNullOrEmpty(saveFilePath)) return;
        var lines = new List<string>();
        foreach (var kv in playerNames) lines.Add(kv.Key + "=" + kv.Value);
        System.IO.File.WriteAllLines(saveFilePath, lines);
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int currentHaul;
    public int haulGoal;
    public bool extractionPointActive;
    public ExtractionPoint extractionPointCurrent;
    public bool allExtractionPointsCompleted;
    public int extractionPoints, extractionPointsCompleted, extractionPointSurplus;
    void Awake() { instance = this; }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    void Awake() { instance = this; }
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => GameManager.instance && GameManager.instance.gameMode == 1;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    static bool RunIs(string what) => RunManager.instance && RunManager.instance.levelCurrent == what;
    public static bool RunIsLevel() => RunIs("level");
    public static bool RunIsShop() => RunIs("shop");
    public static bool RunIsLobby() => RunIs("lobby");
    public static bool RunIsLobbyMenu() => RunIs("lobbymenu");
    public static bool RunIsArena() => RunIs("arena");

    public static int StatGetRunCurrency() => StatsManager.instance && StatsManager.instance.runStats.TryGetValue("currency", out var c) ? c : 0;

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string PlayerGetName(PlayerAvatar player) => player ? player.playerName : "";

    public static int EnemyGetIndex(Enemy enemy) => EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned.FindIndex(p => p && p.Enemy == enemy) : -1;

    public static Enemy EnemyGetFromIndex(int index)
    {
        var list = EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned : null;
        return list != null && index >= 0 && index < list.Count && list[index] ? list[index].Enemy : null;
    }
}

// ----- the level -----

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public LevelPoint LevelPathTruck;
    public GameObject PlayerDeathHeadPrefab;
    public GameObject PlayerTumblePrefab;
    void Awake() { Instance = this; }

    /// <summary>Places every player around the truck point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerSpawn()
    {
        if (!GameDirector.instance) return;
        var origin = LevelPathTruck ? LevelPathTruck.transform.position : transform.position;
        int i = 0;
        foreach (var p in GameDirector.instance.PlayerList)
        {
            if (!p) continue;
            p.Spawn(origin + new Vector3((i % 3 - 1) * 1.5f, 0f, i / 3 * 1.5f), Quaternion.identity);
            i++;
        }
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public List<LevelPoint> ConnectedPoints = new List<LevelPoint>();
    public RoomVolume Room;
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;
}

/// <summary>Which room volumes the object stands in, followed from its position.</summary>
public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;
    public bool inExtractionPoint;
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();

    void Update()
    {
        inTruck = false;
        inExtractionPoint = false;
        CurrentRooms.Clear();
        var p = transform.position;
        foreach (var v in FindObjectsOfType<RoomVolume>())
        {
            var c = v.GetComponent<Collider>();
            if (!c || !c.bounds.Contains(p)) continue;
            CurrentRooms.Add(v);
            inTruck |= v.Truck;
            inExtractionPoint |= v.Extraction;
        }
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Warning, Extracting, Complete }
    public State currentState = State.Idle;
    public bool isLocked;
    public bool isShop;
    public Transform platform;

    /// <summary>Pressing the button: an idle point becomes the active one; in the shop it buys what is on the counter.</summary>
    public void OnClick()
    {
        if (isLocked || currentState != State.Idle) return;
        if (isShop)
        {
            if (ShopManager.instance && ShopManager.instance.Buy()) currentState = State.Complete;
            return;
        }
        var rd = RoundDirector.instance;
        if (rd && rd.extractionPointActive) return;
        currentState = State.Active;
        if (rd) { rd.extractionPointActive = true; rd.extractionPointCurrent = this; }
    }

    /// <summary>The valuables lying on this point's platform.</summary>
    public ValuableObject[] Held() => Array.FindAll(FindObjectsOfType<ValuableObject>(), v =>
        Mathf.Abs(v.transform.position.x - platform.position.x) <= 2.5f && Mathf.Abs(v.transform.position.z - platform.position.z) <= 2.5f);

    /// <summary>While this point is the active one, the haul is the worth of what lies on it.</summary>
    void Update()
    {
        var rd = RoundDirector.instance;
        if (!rd || rd.extractionPointCurrent != this || currentState != State.Active) return;
        rd.currentHaul = 0;
        foreach (var v in Held()) rd.currentHaul += Mathf.RoundToInt(v.dollarValueCurrent);
    }
}

// ----- the player -----

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public GameObject playerAvatar;
    public PlayerAvatar playerAvatarScript;
    void Awake() { instance = this; }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public PlayerVoiceChat voiceChat;
    public bool voiceChatFetched;
    public PlayerTumble tumble;
    public PlayerDeathHead playerDeathHead;
    public PlayerVisionTarget PlayerVisionTarget;
    public RoomVolumeCheck RoomVolumeCheck;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public FlashlightLightAim flashlightLightAim;
    public PlayerLocalCamera localCamera;
    public PlayerExpression playerExpression;
    public PlayerHealthGrab healthGrab;
    public Transform spectatePoint;
    public bool selfDestructPrevented;
    public int playerColorIndex;

    public string playerName;
    public string steamID;
    public bool isLocal;
    public bool isDisabled;
    public bool deadSet;
    public bool isTumbling;
    public bool isCrouching, isCrawling, isSprinting, isMoving, isGrounded, isSliding;
    public bool levelAnimationCompleted;
    public bool outroDone;
    public bool Interact;
    public bool clientPhysRiding;
    public Vector3 InputDirection;
    /// <summary>The raw movement input: x turns, z drives (what a vehicle's driver steers with).</summary>
    public Vector3 InputDirectionRaw;
    public Vector3 rbVelocity, rbVelocityRaw;
    public Vector3 clientPosition, clientPositionCurrent;
    public float clientPositionDelta;
    public Quaternion clientRotation = Quaternion.identity, clientRotationCurrent = Quaternion.identity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        clientPosition = clientPositionCurrent = transform.position;
        clientRotation = clientRotationCurrent = transform.rotation;
        if (!SemiFunc.IsMultiplayer() || (photonView && photonView.IsMine))
        {
            isLocal = true;
            instance = this;
            if (PlayerController.instance)
            {
                PlayerController.instance.playerAvatar = gameObject;
                PlayerController.instance.playerAvatarScript = this;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (GameDirector.instance && !GameDirector.instance.PlayerList.Contains(this)) GameDirector.instance.PlayerList.Add(this);
        if (LevelGenerator.Instance && LevelGenerator.Instance.Generated) LevelGenerator.Instance.PlayerSpawn();
    }

    /// <summary>Someone else's avatar follows what the network says of it.</summary>
    void Update()
    {
        if (isLocal) return;
        transform.position = clientPosition;
        transform.rotation = clientRotation;
    }

    public void Spawn(Vector3 position, Quaternion rotation)
    {
        photonView.RPC("SpawnRPC", RpcTarget.All, position, rotation);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnRPC(Vector3 position, Quaternion rotation)
    {
        transform.position = clientPosition = clientPositionCurrent = position;
        transform.rotation = clientRotation = clientRotationCurrent = rotation;
        isDisabled = false;
    }

    /// <summary>Pulls a face: the expression at that index, at that strength.</summary>
    public void PlayerExpressionSet(int index, float percent) { if (playerExpression) playerExpression.active[index] = percent; }
    public void PlayerExpressionStop(int index) { if (playerExpression) playerExpression.active.Remove(index); }

    /// <summary>The game's colour hook: the body colour from the asset manager's list, for every player, late joiners too.</summary>
    public void PlayerAvatarSetColor(int colorID) => photonView.RPC("SetColorRPC", RpcTarget.AllBuffered, colorID);

    [PunRPC]
    public void SetColorRPC(int colorID) => playerColorIndex = colorID;

    [PunRPC]
    public void AddToStatsManagerRPC(string name, string steamID)
    {
        playerName = name;
        this.steamID = steamID;
        if (StatsManager.instance) StatsManager.instance.PlayerAdd(steamID, name);
        if (GameDirector.instance && !GameDirector.instance.PlayerList.Contains(this)) GameDirector.instance.PlayerList.Add(this);
    }

    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        photonView.RPC("PlayerDeathRPC", RpcTarget.All, enemyIndex);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathRPC(int enemyIndex)
    {
        deadSet = true;
        isDisabled = true;
        if (playerDeathHead)
        {
            playerDeathHead.transform.position = transform.position + Vector3.up * 0.5f;
            playerDeathHead.triggered = true;
            playerDeathHead.playerAvatar = this;
        }
        if (tumble) tumble.TumbleSet(false, false);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveRPC(bool revivedByTruck)
    {
        deadSet = false;
        isDisabled = false;
        if (playerDeathHead)
        {
            transform.position = clientPosition = playerDeathHead.transform.position;
            playerDeathHead.triggered = false;
            playerDeathHead.inExtractionPoint = false;
        }
        if (playerHealth) playerHealth.health = 1;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OutroStartRPC() { }

    /// <summary>The local player's chat line goes to everyone.</summary>
    public void ChatMessageSend(string message)
    {
        photonView.RPC("ChatMessageSendRPC", RpcTarget.All, message, false);
    }

    /// <summary>Called whenever a chat line is said, with who said it and what.</summary>
    public static Action<PlayerAvatar, string> ChatLineSaid;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSendRPC(string message, bool crouching)
    {
        ChatLineSaid?.Invoke(this, message);
    }

    [PunRPC]
    public void UpdateMyPlayerVoiceChat(int photonViewID)
    {
        var v = PhotonView.Find(photonViewID);
        voiceChat = v ? v.GetComponent<PlayerVoiceChat>() : null;
        voiceChatFetched = voiceChat;
        if (voiceChat) voiceChat.playerAvatar = this;
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform TTSTransform;
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
    public float TargetPosition = 1.5f, StandPosition = 1.5f, CrouchPosition = 1f, CrawlPosition = 0.5f;
    public Quaternion TargetRotation = Quaternion.identity;
}

public class PlayerLocalCamera : MonoBehaviour
{
    public Vector3 clientPosition;
    public Quaternion clientRotation = Quaternion.identity;
}

public class FlashlightLightAim : MonoBehaviour
{
    public Vector3 clientAimPoint;
}

public class PlayerHealth : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public int health = 100;
    public int maxHealth = 100;
    public bool healthSet;
    public float invincibleTimer;
    public bool godMode;

    void Awake()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!playerAvatar) playerAvatar = GetComponent<PlayerAvatar>();
    }

    void Update() { if (invincibleTimer > 0f) invincibleTimer -= Time.deltaTime; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (godMode || invincibleTimer > 0f || damage <= 0 || !playerAvatar || playerAvatar.deadSet) return;
        health = Mathf.Max(0, health - damage);
        if (health <= 0) playerAvatar.PlayerDeath(enemyIndex);
    }

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1)
    {
        photonView.RPC("HurtOtherRPC", RpcTarget.All, damage, hurtPosition, savingGrace, enemyIndex);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtOtherRPC(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex)
    {
        if (playerAvatar && playerAvatar.isLocal) Hurt(damage, savingGrace, enemyIndex);
    }

    public void HealOther(int healAmount, bool effect)
    {
        photonView.RPC("HealOtherRPC", RpcTarget.All, healAmount, effect);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HealOtherRPC(int healAmount, bool effect)
    {
        if (playerAvatar && playerAvatar.isLocal) health = Mathf.Min(maxHealth, health + healAmount);
    }

    [PunRPC]
    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect)
    {
        health = healthNew;
        maxHealth = healthMax;
    }
}

/// <summary>A knocked-over player: a body that is thrown about and falls back to the ground.</summary>
public class PlayerTumble : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public Rigidbody rb;
    public float tumbleOverrideTime;
    float _ground;

    void Awake()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!rb) rb = GetComponent<Rigidbody>();
    }

    public void TumbleRequest(bool isTumbling, bool playerInput) => TumbleSet(isTumbling, playerInput);

    public void TumbleSet(bool isTumbling, bool playerInput)
    {
        if (!playerAvatar) return;
        if (isTumbling && !playerAvatar.isTumbling)
        {
            _ground = playerAvatar.transform.position.y + 0.3f;
            transform.position = playerAvatar.transform.position + Vector3.up * 0.3f;
            if (rb) { rb.isKinematic = false; rb.velocity = Vector3.zero; }
        }
        if (!isTumbling && rb) rb.isKinematic = true;
        playerAvatar.isTumbling = isTumbling;
    }

    public void TumbleForce(Vector3 force) { if (rb && playerAvatar && playerAvatar.isTumbling) rb.AddForce(force, ForceMode.Impulse); }

    public void TumbleOverrideTime(float time) => tumbleOverrideTime = time;

    void FixedUpdate()
    {
        if (!rb || rb.isKinematic) return;
        if (tumbleOverrideTime > 0f) tumbleOverrideTime -= Time.fixedDeltaTime;
        if (transform.position.y > _ground) rb.velocity += Physics.gravity * Time.fixedDeltaTime;
        else
        {
            transform.position = new Vector3(transform.position.x, _ground, transform.position.z);
            rb.velocity = new Vector3(rb.velocity.x * 0.8f, Mathf.Max(0f, rb.velocity.y), rb.velocity.z * 0.8f);
        }
    }
}

/// <summary>The handle on a player's back that a teammate grabs to heal them.</summary>
public class PlayerHealthGrab : MonoBehaviour
{
    public StaticGrabObject staticGrabObject;
    void Awake() { if (!staticGrabObject) staticGrabObject = GetComponent<StaticGrabObject>(); }
}

/// <summary>A dead player's head: out of play until its player dies, then a thing to carry to extraction.</summary>
public class PlayerDeathHead : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public bool triggered;
    public bool inExtractionPoint;
    void Awake()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
    }

    void Update()
    {
        if (physGrabObject && physGrabObject.rb) physGrabObject.rb.isKinematic = !triggered;
        var rooms = GetComponent<RoomVolumeCheck>();
        inExtractionPoint = triggered && rooms && rooms.inExtractionPoint;
    }
}

public class PlayerExpression : MonoBehaviour
{
    [Serializable]
    public class Expression { public string name; }
    public List<Expression> expressions = new List<Expression>();
    /// <summary>The faces pulled now, by index, with their strength.</summary>
    public Dictionary<int, float> active = new Dictionary<int, float>();
}

public class PlayerCosmetics : MonoBehaviour
{
    public PhotonView photonView;
    public int[] cosmeticsEquipped = new int[0];
    public int[] colorsEquipped = new int[0];
    public bool firstSetup = true;

    [PunRPC]
    public void SetupCosmeticsRPC(int[] cosmetics, bool forced) { cosmeticsEquipped = cosmetics; firstSetup = false; }

    [PunRPC]
    public void SetupColorsRPC(int[] colors) { colorsEquipped = colors; }
}

public class MetaManager : MonoBehaviour
{
    public enum CosmeticType { Hat, Glasses, Mask, Shirt }
    [Serializable]
    public class CosmeticAsset { public string assetName; public CosmeticType type; }
    public static MetaManager instance;
    public List<CosmeticAsset> cosmeticAssets = new List<CosmeticAsset>();
    void Awake() { instance = this; }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public bool recordingEnabled;
    public bool TTSinstantiated;
    public TTSVoice ttsVoice;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        if (RunManager.instance && !RunManager.instance.voiceChats.Contains(this)) RunManager.instance.voiceChats.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    /// <summary>Once it belongs to a player, the voice gets its text-to-speech.</summary>
    void Update()
    {
        if (TTSinstantiated || !playerAvatar) return;
        var tts = new GameObject("TTS");
        tts.transform.SetParent(transform, false);
        ttsVoice = tts.AddComponent<TTSVoice>();
        TTSinstantiated = true;
    }
}

public class TTSVoice : MonoBehaviour { }

// ----- grabbing and valuables -----

public class PhysGrabber : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public bool grabbed;
    public Rigidbody grabbedObject;
    public Transform grabbedObjectTransform;
    public PhysGrabObject grabbedPhysGrabObject;
    public int grabbedPhysGrabObjectColliderID;
    public Transform physGrabPointPlane;
    public Transform physGrabPointPuller;
    public Vector3 physGrabPointPullerPosition;
    public bool physGrabBeamActive;
    /// <summary>While above zero, what this grabber holds is not pulled toward its beam.</summary>
    public float physGrabForcesDisabledTimer;

    void Update() { if (physGrabForcesDisabledTimer > 0f) physGrabForcesDisabledTimer -= Time.deltaTime; }

    void Awake()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!playerAvatar) playerAvatar = GetComponent<PlayerAvatar>();
    }

    [PunRPC]
    public void PhysGrabBeamActivateRPC() => physGrabBeamActive = true;

    [PunRPC]
    public void PhysGrabBeamDeactivateRPC() => physGrabBeamActive = false;

    internal static PhysGrabber Of(int playerPhotonID)
    {
        var v = PhotonView.Find(playerPhotonID);
        return v ? v.GetComponent<PhysGrabber>() : null;
    }

    /// <summary>The grabber of that player starts or stops holding: what the grab RPCs of both kinds of object keep.</summary>
    internal static void Holding(List<PhysGrabber> grabbing, int playerPhotonID, bool holds)
    {
        var grabber = Of(playerPhotonID);
        if (!grabber) return;
        if (!holds) grabbing.Remove(grabber);
        else if (!grabbing.Contains(grabber)) grabbing.Add(grabber);
    }
}

/// <summary>Knows whether its object lies in a cart.</summary>
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool inCart;

    void Update()
    {
        inCart = false;
        foreach (var cart in FindObjectsOfType<PhysGrabCart>())
            if (cart.gameObject != gameObject && cart.inCart && Vector3.Distance(transform.position, cart.inCart.position) < 0.9f) inCart = true;
    }
}

public class PhysGrabObjectCollider : MonoBehaviour
{
    public int colliderID;
}

public class PhysGrabObject : MonoBehaviour
{
    public PhotonView photonView;
    public Rigidbody rb;
    public bool dead;
    public Vector3 centerPoint;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public List<Transform> colliders = new List<Transform>();
    public PhysGrabObjectImpactDetector impactDetector;

    void Awake()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!rb) rb = GetComponent<Rigidbody>();
        if (!impactDetector) impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        centerPoint = transform.position;
    }

    void Update() { centerPoint = transform.position; }

    static readonly RaycastHit[] Below = new RaycastHit[16];

    /// <summary>Held, the object is pulled toward where its grabbers' beams point; let go, it falls to what is under it.</summary>
    void FixedUpdate()
    {
        playerGrabbing.RemoveAll(g => !g);
        if (!rb || rb.isKinematic) return;
        if (playerGrabbing.Count == 0) { Fall(); return; }
        if (playerGrabbing.Exists(g => g.physGrabForcesDisabledTimer > 0f)) return;
        var target = Vector3.zero;
        foreach (var g in playerGrabbing) target += g.physGrabPointPullerPosition;
        target /= playerGrabbing.Count;
        rb.velocity = Vector3.ClampMagnitude((target - transform.position) / Time.fixedDeltaTime * 0.5f, 10f);
    }

    void Fall()
    {
        if (!rb.useGravity) return;
        var own = GetComponent<Collider>();
        float half = own ? own.bounds.extents.y : 0f;
        float floor = float.NegativeInfinity;
        int n = Physics.RaycastNonAlloc(transform.position, Vector3.down, Below, 100f, Physics.AllLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
            if (!Below[i].collider.transform.IsChildOf(transform) && Below[i].point.y > floor && Below[i].point.y <= transform.position.y) floor = Below[i].point.y;
        float above = transform.position.y - half - floor;
        if (above > 0.01f) rb.velocity += Physics.gravity * Time.fixedDeltaTime;
        else if (rb.velocity.y <= 0f)
        {
            rb.velocity = new Vector3(rb.velocity.x, 0f, rb.velocity.z);
            transform.position += Vector3.up * -above;
        }
    }

    public void GrabLink(int playerPhotonID, int colliderID, Vector3 point, Vector3 cameraRelativeGrabbedForward, Vector3 cameraRelativeGrabbedUp)
    {
        var grabber = PhysGrabber.Of(playerPhotonID);
        if (!grabber) return;
        grabber.grabbed = true;
        grabber.grabbedObject = rb;
        grabber.grabbedObjectTransform = transform;
        grabber.grabbedPhysGrabObject = this;
        grabber.grabbedPhysGrabObjectColliderID = colliderID;
    }

    [PunRPC]
    public void GrabStartedRPC(int playerPhotonID) => PhysGrabber.Holding(playerGrabbing, playerPhotonID, true);

    [PunRPC]
    public void GrabEndedRPC(int playerPhotonID)
    {
        PhysGrabber.Holding(playerGrabbing, playerPhotonID, false);
        if (rb && playerGrabbing.Count == 0) rb.velocity = Vector3.zero;
    }
}

/// <summary>Something held in place that players grab, such as a health handle or the truck screen.</summary>
public class StaticGrabObject : MonoBehaviour
{
    public PhotonView photonView;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    void Awake() { if (!photonView) photonView = GetComponent<PhotonView>(); }

    [PunRPC]
    public void GrabLinkRPC(int playerPhotonID, Vector3 point)
    {
        var grabber = PhysGrabber.Of(playerPhotonID);
        if (!grabber) return;
        grabber.grabbed = true;
        grabber.grabbedObjectTransform = transform;
    }

    [PunRPC]
    public void GrabStartedRPC(int playerPhotonID) => PhysGrabber.Holding(playerGrabbing, playerPhotonID, true);

    [PunRPC]
    public void GrabEndedRPC(int playerPhotonID) => PhysGrabber.Holding(playerGrabbing, playerPhotonID, false);
}

public class ValuableObject : MonoBehaviour
{
    public enum DiscoverHow { Seen }
    public bool discovered;
    public float dollarValueCurrent;
    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;

    void Awake()
    {
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
        if (!roomVolumeCheck) roomVolumeCheck = GetComponent<RoomVolumeCheck>();
    }

    public void Discover(DiscoverHow how) => discovered = true;
}

public class PhysGrabCart : MonoBehaviour
{
    public Transform handlePoint;
    public Transform cartGrabPoint;
    public Transform inCart;
    public bool isSmallCart;
    public bool cartBeingPulled;
    Vector3 _last;

    void Start() { _last = transform.position; }

    /// <summary>What lies in the cart rides along with it; a cart nobody holds is braked, a solid prop to whoever walks into it.</summary>
    void FixedUpdate()
    {
        var rb = GetComponent<Rigidbody>();
        var body = GetComponent<PhysGrabObject>();
        if (rb && body && body.playerGrabbing.Count == 0) { rb.velocity = new Vector3(0f, rb.velocity.y, 0f); rb.angularVelocity = Vector3.zero; }
        var moved = transform.position - _last;
        _last = transform.position;
        if (moved.sqrMagnitude == 0f || !inCart) return;
        foreach (var item in FindObjectsOfType<PhysGrabObject>())
            if (item.gameObject != gameObject && item.playerGrabbing.Count == 0 && item.impactDetector && item.impactDetector.inCart
                && Vector3.Distance(item.transform.position, inCart.position) < 1.2f)
                item.transform.position += moved;
    }
}

/// <summary>A door or lid on a hinge: open once it has been moved from where it shut.</summary>
public class PhysGrabHinge : MonoBehaviour
{
    public bool closed = true, broken, dead;
    Vector3 _shut;
    void Awake() { _shut = transform.position; }
    void Update() { closed = Vector3.Distance(transform.position, _shut) < 0.3f; }
}

// ----- the shop and items -----

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public Transform extractionPoint;
    public List<ItemAttributes> shoppingList = new List<ItemAttributes>();
    public int totalCost;
    void Awake() { instance = this; }

    /// <summary>What lies on the counter (held by nobody) is on the shopping list.</summary>
    void Update()
    {
        shoppingList.Clear();
        totalCost = 0;
        if (!extractionPoint) return;
        foreach (var item in FindObjectsOfType<ItemAttributes>())
        {
            var at = item.transform.position - extractionPoint.position;
            var body = item.GetComponent<PhysGrabObject>();
            if (!item.shopItem || Mathf.Abs(at.x) > 2f || Mathf.Abs(at.z) > 2f || (body && body.playerGrabbing.Count > 0)) continue;
            shoppingList.Add(item);
            totalCost += item.value;
        }
    }

    /// <summary>Pays for the shopping list; the items are handed out at the next level.</summary>
    public bool Buy()
    {
        Update();
        int money = SemiFunc.StatGetRunCurrency();
        if (shoppingList.Count == 0 || totalCost > money) return false;
        StatsManager.instance.runStats["currency"] = money - totalCost;
        foreach (var item in shoppingList)
        {
            StatsManager.instance.itemsPurchased.Add(item.item.itemAssetName);
            Destroy(item.gameObject);
        }
        shoppingList.Clear();
        return true;
    }
}

public class Item
{
    public enum ItemType { item_upgrade, health_pack, drone, cart }
    public string itemName;
    public string itemAssetName;
    public ItemType itemType;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string itemName;
    public int value;
    public bool shopItem;
}

public class ItemUpgrade : MonoBehaviour
{
    public bool isPlayerUpgrade = true;
}

/// <summary>Switching an item on; a player upgrade switched on is used up on the player it names.</summary>
public class ItemToggle : MonoBehaviour
{
    public bool toggleState;

    public void ToggleItem(bool toggle, int player = -1)
    {
        toggleState = toggle;
        var upgrade = GetComponent<ItemUpgrade>();
        var v = PhotonView.Find(player);
        var avatar = v ? v.GetComponent<PlayerAvatar>() : null;
        if (!toggle || !upgrade || !upgrade.isPlayerUpgrade || !avatar || !StatsManager.instance) return;
        var name = GetComponent<ItemAttributes>().item.itemAssetName.ToLowerInvariant();
        var table = name.Contains("health") ? StatsManager.instance.playerUpgradeHealth
            : name.Contains("energy") ? StatsManager.instance.playerUpgradeStamina
            : StatsManager.instance.playerUpgradeSpeed;
        table.TryGetValue(avatar.steamID, out int level);
        table[avatar.steamID] = level + 1;
        Destroy(gameObject);
    }
}

/// <summary>A melee weapon: swung fast while held, it hurts the players it passes.</summary>
public class ItemMelee : MonoBehaviour
{
    public int damage = 25;
    readonly Dictionary<PlayerAvatar, float> _next = new Dictionary<PlayerAvatar, float>();

    void FixedUpdate()
    {
        var body = GetComponent<PhysGrabObject>();
        if (!body || body.playerGrabbing.Count == 0 || !body.rb || body.rb.velocity.magnitude < 1.5f || !GameDirector.instance) return;
        foreach (var p in GameDirector.instance.PlayerList)
        {
            if (!p || p.isDisabled || body.playerGrabbing.Exists(g => g.playerAvatar == p)) continue;
            if (Vector3.Distance(p.transform.position + Vector3.up, transform.position) > 1.4f) continue;
            if (_next.TryGetValue(p, out var t) && Time.time < t) continue;
            _next[p] = Time.time + 1f;
            var hurt = GetComponentInChildren<HurtCollider>();
            if (hurt) hurt.PlayerHurt(p);
        }
    }
}

public class ItemGun : MonoBehaviour { }

/// <summary>The arena after a lost run: the last one standing grabs the crown.</summary>
public class Arena : MonoBehaviour
{
    public static Arena instance;
    public int numberOfPlayers;
    public StaticGrabObject crownGrab;
    public PlayerAvatar winnerPlayer;
    void Awake() { instance = this; }

    [PunRPC]
    public void CrownGrabRPC(int grabberViewID)
    {
        var v = PhotonView.Find(grabberViewID);
        winnerPlayer = v ? v.GetComponentInParent<PlayerAvatar>() : null;
    }
}

/// <summary>A race on scooters along a course of pieces; the first past the last piece wins.</summary>
public class ArenaRace : MonoBehaviour
{
    public enum States { WaitForPlayers, Countdown, RaceActive, Winner, EveryoneLoser }
    public static ArenaRace instance;
    public States currentState = States.WaitForPlayers;
    public int numberOfPlayers;
    public PlayerAvatar winnerPlayer;
    public bool crownChasing;
    public Dictionary<int, Vector3> cachedPieceEndPositions = new Dictionary<int, Vector3>();
    public Dictionary<ItemVehicle, int> vehicleCurrentPiece = new Dictionary<ItemVehicle, int>();
    float _stateStart;
    void Awake() { instance = this; _stateStart = Time.time; }

    public void StateSet(States state) { currentState = state; _stateStart = Time.time; }

    /// <summary>Waiting for players: after a second the countdown starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateWaitForPlayers() { if (Time.time - _stateStart > 1f) StateSet(States.Countdown); }

    void Update()
    {
        if (currentState == States.WaitForPlayers) StateWaitForPlayers();
        else if (currentState == States.Countdown && Time.time - _stateStart > 3f) StateSet(States.RaceActive);
        else if (currentState == States.RaceActive)
            foreach (var v in new List<ItemVehicle>(vehicleCurrentPiece.Keys))
            {
                if (!v || !cachedPieceEndPositions.TryGetValue(vehicleCurrentPiece[v], out var end)) continue;
                var flat = end - v.transform.position;
                flat.y = 0f;
                if (flat.magnitude > 3f) continue;
                if (cachedPieceEndPositions.ContainsKey(vehicleCurrentPiece[v] + 1)) vehicleCurrentPiece[v]++;
                else if (!winnerPlayer) winnerPlayer = v.seats[0].seatedPlayer;
            }
    }

    [PunRPC]
    public void AssignVehiclesRPC(int[] vehicleViewIDs, int[] playerViewIDs)
    {
        for (int i = 0; i < vehicleViewIDs.Length && i < playerViewIDs.Length; i++)
        {
            var vv = PhotonView.Find(vehicleViewIDs[i]);
            var pv = PhotonView.Find(playerViewIDs[i]);
            var vehicle = vv ? vv.GetComponent<ItemVehicle>() : null;
            if (!vehicle || !pv) continue;
            vehicle.seats[0].seatedPlayer = pv.GetComponent<PlayerAvatar>();
            vehicleCurrentPiece[vehicle] = 0;
        }
    }

    [PunRPC]
    public void CrownChaseRPC() => crownChasing = true;

    [PunRPC]
    public void CrownExplodeRPC() => crownChasing = false;
}

/// <summary>A vehicle: its driver's raw input turns it and drives it; the seated carry along.</summary>
public class ItemVehicle : MonoBehaviour
{
    [Serializable]
    public class Seat { public PlayerAvatar seatedPlayer; }
    public Seat[] seats = { new Seat(), new Seat() };
    public Rigidbody rb;
    public float topSpeed = 6f;
    void Awake()
    {
        if (!rb) rb = GetComponent<Rigidbody>();
        if (transform.position.y < 0f) transform.position = new Vector3(transform.position.x, 0f, transform.position.z);   // on its wheels
    }

    public static ItemVehicle GetVehicleForPlayer(PlayerAvatar player)
    {
        foreach (var v in FindObjectsOfType<ItemVehicle>())
            foreach (var seat in v.seats)
                if (seat.seatedPlayer && seat.seatedPlayer == player) return v;
        return null;
    }

    void FixedUpdate()
    {
        var driver = seats[0].seatedPlayer;
        if (!rb || !driver) return;
        var input = driver.InputDirectionRaw;
        transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y + input.x * 90f * Time.fixedDeltaTime, 0f);
        var v = transform.forward * (Mathf.Clamp(input.z, -1f, 1f) * topSpeed);
        rb.velocity = new Vector3(v.x, 0f, v.z);
        foreach (var seat in seats)
        {
            var p = seat.seatedPlayer;
            if (!p) continue;
            if (p.tumble) p.tumble.transform.position = transform.position + Vector3.up * 0.6f;
            p.clientPosition = transform.position + Vector3.up * 0.3f;
        }
    }
}

// ----- monsters -----

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public bool Spawned = true;
    public Enemy Enemy;
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public Transform CenterTransform;
    public PlayerAvatar TargetPlayerAvatar;
}

/// <summary>What a monster knows of the players: each one is added when it joins.</summary>
public class EnemyVision : MonoBehaviour
{
    public List<int> playersAdded = new List<int>();
    public void PlayerAdded(int photonID) { if (!playersAdded.Contains(photonID)) playersAdded.Add(photonID); }
}

/// <summary>A monster's strike area: what it does to a player it touches.</summary>
public class HurtCollider : MonoBehaviour
{
    public Enemy enemyHost;
    public int playerDamage = 10;
    public bool playerKill;
    public float playerDamageCooldown = 0.25f;
    public float playerTumbleTime, playerTumbleForce, playerHitForce;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerAvatar player)
    {
        if (!player || !player.playerHealth) return;
        int index = enemyHost ? SemiFunc.EnemyGetIndex(enemyHost) : -1;
        player.playerHealth.Hurt(playerKill ? player.playerHealth.health : playerDamage, true, index);
    }
}

// ----- the truck -----

/// <summary>The truck's screen: its chat lines, and the departure that leaves slackers behind.</summary>
public class TruckScreenText : MonoBehaviour
{
    public enum PlayerChatBoxState { Idle, LockedDestroySlackers }
    public static TruckScreenText instance;
    public bool selfDestructingPlayers;
    public PlayerChatBoxState playerChatBoxState;
    /// <summary>The lines the screen shows, oldest first.</summary>
    public List<string> lines = new List<string>();
    void Awake() { instance = this; }

    /// <summary>A player at the screen sends the truck on its way.</summary>
    [PunRPC]
    public void ChatMessageSendRPC(string playerName) => lines.Add(playerName + ": let's go!");

    public void MessageSendCustom(string playerName, string message, int emojiIndex) => lines.Add(playerName + ": " + message);

    /// <summary>Whoever is outside the truck when it leaves is destroyed; whoever is in it is spared.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelfDestructPlayersOutsideTruckRPC()
    {
        selfDestructingPlayers = true;
        playerChatBoxState = PlayerChatBoxState.LockedDestroySlackers;
    }

    void Update()
    {
        if (!selfDestructingPlayers || !GameDirector.instance) return;
        foreach (var p in GameDirector.instance.PlayerList)
            if (p && p.RoomVolumeCheck && p.RoomVolumeCheck.inTruck) p.selfDestructPrevented = true;
    }
}
