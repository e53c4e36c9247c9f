/*
 * Builds and drives the simulated game the commands act on. The constructor clears what an earlier
 * world left and routes log, debug and chat output into Lines. It then joins or creates a room,
 * registers prefab builders by name, sets up managers on a persistent Game object and calls GoTo.
 * GoTo replaces the level with directors, a floor, a connected grid of level points, the truck and
 * content for its kind, then spawns the local avatar through those builders. Time moves only in
 * Frame, which Wait repeats, and each frame copies network traffic and changed GUI labels into
 * Lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;

namespace Example;

/// <summary>
/// The host game's part: its singletons, the local player, the networked prefabs and a generated level,
/// with frames stepped at 60 a simulated second. What happens is collected in <see cref="Lines"/>.
/// </summary>
public sealed class GameWorld
{
    /// <summary>
    /// At this rate Wait(1) steps 60 frames, and each Frame advances the engine by about 0.0167 s.
    /// </summary>
    public const float FrameTime = 1f / 60f;

    /// <summary>Log lines, GUI labels and chat lines, in the order they happened.</summary>
    public readonly List<string> Lines = new List<string>();
    public PlayerAvatar Me { get; private set; }
    public GameObject Level { get; private set; }
    /// <summary>
    /// Holds the first lines of the labels drawn last frame, joined with newlines. It starts empty,
    /// so a first frame that draws nothing prints no "(nothing drawn)" line.
    /// </summary>
    string _gui = "";

    /// <param name="joinPort">Above zero: join the room another run serves on this port, as a client.</param>
    public GameWorld(bool multiplayer, string level = "level", int joinPort = 0)
    {
        // Log, debug and chat output all land in Lines as they happen, so they interleave with
        // network traffic and labels in one order.
        ManualLogSource.Output = Lines.Add;
        UnityEngine.Debug.Sink = Lines.Add;
        PlayerAvatar.ChatLineSaid = (who, text) => Lines.Add($"[chat] {SemiFunc.PlayerGetName(who)}: {text}");

        // A fresh game: whatever an earlier world left (other than what outlives scenes) goes, and the
        // same random sequence, so a run with the same input plays out the same way.
        UnityEngine.Random.InitState(12345);
        Engine.UnloadScene();
        // Only GameManager objects are searched for, but the constructor puts every manager on the
        // one Game object. Destroying that object therefore removes all of an earlier world's
        // managers.
        foreach (var old in UnityEngine.Object.FindObjectsOfType<GameManager>()) UnityEngine.Object.Destroy(old.gameObject);
        // A zero-length step placed between the Destroy calls and the new managers; no simulated
        // time passes.
        Engine.Step(0f);
        // Any room from an earlier world is left first. A join port wins over the multiplayer
        // flag, and single player with no port stays out of any room.
        PhotonNetwork.LeaveRoom();
        if (joinPort > 0) PhotonNetwork.Join(joinPort, "Client");
        else if (multiplayer) PhotonNetwork.CreateRoom("local", "Host");
        // Must run before GoTo, which instantiates PlayerAvatar, PlayerDeathHead and PlayerTumble
        // by these names.
        RegisterPrefabs();

        var game = new GameObject("Game");
        // The Game object outlives scene unloads, which is why the next world's constructor has to
        // destroy it explicitly.
        UnityEngine.Object.DontDestroyOnLoad(game);
        game.AddComponent<GameManager>().gameMode = multiplayer ? 1 : 0;
        game.AddComponent<RunManager>();
        // The save command reads this same path back after saving.
        game.AddComponent<StatsManager>().saveFilePath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "run.sav");
        game.AddComponent<PlayerController>();
        var assets = game.AddComponent<AssetManager>();
        // Twelve colours along a ramp: i = 0 gives (0, 1, 0.5) and i = 6 gives (0.5, 0.5, 0.5).
        for (int i = 0; i < 12; i++) assets.playerColors.Add(new Color(i / 12f, 1f - i / 12f, 0.5f));
        var meta = game.AddComponent<MetaManager>();
        // Three cosmetics per type, named "<type> 0" to "<type> 2".
        foreach (var type in (MetaManager.CosmeticType[])Enum.GetValues(typeof(MetaManager.CosmeticType)))
            for (int i = 0; i < 3; i++) meta.cosmeticAssets.Add(new MetaManager.CosmeticAsset { assetName = type + " " + i, type = type });
        // An empty inactive object under Game, so it survives level changes along with the
        // managers. The avatars themselves come from BuildAvatar through
        // PhotonNetwork.Instantiate.
        var prefab = new GameObject("PlayerAvatar");
        prefab.SetActive(false);
        prefab.transform.SetParent(game.transform);
        game.AddComponent<NetworkManager>().playerAvatarPrefab = prefab;
        GoTo(level);
    }

    // ----- the networked prefabs -----

    static void RegisterPrefabs()
    {
        // Each entry is a builder, so every Instantiate of that name gets a new, separately built
        // object.
        PhotonNetwork.Prefabs["PlayerAvatar"] = BuildAvatar;
        PhotonNetwork.Prefabs["PlayerDeathHead"] = () => BuildGrabbable("PlayerDeathHead", 0.4f, 1f, typeof(PlayerDeathHead));
        PhotonNetwork.Prefabs["Voice"] = () => Inactive("Voice", typeof(PhotonView), typeof(PlayerVoiceChat));
        PhotonNetwork.Prefabs["Items/Item Vehicle Semiscooter Small"] = () =>
        {
            var go = Inactive("Item Vehicle Semiscooter Small", typeof(PhotonView));
            go.AddComponent<Rigidbody>().useGravity = false;
            go.AddComponent<ItemVehicle>();
            return go;
        };
        PhotonNetwork.Prefabs["PlayerTumble"] = () =>
        {
            var go = Inactive("PlayerTumble", typeof(PhotonView), typeof(Rigidbody), typeof(PlayerTumble));
            // Kinematic, so physics does not move the tumble body on its own.
            go.GetComponent<Rigidbody>().isKinematic = true;
            return go;
        };
    }

    /// <summary>
    /// Objects start inactive so components can be added and their fields wired before Unity runs
    /// Awake or OnEnable on them; Networked or Instantiate activates them later.
    /// </summary>
    static GameObject Inactive(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    static GameObject BuildAvatar()
    {
        // All of the avatar's components share the one root PhotonView. Each component that needs
        // the view or the avatar is wired to it by hand below.
        var go = Inactive("PlayerAvatar", typeof(PhotonView));
        go.layer = LayerMask.NameToLayer("Player");
        var body = go.AddComponent<CapsuleCollider>();
        body.center = Vector3.up;
        var a = go.AddComponent<PlayerAvatar>();
        a.photonView = go.GetComponent<PhotonView>();
        a.playerHealth = go.AddComponent<PlayerHealth>();
        a.playerHealth.photonView = a.photonView;
        a.playerHealth.playerAvatar = a;
        a.physGrabber = go.AddComponent<PhysGrabber>();
        a.physGrabber.photonView = a.photonView;
        a.physGrabber.playerAvatar = a;
        a.physGrabber.physGrabPointPuller = Child(go, "GrabPointPuller", Vector3.forward);
        a.physGrabber.physGrabPointPlane = Child(go, "GrabPointPlane", Vector3.forward);
        a.RoomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
        // A separate grab handle with its own PhotonView, placed above and slightly behind the
        // avatar's origin.
        var handle = Child(go, "Health Grab", new Vector3(0f, 1.1f, -0.3f)).gameObject;
        handle.AddComponent<PhotonView>();
        handle.AddComponent<StaticGrabObject>();
        a.healthGrab = handle.AddComponent<PlayerHealthGrab>();
        a.PlayerVisionTarget = go.AddComponent<PlayerVisionTarget>();
        a.PlayerVisionTarget.VisionTransform = Child(go, "Vision", Vector3.up * 1.5f);
        a.playerExpression = go.AddComponent<PlayerExpression>();
        // Active expression keys index into this list, so its order fixes the names Show prints
        // for faces.
        foreach (var face in new[] { "neutral", "happy", "angry", "sad", "silly tongue", "scared" })
            a.playerExpression.expressions.Add(new PlayerExpression.Expression { name = face });
        var cosmetics = go.AddComponent<PlayerCosmetics>();
        cosmetics.photonView = a.photonView;
        // Two colour slots, both set to the first colour.
        cosmetics.colorsEquipped = new[] { 0, 0 };
        a.localCamera = Child(go, "Camera", Vector3.up * 1.6f).gameObject.AddComponent<PlayerLocalCamera>();
        var visuals = Child(go, "Visuals", Vector3.zero).gameObject.AddComponent<PlayerAvatarVisuals>();
        visuals.TTSTransform = Child(visuals.gameObject, "TTS", Vector3.up * 1.8f);
        a.playerAvatarVisuals = visuals;
        return go;
    }

    static Transform Child(GameObject parent, string name, Vector3 local)
    {
        var t = new GameObject(name).transform;
        // Passing false means the given position is taken relative to the parent.
        t.SetParent(parent.transform, false);
        t.localPosition = local;
        return t;
    }

    /// <summary>
    /// The root and its child both get a box of the given size, but only the child is registered
    /// with PhysGrabObject, with collider id 0. Extra components are added last, after the physics
    /// parts.
    /// </summary>
    static GameObject BuildGrabbable(string name, float size, float mass, params Type[] extra)
    {
        var go = Inactive(name, typeof(PhotonView));
        go.AddComponent<BoxCollider>().size = Vector3.one * size;
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = mass;
        rb.drag = 4f;
        go.AddComponent<PhysGrabObjectImpactDetector>();
        go.AddComponent<RoomVolumeCheck>();
        var pgo = go.AddComponent<PhysGrabObject>();
        var col = Child(go, "Collider", Vector3.zero);
        col.gameObject.AddComponent<BoxCollider>().size = Vector3.one * size;
        col.gameObject.AddComponent<PhysGrabObjectCollider>().colliderID = 0;
        pgo.colliders.Add(col);
        foreach (var t in extra) go.AddComponent(t);
        return go;
    }

    // ----- the level -----

    /// <summary>The run moves on: the old level goes and a new one is generated.</summary>
    public void GoTo(string kind)
    {
        Engine.UnloadScene();
        // "arena race" becomes the arena kind with the race flag. "lobby" is recorded as
        // "lobbymenu" and, like any kind not matched below, gets only the shared layout.
        bool race = kind == "arena race";
        if (race) kind = "arena";
        RunManager.instance.levelCurrent = kind == "lobby" ? "lobbymenu" : kind;
        Level = new GameObject("Level");
        Level.AddComponent<GameDirector>();
        // Reset to 3000 on every level, which also replaces a goal set with the goal command.
        Level.AddComponent<RoundDirector>().haulGoal = 3000;
        Level.AddComponent<EnemyDirector>();
        var gen = Level.AddComponent<LevelGenerator>();
        // Empty inactive objects that only name the prefabs; the instances the player uses come
        // from the registered builders.
        gen.PlayerDeathHeadPrefab = Inactive("PlayerDeathHead");
        gen.PlayerTumblePrefab = Inactive("PlayerTumble");

        var floor = Place("Floor", new Vector3(0f, -0.5f, 0f));
        // A 60 by 60 slab one unit thick, with its top face at y = 0.
        floor.AddComponent<BoxCollider>().size = new Vector3(60f, 1f, 60f);

        // A 4 x 4 grid of connected level points in two rooms (west and east), and the truck point beside it.
        var rooms = new[] { Place("Room West", new Vector3(-6f, 0f, 0f)).AddComponent<RoomVolume>(), Place("Room East", new Vector3(6f, 0f, 0f)).AddComponent<RoomVolume>() };
        var grid = new LevelPoint[4, 4];
        for (int x = 0; x < 4; x++)
            for (int z = 0; z < 4; z++)
            {
                // Points sit 6 apart from -9 to 9, so grid[0, 0] is at (-9, 0, -9) and grid[3, 3]
                // at (9, 0, 9).
                grid[x, z] = Place($"LevelPoint {x},{z}", new Vector3(-9f + 6f * x, 0f, -9f + 6f * z)).AddComponent<LevelPoint>();
                // x / 2 puts columns 0 and 1 in the west room and columns 2 and 3 in the east
                // room.
                grid[x, z].Room = rooms[x / 2];
                gen.LevelPathPoints.Add(grid[x, z]);
                // Each point links only to its left and back neighbours, and Connect adds both
                // directions, so each adjacent pair is joined exactly once.
                if (x > 0) Connect(grid[x, z], grid[x - 1, z]);
                if (z > 0) Connect(grid[x, z], grid[x, z - 1]);
            }
        var truckPoint = Place("LevelPoint Truck", new Vector3(0f, 0f, -16f)).AddComponent<LevelPoint>();
        truckPoint.Truck = true;
        // The truck point at (0, 0, -16) links to the two middle points of the near row, at x = -3
        // and x = 3.
        Connect(truckPoint, grid[1, 0]);
        Connect(truckPoint, grid[2, 0]);
        gen.LevelPathPoints.Add(truckPoint);
        gen.LevelPathTruck = truckPoint;

        // The truck volume is centred 1 up with height 3, so it spans y = -0.5 to 2.5 over the
        // truck point.
        var truck = Volume("Truck", new Vector3(0f, 1f, -16f), new Vector3(6f, 3f, 6f));
        truck.Truck = true;
        truckPoint.Room = truck;
        var screen = Place("Truck Screen", new Vector3(0f, 1.5f, -18.5f));
        // The screen and its grab child are placed directly, not through Networked, so each view
        // gets its ID here.
        View(screen.AddComponent<PhotonView>());
        screen.AddComponent<TruckScreenText>();
        var screenGrab = new GameObject("Screen Grab");
        screenGrab.transform.SetParent(screen.transform, false);
        View(screenGrab.AddComponent<PhotonView>());
        screenGrab.AddComponent<StaticGrabObject>();

        // Only the "level" kind gets extraction points, valuables, the cart, a door and the last
        // level's purchases.
        if (kind == "level")
        {
            // Extract divides the haul goal by this count when working out each point's surplus.
            RoundDirector.instance.extractionPoints = 2;
            // Each extraction point has a room of its own, with a level point off the grid's far corners.
            foreach (var (name, at, corner) in new[] { ("Extraction A", new Vector3(-9f, 0f, 13f), grid[0, 3]), ("Extraction B", new Vector3(9f, 0f, 13f), grid[3, 3]) })
            {
                var point = Place("LevelPoint " + name, at).AddComponent<LevelPoint>();
                point.Room = Extraction(name, at);
                Connect(point, corner);
                gen.LevelPathPoints.Add(point);
            }
            Valuable("Valuable Vase", new Vector3(-6f, 0.3f, -3f), 1200f, 1.5f);
            Valuable("Valuable Clock", new Vector3(5f, 0.3f, 4f), 900f, 2f);
            Valuable("Valuable Ring", new Vector3(-3f, 0.3f, 8f), 400f, 0.5f);
            Valuable("Valuable Piano", new Vector3(6f, 0.5f, -8f), 3500f, 6f);
            var cart = BuildGrabbable("Cart", 1.2f, 5f).AddComponent<PhysGrabCart>();
            // The pulling point and the grab point are one transform at the cart's back.
            cart.handlePoint = cart.cartGrabPoint = Child(cart.gameObject, "Handle", new Vector3(0f, 0f, -0.8f));
            cart.inCart = Child(cart.gameObject, "Inside", Vector3.up * 0.3f);
            Networked(cart.gameObject, new Vector3(2f, 0.4f, -11f));
            Door(new Vector3(-1.5f, 1f, -12.5f), new Vector3(0.2f, 2f, 1.2f));
            // Purchases appear only when a "level" kind is generated, placed relative to the
            // truck's position.
            HandOutPurchases(truck.transform.position);
        }
        if (kind == "shop") Shop();
        if (kind == "arena") ArenaOrRace(race);
        // Marked as generated only after every object of the level exists.
        gen.Generated = true;

        // The local player's avatar, as the game instantiates it each level.
        var avatarGo = PhotonNetwork.Instantiate("PlayerAvatar", truckPoint.transform.position, Quaternion.identity, 0);
        Me = avatarGo.GetComponent<PlayerAvatar>();
        Me.playerName = PhotonNetwork.LocalPlayer?.NickName ?? "Host";
        // The ID ends in the local actor number, or in 1 when there is no local player.
        Me.steamID = "7656119000000000" + (PhotonNetwork.LocalPlayer?.ActorNumber ?? 1);
        // AllBuffered also delivers the call to players who join the room later.
        Me.photonView.RPC("AddToStatsManagerRPC", RpcTarget.AllBuffered, Me.playerName, Me.steamID);
        // The death head and the tumble body wait 3000 units above the level until they are used.
        Me.playerDeathHead = PhotonNetwork.Instantiate("PlayerDeathHead", new Vector3(0f, 3000f, 0f), Quaternion.identity, 0).GetComponent<PlayerDeathHead>();
        Me.playerDeathHead.playerAvatar = Me;
        Me.tumble = PhotonNetwork.Instantiate("PlayerTumble", new Vector3(0f, 3000f, 0f), Quaternion.identity, 0).GetComponent<PlayerTumble>();
        Me.tumble.playerAvatar = Me;
    }

    GameObject Place(string name, Vector3 position)
    {
        var go = new GameObject(name);
        // Place needs Level to exist, so it works only after GoTo has created it.
        go.transform.SetParent(Level.transform, false);
        go.transform.position = position;
        return go;
    }

    /// <summary>
    /// Connecting the same pair twice adds duplicate links.
    /// </summary>
    static void Connect(LevelPoint a, LevelPoint b) { a.ConnectedPoints.Add(b); b.ConnectedPoints.Add(a); }

    static void View(PhotonView v) => v.ViewID = PhotonNetwork.AllocateViewID(0);

    RoomVolume Volume(string name, Vector3 center, Vector3 size)
    {
        var go = Place(name, center);
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        // A trigger box, so the volume detects overlaps instead of blocking movement.
        box.isTrigger = true;
        return go.AddComponent<RoomVolume>();
    }

    RoomVolume Extraction(string name, Vector3 position)
    {
        var go = Place(name, position);
        var ep = go.AddComponent<ExtractionPoint>();
        ep.platform = go.transform;
        // The volume is raised one unit above the platform and marked as an extraction room.
        var v = Volume(name + " Volume", position + Vector3.up, new Vector3(5f, 3f, 5f));
        v.Extraction = true;
        return v;
    }

    GameObject Networked(GameObject go, Vector3 position)
    {
        go.transform.SetParent(Level.transform, false);
        go.transform.position = position;
        // Passing true includes inactive views, which is needed because the object is still
        // inactive here. Activation comes only after every view has an ID.
        foreach (var v in go.GetComponentsInChildren<PhotonView>(true)) View(v);
        go.SetActive(true);
        return go;
    }

    public PhysGrabHinge Door(Vector3 position, Vector3 size)
    {
        var door = BuildGrabbable("Door", 1f, 3f, typeof(PhysGrabHinge));
        // Only the root box takes the door's size; the child collider from BuildGrabbable keeps
        // its 1 x 1 x 1 size.
        door.GetComponent<BoxCollider>().size = size;
        return Networked(door, position).GetComponent<PhysGrabHinge>();
    }

    /// <summary>The active extraction point (or the next idle one) completes: what lies on it goes into the haul.</summary>
    public void Extract()
    {
        var rd = RoundDirector.instance;
        // The point already active wins; otherwise the first idle one found is used. With neither,
        // Extract returns and nothing changes.
        var ep = rd.extractionPointCurrent ? rd.extractionPointCurrent
            : UnityEngine.Object.FindObjectsOfType<ExtractionPoint>().FirstOrDefault(e => e.currentState == ExtractionPoint.State.Idle);
        if (!ep) return;
        // The haul is counted afresh for this point alone.
        rd.currentHaul = 0;
        foreach (var v in ep.Held())
        {
            // Each valuable the point holds adds its value rounded to whole dollars and is then
            // destroyed.
            rd.currentHaul += Mathf.RoundToInt(v.dollarValueCurrent);
            UnityEngine.Object.Destroy(v.gameObject);
        }
        ep.currentState = ExtractionPoint.State.Complete;
        rd.extractionPointActive = false;
        rd.extractionPointCurrent = null;
        rd.extractionPointsCompleted++;
        // Surplus is how far this point's haul exceeds its share of the goal. A goal of 3000 over
        // 2 points gives a share of 1500, so a 1600 haul adds 100 and a 1200 haul adds 0. Max(1,
        // ...) keeps a count of zero from dividing by zero.
        rd.extractionPointSurplus += Mathf.Max(0, rd.currentHaul - rd.haulGoal / Mathf.Max(1, rd.extractionPoints));
        rd.allExtractionPointsCompleted = rd.extractionPointsCompleted >= rd.extractionPoints;
    }

    /// <summary>The upgrades the shop offers, by asset name, with their price (thousands) and shop name.</summary>
    public static readonly (string asset, string name, int price)[] Upgrades =
    {
        ("Item Upgrade Player Health", "Strength of Health Upgrade", 5),
        ("Item Upgrade Player Energy", "Stamina Upgrade", 4),
        ("Item Upgrade Player Sprint Speed", "Sprint Speed Upgrade", 3),
        ("Item Upgrade Map Player Count", "Map Player Count Upgrade", 2),
    };

    /// <summary>The shop: its upgrades on shelves and the counter with its buy button.</summary>
    void Shop()
    {
        var counter = Place("Shop Counter", new Vector3(0f, 0f, -5f));
        // The counter is an extraction point flagged as the shop, and the ShopManager is pointed
        // at its transform.
        var ep = counter.AddComponent<ExtractionPoint>();
        ep.isShop = true;
        ep.platform = counter.transform;
        Level.AddComponent<ShopManager>().extractionPoint = counter.transform;
        // The four upgrades go on shelves 4 apart, at x = -6, -2, 2 and 6.
        for (int i = 0; i < Upgrades.Length; i++)
            Item(Upgrades[i].asset, Upgrades[i].name, Upgrades[i].price, true, new Vector3(-6f + 4f * i, 0.25f, 4f));
    }

    /// <summary>The arena: weapons around and the crown in the middle; or a race course of pieces.</summary>
    void ArenaOrRace(bool race)
    {
        var host = Place(race ? "Arena Race" : "Arena", Vector3.zero);
        // The host is placed directly, so its view needs its ID here.
        View(host.AddComponent<PhotonView>());
        if (race)
        {
            var r = host.AddComponent<ArenaRace>();
            // The four piece ends alternate sides: (8, 0, -6), (-8, 0, 2), (8, 0, 10) and (-8, 0,
            // 18).
            for (int i = 0; i < 4; i++) r.cachedPieceEndPositions[i] = new Vector3(i % 2 == 0 ? 8f : -8f, 0f, -6f + 8f * i);
            return;
        }
        var crown = Place("Crown", new Vector3(0f, 1f, 0f));
        View(crown.AddComponent<PhotonView>());
        host.AddComponent<Arena>().crownGrab = crown.AddComponent<StaticGrabObject>();
        for (int i = 0; i < 4; i++)
        {
            // Four bats along z = -6, each with a child hurt collider dealing 25 damage.
            var bat = BuildGrabbable("Item Melee Baseball Bat", 0.5f, 1f, typeof(ItemMelee));
            var hurt = Child(bat, "Hurt", Vector3.zero).gameObject.AddComponent<HurtCollider>();
            hurt.playerDamage = 25;
            hurt.playerHitForce = 5f;
            Networked(bat, new Vector3(-6f + 4f * i, 0.25f, -6f));
        }
    }

    /// <summary>What the team bought is waiting in the truck at the next level.</summary>
    void HandOutPurchases(Vector3 truck)
    {
        var bought = StatsManager.instance.itemsPurchased;
        // Item i goes at an x offset of -1.5 + i from the truck, so with the truck at (0, 1, -16)
        // the first lands at (-1.5, 0.25, -14.5).
        for (int i = 0; i < bought.Count; i++)
        {
            // First throws when a purchased asset name is not in Upgrades.
            var u = Upgrades.First(x => x.asset == bought[i]);
            Item(u.asset, u.name, u.price, false, truck + new Vector3(-1.5f + i, -0.75f, 1.5f));
        }
        // Cleared so each purchase is handed out on one level only.
        bought.Clear();
    }

    public ItemAttributes Item(string asset, string name, int price, bool shopItem, Vector3 position)
    {
        // Every item is built as an upgrade with a toggle, whatever its asset name; its price is
        // in thousands.
        var go = BuildGrabbable(asset, 0.4f, 0.5f, typeof(ItemUpgrade), typeof(ItemToggle));
        var attr = go.AddComponent<ItemAttributes>();
        attr.item = new Item { itemName = name, itemAssetName = asset, itemType = global::Item.ItemType.item_upgrade };
        attr.itemName = name;
        attr.value = price;
        attr.shopItem = shopItem;
        Networked(go, position);
        return attr;
    }

    /// <summary>Places a monster, or moves the one of that name.</summary>
    public Enemy Monster(string name, Vector3 position)
    {
        // Matched by exact enemy name; a monster that already exists is only moved, keeping its
        // state and registration.
        var parent = UnityEngine.Object.FindObjectsOfType<EnemyParent>().FirstOrDefault(p => p.enemyName == name);
        if (!parent)
        {
            parent = Place("Enemy - " + name, position).AddComponent<EnemyParent>();
            parent.enemyName = name;
            var body = new GameObject("Enemy");
            body.transform.SetParent(parent.transform, false);
            parent.Enemy = body.AddComponent<Enemy>();
            parent.Enemy.EnemyParent = parent;
            parent.Enemy.CenterTransform = Child(body, "Center", Vector3.up);
            body.AddComponent<EnemyVision>();
            // Only newly made monsters are added to the director's list, so moving one never
            // registers it twice.
            EnemyDirector.instance.enemiesSpawned.Add(parent);
        }
        parent.transform.position = position;
        return parent.Enemy;
    }

    /// <summary>A monster's strike: a hurt collider at the player that hits them.</summary>
    public void Hit(PlayerAvatar player, int damage)
    {
        // The strike sits one unit above the player's position.
        var strike = Place("Monster strike", player.transform.position + Vector3.up);
        strike.AddComponent<BoxCollider>().isTrigger = true;
        var hurt = strike.AddComponent<HurtCollider>();
        hurt.playerDamage = damage;
        // The monster closest to the player counts as the attacker, or none when the scene has no
        // monsters.
        hurt.enemyHost = UnityEngine.Object.FindObjectsOfType<Enemy>().OrderBy(e => Vector3.Distance(e.transform.position, player.transform.position)).FirstOrDefault();
        // Heavy hits cause a tumble: damage 40 tumbles for 2 s, while damage 39 does not tumble at
        // all.
        hurt.playerTumbleTime = damage >= 40 ? 2f : 0f;
        hurt.playerTumbleForce = 6f;
        hurt.playerHitForce = 4f;
        hurt.PlayerHurt(player);
        // The strike exists only for this one PlayerHurt call.
        UnityEngine.Object.Destroy(strike);
    }

    public void Valuable(string name, Vector3 position, float value, float mass)
    {
        var go = BuildGrabbable(name, 0.5f, mass);
        go.AddComponent<ValuableObject>().dollarValueCurrent = value;
        Networked(go, position);
    }

    // ----- time -----

    /// <summary>Steps the game by that many simulated seconds, noting GUI labels when they change.</summary>
    public void Wait(float seconds)
    {
        // Rounded to whole frames, at least one: 0.5 s gives 30 frames, 0.1 s gives 6, and 0 still
        // gives 1.
        int frames = Math.Max(1, (int)Math.Round(seconds / FrameTime));
        for (int i = 0; i < frames; i++) Frame();
    }

    public void Frame()
    {
        // Network messages are handled before the engine steps. The traffic is then copied and
        // cleared, so each message is logged once.
        PhotonNetwork.Service();
        Engine.Step(FrameTime);
        Lines.AddRange(PhotonNetwork.Traffic);
        PhotonNetwork.Traffic.Clear();
        // A label counts as new when its first line was not drawn the frame before, so a label whose
        // figures tick every frame (the overlay) is printed when it appears, not sixty times a second.
        var keys = string.Join("\n", GUI.Drawn.Select(l => l.Split('\n')[0]));
        if (keys == _gui) return;
        _gui = keys;
        // Continuation lines are indented six spaces, the width of "[gui] ", so a label's lines
        // stay aligned.
        foreach (var label in GUI.Drawn) Lines.Add("[gui] " + label.TrimEnd().Replace("\n", "\n      "));
        // Printed once when the labels vanish, since the empty key list then differs from the last
        // one.
        if (GUI.Drawn.Count == 0) Lines.Add("[gui] (nothing drawn)");
    }
}
