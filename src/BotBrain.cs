/*
 * Drives one bot each frame, and only on the master client or in singleplayer. Update wraps Tick,
 * which stops early for a missing avatar or a dead bot and hands control to Drive, HandleTumble or
 * ArenaFall when the bot is in a vehicle, down or falling. Otherwise Think runs every 0.2 s and
 * Scan every 0.4 s while the game director is in its Main state. Think sets Mode-driven Task
 * changes and Scan fills _seen and _knownExtractions. Act then runs the per-Task routine, which
 * moves _pos along Nav or a Map route with collision, aims through LookAt, and keeps the held
 * object in check. Publish finally copies position, camera, hold point and face into the BotPuppet
 * state. Other brains read this one's _target, _held, _shopping, _shopStage and Current through
 * BotRegistry, so those fields are shared state. Init must run first, because Tick does nothing
 * until it has.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace RepoBots
{
    // The decision-maker for one bot: what to look at, what to do in the world and what
    // - via BotPuppet - to show everyone else.
    internal sealed class BotBrain : MonoBehaviour
    {
        /// <summary>
        /// The bot's current activity. Think and the Start/Try methods switch it, and Act
        /// dispatches on it every frame. Several values assume matching fields: Carry and DropOff
        /// expect _held, and PushCart expects _held, _heldIsCart and _cart. The Act routines fall
        /// back to Idle, or to GetCart for a cart, when those fields are missing.
        /// </summary>
        internal enum Task
        {
            Idle,       // pick something to do
            Explore,    // walking to a map point, scanning as we go
            GetLoot,    // walking to and grabbing a specific object
            Carry,      // holding an object, heading to extraction
            DropOff,    // at extraction with an object, finishing the deposit
            Flee,       // running away from a monster
            GoTruck,    // extraction closed - heading to the truck
            AtTruck,    // at the truck, waiting for everyone to arrive
            UseScreen,  // at the truck screen, starting the truck
            GetCart,    // walking to the cart handle
            PushCart,   // holding the cart, running it along
            CartWait,   // just delivered - standing near the cart waiting for another load
            Follow,     // following its master
            Hold,       // standing still
            Tumbling,   // down (tripped or knocked) - physics only
            Hide,       // out of sight from a monster
            Shop,       // buying things before leaving the shop
            UseUpgrade, // walking up to own purchase and using it
            Troll,      // harmless mischief aimed at the nearest human
            Arena,      // killing minigame - find a weapon, fight the other players
            OpenHinge,  // opening a nearby closed door or lid
            Race,       // driving a vehicle in the race
            NeedHelp,   // called for help - waiting at the object
            HelpCarry,  // helping another bot carry (second pair of hands)
            Heal,       // healing a wounded player - standing next to them until they're full
        }

        /// <summary>
        /// Set once by Init. Tick returns early while it is null, and the Avatar property reads
        /// through it, so most other methods assume it is present.
        /// </summary>
        internal BotInfo Info;
        /// <summary>
        /// The standing order (Loot, Follow, Stay, Truck), taken from config in Init and changed by
        /// the Command methods and RunForTruck. The final switch in Think turns it into a Task.
        /// </summary>
        internal BotMode Mode;
        /// <summary>
        /// Other bots read this through BotRegistry: IsScreenBot looks for AtTruck/UseScreen, and a
        /// helper's HoldOverride and ActHelpCarry look for NeedHelp. A change here can therefore
        /// alter other bots' choices on their next frame.
        /// </summary>
        internal Task Current = Task.Idle;
        /// <summary>
        /// Free-text status set when a task starts. DebugLine prints it, and OnDied overwrites it
        /// with "dead".
        /// </summary>
        internal string Note = "";
        internal float NextChatTime;

        /// <summary>
        /// Per-bot path follower. SetDestination plans from _pos, Step advances along its corners,
        /// and HasPath, Destination and RemainingDistance are what the steering checks read.
        /// Callers clear it whenever the destination changes so that stale corners are not
        /// followed.
        /// </summary>
        internal readonly BotNav Nav = new BotNav();
        /// <summary>
        /// This bot's own map of level points. Scan's Observe grows it, and Knows gates loot,
        /// carts, heads and extractions. PickExploreTarget and Route use it for exploration and
        /// long trips.
        /// </summary>
        internal readonly BotMap Map = new BotMap();

        // own movement state
        private Vector3 _pos;
        /// <summary>
        /// Heading in degrees around world up. Forward, FacingError, the published body rotation
        /// and the camera all derive from it.
        /// </summary>
        private float _yaw;
        /// <summary>
        /// Camera pitch in degrees, positive tilting down, because UpdateLook negates the upward
        /// angle. When aiming at a point it is clamped to -70..80; while walking it eases toward 4,
        /// or 12 with a load.
        /// </summary>
        private float _pitch;
        private float _speed;       // smoothed horizontal speed in metres per second
        /// <summary>
        /// Tick lerps it 35% per frame toward this frame's displacement divided by dt, pushes
        /// included. Publish sends it only while _speed is above 0.15.
        /// </summary>
        private Vector3 _velocity;  // smoothed actual world-space velocity
        /// <summary>
        /// Written once per frame at the end of Act from the task's crouch result. It also lowers
        /// Eye from 1.45 m to 0.9 m above _pos.
        /// </summary>
        private bool _crouch;
        /// <summary>
        /// Reset to false at the start of every Act, so a task has to set it each frame.
        /// StaminaLimit clears it when energy runs out.
        /// </summary>
        private bool _sprint;
        /// <summary>
        /// Tick does nothing until Init sets this, so an uninitialised brain never moves or
        /// publishes.
        /// </summary>
        private bool _initialised;
        /// <summary>
        /// OnKnocked adds weak hits here. PersonalSpace works it off at min(1, 6×dt) of the
        /// remainder per frame: 3 m of shove at dt 0.016 moves about 0.29 m in the first frame.
        /// </summary>
        private Vector3 _knock;     // accumulated shove

        // current task
        private PhysGrabObject _target;
        private ValuableObject _targetValuable;   // set when going for a valuable
        private PlayerAvatar _targetHeadOwner;    // set when the target is a dead player's head
        /// <summary>
        /// The object currently grabbed, whatever the task. ReleaseHeld lets go of it and clears it
        /// together with _heldIsCart and _heldHeadOwner. Lost-grip checks in LootThink, ActNeedHelp
        /// and UpdateHeld null it directly instead.
        /// </summary>
        private PhysGrabObject _held;
        /// <summary>
        /// True only for a cart body grabbed in ActGetCart. It switches HoldPoint, the stray limit
        /// (2.5 m instead of 3.5 m) and the turn rate to cart values, and it makes ReleaseHeld end
        /// the push.
        /// </summary>
        private bool _heldIsCart;
        private PlayerAvatar _heldHeadOwner;      // a DEAD player's head being carried out
        /// <summary>
        /// Seconds the load has strayed past its limit from HoldPoint. It decays at 1 s per second
        /// once the load is back, and at 4 s UpdateHeld re-grabs or gives up.
        /// </summary>
        private float _heldStrayTimer;
        private float _grabWindup;        // time spent looking at the target before trying to grab
        /// <summary>
        /// The extraction the load or cart is headed for. A null value while carrying means no
        /// known extraction, and ActCarry then explores with the load in hand.
        /// </summary>
        private ExtractionPoint _dropPoint;
        /// <summary>
        /// Set when the drop target is an idle extraction from KnownExtraction.
        /// ActivateExtractionIfNeeded clicks it at most once and then clears the flag.
        /// </summary>
        private bool _dropNeedsActivation;
        private PhysGrabCart _dropCart;   // set when carrying toward a cart
        /// <summary>
        /// Seconds spent in DropOff. It is reset to 0 whenever Carry switches into DropOff.
        /// </summary>
        private float _dropTimer;
        private PlayerAvatar _followTarget;
        /// <summary>
        /// Where Stay mode keeps the bot. ActHold replaces it with the current position if no path
        /// there can be planned.
        /// </summary>
        private Vector3 _holdPosition;
        /// <summary>
        /// The cart this bot claimed through BotCart. It is kept across loot trips so that
        /// ActDropOff and CartWait can send the bot back to it.
        /// </summary>
        private PhysGrabCart _cart;
        /// <summary>
        /// Latched by CartThink once delivery starts, so the delivery decision is not re-evaluated
        /// every think. ActPushCart clears it on arrival or when the route fails.
        /// </summary>
        private bool _cartDelivering;
        /// <summary>
        /// Set to 6 s after parking at an extraction; CartWait gives up waiting at this time.
        /// </summary>
        private float _cartWaitUntil;
        /// <summary>
        /// A map point the bot pushes the cart toward while nothing is loaded. It is valid only
        /// while _hasCartExploreTarget is true.
        /// </summary>
        private Vector3 _cartExploreTarget;
        private bool _hasCartExploreTarget;
        /// <summary>
        /// The extraction the cart was last parked at. CartFree clears it once that extraction is
        /// no longer Active, Warning or Extracting.
        /// </summary>
        private ExtractionPoint _cartParkedAt;
        /// <summary>
        /// For the first 0.6 s after grabbing the cart handle, DriveCart presses the handle instead
        /// of steering.
        /// </summary>
        private float _cartGrabbedAt;

        // truck behaviour
        private bool _truckWarnedHalf;
        /// <summary>
        /// Each truck warning is spoken at most once per brain.
        /// </summary>
        private bool _truckWarnedFinal;
        /// <summary>
        /// Set once the screen routine finishes, or when no screen exists, so AtTruck never starts
        /// it twice.
        /// </summary>
        private bool _screenUsed;
        private bool _screenMessageSent;
        private StaticGrabObject _screenGrab;  // held device while the screen is being used
        /// <summary>
        /// The cached standing spot in the truck. TruckSpot works it out on the first call and
        /// returns the cached value after that.
        /// </summary>
        private Vector3 _truckSpot;
        private bool _hasTruckSpot;
        /// <summary>
        /// -1 means the bot has not yet waited at the truck with all extractions done. It becomes
        /// the start time of that wait.
        /// </summary>
        private float _truckArrived = -1f;
        /// <summary>
        /// -1 while still walking up to the screen. It becomes the moment the screen grab was
        /// attempted, which the 7 s and 10 s timers count from.
        /// </summary>
        private float _screenHoldStart = -1f;

        // tumbling
        private bool _tumbling;
        /// <summary>
        /// Time the current tumble began. HandleTumble uses it for the 2.5 s, 8 s and 10 s get-up
        /// thresholds.
        /// </summary>
        private float _tumbleStart;
        /// <summary>
        /// Seconds the tumble body has moved slower than 0.6 m/s without interruption; any faster
        /// frame resets it.
        /// </summary>
        private float _tumbleCalm;
        /// <summary>
        /// Get-up requests are spaced at least 0.5 s apart.
        /// </summary>
        private float _nextGetUp;
        /// <summary>
        /// OnKnocked cannot start a new tumble until 2 s after the bot gets up.
        /// </summary>
        private float _nextTumbleAllowed;

        // navigation state
        private List<Vector3> _route;
        /// <summary>
        /// Index into _route of the waypoint being walked to. TravelTo moves it on within 2.2 m of
        /// each waypoint except the last.
        /// </summary>
        private int _routeIdx;
        /// <summary>
        /// The target the current route was planned for. If the target moves more than 2 m,
        /// TravelTo plans the route again.
        /// </summary>
        private Vector3 _routeTarget;
        /// <summary>
        /// Routes are replanned at least every 4 s even when the target stays put.
        /// </summary>
        private float _nextRoutePlan;
        private Vector3 _exploreTarget;
        /// <summary>
        /// The level point chosen for exploring. ActPushCart marks it visited when the cart reaches
        /// it.
        /// </summary>
        private LevelPoint _explorePoint;
        private Vector3 _lookPoint;
        /// <summary>
        /// Together with _lookUntil, this decides whether LookActive overrides heading-based
        /// turning.
        /// </summary>
        private bool _hasLookPoint;
        private float _lookUntil;
        private float _nextIdleGlance;
        private float _nextWalkGlance;
        /// <summary>
        /// Think runs at most every 0.2 s.
        /// </summary>
        private float _nextThink;
        /// <summary>
        /// Scan runs every 0.4 s. FinishHinge sets it to 0 so the bot looks inside the opened
        /// container on the next frame.
        /// </summary>
        private float _nextScan;
        /// <summary>
        /// Idle thinks return early before this time, so it acts as a short pause before the next
        /// pick.
        /// </summary>
        private float _idleUntil;
        /// <summary>
        /// A flee lasts until this time. Every think that still sees the threat moves it 2.5 s
        /// further out.
        /// </summary>
        private float _fleeUntil;
        private Vector3 _threatPos;
        /// <summary>
        /// Shared by WalkTo, TravelTo, flee, follow, hold, cart and screen steering, each with its
        /// own interval. Whichever routine runs sets the next replan time.
        /// </summary>
        private float _nextRepath;
        /// <summary>
        /// Counts up to one second, and StuckWatchdog checks progress on each full second.
        /// </summary>
        private float _stuckTimer;
        /// <summary>
        /// Position at the last stuck check. Less than 0.3 m of movement since then, while a path
        /// exists, counts as a stuck second.
        /// </summary>
        private Vector3 _stuckRef;
        /// <summary>
        /// Consecutive stuck seconds. Each value selects the next step of StuckWatchdog's
        /// escalation.
        /// </summary>
        private int _stuckCount;
        /// <summary>
        /// Seconds until the bot may greet again; IdleBehaviour counts it down.
        /// </summary>
        private float _greetCooldown;
        private float _greetUntil;
        private float _hideUntil;       // keeping low until then
        /// <summary>
        /// While Time.time is below this, Move walks along _backoffDir instead of following the
        /// path.
        /// </summary>
        private float _backoffUntil;
        private Vector3 _backoffDir;
        /// <summary>
        /// Set when a door blocks the bot. During the backoff Move calls PullDoor on it each frame,
        /// and the next normal Move clears it.
        /// </summary>
        private Collider _doorToPull;

        // judgement
        private float _nextPick;
        /// <summary>
        /// Shared cooldown for "found" callouts and the callout for a valuable worth at least 3000,
        /// so they do not pile up.
        /// </summary>
        private float _nextFoundCallout;
        private float _nextChatter;
        /// <summary>
        /// A per-bot map from object to the time until which it is ignored. Blacklisted removes
        /// expired entries when it reads them, and a later Blacklist call overwrites the time.
        /// </summary>
        private readonly Dictionary<PhysGrabObject, float> _blacklist = new Dictionary<PhysGrabObject, float>();
        /// <summary>
        /// Every valuable this bot has spotted. Knows gates looting on it unless the
        /// CheatKnowAllLoot option is on, and SeenLoot exposes the same set.
        /// </summary>
        private readonly HashSet<ValuableObject> _seen = new HashSet<ValuableObject>();
        /// <summary>
        /// Extractions this bot has seen, or was told about through LearnExtraction.
        /// KnowsExtraction also accepts any extraction whose platform lies in a mapped area.
        /// </summary>
        private readonly HashSet<ExtractionPoint> _knownExtractions = new HashSet<ExtractionPoint>();

        // episode flavour
        private float _nextHaulCallout;
        private float _nextLostCallout;
        private float _nextIdleFace;
        /// <summary>
        /// -1 until the first off-level think; OffLevelThink measures its 3 s and 4 s delays from
        /// it.
        /// </summary>
        private float _offLevelSince = -1f;

        // shop & upgrades
        private bool _shopDone;
        private bool _shopping;
        private BotShop.Offer _shopOffer;
        /// <summary>
        /// ActShop's stage: 0 picks an offer, 1 fetches the item, 2 carries it to the counter, 3
        /// waits after placing it.
        /// </summary>
        private int _shopStage;
        private float _shopPlacedAt;
        private float _shopStageTime;
        /// <summary>
        /// The pending purchase being fetched for use. It is set only by TryStartUseUpgrade.
        /// </summary>
        private BotShop.Offer _upgrade;
        private float _upgradeStart;
        /// <summary>
        /// -1 until the upgrade is grabbed; after that it is the grab time, which the 0.8 s hold
        /// before use counts from.
        /// </summary>
        private float _upgradeHeldAt = -1f;

        // hiding
        private Vector3 _hideSpot;
        /// <summary>
        /// Only valid while _hasHideSpot is true. Without a spot the bot hides by crouching where
        /// it stands.
        /// </summary>
        private bool _hasHideSpot;
        private Vector3 _hideThreat;
        /// <summary>
        /// Updated by Think whenever the threat is seen again. HideDone waits 5 s after the last
        /// update.
        /// </summary>
        private float _hideLastSeen;
        private float _hideStarted;
        /// <summary>
        /// After a hide times out at 40 s, hides that are not shouted are refused until this time,
        /// so the bot can get back to work.
        /// </summary>
        private float _noHideUntil;

        // trolling
        private TrollKind _troll;
        /// <summary>
        /// The human chosen as the troll's target. ActTroll ends the troll as soon as that target
        /// is null or disabled.
        /// </summary>
        private PlayerAvatar _trollTarget;
        /// <summary>
        /// Reset when a troll reaches its main stage, so stage timers count from arrival. The 25 s
        /// limit and FakeAlarm's timings use elapsed time measured from this value.
        /// </summary>
        private float _trollStart;
        private int _trollStage;
        /// <summary>
        /// Junk picked up for a Toss troll. EndTroll releases the held object only if it is this
        /// prop.
        /// </summary>
        private PhysGrabObject _trollProp;
        private float _nextTrollRoll;
        /// <summary>
        /// No troll starts before the game clock reaches 60 s. EndTroll then pushes this time
        /// 150–300 s further out.
        /// </summary>
        private float _trollAllowedAt = 60f;

        // arena & race
        private bool _arenaGreeted;
        private PhysGrabObject _weapon;
        /// <summary>
        /// Set together with _weapon by FindWeapon. It picks ranged behaviour in ActArena.
        /// </summary>
        private bool _weaponIsGun;
        private float _nextWeaponLook;
        private float _nextShot;
        /// <summary>
        /// Advances 9 radians a second while swinging. HoldOverride turns it into a ±75° sweep of
        /// the held weapon.
        /// </summary>
        private float _swingPhase;
        private bool _swinging;
        private float _nextArenaLine;
        /// <summary>
        /// The arena's crown grab, read once by reflection and cached.
        /// </summary>
        private StaticGrabObject _crown;
        private bool _crowned;
        /// <summary>
        /// -1 until this bot has grabbed the crown. After that it times the 1.2 s hold before the
        /// crown is claimed.
        /// </summary>
        private float _crownGrabbedAt = -1f;
        /// <summary>
        /// Set on the first TryCrown call; after 25 s the claim is forced even without a grab.
        /// </summary>
        private float _crownHuntStart = -1f;
        /// <summary>
        /// Vehicle input published to the puppet: x is turn (-1..1) and z is throttle, negative for
        /// reverse. Tick clears it whenever the bot is not in a vehicle.
        /// </summary>
        private Vector3 _driveInput;
        /// <summary>
        /// While Time.time is below this, the bot reverses to free a stuck vehicle.
        /// </summary>
        private float _reverseUntil;
        private bool _raceGreeted;
        private float _nextRaceLine;
        /// <summary>
        /// -1 while the vehicle moves; otherwise the time it dropped below 0.8 m/s.
        /// </summary>
        private float _slowSince = -1f;

        // doors
        private Component _hinge;
        /// <summary>
        /// The door's grab body. ActOpenHinge grabs it and FinishHinge releases it.
        /// </summary>
        private PhysGrabObject _hingeBody;
        private float _hingeStart;
        /// <summary>
        /// -1 until the door is grabbed. After that the door is held and pulled for 1.1 s.
        /// </summary>
        private float _hingeHeldAt = -1f;
        private Vector3 _hingePullTo;
        private float _nextHingeLook;
        /// <summary>
        /// Instance ids of doors already considered. Each door gets one chance per bot, whether it
        /// was opened, skipped or found already open.
        /// </summary>
        private readonly HashSet<int> _hingesTried = new HashSet<int>();

        // snags
        private float _liftUntil;
        /// <summary>
        /// Builds while the load lags more than 1 m behind the hand; at 0.6 s a lift starts.
        /// </summary>
        private float _snagTimer;
        /// <summary>
        /// The load that _snagRetries belongs to. A different held object resets the count.
        /// </summary>
        private PhysGrabObject _snagObject;
        /// <summary>
        /// Re-grabs already used on _snagObject; TryRegrab allows two.
        /// </summary>
        private int _snagRetries;

        // giving up
        private bool _gaveUp;
        /// <summary>
        /// Stubborn is rolled once on first read and stays fixed for this brain.
        /// </summary>
        private bool _stubbornRolled;
        private bool _stubborn;
        private float _nextNeedExtractionCallout;

        // helping & healing
        private bool _helping;
        /// <summary>
        /// NeedHelp gives up 35 s after this time.
        /// </summary>
        private float _needHelpStart;
        /// <summary>
        /// Help calls repeat every 15 s; StartNeedHelp sets this to 0 so the first call is
        /// immediate.
        /// </summary>
        private float _nextHelpCall;
        /// <summary>
        /// The player being healed. BotHeal.Claim reserves them for this bot until StopHealing
        /// releases the claim.
        /// </summary>
        private PlayerAvatar _healTarget;
        /// <summary>
        /// The patient's health handle while this bot holds it; null when not holding it or when
        /// healing by hand.
        /// </summary>
        private StaticGrabObject _healGrab;
        private float _healGrabbedAt;
        /// <summary>
        /// The patient's health at the moment of the grab. If it has not risen 2.5 s later, the bot
        /// switches to healing by hand.
        /// </summary>
        private int _healTargetHealthAtGrab;
        /// <summary>
        /// Once true, the bot gives its own health in 10-point steps instead of relying on the
        /// handle.
        /// </summary>
        private bool _manualHeal;
        private float _nextManualHeal;
        private float _nextHealLook;

        // stamina & falling
        private float _energy = -1f;
        /// <summary>
        /// A base of 40 plus 10 for each stamina upgrade the stats hold for this bot's SteamId.
        /// </summary>
        private float _energyMax = 40f;
        /// <summary>
        /// A 1 s pause after the last sprinting frame before energy starts to recharge.
        /// </summary>
        private float _sprintRest;
        /// <summary>
        /// Current fall speed in m/s during an arena fall, capped at 30.
        /// </summary>
        private float _fallSpeed;
        /// <summary>
        /// Seconds fallen without interruption; ArenaFall kills the bot after 4.
        /// </summary>
        private float _fallTime;

        /// <summary>
        /// Turn angles in degrees that Move tries, in this order, when a step is mostly blocked: 35
        /// either way first, then 65.
        /// </summary>
        private static readonly float[] SteerAngles = { 35f, -35f, 65f, -65f };

        // misc
        private int _errors;

        // ---------------------------------------------------------------- API

        internal bool CanChat => Info != null && Info.Alive &&
            Current != Task.Flee && Current != Task.Hide && Current != Task.UseScreen &&
            Current != Task.Tumbling && Current != Task.Arena;
        /// <summary>
        /// Lets outside code point the head for a while. A later LookAt from any task replaces it
        /// before the time runs out.
        /// </summary>
        internal void LookAtBriefly(Vector3 point, float seconds) => LookAt(point, seconds);

        // ---------------------------------------------------------------- expressions

        private enum TrollKind { Teabag, Stare, Toss, FakeAlarm, Boo, Spin }

        /// <summary>
        /// The face slot to show, or -1 for none. It only applies until _expressionUntil.
        /// </summary>
        private int _expression = -1;
        private float _expressionUntil;

        // Show a face for a few seconds; afterwards the game's own expression drives the face again.
        private void Express(BotMood mood, float seconds)
        {
            // Nothing happens with expressions turned off or without an avatar. A negative slot
            // from BotExpression means this mood has no face on this avatar, and the current face
            // is kept.
            if (!BotConfig.UseExpressions.Value || Avatar == null) return;
            int slot = BotExpression.SlotFor(mood, Avatar);
            if (slot < 0) return;
            _expression = slot;
            _expressionUntil = Time.time + seconds;
        }

        /// <summary>
        /// Once the timer runs out this returns -1, and Publish passes that on so the game's own
        /// expression takes over again.
        /// </summary>
        private int CurrentExpression() => Time.time < _expressionUntil ? _expression : -1;

        // Occasionally a content or curious face while a human is near.
        private void IdleFaces()
        {
            // The next check is scheduled 25–60 s ahead before the rolls, so a failed roll still
            // waits the full interval.
            if (Time.time < _nextIdleFace) return;
            _nextIdleFace = Time.time + UnityEngine.Random.Range(25f, 60f);
            // With a human within 8 m, half of the checks show a face: 60% of those are happy and
            // 40% curious, held for 1.5–3 s.
            if (BotSenses.NearestHuman(_pos, 8f) == null || UnityEngine.Random.value >= 0.5f) return;
            Express(UnityEngine.Random.value < 0.6f ? BotMood.Happy : BotMood.Curious,
                UnityEngine.Random.Range(1.5f, 3f));
        }

        private void OffLevelThink()
        {
            // Stamps the first off-level think; gone below is measured from this moment.
            if (_offLevelSince < 0f) _offLevelSince = Time.time;
            // These tasks run their own course off-level and are left alone until they hand
            // control back themselves.
            if (Current == Task.Troll || Current == Task.UseUpgrade || Current == Task.Shop ||
                Current == Task.Arena || Current == Task.Race || Current == Task.GoTruck || Current == Task.AtTruck) return;
            // In the arena a running race takes priority when minigames are on, then arena
            // fighting. With minigames off the bot drops whatever it has and holds.
            if (GameShim.RunIs("RunIsArena"))
            {
                if (BotConfig.PlayMinigames.Value && BotRace.Active) { if (_held) ReleaseHeld(); Current = Task.Race; }
                else if (BotConfig.PlayMinigames.Value) StartArena();
                else { if (_held) ReleaseHeld(); Current = Task.Hold; }  // nothing to do at the arena
                return;
            }
            // Anything still in hand from the level is let go before shopping, using upgrades or
            // holding.
            if (_held) ReleaseHeld();
            float gone = Time.time - _offLevelSince;
            // After 4 s in the shop, a bot that has not shopped yet starts. Once shopping is done,
            // later thinks send it to the truck.
            if (BotConfig.BotsShop.Value && !_shopDone && gone > 4f && GameShim.RunIs("RunIsShop")) { StartShop(); return; }
            if (GameShim.RunIs("RunIsShop") && gone > 4f) { Current = Task.GoTruck; Nav.Clear(); return; }  // done shopping
            // Three seconds after leaving the level, a pending purchase within 30 m is fetched and
            // used before anything else.
            if (gone > 3f && TryStartUseUpgrade(30f)) return;
            Current = Task.Hold;   // bots do NOT navigate back into a level on their own
            IdleFaces();
            TryStartTroll();
        }

        private void StartShop()
        {
            // Resets the stage machine. ActShop runs it while Current is Shop, and EndShop sets
            // _shopDone so the bot shops only once.
            _shopping = true;
            _shopStage = 0;
            _shopStageTime = Time.time;
            Current = Task.Shop;
        }

        private void ActShop(float dt)
        {
            // Leaving the shop during any stage ends shopping and lets go of the item.
            if (!BotShop.InShopNow) { EndShop(); return; }
            switch (_shopStage)
            {
                case 0:                       // look at what the game offers vs what's wanted
                    // PickPurchase skips items this bot has blacklisted and items another bot
                    // targets or holds. Even when an offer exists, a 15% roll ends shopping
                    // without buying.
                    _shopOffer = BotShop.PickPurchase(Info, pgo => Blacklisted(pgo) || OtherBotTargets(pgo));
                    if (_shopOffer == null || UnityEngine.Random.value < 0.15f) { EndShop(); return; }
                    Plugin.Debug($"{Info.Name} wants {BotShop.Spoken(_shopOffer)} ({_shopOffer.Value})");
                    // Setting _target makes other bots' OtherBotTargets checks see this item as
                    // taken while the bot walks to it.
                    _target = _shopOffer.Grab; _grabWindup = 0f; _shopStage = 1; _shopStageTime = Time.time;
                    Nav.Clear(); _route = null;
                    Stand(dt);
                    break;
                case 1:                       // walk up to it and pick it up
                    var item = _shopOffer?.Grab;
                    // The bot gives up on the item after 25 s in this stage, when it is gone, or
                    // when someone else holds it. The item is then blacklisted for 60 s and stage
                    // 0 picks again.
                    if (item == null || item.dead || (item.playerGrabbing.Count > 0 && !BotGrab.IsHolding(Info, item)) || Time.time - _shopStageTime > 25f)
                    { if (item != null) Blacklist(item, 60f); _shopStage = 0; return; }
                    Vector3 ip = item.centerPoint;
                    bool close = Vector3.Distance(Eye(), ip) < 2.1f;
                    if (close)
                    {
                        Stand(dt); LookAt(ip, 0.5f); _grabWindup += dt;
                        // The grab is tried only after 0.4 s spent looking and with the bot facing
                        // within 25°, which gives the turn time to finish.
                        if (_grabWindup > 0.4f && FacingError(ip) < 25f)
                        {
                            if (BotGrab.Start(Info, item, null))
                            {
                                _held = item; _heldIsCart = false; _heldStrayTimer = 0f; _shopStage = 2; _shopStageTime = Time.time;
                                if (UnityEngine.Random.value < 0.6f) BotSpeech.Say(Info, BotLines.Pick(BotLines.Shopping), false);
                            }
                            else { Blacklist(item, 60f); _shopStage = 0; }
                        }
                    }
                    else WalkTo(ip, BotConfig.WalkSpeed.Value, dt, 0.3f);
                    break;
                case 2:                       // carry it over to the counter and put it down
                    // A missing counter spot, a lost item or 30 s without arriving drops the item
                    // and goes back to stage 0.
                    Vector3? spot = BotShop.DropSpot();
                    if (_held == null || !spot.HasValue || Time.time - _shopStageTime > 30f)
                    { ReleaseHeld(); _shopStage = 0; return; }
                    // The 0.6 s wait counts from the grab, not from arrival, so it has usually
                    // passed by the time the bot is within 1.6 m.
                    if (FlatDistance(_pos, spot.Value) < 1.6f)
                    {
                        Stand(dt); LookAt(spot.Value, 0.5f);
                        if (Time.time - _shopStageTime > 0.6f) OnShopItemPlaced();
                    }
                    else
                    {
                        // The bot pauses while the item trails more than 1.8 m behind the hold
                        // point, so it does not drag the item through walls.
                        if (Vector3.Distance(_held.centerPoint, HoldPoint()) > 1.8f) { Stand(dt); break; }
                        WalkTo(spot.Value, BotConfig.CarrySpeed.Value, dt, 0.8f);
                    }
                    break;
                case 3:                       // put it down, mill about, then finish
                    Stand(dt); IdleBehaviour(dt);
                    // Five seconds after placing the item, the bot named by IsShopButtonBot tries
                    // to press buy if the config allows it. Shopping ends either way.
                    if (Time.time - _shopPlacedAt >= 5f)
                    {
                        if (BotConfig.BotsPressShopButton.Value && IsShopButtonBot() && BotShop.TryPressBuy(Info))
                        { }
                        EndShop();
                    }
                    break;
            }
        }

        private void OnShopItemPlaced()
        {
            // The placed item is blacklisted for 120 s so this bot does not pick its own purchase
            // up again. Recording it as pending is what lets TryStartUseUpgrade find it later.
            PhysGrabObject put = _held;
            ReleaseHeld();
            if (put != null) Blacklist(put, 120f);
            if (_shopOffer != null) { BotShop.AddPending(Info, _shopOffer); BotSpeech.Say(Info, "Put a " + BotShop.Spoken(_shopOffer) + " on the counter.", false); }
            Express(BotMood.Happy, 2f);
            _shopPlacedAt = Time.time;
            _shopStage = 3;
        }

        private void EndShop()
        {
            // This is the only place that sets _shopDone, so each brain shops once.
            if (_held != null) ReleaseHeld();
            _shopping = false; _shopOffer = null; _shopDone = true;
            Current = Task.Hold;
        }

        // the first bot that has put something down and is still at the counter presses the buy button
        private bool IsShopButtonBot()
        {
            // Bots that are dead or have no brain are skipped, so the button role passes to the
            // next bot still waiting at stage 3.
            foreach (BotInfo b in BotRegistry.Bots)
            {
                if (!b.Alive || b.Brain == null) continue;
                // The first bot in registry order that has placed an item and not yet finished
                // shopping is the one allowed to press buy; a bot that finished never presses.
                if (b.Brain._shopping && b.Brain._shopStage == 3) return b == Info;
            }
            return false;
        }

        private bool TryStartUseUpgrade(float range)
        {
            // Needs a pending purchase of this bot within range. A blacklisted one is ignored
            // until its blacklist time passes.
            if (!BotConfig.BotsShop.Value || !BotShop.HasPending(Info)) return false;
            BotShop.Offer o = BotShop.FindMyUpgrade(Info, _pos, range);
            if (o == null || Blacklisted(o.Grab)) return false;
            // The windup and hold time are reset here because ActUseUpgrade uses both to time the
            // grab and the use.
            _upgrade = o; _upgradeStart = Time.time; _upgradeHeldAt = -1f; _grabWindup = 0f;
            Nav.Clear(); _route = null;
            Current = Task.UseUpgrade;
            return true;
        }

        private void ActUseUpgrade(float dt)
        {
            var item = _upgrade?.Grab;
            // Thirty seconds overall. When time runs out or the item has gone, the bot returns to
            // Idle inside a level and to Hold elsewhere.
            if (item == null || item.dead || Time.time - _upgradeStart > 30f)
            {
                if (_held != null) ReleaseHeld();
                if (item != null && !item.dead) Blacklist(item, 60f);
                Current = SemiFunc.RunIsLevel() ? Task.Idle : Task.Hold;
                return;
            }
            // Once grabbed, the item is held for 0.8 s before BotShop.Use is called.
            if (_upgradeHeldAt >= 0f)
            {
                Stand(dt); LookAt(item.centerPoint, 0.3f);
                if (Time.time - _upgradeHeldAt > 0.8f)
                {
                    // A spoken name containing "health" marks a health pack. After a successful
                    // use, RefreshHealthLater runs on BotManager's coroutine host and re-reads max
                    // health 1.5 s later.
                    bool healthPack = BotShop.Spoken(_upgrade).ToLowerInvariant().Contains("health");
                    if (BotShop.Use(Info, _upgrade)) { BotSpeech.Say(Info, BotLines.Pick(BotLines.Upgraded), false); Express(BotMood.Happy, 3f); if (healthPack && BotManager.Instance) BotManager.Instance.StartCoroutine(RefreshHealthLater()); }
                    else Blacklist(item, 120f);
                    ReleaseHeld(); _upgrade = null; Current = SemiFunc.RunIsLevel() ? Task.Idle : Task.Hold;
                }
                return;
            }
            Vector3 ip = item.centerPoint;
            if (Vector3.Distance(Eye(), ip) < 2.1f)
            {
                Stand(dt); LookAt(ip, 0.5f); _grabWindup += dt;
                if (_grabWindup > 0.4f && FacingError(ip) < 25f)
                {
                    // The bot grabs only when nobody else holds the item. A failed grab blacklists
                    // it for 30 s and ends the task.
                    if (item.playerGrabbing.Count == 0 && BotGrab.Start(Info, item, null))
                    { _held = item; _heldIsCart = false; _upgradeHeldAt = Time.time; }
                    else { Blacklist(item, 30f); _upgrade = null; Current = SemiFunc.RunIsLevel() ? Task.Idle : Task.Hold; }
                }
            }
            else WalkTo(ip, BotConfig.WalkSpeed.Value, dt, 0.3f);
        }

        // ---------------------------------------------------------------- hiding

        private IEnumerator RefreshHealthLater()
        {
            // Waits so the game has time to apply the pack before the new max health is read.
            yield return new WaitForSeconds(1.5f);
            if (Info != null && Info.Avatar) BotHealth.RefreshMax(Info);
        }

        private void StartHide(Vector3 threatPos, string enemyName, bool shout)
        {
            // A hide that is not shouted (an enemy merely nearby) is refused for 20 s after a
            // timed-out hide. A shouted one, for a threat Think has noticed, always goes through.
            if (Time.time < _noHideUntil && !shout) return;
            _hideThreat = threatPos; _hideLastSeen = Time.time; _hideStarted = Time.time;
            // A normal load stays in hand while hiding; only a troll prop or a door is let go.
            if (_held && !_heldIsCart && (Current == Task.Troll || Current == Task.OpenHinge)) ReleaseHeld();
            if (_heldIsCart) ReleaseHeld();   // a cart is too loud and too slow to hide with
            ReleaseScreen();
            ClearTargets();
            _route = null; Nav.Clear();
            // Without a suitable spot the bot stays put and ActHide keeps it crouched, facing the
            // threat.
            _hasHideSpot = PickHideSpot(threatPos, out _hideSpot);
            if (_hasHideSpot) Nav.SetDestination(_pos, _hideSpot);
            if (shout) BotSpeech.Say(Info, BotLines.Pick(BotLines.Hiding), true);
            Express(BotMood.Scared, 3f);
            Current = Task.Hide;
            Note = enemyName != null ? "hiding from " + enemyName : "hiding";
        }

        // A nearby spot on the mesh that the monster's eye can't see, farther from the
        // threat than the bot is now and reachable by a short path. Candidates are the
        // known level points plus a ring of samples around the bot.
        private bool PickHideSpot(Vector3 threat, out Vector3 spot)
        {
            // Defaults to the current position so the out value is defined even when nothing
            // qualifies.
            spot = _pos;
            int mask = BotSenses.VisionMask();
            // The threat's eye is taken 0.5 m above its position and each candidate's 0.8 m above
            // the floor; the ray between them decides cover.
            Vector3 threatEye = threat + Vector3.up * 0.5f;
            float best = float.MinValue;
            bool found = false;
            var candidates = new List<Vector3>();
            foreach (var pt in BotMap.AllPoints())
                if (pt != null && Map.Knows(pt.transform.position)) candidates.Add(pt.transform.position);
            // Ten extra samples at 36° steps, 2.5–7 m out, each snapped onto the mesh within 1.5
            // m.
            for (int i = 0; i < 10; i++)
            {
                Vector3 raw = _pos + Quaternion.Euler(0f, i * 36f, 0f) * Vector3.forward * UnityEngine.Random.Range(2.5f, 7f);
                if (BotNav.SampleOnMesh(raw, 1.5f, out Vector3 s)) candidates.Add(s);
            }
            foreach (var cand in candidates)
            {
                float walk = Vector3.Distance(_pos, cand);
                // Rejects candidates more than 14 m away in a straight line, within 4 m of the
                // threat, or less than 1 m farther from the threat than the bot already is.
                if (walk > 14f) continue;
                float threatDist = Vector3.Distance(threat, cand);
                if (threatDist < 4f || threatDist < Vector3.Distance(threat, _pos) - 1f) continue;
                Vector3 candEye = cand + Vector3.up * 0.8f;
                Vector3 toCand = candEye - threatEye;
                // A hit on the vision mask between the two eyes means the spot is out of the
                // monster's sight; a clear line rules it out.
                bool blocked = Physics.Raycast(threatEye, toCand.normalized, toCand.magnitude,
                    mask, QueryTriggerInteraction.Ignore);
                if (!blocked) continue;
                // Distance from the threat counts for 0.6 per metre against the walk. A threat 10
                // m away with a 5 m walk scores 1; a threat 12 m away with a 9 m walk scores -1.8,
                // so the first spot wins.
                float score = threatDist * 0.6f - walk;
                if (score <= best) continue;
                // The path query runs after the score test, so only a candidate that would beat
                // the best pays for it. Paths of 20 m or more are rejected.
                if (!BotNav.PathLength(_pos, cand, out float len) || len >= 20f) continue;
                best = score; spot = cand; found = true;
            }
            return found;
        }

        private bool ActHide(float dt)
        {
            // Crouch-walks at crouch speed plus 0.4 along the planned path until within 0.6 m
            // flat. After that it stands still and keeps glancing at where the threat was.
            if (_hasHideSpot && FlatDistance(_pos, _hideSpot) > 0.6f && Nav.HasPath)
            {
                Move(dt, BotConfig.CrouchSpeed.Value + 0.4f, 0f);
            }
            else
            {
                Stand(dt);
                if (!LookActive()) LookAt(_hideThreat + Vector3.up, UnityEngine.Random.Range(0.8f, 1.6f));
            }
            // Always true: the bot stays crouched for the whole hide, moving or not.
            return true;
        }

        private bool HideDone()
        {
            if (Time.time - _hideStarted > 40f) { _noHideUntil = Time.time + 20f; return true; }   // stuck here - give up and go back to work
            // Ends once the threat has not been reported for 5 s and no enemy is within 9 m.
            return Time.time - _hideLastSeen > 5f && !BotSenses.AnyEnemyWithin(_pos, 9f);
        }

        // ---------------------------------------------------------------- trolling

        // A chance roll every ten seconds, only with a human nearby, no monsters around and
        // empty hands; after every troll there's a long personal cooldown.
        private bool TryStartTroll()
        {
            // A roll happens at most every 10 s. It never happens while holding something, with
            // trolling off, or before _trollAllowedAt.
            if (!BotConfig.Trolling.Value || _held || Time.time < _nextTrollRoll || Time.time < _trollAllowedAt) return false;
            _nextTrollRoll = Time.time + 10f;
            // The chance per roll is TrollChance / 6, tripled after giving up. A setting of 0.3
            // gives 5% per roll, or 15% after giving up.
            if (UnityEngine.Random.value > BotConfig.TrollChance.Value / 6f * (_gaveUp ? 3f : 1f)) return false;
            PlayerAvatar target = BotSenses.NearestHuman(_pos, 12f);
            // Needs a human within 12 m and no enemy within 15 m of the bot.
            if (target == null || BotSenses.AnyEnemyWithin(_pos, 15f)) return false;
            _trollTarget = target; _trollStart = Time.time; _trollStage = 0; _trollProp = null;
            var pool = new List<TrollKind> { TrollKind.Teabag, TrollKind.Stare, TrollKind.Spin, TrollKind.Boo, TrollKind.FakeAlarm };
            // Toss needs loose junk, so it joins the pool only in a level. Outside a level
            // FakeAlarm is removed because there are no monsters to fake.
            if (SemiFunc.RunIsLevel()) pool.Add(TrollKind.Toss); else pool.Remove(TrollKind.FakeAlarm);  // no enemies to fake outside a level
            _troll = pool[UnityEngine.Random.Range(0, pool.Count)];
            Current = Task.Troll;
            Nav.Clear(); _route = null;
            Note = "trolling " + target.playerName + " (" + _troll + ")";
            Plugin.Debug($"{Info.Name} trolls {target.playerName}: {_troll}");
            return true;
        }

        private void EndTroll()
        {
            if (_held != null && _held == _trollProp) ReleaseHeld();
            _trollProp = null;
            // The cooldown is set however the troll ended, including an early abort.
            _trollAllowedAt = Time.time + UnityEngine.Random.Range(150f, 300f);  // at least 2.5 minutes before another one
            Current = SemiFunc.RunIsLevel() ? Task.Idle : Task.Hold;
            // A 1 s pause so the next think doesn't jump straight into another pick.
            _idleUntil = Time.time + 1f;
        }

        // Returns true while the bot should crouch this frame.
        private bool ActTroll(float dt)
        {
            PlayerAvatar target = _trollTarget;
            float elapsed = Time.time - _trollStart;
            // A troll lasts at most 25 s from its start, measured from the latest stage reset. It
            // also ends when the target disappears or is disabled.
            if (target == null || target.isDisabled || elapsed > 25f) { EndTroll(); return false; }
            Vector3 tp = target.transform.position;
            Vector3 tEye = tp + Vector3.up * 1.4f;
            float dist = FlatDistance(_pos, tp);

            switch (_troll)
            {
                case TrollKind.Teabag:
                    if (_trollStage == 0)
                    {
                        // The bot walks to within 1.2 m of the target. Stage 1 then restarts the
                        // timer, so the 3 s of crouching counts from arrival.
                        if (dist > 1.4f) { Approach(tp, 1.2f, dt); return false; }
                        _trollStage = 1; _trollStart = Time.time;
                        Express(BotMood.Silly, 3f);
                        BotSpeech.Say(Info, BotLines.Pick(BotLines.TrollTeabag), true);
                    }
                    Stand(dt); LookAt(tEye, 0.3f);
                    if (Time.time - _trollStart > 3f) { EndTroll(); return false; }
                    return Mathf.Repeat(Time.time - _trollStart, 0.4f) < 0.2f;  // crouch toggle

                case TrollKind.Stare:
                    if (_trollStage == 0) { _trollStage = 1; BotSpeech.Say(Info, BotLines.Pick(BotLines.TrollStare), true); }
                    LookAt(tEye, 0.3f);
                    if (dist > 1.8f) Approach(tp, 1.6f, dt); else Stand(dt);
                    // Stare never resets the start time, so its 9 s include the approach.
                    if (elapsed > 9f) EndTroll();
                    return false;

                case TrollKind.Spin:
                    if (dist > 3f && _trollStage == 0) { Approach(tp, 2.5f, dt); return false; }
                    if (_trollStage == 0)
                    {
                        _trollStage = 1; _trollStart = Time.time;
                        BotSpeech.Say(Info, BotLines.Pick(BotLines.TrollSpin), true);
                        Express(BotMood.Silly, 3f);
                    }
                    // 540° a second comes to four and a half turns over the 3 s.
                    Stand(dt); _yaw += 540f * dt;
                    if (Time.time - _trollStart > 3f) EndTroll();
                    return false;

                case TrollKind.Boo:
                    // The spot 1 m behind the target along its facing; the bot sneaks there
                    // crouched.
                    Vector3 behind = tp - target.transform.forward * 1.0f;
                    if (_trollStage == 0)
                    {
                        // Returning true keeps the bot crouched for the whole sneak.
                        if (FlatDistance(_pos, behind) > 0.7f) { Approach(behind, 0.3f, dt, BotConfig.CrouchSpeed.Value + 0.5f); return true; }
                        _trollStage = 1; _trollStart = Time.time;
                        BotSpeech.Say(Info, BotLines.Pick(BotLines.TrollBoo), true);
                        Express(BotMood.Silly, 2f);
                    }
                    Stand(dt); LookAt(tEye, 0.3f);
                    if (Time.time - _trollStart > 2f) EndTroll();
                    return false;

                case TrollKind.FakeAlarm:
                    Stand(dt); LookAt(tEye, 0.3f);
                    // Shouts an alarm straight away, reveals the joke after 3 s and ends at 5.5 s,
                    // all measured from the troll's start.
                    if (_trollStage == 0)
                    {
                        _trollStage = 1;
                        BotSpeech.Say(Info, BotLines.Pick(BotLines.TrollFake), true);
                        Express(BotMood.Scared, 2.5f);
                    }
                    else if (_trollStage == 1 && elapsed > 3f)
                    {
                        _trollStage = 2;
                        BotSpeech.Say(Info, BotLines.Pick(BotLines.TrollFakeReveal), true);
                        Express(BotMood.Silly, 2.5f);
                    }
                    else if (elapsed > 5.5f) EndTroll();
                    return false;

                case TrollKind.Toss:
                    return TrollToss(target, tp, dist, dt);
            }
            EndTroll();
            return false;
        }

        private bool TrollToss(PlayerAvatar t, Vector3 tp, float dist, float dt)
        {
            // Stage 0 looks for junk within 8 m. When there is none, the troll quietly becomes a
            // Stare with the same start time.
            if (_trollStage == 0)
            {
                _trollProp = FindJunk(8f);
                if (_trollProp == null) { _troll = TrollKind.Stare; return false; }
                _trollStage = 1; _grabWindup = 0f;
            }
            if (_trollStage == 1)
            {
                // The troll ends if the prop vanishes or someone else picks it up before the bot
                // does.
                if (_trollProp == null || _trollProp.dead || _trollProp.playerGrabbing.Count > 0) { EndTroll(); return false; }
                Vector3 ip = _trollProp.centerPoint;
                if (Vector3.Distance(Eye(), ip) < 2.1f)
                {
                    Stand(dt); LookAt(ip, 0.4f);
                    _grabWindup += dt;
                    // Toss uses a slightly looser grab than loot does: 0.35 s of looking and a 30°
                    // facing tolerance.
                    if (_grabWindup > 0.35f && FacingError(ip) < 30f)
                    {
                        if (BotGrab.Start(Info, _trollProp, null)) { _held = _trollProp; _heldIsCart = false; _trollStage = 2; }
                        else EndTroll();
                    }
                }
                else WalkTo(ip, BotConfig.WalkSpeed.Value, dt, 0.3f);
                return false;
            }
            if (_trollStage == 2)
            {
                if (_held == null) { EndTroll(); return false; }
                // Carries the prop to within 3 m of the target and turns to face them within 20°
                // before throwing.
                if (dist > 3.5f) { Approach(tp, 3f, dt); return false; }
                Stand(dt); LookAt(tp, 0.3f);
                if (FacingError(tp) > 20f) return false;
                PhysGrabObject p = _held;
                ReleaseHeld();
                // Velocity is written only with authority. Horizontal speed is 1.4 × the prop's
                // flat distance to the target, clamped to 2–5 m/s, plus 2.5 m/s upward: 2.5 m
                // gives 3.5 m/s, and 1 m gets the 2 m/s floor.
                if (p != null && p.rb != null && SemiFunc.IsMasterClientOrSingleplayer())
                {
                    Vector3 dir = tp - p.rb.position; dir.y = 0f;
                    p.rb.velocity = dir.normalized * Mathf.Clamp(dir.magnitude * 1.4f, 2f, 5f) + Vector3.up * 2.5f;
                }
                BotSpeech.Say(Info, BotLines.Pick(BotLines.TrollToss), true);
                Express(BotMood.Silly, 2f);
                _trollStage = 3; _trollStart = Time.time;
                return false;
            }
            // stage 3: brief lingering before resuming the routine
            Stand(dt);
            // After 1.5 s the troll ends and the routine resumes.
            if (Time.time - _trollStart > 1.5f) EndTroll();
            return false;
        }

        private PhysGrabObject FindJunk(float range)
        {
            // The nearest loose light object in range: dynamic, 2.5 kg or less, not held, and not
            // a valuable, cart, player body, death head, or anything with an ItemAttributes or
            // PhysGrabHinge component.
            PhysGrabObject best = null;
            float bestDist = range;
            Type itemAttrType = Refl.GameType("ItemAttributes");
            Type hingeType = Refl.GameType("PhysGrabHinge");
            // The sphere is centred 1 m above the bot's feet so it reaches objects on tables as
            // well as on the floor.
            foreach (Collider col in Physics.OverlapSphere(_pos + Vector3.up, range))
            {
                PhysGrabObject pgo = col.GetComponentInParent<PhysGrabObject>();
                if (pgo == null || pgo.dead || pgo.rb == null || pgo.rb.isKinematic
                    || pgo.rb.mass > 2.5f || pgo.playerGrabbing.Count > 0) continue;
                if (pgo.GetComponent<ValuableObject>() != null || pgo.GetComponent<PhysGrabCart>() != null
                    || pgo.GetComponent<PlayerTumble>() != null) continue;   // a person isn't a toss toy
                // The two game types are looked up by name. If a lookup fails, that exclusion is
                // simply skipped.
                if (itemAttrType != null && pgo.GetComponent(itemAttrType) != null) continue;
                if (hingeType != null && pgo.GetComponent(hingeType) != null) continue;
                if (pgo.GetComponentInParent<PlayerDeathHead>() != null) continue;
                float d = Vector3.Distance(_pos, pgo.transform.position);
                if (d < bestDist) { bestDist = d; best = pgo; }
            }
            return best;
        }

        // ---------------------------------------------------------------- arena

        private void StartArena()
        {
            // Calling it again while already in the arena does nothing, so the greeting plays
            // once.
            if (Current == Task.Arena) return;
            Current = Task.Arena;
            Nav.Clear(); _route = null;
            if (!_arenaGreeted)
            {
                _arenaGreeted = true;
                BotSpeech.Say(Info, BotLines.Pick(BotLines.ArenaStart), true);
                Express(BotMood.Angry, 3f);
            }
        }

        private void ActArena(float dt)
        {
            // Recomputed every frame. HoldOverride reads it the same frame to decide whether the
            // weapon swings.
            _swinging = false;
            if (!GameShim.RunIs("RunIsArena")) { if (_held) ReleaseHeld(); Current = Task.Hold; return; }
            // With no other live players, TryCrown takes over whenever an active crown exists;
            // otherwise the fight logic below runs.
            if (AliveOthers() == 0 && TryCrown(dt)) return;
            // (re)arm with a weapon if we dropped ours or don't have one yet
            if (_held == null || _held != _weapon)
            {
                // Anything held that is not the weapon is let go first.
                if (_held != null && _held != _weapon) ReleaseHeld();
                // A fresh weapon search runs at most once a second. Between searches, or when
                // nothing turns up, the bot brawls bare-handed.
                if (_weapon == null || _weapon.dead || (_weapon.playerGrabbing.Count > 0 && !BotGrab.IsHolding(Info, _weapon)))
                {
                    if (Time.time >= _nextWeaponLook) { _nextWeaponLook = Time.time + 1f; _weapon = FindWeapon(out _weaponIsGun); }
                    if (_weapon == null) { Brawl(dt); return; }  // no weapon around - go in bare-handed
                }
                Vector3 wp = _weapon.centerPoint;
                if (Vector3.Distance(Eye(), wp) < 2.1f)
                {
                    Stand(dt); LookAt(wp, 0.3f); _grabWindup += dt;
                    // The arena grab is fast: 0.25 s of looking and a 35° tolerance. A failed grab
                    // forgets the weapon so the next search finds another.
                    if (_grabWindup > 0.25f && FacingError(wp) < 35f)
                    {
                        _grabWindup = 0f;
                        if (BotGrab.Start(Info, _weapon, null)) { _held = _weapon; _heldIsCart = false; _heldStrayTimer = 0f; }
                        else _weapon = null;
                    }
                }
                else { _sprint = true; WalkTo(wp, BotConfig.SprintSpeed.Value, dt, 0.3f); }
                return;
            }
            PlayerAvatar opp = NearestOpponent();
            if (opp == null) { Stand(dt); IdleBehaviour(dt); return; }
            Vector3 op = opp.transform.position;
            // Aims at the opponent's vision transform when there is one, otherwise 1.3 m above
            // their feet.
            Vector3 oEye = opp.PlayerVisionTarget != null && opp.PlayerVisionTarget.VisionTransform
                ? opp.PlayerVisionTarget.VisionTransform.position : op + Vector3.up * 1.3f;
            float d2 = FlatDistance(_pos, op);
            if (_weaponIsGun)
            {
                // A gun keeps to 3–9 m. Beyond 9 m the bot sprints in to 7 m, and under 3 m it
                // backs away without a path.
                if (d2 > 9f) { _sprint = true; Approach(op, 7f, dt, BotConfig.SprintSpeed.Value); }
                else if (d2 < 3f) StepAway(op, dt);  // a gun wants some distance
                else Stand(dt);
                LookAt(oEye, 0.3f);
                // Fires by toggling the item every 0.8–1.4 s, and only while facing within 12° of
                // the opponent.
                if (Time.time >= _nextShot && FacingError(op) < 12f)
                {
                    _nextShot = Time.time + UnityEngine.Random.Range(0.8f, 1.4f);
                    ToggleItem(_weapon);
                }
            }
            else
            {
                LookAt(oEye, 0.3f);
                // With melee the bot sprints when over 4 m away and walks otherwise, stopping at
                // 1.5 m. Within 1.8 m it stands and swings.
                if (d2 > 1.8f) { _sprint = d2 > 4f; Approach(op, 1.5f, dt, _sprint ? BotConfig.SprintSpeed.Value : BotConfig.WalkSpeed.Value); }
                else
                {
                    Stand(dt); _swinging = true; _swingPhase += dt * 9f;   // melee - swing side to side
                    if (Time.time >= _nextArenaLine && UnityEngine.Random.value < 0.3f)
                    { _nextArenaLine = Time.time + 6f; BotSpeech.Say(Info, BotLines.Pick(BotLines.ArenaHit), true); }
                }
            }
        }

        private void Brawl(float dt)
        {
            // Sprints straight at the nearest opponent and stops at 0.8 m.
            PlayerAvatar opp = NearestOpponent();
            if (opp == null) { Stand(dt); return; }
            LookAt(opp.transform.position + Vector3.up * 1.3f, 0.3f);
            _sprint = true;
            Approach(opp.transform.position, 0.8f, dt, BotConfig.SprintSpeed.Value);
        }

        // Last one standing in the arena: walk to the crown and grab it. After holding it a
        // moment, or if it can't be reached in time, claim it through the arena's own RPC.
        private bool TryCrown(float dt)
        {
            // The arena singleton and its crown are read by reflection, and the crown is cached
            // after the first successful read.
            Component arena = Refl.GetStatic<Component>(Refl.GameType("Arena"), "instance");
            if (_crown == null) _crown = Refl.Get<StaticGrabObject>(arena, "crownGrab");
            // Returning false hands control back to the fight when there is no arena, no crown, or
            // the crown is not active yet.
            if (arena == null || _crown == null || !_crown.gameObject.activeInHierarchy) return false;

            // Once this bot is crowned, or any winner is recorded, it just stands still.
            if (_crowned || Refl.Get<PlayerAvatar>(arena, "winnerPlayer") != null) { Stand(dt); return true; }
            if (_crownHuntStart < 0f) _crownHuntStart = Time.time;
            // The crown needs free hands, so the weapon is dropped.
            if (_held != null && _held == _weapon) ReleaseHeld();   // no arms free for a crown

            Vector3 cp = _crown.transform.position;
            bool reach = Vector3.Distance(Eye(), cp) < 2.2f;
            if (reach)
            {
                Stand(dt); LookAt(cp, 0.5f);
                // The crown is grabbed at most once: the bot must be facing within 25° and nobody
                // else may be holding it.
                if (_crownGrabbedAt < 0f && FacingError(cp) < 25f && _crown.playerGrabbing.Count == 0
                    && BotGrab.StartStatic(Info, _crown, cp))
                    _crownGrabbedAt = Time.time;
                // While the crown is held, the grabber's initialPressTimer is rewritten to 0.2
                // every frame.
                if (_crownGrabbedAt >= 0f && Avatar.physGrabber) Refl.Set(Avatar.physGrabber, "initialPressTimer", 0.2f);
            }
            else
            {
                WalkTo(cp, BotConfig.WalkSpeed.Value, dt, 1f);
            }

            bool give = (_crownGrabbedAt >= 0f && Time.time - _crownGrabbedAt > 1.2f)   // held a while, still ours
                     || Time.time - _crownHuntStart > 25f;                             // can't get there - force it
            if (give)
            {
                // ask the arena's RPC to hand over the crown, then crown locally too
                PhotonView pv = arena.GetComponent<PhotonView>();
                // The RPC is given the grabber's PhotonView id when there is one, and the bot's
                // own view id otherwise.
                int viewId = Avatar.physGrabber != null && Avatar.physGrabber.photonView != null
                    ? Avatar.physGrabber.photonView.ViewID
                    : Info.ViewId;
                // The claim is broadcast to all clients through SafeRpc, then Crowned runs
                // locally; its guard keeps the announcement to one.
                if (pv != null) SafeRpc.Send(pv, arena.GetType(), "CrownGrabRPC", RpcTarget.All, viewId);
                Crowned();
            }
            return true;
        }

        private void Crowned()
        {
            // A guard so that TryCrown and Drive can both call this without a second announcement.
            if (_crowned) return;
            _crowned = true;
            Plugin.Log.LogInfo($"RepoBots: '{Info.Name}' is the KING OF THE LOSERS.");
            BotSpeech.Say(Info, BotLines.Pick(BotLines.Crowned), true);
            Express(BotMood.Happy, 6f);
        }

        private PhysGrabObject FindWeapon(out bool gun)
        {
            // Checks every ItemMelee and ItemGun in the scene within 60 m, skipping any that are
            // held or that another bot targets. A gun counts 3 m closer, so a gun at 10 m (scored
            // 7) beats a bat at 8 m.
            gun = false;
            PhysGrabObject best = null;
            float bestD = 60f;
            foreach (string typeName in new[] { "ItemMelee", "ItemGun" })
            {
                Type t = Refl.GameType(typeName);
                if (t == null) continue;
                foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(t))
                {
                    var item = o as Component;
                    if (item == null || !item) continue;
                    PhysGrabObject pgo = item.GetComponent<PhysGrabObject>();
                    if (pgo == null || !pgo || pgo.dead || pgo.playerGrabbing.Count > 0 || OtherBotTargets(pgo)) continue;
                    float d = Vector3.Distance(_pos, pgo.transform.position);
                    if (typeName == "ItemGun") d -= 3f;  // prefer a gun to a closer bat
                    if (d < bestD) { bestD = d; best = pgo; gun = typeName == "ItemGun"; }
                }
            }
            return best;
        }

        private PlayerAvatar NearestOpponent()
        {
            // Any other enabled, living player, bot or human, counts; only distance decides.
            PlayerAvatar best = null; float bestDist = float.MaxValue;
            if (!GameDirector.instance) return null;
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (p == null || p == Avatar || p.isDisabled || p.deadSet) continue;
                float d = Vector3.Distance(_pos, p.transform.position);
                if (d < bestDist) { bestDist = d; best = p; }
            }
            return best;
        }

        private int AliveOthers()
        {
            // Counts the same players NearestOpponent considers. Zero means this bot is the last
            // one standing.
            int n = 0;
            if (GameDirector.instance)
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                    if (p != null && p != Avatar && !p.isDisabled && !p.deadSet) n++;
            return n;
        }

        // flip the item's own toggle, as a player's use key does
        private void ToggleItem(PhysGrabObject item)
        {
            // Calls ItemToggle.ToggleItem with the inverted current state and this avatar's view
            // id, as a player's use key does. Items without an ItemToggle are left alone.
            Type toggleType = Refl.GameType("ItemToggle");
            Component toggle = toggleType != null && item ? item.GetComponent(toggleType) : null;
            if (toggle == null) return;
            bool on = Refl.Get<bool>(toggle, "toggleState");
            Refl.Call(toggle, toggleType, "ToggleItem", out object _, !on, Avatar.photonView.ViewID);
        }

        // ---------------------------------------------------------------- doors

        private bool TryOpenHinge()
        {
            // Looks at most every 1.5 s, and never while holding something. Only doors within 2.6
            // m of the eye are candidates.
            if (!BotConfig.OpenContainers.Value || _held || Time.time < _nextHingeLook) return false;
            _nextHingeLook = Time.time + 1.5f;
            Vector3 eye = Eye();
            foreach (var door in BotHinges.All())
            {
                if (door == null || _hingesTried.Contains(door.GetInstanceID())) continue;
                if (Vector3.Distance(eye, door.transform.position) > 2.6f) continue;
                _hingesTried.Add(door.GetInstanceID());          // one try per door per bot
                // A closed door is opened on about 55% of rolls. Open or skipped doors stay marked
                // as tried and are not considered again.
                if (!BotHinges.Closed(door) || UnityEngine.Random.value > 0.55f) continue;  // some doors get left alone
                PhysGrabObject body = door.GetComponent<PhysGrabObject>();
                if (body == null || body.dead || body.playerGrabbing.Count > 0) continue;
                _hinge = door; _hingeBody = body; _hingeStart = Time.time; _hingeHeldAt = -1f; _grabWindup = 0f;
                Current = Task.OpenHinge;
                Note = "opening " + door.name;
                return true;
            }
            return false;
        }

        private void ActOpenHinge(float dt)
        {
            // Eight seconds overall, from the choice to the release.
            if (_hingeBody == null || _hingeBody.dead || Time.time - _hingeStart > 8f) { FinishHinge(); return; }
            Vector3 hp = _hingeBody.centerPoint;
            if (_hingeHeldAt < 0f)
            {
                // Walks until the door's centre is within 2 m of the eye, stopping 1.2 m short.
                if (Vector3.Distance(Eye(), hp) > 2f) { WalkTo(hp, BotConfig.WalkSpeed.Value, dt, 1.2f); return; }
                Stand(dt); LookAt(hp, 0.4f); _grabWindup += dt;
                if (_grabWindup < 0.3f || FacingError(hp) > 30f) return;
                // A failed grab ends the task straight away; the door stays marked as tried.
                if (!BotGrab.Start(Info, _hingeBody, hp)) { FinishHinge(); return; }
                _held = _hingeBody; _heldIsCart = false; _heldStrayTimer = 0f;
                _hingeHeldAt = Time.time;
                Vector3 fromEye = Eye() - hp; fromEye.y = 0f;       // pull it toward us and a little to the side
                // The pull point is 1.1 m toward the bot, 0.4 m to one side and 0.1 m up from the
                // grab point. HoldOverride returns it as the hold point while the door is held, so
                // the grab drags the door that way.
                _hingePullTo = hp + fromEye.normalized * 1.1f + Quaternion.Euler(0f, 90f, 0f) * fromEye.normalized * 0.4f + Vector3.up * 0.1f;
            }
            else
            {
                Stand(dt); LookAt(hp, 0.3f);
                // The door is pulled for 1.1 s, then released.
                if (Time.time - _hingeHeldAt > 1.1f) FinishHinge();
            }
        }

        private void FinishHinge()
        {
            // Only the door body is released; any other held object is kept.
            if (_held != null && _held == _hingeBody) ReleaseHeld();
            _hinge = null; _hingeBody = null; _hingeHeldAt = -1f;
            _nextScan = 0f;                        // look at the inside right away
            Current = Task.Idle; _idleUntil = Time.time + 0.4f;
        }

        // Where the carried object should be this frame when the bot is doing something
        // special with it - returns false when it's just carrying normally.
        private bool HoldOverride(out Vector3 point)
        {
            // Checked in order: arena swing, help carry, door pull, then snag lift. HoldPoint asks
            // it right after the cart case.
            point = default;
            if (Current == Task.Arena && _swinging)
            {
                // Sweeps the weapon ±75° of yaw around the eye, 1.3 m out and 0.2 m below eye
                // height.
                float swing = Mathf.Sin(_swingPhase) * 75f;
                point = Eye() + Quaternion.Euler(0f, _yaw + swing, 0f) * Vector3.forward * 1.3f - Vector3.up * 0.2f;
                return true;
            }
            if (Current == Task.HelpCarry && _held != null)
            {
                // follow the other carrier's hold point
                BotInfo owner = BotHelp.Owner(_held);
                // Applies only when another brain owns the help call for this load.
                if (owner != null && owner.Brain != null && owner.Brain != this)
                {
                    point = owner.Brain.Current == Task.NeedHelp
                        ? _held.centerPoint + Vector3.up * 0.4f          // both hands already on it
                        : owner.Brain.HoldPoint();
                    return true;
                }
            }
            if (Current == Task.OpenHinge && _hingeHeldAt >= 0f) { point = _hingePullTo; return true; }
            // For 1.2 s after a snag the load is held 0.9 m ahead of the eye and 0.35 m above it.
            if (Time.time < _liftUntil) { point = Eye() + Forward() * 0.9f + Vector3.up * 0.35f; return true; }
            return false;
        }

        // ---------------------------------------------------------------- snags & helping

        // When the load keeps lagging behind the hand (caught on a doorframe or wall),
        // lift it up for a moment to clear the obstacle.
        private void Unsnag(float lag, float dt)
        {
            // Lifting would disturb the swing, the door pull and the drop, so those tasks skip it.
            if (Current == Task.Arena || Current == Task.OpenHinge || Current == Task.DropOff) return;
            // a new load starts a fresh pair of retries
            if (_held != _snagObject) { _snagObject = _held; _snagRetries = 0; _snagTimer = 0f; }
            // Lag over 1 m builds the timer; smaller lag drains it twice as fast. After 0.6 s of
            // lag a 1.2 s lift starts, and no new lift can start until that one ends.
            if (lag > 1f) _snagTimer += dt; else _snagTimer = Mathf.Max(0f, _snagTimer - dt * 2f);
            if (_snagTimer > 0.6f && Time.time >= _liftUntil) { _liftUntil = Time.time + 1.2f; _snagTimer = 0f; }
        }

        // Before giving up on a load that won't stay with the bot, let go and grab it
        // again (at most twice per object). Returns true when a re-grab was started.
        private bool TryRegrab()
        {
            // Allowed only in Carry or GetLoot, and at most twice per object.
            if (_snagRetries >= 2 || _held == null || _held.dead) return false;
            if (Current != Task.Carry && Current != Task.GetLoot) return false;
            _snagRetries++;
            PhysGrabObject snagged = _held;
            PlayerAvatar owner = _heldHeadOwner;
            ValuableObject valOfHeld = snagged.GetComponent<ValuableObject>();
            ReleaseHeld();
            // Keeps pointing at this object, so Unsnag does not reset the retry count when the
            // same object is grabbed again.
            _snagObject = snagged;
            // Back to GetLoot with the head owner preserved, so a rescued head still counts as a
            // head after the re-grab.
            SetTarget(snagged, valOfHeld, owner);
            _heldStrayTimer = 0f;
            Plugin.Debug($"{Info.Name} re-grabbing snagged {snagged.name} ({_snagRetries})");
            return true;
        }

        // ---------------------------------------------------------------- steering

        // Navigate with NavMesh: only retargets when the destination moved, there's no
        // path, or the repath interval is up.
        private void WalkTo(Vector3 target, float speed, float dt, float stop = 0.3f)
        {
            if (!Nav.HasPath || Time.time >= _nextRepath || Vector3.Distance(Nav.Destination, target) > 1f)
            {
                _nextRepath = Time.time + 1f;
                // If no path can be planned the bot stands this frame instead of moving on an old
                // path.
                if (!Nav.SetDestination(_pos, target)) { Stand(dt); return; }
            }
            Move(dt, speed, stop);
        }

        // WalkTo with walking speed unless a speed is given.
        private void Approach(Vector3 target, float stop, float dt, float speed = -1f)
        {
            WalkTo(target, speed > 0f ? speed : BotConfig.WalkSpeed.Value, dt, stop);
        }

        private void StepAway(Vector3 from, float dt)
        {
            // Backs straight away using only collision and ground snapping, without a nav path.
            // When exactly on top of the point, it backs away from its own facing.
            Vector3 away = _pos - from;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = -Forward();
            Vector3 delta = away.normalized * BotConfig.WalkSpeed.Value * dt;
            _pos = BotNav.GroundSnap(_pos + BotBody.Collide(Info, _pos, delta, _held, BotConfig.WalkSpeed.Value, out _));
            UpdateLook(dt);
        }

        // A random destination nearby, if one on the mesh can be reached.
        private bool WanderSomewhere()
        {
            // Up to eight tries at a random heading 6–20 m out, snapped within 4 m of the mesh.
            // The first one that plans a path wins.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                Vector3 offset = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                                * Vector3.forward * UnityEngine.Random.Range(6f, 20f);
                if (!BotNav.SampleOnMesh(_pos + offset, 4f, out Vector3 s)) continue;
                if (Nav.SetDestination(_pos, s)) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------- race

        private void Drive(Component vehicle, float dt)
        {
            // Replaces the whole AI while aboard. Position follows the tumble body 0.3 m lower, or
            // the vehicle itself when there is no tumble body.
            Current = Task.Race;
            PlayerTumble tumble = Avatar.tumble;
            _pos = tumble != null ? tumble.transform.position - Vector3.up * 0.3f : vehicle.transform.position;
            _speed = 0f; _crouch = false; _sprint = false;
            // A passenger, or any bot with minigames off, gives no input.
            if (!BotConfig.PlayMinigames.Value || !BotRace.IsDriver(vehicle, Avatar)) { _driveInput = Vector3.zero; return; }

            // Drives when the race is in its active state, or when no race is running at all.
            bool driving = BotRace.State() == "RaceActive" || !BotRace.Active;
            // Without a race target the bot aims 10 m ahead of the vehicle.
            if (!BotRace.NextTarget(vehicle, _pos, out Vector3 aim)) aim = _pos + vehicle.transform.forward * 10f;
            Vector3 toAim = aim - Eye();
            float want = Mathf.Atan2(toAim.x, toAim.z) * Mathf.Rad2Deg;
            // The camera turns toward the target at 220° a second and pitches down 8°; the
            // vehicle's heading is steered separately below.
            _yaw = Mathf.MoveTowardsAngle(_yaw, want, 220f * dt);
            _pitch = Mathf.MoveTowards(_pitch, 8f, 60f * dt);

            if (!driving) { _driveInput = Vector3.zero; return; }
            // The winner brakes with -0.4 reverse while the vehicle moves faster than 1 m/s, then
            // idles, and is crowned once.
            if (Refl.Get<PlayerAvatar>(BotRace.Instance(), "winnerPlayer") == Avatar) { _driveInput = BotRace.Speed(vehicle) > 1f ? new Vector3(0f, 0f, -0.4f) : Vector3.zero; if (!_crowned) Crowned(); return; }

            if (!_raceGreeted) { _raceGreeted = true; BotSpeech.Say(Info, BotLines.Pick(BotLines.RaceStart), true); Express(BotMood.Happy, 3f); }
            float speed = BotRace.Speed(vehicle);
            if (speed < 0.8f) { if (_slowSince < 0f) _slowSince = Time.time; } else _slowSince = -1f;
            // Under 0.8 m/s for more than 2 s triggers 1.1 s of full reverse, then the slow timer
            // starts over.
            if (_slowSince > 0f && Time.time - _slowSince > 2f) { _reverseUntil = Time.time + 1.1f; _slowSince = -1f; }

            // The steering error is measured from the vehicle's heading, not the bot's yaw.
            float steer = Mathf.DeltaAngle(vehicle.transform.eulerAngles.y, want);
            if (Time.time < _reverseUntil) _driveInput = new Vector3(0f, 0f, -1f);
            else
            {
                // Throttle drops to 0.6 past 70° of error, and turning is full lock only past 45°.
                // At 30° off the input is (0,0,1); at 80° it is (±1,0,0.6).
                float throttle = Mathf.Abs(steer) > 70f ? 0.6f : 1f;
                float turn = Mathf.Abs(steer) > 45f ? Mathf.Sign(steer) : 0f;
                _driveInput = new Vector3(turn, 0f, throttle);
            }
            // About 1% of frames roll for a race line, with at least 15 s between lines.
            if (Time.time >= _nextRaceLine && UnityEngine.Random.value < 0.01f) { _nextRaceLine = Time.time + 15f; BotSpeech.Say(Info, BotLines.Pick(BotLines.RaceChatter), false); }
        }

        // ---------------------------------------------------------------- squad

        // the map point this bot is exploring toward, or a far-away placeholder
        internal Vector3 ExploreTarget =>
            Current == Task.Explore ? _exploreTarget : new Vector3(9999f, 9999f, 9999f);

        // pick a fresh exploration target right away
        internal void OnSplit()
        {
            // Only exploring or idle bots re-pick; anything busy keeps its task.
            if (Current == Task.Explore || Current == Task.Idle)
            {
                Nav.Clear();
                _nextPick = 0f;
                StartExplore();
            }
        }

        /// <summary>
        /// Returns the live set itself, so it reflects later sightings.
        /// </summary>
        internal IEnumerable<ValuableObject> SeenLoot => _seen;

        // ----- giving up ------

        internal bool Stubborn
        {
            get
            {
                // Rolled once on first read: about one bot in five is stubborn, and stays so for
                // the life of this brain.
                if (!_stubbornRolled) { _stubbornRolled = true; _stubborn = UnityEngine.Random.value < 0.2f; }
                return _stubborn;
            }
        }

        internal void OnGiveUpChanged(bool gaveUp)
        {
            // Nothing happens when the state is unchanged, so repeated notifications are harmless.
            if (_gaveUp == gaveUp) return;
            _gaveUp = gaveUp;
            if (gaveUp)
            {
                Express(BotMood.Sad, 4f);
                if (_held && !_heldHeadOwner) ReleaseHeld();   // a dead player's head is still worth bringing in
                BotCart.Unclaim(Info);
                ClearTargets();
                Nav.Clear(); _route = null;
                // A fleeing or hiding bot keeps running. GiveUpThink sends it to the truck once
                // that ends.
                if (Current != Task.Flee && Current != Task.Hide) Current = Task.GoTruck;
            }
            else if (Current == Task.GoTruck || Current == Task.AtTruck)
            {
                // Only bots sent to the truck by giving up come back to looting; anything else
                // keeps its task.
                Current = Task.Idle;
                _idleUntil = Time.time + 1f;
            }
        }

        private bool GiveUpThink()
        {
            // Applies only in Loot mode. Returning true stops the rest of Think's loot logic for
            // this tick.
            if (!_gaveUp || Mode != BotMode.Loot) return false;
            if (_held && _heldHeadOwner == null && Current != Task.Troll) ReleaseHeld();
            if (Current == Task.Troll || Current == Task.GoTruck || Current == Task.AtTruck) return true;
            // A carried head returns false so the normal carry logic delivers it first; the truck
            // comes after.
            if (_held && _heldHeadOwner != null) return false;
            Current = Task.GoTruck;
            Nav.Clear(); _route = null;
            return true;
        }

        internal void RunForTruck()
        {
            // A direct order: unlike giving up, the load is dropped even if it is a head.
            if (_held) ReleaseHeld();
            BotCart.Unclaim(Info);
            ClearTargets();
            Nav.Clear(); _route = null;
            Mode = BotMode.Truck;
            Current = Task.GoTruck;
        }

        // ---------------------------------------------------------------- extraction memory

        // another bot spotted an extraction - remember it too
        internal void LearnExtraction(ExtractionPoint e) { if (e) _knownExtractions.Add(e); }

        private void CalloutNeedExtraction()
        {
            // At most once a minute.
            if (Time.time < _nextNeedExtractionCallout) return;
            _nextNeedExtractionCallout = Time.time + 60f;
            BotSpeech.Say(Info, BotLines.Pick(BotLines.NeedExtraction), false);
        }

        // ---------------------------------------------------------------- help carrying

        private void StartNeedHelp()
        {
            // The help request is keyed on the held object, so BotHelp.Owner(_held) later names
            // this bot to helpers.
            Current = Task.NeedHelp;
            _needHelpStart = Time.time;
            _nextHelpCall = 0f;   // call for help right away
            BotHelp.Ask(_held, Info);
            Express(BotMood.Sad, 2f);
            Note = "needs help with " + (_held ? _held.name : "something heavy");
        }

        // Stand still holding the object where it was picked up, calling for help
        private void ActNeedHelp(float dt)
        {
            Stand(dt);
            // If the grip is lost the help call is withdrawn and the bot goes idle; _held is
            // cleared directly, without a release.
            if (_held == null || !BotGrab.IsHolding(Info, _held))
            {
                BotHelp.DoneBy(Info);
                _held = null;
                Current = Task.Idle;
                return;
            }
            LookAt(_held.centerPoint + Vector3.up * 0.3f, 0.5f);
            // A second grabber on the same object means a helper has arrived. Carrying resumes
            // with a fresh drop target.
            if (_held.playerGrabbing.Count >= 2)   // a helper is holding alongside
            {
                BotSpeech.Say(Info, BotLines.Pick(BotLines.HelpThanks), false);
                PickDropTarget();
                Current = Task.Carry;
                return;
            }
            if (Time.time >= _nextHelpCall)
            {
                // Calls out every 15 s while waiting, the first call immediately.
                _nextHelpCall = Time.time + 15f;
                BotSpeech.Say(Info, BotLines.Pick(BotLines.AskHelp), true);
            }
            if (Time.time - _needHelpStart > 35f)     // nobody came - drop it and leave it alone for a while
            {
                // The load is blacklisted for 120 s after release, so the bot does not grab it
                // straight back.
                PhysGrabObject wasHeld = _held;
                BotHelp.DoneBy(Info);
                ReleaseHeld();
                Blacklist(wasHeld, 120f);
                BotSpeech.Say(Info, BotLines.Pick(BotLines.HelpGiveUp), false);
                Current = Task.Idle;
            }
        }

        // Go and lend a hand with a nearby heavy object someone asked help for, unless a
        // monster is near it.
        private bool TryRespondToHelp()
        {
            // Only with empty hands and help asking enabled. The request must be within 30 m.
            if (!BotConfig.AskForHelp.Value || _held) return false;
            PhysGrabObject heavyItem = BotHelp.Nearby(Info, _pos, 30f);
            if (heavyItem == null) return false;
            if (BotSenses.AnyEnemyWithin(heavyItem.transform.position, 8f)) return false;
            // Lets ActGetLoot grab the object even though its owner is already holding it.
            _helping = true;
            SetTarget(heavyItem, heavyItem.GetComponent<ValuableObject>(), null);
            BotInfo helpee = BotHelp.Owner(heavyItem);
            BotSpeech.Say(Info, helpee != null
                ? string.Format(BotLines.Pick(BotLines.HelpComing), helpee.Name)
                : "Coming to help!", false);
            return true;
        }

        private void StartHelpCarry()
        {
            Current = Task.HelpCarry;
            // The helper stays until the owner lets go; ActHelpCarry checks that every frame.
            Note = "helping carry " + (_held ? _held.name : "");
        }

        // Stand beside the object, to the side of the other carrier's facing
        private void ActHelpCarry(float dt)
        {
            BotInfo owner = _held ? BotHelp.Owner(_held) : null;
            // Stays only while this bot still holds the load and its owner is alive and either
            // holds the same object or is still calling for help.
            bool still = _held && owner != null && owner.Alive && owner.Brain != null && BotGrab.IsHolding(Info, _held)
                         && (owner.Brain._held == _held || owner.Brain.Current == Task.NeedHelp);
            if (!still)
            {
                if (_held) ReleaseHeld();
                _helping = false;
                Current = Task.Idle; _idleUntil = Time.time + 0.5f;
                return;
            }
            Vector3 hp = _held.centerPoint;
            Vector3 fwd = owner.Avatar.transform.forward; fwd.y = 0f;
            // Cross(up, forward) is the owner's right, so the helper stands 1.3 m to the owner's
            // right of the load. If the owner's facing is flat zero, the bot's own forward is used
            // instead.
            Vector3 side = Vector3.Cross(Vector3.up, fwd.sqrMagnitude > 0.01f ? fwd.normalized : Forward());
            Vector3 post = hp + side * 1.3f;
            if (FlatDistance(_pos, post) > 0.6f) WalkTo(post, BotConfig.CarrySpeed.Value, dt);
            else Stand(dt);
            LookAt(hp, 0.3f);
        }

        // ---------------------------------------------------------------- healing

        internal bool IsHealing => Current == Task.Heal;

        // Look for a wounded player nearby (or take the one asked for) and go heal them.
        private bool TryStartHeal(PlayerAvatar forced = null)
        {
            // Needs healing enabled and a health component on this bot.
            if (!BotConfig.HealTeammates.Value || !Avatar.playerHealth) return false;
            if (forced == null && Time.time < _nextHealLook) return false;   // only for the self-appointed walk
            _nextHealLook = Time.time + 2f;
            if (Avatar.playerHealth.health < 45) return false;       // a bot already hurt doesn't play field medic for someone else
            PlayerAvatar healee = forced;
            if (healee == null && GameDirector.instance)
            {
                float best = float.MaxValue;
                foreach (PlayerAvatar b in GameDirector.instance.PlayerList)
                {
                    // When searching on its own, the bot only looks at players wounded by the
                    // threshold 30.
                    if (b == null || b == Avatar || !BotHeal.Wounded(b, 30)) continue;
                    float d = Vector3.Distance(_pos, b.transform.position);
                    // Skips players more than 20 m away and any with an enemy within 10 m.
                    if (d > 20f || BotSenses.AnyEnemyWithin(b.transform.position, 10f)) continue;
                    // At 10 m and 40 health a player scores 18; at 15 m and 10 health, 17, so the
                    // worse-off player is picked.
                    float score = d + b.playerHealth.health * 0.2f;   // closer, and worse off, comes first
                    if (score < best) { best = score; healee = b; }
                }
            }
            // The final check uses the looser threshold of 10, so a player named by a command can
            // still be healed. Claim keeps two bots from taking the same patient.
            if (healee == null || !BotHeal.Wounded(healee, 10) || BotHeal.Handle(healee) == null || !BotHeal.Claim(healee, Info)) return false;
            if (_held) ReleaseHeld();
            _healTarget = healee;
            _healGrab = null; _manualHeal = false;
            Current = Task.Heal; Nav.Clear(); _route = null;
            Note = "healing " + healee.playerName;
            BotSpeech.Say(Info, string.Format(BotLines.Pick(BotLines.Healing), healee.playerName), false);
            return true;
        }

        // a command from a player
        internal void CommandHeal(PlayerAvatar who)
        {
            // Refuses out loud: too hurt when below 45 health, otherwise the patient is judged not
            // wounded, claimed, or without a handle.
            if (!TryStartHeal(who))
                BotSpeech.Say(Info, Avatar.playerHealth != null && Avatar.playerHealth.health < 45
                    ? "I'm too hurt myself, sorry." : "You look fine to me.", true);
        }

        // Walk up to the wounded player and hold their health handle until they're full;
        // if that doesn't heal them, hand over own health ten points at a time.
        private void ActHeal(float dt)
        {
            PlayerAvatar w = _healTarget;
            PlayerHealth myHP = Avatar.playerHealth;
            // Stops when the patient is full, gone or dead, when the bot is down to 25 health or
            // less, or when any enemy is within 8 m of the bot.
            if (w == null || w.isDisabled || w.deadSet || w.playerHealth == null || w.playerHealth.health >= w.playerHealth.maxHealth || myHP == null || myHP.health <= 25
                || BotSenses.AnyEnemyWithin(_pos, 8f))
            {
                if (w != null && w.playerHealth != null && w.playerHealth.health >= w.playerHealth.maxHealth) BotSpeech.Say(Info, BotLines.Pick(BotLines.HealDone), false);
                StopHealing();
                return;
            }
            StaticGrabObject pack = BotHeal.Handle(w);
            // Without a handle the bot aims 1 m above the patient's feet.
            Vector3 packPos = pack != null ? pack.transform.position : w.transform.position + Vector3.up * 1f;
            // Once healing by hand (the grab failed or didn't heal), the bot only walks back in reach.
            if (_healGrab == null && (!_manualHeal || Vector3.Distance(Eye(), packPos) > 1.9f))
            {
                // Walks to the patient, stopping 1.3 m short, until the handle is within 1.9 m of
                // the eye.
                if (Vector3.Distance(Eye(), packPos) > 1.9f) { WalkTo(w.transform.position, BotConfig.WalkSpeed.Value, dt, 1.3f); return; }
                Stand(dt); LookAt(packPos, 0.4f);
                if (FacingError(packPos) > 25f || pack == null) return;
                // A failed grab switches to healing by hand. Once manual, this branch runs again
                // only to walk back into reach.
                if (BotGrab.StartStatic(Info, pack, packPos)) { _healGrab = pack; _healGrabbedAt = Time.time; _healTargetHealthAtGrab = w.playerHealth.health; }
                else _manualHeal = true;
            }
            else
            {
                Stand(dt); LookAt(packPos, 0.3f);
                // If 2.5 s of holding the handle has not raised the patient's health, the bot
                // switches to healing by hand.
                if (!_manualHeal && Time.time - _healGrabbedAt > 2.5f && w.playerHealth.health <= _healTargetHealthAtGrab) _manualHeal = true;
                // Gives 10 health a second while the bot has more than 10. Starting from 60 it
                // gives four times, until the 25-health stop above ends it at 20.
                if (_manualHeal && Time.time >= _nextManualHeal && myHP.health > 10)
                {
                    _nextManualHeal = Time.time + 1f;
                    w.playerHealth.HealOther(10, true);
                    BotHealth.SetHealth(Info, myHP.health - 10, true);
                }
                // The handle is let go if it ends up more than 2.6 m from the eye.
                if (Vector3.Distance(Eye(), packPos) > 2.6f) { ReleaseHealGrab(); }   // fell away - next frame's branch walks back and re-grabs
            }
        }

        private void StopHealing()
        {
            ReleaseHealGrab();
            // Frees the claim so another bot can heal this player.
            BotHeal.Release(Info);
            _healTarget = null;
            Current = SemiFunc.RunIsLevel() ? Task.Idle : Task.Hold;
            _idleUntil = Time.time + 0.5f;
        }

        private void ReleaseHealGrab()
        {
            if (_healGrab) BotGrab.ReleaseStatic(Info, _healGrab);
            _healGrab = null;
        }

        // ---------------------------------------------------------------- stamina

        // Sprinting drains a stamina pool sized like a player's; once it's empty the bot
        // drops to walking pace.
        private float StaminaLimit(float speed, float dt)
        {
            // With stamina off, any requested speed passes through unchanged.
            if (!BotConfig.Stamina.Value) return speed;
            // Sized on first use: 40 plus 10 for each stamina upgrade stored for this SteamId. Any
            // lookup error leaves the upgrade count at 0.
            if (_energy < 0f)
            {
                int upgrade = 0;
                try { if (StatsManager.instance != null && Info.SteamId != null && StatsManager.instance.playerUpgradeStamina.TryGetValue(Info.SteamId, out int u)) upgrade = u; } catch (Exception) { }
                _energyMax = 40f + upgrade * 10f;
                _energy = _energyMax;
            }
            // Sprinting means asking for more than walking speed plus 0.05.
            bool sprintingThisFrame = speed > BotConfig.WalkSpeed.Value + 0.05f;
            if (sprintingThisFrame && _energy > 0f)
            {
                // Drains EnergySprintDrain per second, read from the PlayerController with 1 as
                // the fallback. At that rate a 40-point pool lasts 40 s.
                float drain = Refl.Get<float>(PlayerController.instance, "EnergySprintDrain", 1f);
                _energy = Mathf.Max(0f, _energy - drain * dt);
                // Recharge waits 1 s after the last sprinting frame.
                _sprintRest = 1f;
                return speed;
            }
            // With the pool empty, a sprint request drops to walking pace and the sprint flag goes
            // off.
            if (sprintingThisFrame) { _sprint = false; speed = BotConfig.WalkSpeed.Value; }
            return speed;
        }

        private void RechargeStamina(float dt)
        {
            if (_energy < 0f || _energy >= _energyMax) return;   // not yet initialised, or full
            if (_sprintRest > 0f) { _sprintRest -= dt; return; }
            // Recharges at sprintRechargeAmount per second, 2 as the fallback, and five times
            // faster in the arena.
            float rate = Refl.Get<float>(PlayerController.instance, "sprintRechargeAmount", 2f);
            if (GameShim.RunIs("RunIsArena")) rate *= 5f;   // faster in the arena
            _energy = Mathf.Min(_energyMax, _energy + rate * dt);
        }

        /// <summary>
        /// Reports a full pool before stamina has been sized.
        /// </summary>
        internal float Energy => _energy < 0f ? _energyMax : _energy;

        /// <summary>
        /// A shared static buffer of 8 hits; extra hits beyond 8 are ignored.
        /// </summary>
        private static readonly RaycastHit[] FloorHits = new RaycastHit[8];

        // Arena only: with no floor under it the bot falls, and dies after four seconds of
        // falling. The bot's own colliders don't count as floor.
        private bool ArenaFall(float dt)
        {
            // Used only in the arena. Elsewhere movement snaps to the mesh instead.
            if (!GameShim.RunIs("RunIsArena")) return false;
            Transform own = Avatar.transform.root;
            // Casts from 0.5 m above the feet straight down for 60 m and takes the highest hit
            // that is not part of this bot's own body.
            int n = Physics.RaycastNonAlloc(_pos + Vector3.up * 0.5f, Vector3.down, FloorHits, 60f,
                BotBody.Mask(), QueryTriggerInteraction.Ignore);
            float floor = float.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                Collider c = FloorHits[i].collider;
                if (c == null || c.transform.IsChildOf(own)) continue;
                if (FloorHits[i].point.y > floor) floor = FloorHits[i].point.y;
            }
            // A floor up to 0.25 m below the feet, or any floor higher than that, counts as
            // standing: the bot snaps to it and the fall resets.
            if (floor > _pos.y - 0.25f) { _pos.y = floor; _fallSpeed = 0f; _fallTime = 0f; return false; }
            // Falls with 20 m/s² of acceleration, capped at 30 m/s, so after 1 s the bot falls at
            // 20 m/s. With no floor at all it keeps dropping.
            _fallSpeed = Mathf.Min(_fallSpeed + 20f * dt, 30f);
            _fallTime += dt;
            _pos.y = Mathf.Max(floor, _pos.y - _fallSpeed * dt);
            _speed = 0f;
            // Four seconds of falling kills the bot; the fall keeps running until Tick sees it
            // dead.
            if (_fallTime > 4f) BotHealth.Kill(Info);
            return true;
        }

        // ---------------------------------------------------------------- lifecycle

        private PlayerAvatar Avatar => Info.Avatar;

        internal void Init(BotInfo info)
        {
            // Must run before the first Tick.
            Info = info;
            Mode = BotConfig.DefaultMode.Value;
            // A zero spawn position means none was given, so the avatar's current position is
            // used.
            _pos = info.SpawnPosition != Vector3.zero ? info.SpawnPosition : Avatar.transform.position;
            _yaw = info.SpawnRotation.eulerAngles.y;
            _idleUntil = Time.time + UnityEngine.Random.Range(1.5f, 3.5f);
            NextChatTime = Time.time + 1f;
            _initialised = true;
            if (Mode == BotMode.Follow && PlayerAvatar.instance) _followTarget = PlayerAvatar.instance;
            _holdPosition = _pos;
            // The start area goes on the map so exploring and routing have a first known point.
            Map.LearnStart(_pos);
            // Greeted is static, so each SteamId (or name when there is none) greets once for as
            // long as the set lives, across respawns. The greeting comes 5.5–7.5 s later.
            if (Greeted.Add(info.SteamId ?? info.Name)) Invoke(nameof(Greeting), UnityEngine.Random.Range(5.5f, 7.5f));
        }

        private static readonly HashSet<string> Greeted = new HashSet<string>();

        private void Greeting()
        {
            BotSpeech.Say(Info, BotLines.Pick(BotLines.Greeting), false);
            Express(BotMood.Happy, 2f);
            // Pushes back idle chatter and found-callouts so they don't follow the greeting too
            // closely.
            _nextChatter = Time.time + UnityEngine.Random.Range(60f, 120f);
            _nextFoundCallout = Time.time + 8f;
        }

        internal void OnTeleported(Vector3 position)
        {
            // Old paths and velocity describe where the bot was before the jump, so they are
            // dropped.
            _pos = position;
            Nav.Clear(); _route = null;
            _velocity = Vector3.zero;
        }

        // Something hurt this bot: cry out, make a face, and run from the enemy that did it
        internal void OnHurt(int damage, int enemyIndex)
        {
            // Hits of 10 or more make it cry out; 40 or more uses the worse lines and the pain
            // face.
            if (damage >= 10) BotSpeech.Say(Info, BotLines.Pick(damage >= 40 ? BotLines.HurtBad : BotLines.Hurt), true);
            Express(damage >= 40 ? BotMood.Pain : BotMood.Angry, 2.5f);
            if (!BotConfig.FleeEnemies.Value) return;
            // A negative index means no known attacker, so there is nothing to run from.
            Enemy enemy = enemyIndex >= 0 ? SemiFunc.EnemyGetFromIndex(enemyIndex) : null;
            if (enemy != null)
            {
                Transform c = enemy.CenterTransform ? enemy.CenterTransform : enemy.transform;
                StartFlee(c.position, EnemyName(enemy), false);
            }
        }

        internal void OnDied()
        {
            // Withdraws every claim and grab this bot holds so other bots are not left waiting on
            // it.
            BotHelp.DoneBy(Info);
            BotHeal.Release(Info);
            ReleaseScreen();
            ReleaseHealGrab();
            ReleaseHeld();
            BotCart.Unclaim(Info);
            ClearTargets();
            Nav.Clear(); _route = null;
            Current = Task.Idle;
            Note = "dead";
        }

        internal void OnRevived()
        {
            // Takes up from wherever the avatar was revived.
            if (Avatar) _pos = Avatar.transform.position;
            Nav.Clear(); _route = null;
            Current = Task.Idle;
            _idleUntil = Time.time + 1.5f;
            BotSpeech.Say(Info, "I'm back! Thanks!", true);
        }

        // Something hit this bot (enemy, explosion, the figurine): strong hits make it
        // fall over for a few seconds; weaker ones just get a shuffle pushed in
        internal void OnKnocked(Vector3 direction, float strength)
        {
            // Ignored while dead or already tumbling.
            if (!Info.Alive || _tumbling) return;
            // A hit of 7 or more, with the 2 s post-tumble guard over, asks for a tumble. A
            // strength of 10 pushes with min(7, 12) plus 2 m/s upward.
            if (strength >= 7f && Avatar.tumble != null && Time.time >= _nextTumbleAllowed)
            {
                if (BotTumble.Request(Avatar.tumble, true))
                {
                    BotTumble.Force(Avatar.tumble, direction * Mathf.Min(strength * 0.7f, 12f) + Vector3.up * 2f);
                    if (UnityEngine.Random.value < 0.6f) BotSpeech.Say(Info, BotLines.Pick(BotLines.Knocked), true);
                    Express(BotMood.Angry, 2.5f);
                    return;
                }
            }
            // A weaker hit, or a refused tumble, adds min(0.35 × strength, 3) m of shove: strength
            // 8 adds 2.8 m.
            _knock += direction * Mathf.Min(strength * 0.35f, 3f);
        }

        // for BotRegistry's stuck-object recovery - does this bot own that rigidbody?
        internal bool IsOwnObject(Rigidbody rb) => rb && _held && _held.rb == rb;

        internal void Shutdown()
        {
            // Lets go of everything before disabling, so nothing stays grabbed by a bot that no
            // longer ticks.
            ReleaseHeld();
            ReleaseScreen();
            BotCart.Unclaim(Info);
            enabled = false;
        }

        internal void CommandFollow(PlayerAvatar who)
        {
            // The load and cart are dropped now; Think switches the task to Follow on its next
            // run.
            Mode = BotMode.Follow;
            _followTarget = who;
            ReleaseHeld(); BotCart.Unclaim(Info);
            ClearTargets();
            BotSpeech.Say(Info, "On you, " + who.playerName + ".", true);
        }

        internal void CommandCome(PlayerAvatar who)
        {
            // Come is Stay with the hold spot set to the player's position.
            Mode = BotMode.Stay;
            _holdPosition = who.transform.position;
            ClearTargets();
            BotSpeech.Say(Info, "Coming!", true);
        }

        internal void CommandStay()
        {
            Mode = BotMode.Stay;
            _holdPosition = _pos;
            ClearTargets();
            BotSpeech.Say(Info, "Holding here.", true);
        }

        internal void CommandLoot()
        {
            // When the squad has given up, an order to loot counts as one more try.
            if (BotMorale.GaveUp)
            {
                BotMorale.Ordered();
                BotSpeech.Say(Info, BotLines.Pick(BotLines.OneMoreTry), true);
                Mode = BotMode.Loot; Current = Task.Idle;
                return;
            }
            Mode = BotMode.Loot;
            Current = Task.Idle;
            BotSpeech.Say(Info, "Going looting.", true);
        }

        internal void CommandTruck()
        {
            // Only Mode changes here; Think turns it into GoTruck on its next run.
            Mode = BotMode.Truck;
            ReleaseHeld(); BotCart.Unclaim(Info);
            ClearTargets();
            BotSpeech.Say(Info, "Heading to the truck.", true);
        }

        internal void CommandDrop()
        {
            bool had = _held != null;
            ReleaseHeld();
            BotSpeech.Say(Info, had ? "Dropped it." : "I'm not holding anything.", true);
        }

        internal void CommandStatus()
        {
            // Speaks haul progress when a round is running, then what the bot is doing, then its
            // health.
            string haul = "";
            RoundDirector director = RoundDirector.instance;
            if (director != null) haul = "Haul " + BotLines.Words(director.currentHaul) + " of " + BotLines.Words(director.haulGoal) + ". ";
            string what = _heldIsCart ? "Pushing the cart." : _held ? "Carrying loot." : Current == Task.Flee ? "Running from a monster!" : "Doing " + Current.ToString().ToLowerInvariant() + ".";
            int health = Avatar != null && Avatar.playerHealth != null ? Avatar.playerHealth.health : 0;
            BotSpeech.Say(Info, haul + what + " Health " + BotLines.Words(health) + ".", true);
        }

        // ---------------------------------------------------------------- per-frame

        private void Update()
        {
            // Times the tick so SlowFrames can report frames that ran long.
            float slowStart = Time.realtimeSinceStartup;
            try { Tick(); SlowFrames.Check(slowStart, (Info?.Name + " (" + Current + ")")); }
            catch (Exception e)
            {
                // Only the first five errors are logged, but every failure resets the bot to Idle
                // with paths cleared and a 1 s pause, so one bad frame does not stop the brain.
                if (_errors++ < 5) Plugin.Log.LogError($"{Info?.Name} brain error: {e}");
                Current = Task.Idle; Nav.Clear(); _route = null; _idleUntil = Time.time + 1f;
            }
        }

        private void Tick()
        {
            // Does nothing until Init runs, or while the avatar is missing.
            if (!_initialised || Info == null || !Avatar) return;
            // Any other client disables this component for good; only the master client or
            // singleplayer runs bot AI.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { enabled = false; return; }
            // A dead bot lets go of everything every frame and publishes nothing.
            if (!Info.Alive) { if (_held) ReleaseHeld(); ReleaseScreen(); BotCart.Unclaim(Info); return; }

            // Capped at 0.1 s so a hitch cannot move the bot more than one tenth of a second's
            // worth.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            // True only in the game director's Main state. Think, Scan and Act run only then, and
            // the bot stands still otherwise.
            bool level = GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main;

            var veh = BotRace.VehicleOf(Avatar);
            // Driving replaces all normal AI and movement.
            if (veh != null) { Drive(veh, dt); Publish(); return; }   // aboard a vehicle: own driving, no normal AI/movement
            _driveInput = Vector3.zero;

            // The avatar's tumble flag, or our own latch, hands control to HandleTumble until the
            // bot is back up.
            if (Avatar.isTumbling || _tumbling)
            {
                HandleTumble(dt);
                Publish();
                return;
            }
            RechargeStamina(dt);
            // An arena fall skips thinking and acting for the frame.
            if (ArenaFall(dt)) { Publish(); return; }

            // Think runs five times a second and Scan two and a half times; Act runs every frame.
            if (level && Time.time >= _nextThink) { _nextThink = Time.time + 0.2f; Think(); }
            if (level && Time.time >= _nextScan) { _nextScan = Time.time + 0.4f; Scan(); }

            Vector3 before = _pos;
            if (level) Act(dt);
            else Stand(dt);

            // Runs after Act so pushes apply to the position the task chose this frame.
            PersonalSpace(dt);
            // The smoothed velocity comes from the actual displacement, pushes included, not from
            // the requested speed.
            Vector3 moved = (_pos - before) / Mathf.Max(dt, 0.0001f);
            _velocity = Vector3.Lerp(_velocity, moved, 0.35f);

            Publish();
        }

        // ================================================================ judgement

        private void Think()
        {
            // Outside a level, only the off-level logic runs.
            if (!SemiFunc.RunIsLevel())
            {
                OffLevelThink();
                return;
            }
            // ---- fleeing takes over from anything ----
            if (BotConfig.FleeEnemies.Value && Current != Task.UseScreen && BotSenses.NearestThreat(Avatar, Eye(), _yaw, out var threat))
            {
                // Kept for PickFleeDestination's repeated re-picks while fleeing.
                _threatPos = threat.Position;
                // Flees when the threat targets this bot, is within 5 m, hiding is disabled, or
                // the bot is already fleeing; otherwise it hides.
                bool dangerClose = threat.TargetingMe || threat.Distance < 5f || !BotConfig.HideFromMonsters.Value || Current == Task.Flee;
                if (dangerClose)
                {
                    if (Current != Task.Flee) StartFlee(threat.Position, EnemyName(threat.Enemy), true);
                    else _fleeUntil = Time.time + 2.5f;   // still there - keep running
                    // The scared face is refreshed on every think while the danger lasts.
                    Express(BotMood.Scared, 3f);
                }
                else
                {
                    if (Current != Task.Hide) StartHide(threat.Position, EnemyName(threat.Enemy), true);
                    else _hideLastSeen = Time.time;
                }
            }
            else if (BotConfig.HideFromMonsters.Value && Current != Task.Hide && Current != Task.Flee && Current != Task.UseScreen
                     && (Current == Task.Explore || Current == Task.Idle || Current == Task.GetLoot)
                     && BotSenses.NearestEnemy(_pos, 9f, out var eye))
            {
                StartHide(eye, null, false);   // an enemy close by, even if it hasn't seen us
            }
            else
            {
                if (Current == Task.Hide)
                {
                    // While hiding, nothing else is decided until HideDone allows it.
                    if (!HideDone()) return;
                    Current = Task.Idle; _idleUntil = Time.time + UnityEngine.Random.Range(1f, 2f);
                    BotSpeech.Say(Info, BotLines.Pick(BotLines.LostIt), false);
                }
                if (Current == Task.Flee)
                {
                    if (Time.time < _fleeUntil) return;   // keep running - re-evaluated soon
                    Current = Task.Idle;
                    _idleUntil = Time.time + UnityEngine.Random.Range(2f, 4f);
                    // The bot crouches while idle until this time runs out.
                    _hideUntil = _idleUntil;              // and keep low for a while
                    BotSpeech.Say(Info, BotLines.Pick(BotLines.LostIt), false);
                }
                // Teammate deaths are checked before anything can return early.
                WatchTeammates();
                // Giving up can end the think here, before chatter and loot choices.
                if (GiveUpThink()) return;
                if (Current == Task.Explore && Time.time >= _nextChatter)
                {
                    _nextChatter = Time.time + UnityEngine.Random.Range(70f, 150f);
                    BotSpeech.Say(Info, BotLines.Pick(BotLines.Chatter), false);
                }
                if (Current == Task.Carry && _heldHeadOwner == null && Time.time >= _nextHaulCallout)
                {
                    _nextHaulCallout = Time.time + UnityEngine.Random.Range(40f, 80f);
                    if (UnityEngine.Random.value < 0.5f) BotSpeech.Say(Info, BotLines.Pick(BotLines.Hauling), false);
                }

                // ---- all extractions done - head for the truck ----
                if (BotSenses.AllExtractionsDone() && Mode == BotMode.Loot)
                {
                    // Once every extraction is done, loot in hand no longer matters, so it is
                    // dropped.
                    if (_held) ReleaseHeld();
                    BotCart.Unclaim(Info);
                    if (Current != Task.GoTruck && Current != Task.AtTruck && Current != Task.UseScreen)
                    {
                        ClearTargets();
                        Current = Task.GoTruck; Nav.Clear(); _route = null;
                        BotSpeech.Say(Info, BotLines.Pick(BotLines.AllDone), true);
                    }
                    // Returns even when already at the truck, so LootThink never runs after all
                    // extractions are done.
                    return;
                }

                switch (Mode)
                {
                    case BotMode.Follow:
                        if (_followTarget == null || _followTarget.isDisabled)
                        {
                            // A lost follow target is replaced by the nearest human anywhere. With
                            // no human left, the bot goes back to looting.
                            _followTarget = BotSenses.NearestHuman(_pos, 999f);
                            if (_followTarget == null) { Mode = BotMode.Loot; return; }
                        }
                        if (_held) ReleaseHeld();
                        Current = Task.Follow;
                        break;
                    case BotMode.Stay:
                        if (_held) ReleaseHeld();
                        Current = Task.Hold;
                        break;
                    case BotMode.Truck:
                        if (Current != Task.GoTruck && Current != Task.AtTruck)
                        {
                            Current = Task.GoTruck; Nav.Clear(); _route = null;
                        }
                        break;
                    default:
                        LootThink();
                        break;
                }
            }
        }

        // what to pick up, then what to do with what's at hand
        private void LootThink()
        {
            // Tasks that run their own course are not interrupted by loot decisions.
            if (Current == Task.Troll || Current == Task.OpenHinge || Current == Task.UseUpgrade || Current == Task.NeedHelp || Current == Task.HelpCarry || Current == Task.Heal) return;  // busy with its own thing right now
            // ---- holding something ----
            if (_held && _heldIsCart)
            {
                // holding cart - just make sure we're still holding it
                if (!BotGrab.IsHolding(Info, _held)) { _held = null; _heldIsCart = false; Current = Task.GetCart; }
                else CartThink();
                // While pushing the cart, CartThink makes the decisions.
                return;
            }
            if (_held)
            {
                // A grip lost without this bot letting go sends it back to Idle; _held is cleared
                // without a release.
                if (!BotGrab.IsHolding(Info, _held))
                {
                    Plugin.Debug(Info.Name + " lost its grip.");
                    _held = null; _heldHeadOwner = null; Current = Task.Idle; return;
                }
                if (Current == Task.DropOff) return;   // already in the drop routine
                // Runs on every think while carrying, so the destination can switch to a closer
                // cart or a newly learnt extraction.
                PickDropTarget();
                Current = Task.Carry;
                return;
            }

            // free hands
            if (Current == Task.GetCart || Current == Task.CartWait ||
                Current == Task.UseScreen || Current == Task.UseUpgrade || Current == Task.Troll ||
                Current == Task.OpenHinge) return;
            // A pending purchase within 25 m comes first, unless the bot is already heading for
            // loot.
            if (Current != Task.GetLoot && TryStartUseUpgrade(25f)) return;
            if (Current == Task.GetLoot && _target != null && !_target.dead && (_helping || !Blacklisted(_target))) return;  // keep going
            // Idle and Explore keep their timers; only past them does the bot pick afresh.
            if (Current == Task.Idle && Time.time < _idleUntil) return;
            if (Current == Task.Explore && Time.time < _nextPick) return;
            // At most one fresh pick a second while looting.
            _nextPick = Time.time + 1f;    // at most one fresh pick per second while looting

            // ---- rescue: bring a DEAD player's head to extraction
            if (BotConfig.RescueHeads.Value && KnownExtraction(out _) != null)
            {
                var deadMate = BotSenses.DeadTeammateWithHead(_pos, out PhysGrabObject deadHead);
                // Needs a known extraction, a head that is not blacklisted, a mapped spot and a
                // path shorter than 120 m.
                if (deadMate != null && deadHead != null && !Blacklisted(deadHead) && Map.Knows(deadHead.transform.position) && Reachable(deadHead.transform.position))
                {
                    SetTarget(deadHead, null, deadMate);
                    BotSpeech.Say(Info, BotLines.Pick(BotLines.GrabbingHead, deadMate.playerName), true);
                    return;
                }
            }
            // Order of preference: heads, then healing, then answering help calls, then loot.
            if (TryStartHeal()) return;
            if (TryRespondToHelp()) return;

            PhysGrabCart driven = BotCart.DrivenBy(Info);
            // A bot driving a cart looks for loot only within 14 m, so it stays near the cart;
            // otherwise within 80 m.
            ValuableObject best = PickLoot(driven ? 14f : 80f);
            if (best != null)
            {
                SetTarget(BotSenses.GrabObjectOf(best), best, null);
                // Callouts for valuables worth 3000 or more are limited to one every 20 s.
                if (BotSenses.Value(best) >= 3000f && Time.time >= _nextFoundCallout)
                {
                    _nextFoundCallout = Time.time + 20f;
                    BotSpeech.Say(Info, "Going for that one, it's worth " + BotLines.Worth(BotSenses.Value(best)) + ".", false);
                }
            }
            else if (driven && !BotCart.Blocked(driven) && CartFree())
            {
                // nothing close to load - go back to our own cart
                _cart = driven;
                // Nothing close by to load, so the bot goes back to its own cart once the cart is
                // free of extraction.
                Current = Task.GetCart;
                Nav.Clear(); _route = null;
            }
            else
            {
                // With nothing to fetch, the order of preference is claiming a cart, then a troll,
                // then exploring.
                if (BotConfig.UseCart.Value && TryClaimCart()) return;
                if (TryStartTroll()) return;
                if (Current != Task.Explore) StartExplore();
            }
        }

        // Claim the nearest known, empty, big cart nobody else drives or holds and that
        // isn't parked in an extraction.
        private bool TryClaimCart()
        {
            // A bot that already drives a cart never claims another.
            if (BotCart.DrivenBy(Info) != null) return false;
            PhysGrabCart best = null;
            // Only carts within 40 m are considered.
            float bestDist = 40f;
            foreach (var cart in BotCart.All())
            {
                if (BotCart.IsSmall(cart) || BotCart.Blocked(cart)) continue;
                if (BotCart.DriverOf(cart) != null) continue;                    // someone already drives it around
                if (BotCart.HeldBySomeoneElse(cart, Info)) continue;             // another bot's cart - theirs
                if (BotCart.InExtraction(cart)) continue;                        // parked in an extraction
                if (BotCart.LoadedCount(cart, out _) > 0) continue;              // loot already in it
                if (!Map.Knows(cart.transform.position)) continue;               // only carts in areas this bot knows
                float d = Vector3.Distance(_pos, cart.transform.position);
                if (d < bestDist) { bestDist = d; best = cart; }
            }
            // Claim can still fail if another bot took the cart in the meantime.
            if (best == null || !BotCart.Claim(best, Info)) return false;
            _cart = best;
            _cartDelivering = false;
            _hasCartExploreTarget = false;
            Current = Task.GetCart;
            Nav.Clear(); _route = null;
            BotSpeech.Say(Info, BotLines.Pick(BotLines.TakingCart), false);
            return true;
        }

        // Pushing a cart: deliver it once it's loaded enough (or the extraction is already
        // open), otherwise load nearby loot or push on to an unexplored point.
        private void CartThink()
        {
            // Counts the cart's loaded items and sums their value through the out parameter.
            int loaded = BotCart.LoadedCount(_cart, out float loadedValue);
            ExtractionPoint ep = KnownExtraction(out bool needAct);

            // An extraction in the Active or Warning state is already accepting loot, so any load
            // is worth taking there.
            bool extractionOpen = ep != null &&
                (ep.currentState == ExtractionPoint.State.Active || ep.currentState == ExtractionPoint.State.Warning);
            // Delivery starts once the cart holds the configured number of items, at least 5000 in
            // value, or anything at all while the extraction is already open; _cartDelivering
            // keeps it from restarting every think. An extraction only heard of is explored to
            // first, since the map has no route to it.
            if (ep != null && loaded > 0 && (loaded >= BotConfig.CartLoadTarget.Value || loadedValue >= 5000f || extractionOpen) && !_cartDelivering
                && Map.Knows(DropPosition(ep)))
            {
                // The drop point is taken from KnownExtraction, so an idle extraction is activated
                // on arrival.
                _cartDelivering = true; _dropPoint = ep; _dropNeedsActivation = needAct;
                _route = null;   // the old destination was elsewhere; now it's the extraction
                BotSpeech.Say(Info, BotLines.Pick(BotLines.CartToExtraction), false);
            }
            // While delivering, ActPushCart steers the cart; no loading or exploring decisions are
            // made.
            if (_cartDelivering) return;

            // Loot within 10 m of the cart makes the bot let go of the cart and fetch it.
            // PickDropTarget then steers the load back into this bot's own cart.
            ValuableObject loot = PickLoot(10f);
            if (loot != null)
            {
                ReleaseHeld();
                SetTarget(BotSenses.GrabObjectOf(loot), loot, null);
            }
            else if (!_hasCartExploreTarget)
            {
                // Sets an exploration target for the cart only when none is set; ActPushCart
                // clears it on arrival or when no path exists.
                LevelPoint pt = Map.PickExploreTarget(_pos, p => BotSenses.AnyEnemyWithin(p, 10f), p => BotSquad.Bias(Info, p));
                if (pt != null) { _cartExploreTarget = pt.transform.position; _hasCartExploreTarget = true; _explorePoint = pt; }
            }
        }

        // Where the carried load goes: the nearest known driven cart, or the known
        // extraction if that's closer.
        private void PickDropTarget()
        {
            // Its activation flag is kept only if the extraction ends up as the target.
            ExtractionPoint ep = KnownExtraction(out bool needAct);

            PhysGrabCart cart = null;
            // a DEAD player's head goes to the extraction, not a cart
            if (_heldHeadOwner == null)
            {
                // Carts within 25 m that are big, mapped and driven by some bot.
                float bestD = 25f;
                foreach (var c in BotCart.All())
                {
                    if (BotCart.IsSmall(c) || !Map.Knows(c.transform.position)) continue;
                    BotInfo driver = BotCart.DriverOf(c);
                    if (driver == null) continue;
                    // Another driver's cart is used only while nobody but this bot is holding it.
                    if (driver != Info && BotCart.HeldBySomeoneElse(c, Info)) continue;
                    float d = Vector3.Distance(_pos, c.transform.position);
                    if (d < bestD) { bestD = d; cart = c; }
                }
                // prefer the extraction point if it's closer than the cart
                if (cart != null && ep != null &&
                    Vector3.Distance(_pos, DropPosition(ep)) < Vector3.Distance(_pos, cart.transform.position)) cart = null;
            }
            if (cart != _dropCart || ep != _dropPoint) { _route = null; Nav.Clear(); }   // the destination changed - plan afresh
            _dropCart = cart;
            _dropPoint = cart != null ? null : ep;
            // A cart drop never activates an extraction.
            _dropNeedsActivation = cart == null && needAct;
        }

        private ExtractionPoint KnownExtraction(out bool needsActivation)
        {
            needsActivation = false;
            RoundDirector director = RoundDirector.instance;
            // While an extraction is running, only that one counts, and only if this bot knows it;
            // no activation is needed.
            if (director != null && director.extractionPointActive && director.extractionPointCurrent != null)
            {
                var ep = director.extractionPointCurrent;
                return KnowsExtraction(ep) ? ep : null;
            }
            ExtractionPoint best = null;
            float bestD = float.MaxValue;
            foreach (var ep in BotSenses.AllExtractions())
            {
                // Otherwise the nearest known idle, unlocked, non-shop extraction. Finding one
                // always means it has to be activated.
                if ((ep.isLocked || ep.isShop || ep.currentState != ExtractionPoint.State.Idle)
                    || !KnowsExtraction(ep)) continue;
                float d = Vector3.Distance(_pos, ep.transform.position);
                if (d < bestD) { bestD = d; best = ep; }
            }
            needsActivation = best != null;
            return best;
        }

        // an extraction this bot has seen (or been told about), or whose spot is on its map
        private bool KnowsExtraction(ExtractionPoint e)
            => e && (_knownExtractions.Contains(e) || Map.Knows(DropPosition(e)));

        // a human teammate goes down - the bot closest to them says something, once per death
        private readonly HashSet<PlayerAvatar> _knownDead = new HashSet<PlayerAvatar>();

        private void WatchTeammates()
        {
            // Only human players are watched; bot deaths are not announced.
            if (!GameDirector.instance) return;
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (p == null || BotRegistry.IsBot(p)) continue;
                bool dead = p.isDisabled || p.deadSet;
                // A player who is back alive is forgotten, so a later death is announced again.
                if (!dead) { _knownDead.Remove(p); continue; }
                if (!_knownDead.Add(p)) continue;                 // already acknowledged
                // exactly one bot speaks per incident, not all of them at once
                if (ClosestBotTo(p.transform.position) != Info) continue;
                BotSpeech.Say(Info, BotLines.Pick(BotLines.TeammateDown, p.playerName), true);
                Express(BotMood.Sad, 4f);
            }
        }

        private static BotInfo ClosestBotTo(Vector3 position)
        {
            // Only live bots with a brain count, so exactly one bot wins the distance check.
            BotInfo best = null;
            float bestD = float.MaxValue;
            foreach (BotInfo b in BotRegistry.Bots)
            {
                if (!b.Alive || b.Brain == null) continue;
                float d = Vector3.Distance(b.Avatar.transform.position, position);
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }

        private ValuableObject PickLoot(float maxDistance)
        {
            // Scores every known, lootable, free valuable within range, then checks paths for the
            // best few.
            ValuableObject best = null;
            var scored = new List<KeyValuePair<float, ValuableObject>>();
            foreach (ValuableObject v in BotSenses.AllValuables())
            {
                if (!Knows(v) || !BotSenses.IsLootCandidate(v, Avatar)) continue;
                PhysGrabObject pgo = BotSenses.GrabObjectOf(v);
                // Skips anything this bot has blacklisted and anything another bot targets or
                // holds.
                if (Blacklisted(pgo) || OtherBotTargets(pgo)) continue;
                float d = Vector3.Distance(_pos, v.transform.position);
                if (d > maxDistance) continue;
                if (BotSenses.AnyEnemyWithin(v.transform.position, 6f)) continue;   // a monster is next to it - go after something else instead
                float score = (BotSenses.Value(v) + 300f) / (d + 6f);           // value per metre, floored so small shinies still count
                // A load worth 1000 at 14 m scores 1300/20 = 65, and one worth 5000 at 50 m scores
                // 5300/56 ≈ 95, so the farther one wins.
                if (BotSenses.IsHeavy(v))
                {
                    if (!BotConfig.AskForHelp.Value || BotSenses.Value(v) < 1500f) continue;  // too heavy to be worth a call for an ordinary one
                    // Heavy loot worth calling help for scores at half, so lighter loot of similar
                    // worth comes first.
                    score *= 0.5f;
                }
                scored.Add(new KeyValuePair<float, ValuableObject>(score, v));
            }
            // Sorts by score in descending order.
            scored.Sort((a, b) => b.Key.CompareTo(a.Key));
            for (int i = 0; i < scored.Count && i < 4; i++)                     // a few candidates only - path checks are surface queries
            {
                ValuableObject v = scored[i].Value;
                if (Reachable(v.transform.position)) { best = v; break; }
                Blacklist(BotSenses.GrabObjectOf(v), 30f);                     // unreachable - don't waste time on it later
            }
            return best;
        }

        // loot this bot has seen (or all loot with the cheat option on)
        private bool Knows(ValuableObject v) => BotConfig.CheatKnowAllLoot.Value || _seen.Contains(v);

        private bool OtherBotTargets(PhysGrabObject pgo)
        {
            // Checks every other brain's target and held object; bots without a brain are skipped.
            foreach (BotInfo b in BotRegistry.Bots)
            {
                if (b == Info || b.Brain == null) continue;
                if (b.Brain._target == pgo || b.Brain._held == pgo) return true;
            }
            return false;
        }

        // Look around: valuables within spotting range that are in view and in line of
        // sight (or very close), and extractions that are visible or already lit up.
        private void Scan()
        {
            Vector3 eye = Eye();
            int mask = BotSenses.VisionMask();
            // Updates the map from the current position before loot checks, so the map grows at
            // every scan.
            Map.Observe(_pos, eye, mask);

            float range = BotConfig.SpotRange.Value;
            foreach (ValuableObject v in BotSenses.AllValuables())
            {
                // Each valuable is processed once per bot.
                if (_seen.Contains(v)) continue;
                Vector3 at = v.transform.position;
                float d = Vector3.Distance(at, eye);
                if (d > range) continue;
                // Within 2.5 m anything counts as seen. Farther out it must be inside the 110°
                // view cone with a clear sight line.
                if (d >= 2.5f && (!BotSenses.InView(eye, _yaw, at, 110f) || !BotSenses.CanSee(eye, at, v.transform))) continue;
                _seen.Add(v);
                // The happy face is shown only for a valuable nobody had discovered before this
                // bot.
                bool firstFind = !v.discovered;
                if (firstFind) Express(BotMood.Happy, 2f);
                BotSenses.Discover(v);
                // The spoken callout needs a first find, an expired cooldown and a valuable that
                // is loot for this bot.
                if (firstFind && Time.time >= _nextFoundCallout && BotSenses.IsLootCandidate(v, Avatar))
                {
                    _nextFoundCallout = Time.time + UnityEngine.Random.Range(15f, 25f);
                    float value = BotSenses.Value(v);
                    BotSpeech.Say(Info, value >= 3000f ? "I found something worth " + BotLines.Worth(value) + "!"
                                                       : BotLines.Pick(BotLines.FoundSomething), false);
                }
            }
            // ---- extractions ----
            foreach (ExtractionPoint ep in BotSenses.AllExtractions())
            {
                if (_knownExtractions.Contains(ep)) continue;
                // Sight is tested against a point 1 m above the drop platform.
                Vector3 at = DropPosition(ep) + Vector3.up;
                float d = Vector3.Distance(at, eye);
                bool litUp = ep.currentState == ExtractionPoint.State.Active || ep.currentState == ExtractionPoint.State.Warning;
                // An extraction counts as known when seen within 22 m, or when lit up and within
                // 30 m even without line of sight.
                if ((d < 22f && BotSenses.CanSee(eye, at, ep.transform)) || (litUp && d < 30f))
                {
                    _knownExtractions.Add(ep);
                    // every other bot learns about it too
                    foreach (BotInfo b in BotRegistry.Bots)
                        if (b != Info && b.Brain != null) b.Brain.LearnExtraction(ep);
                    // The extraction callout shares the found-callout cooldown but does not reset
                    // it.
                    if (Time.time >= _nextFoundCallout)
                        BotSpeech.Say(Info, BotLines.Pick(BotLines.FoundExtraction), false);
                }
            }
        }

        // ================================================================ routine

        private void SetTarget(PhysGrabObject target, ValuableObject valuable, PlayerAvatar headOwner)
        {
            // Every new target sends the bot to GetLoot and drops any old path.
            _target = target;
            _targetValuable = valuable;
            _targetHeadOwner = headOwner;
            _grabWindup = 0f;
            Current = Task.GetLoot;
            Nav.Clear(); _route = null;
            // The note uses the valuable's name, or the head owner's, or the object's.
            Note = valuable ? valuable.name : (headOwner != null ? headOwner.playerName + "'s head" : (target ? target.name : ""));
        }

        private void ClearTargets()
        {
            // Clears targets and drop destinations only; the held object is untouched.
            _target = null;
            _targetValuable = null;
            _targetHeadOwner = null;
            _dropPoint = null;
            _dropCart = null;
        }

        private void StartExplore()
        {
            // The explore target avoids points with an enemy within 10 m, and BotSquad biases the
            // choice for this bot.
            LevelPoint pt = Map.PickExploreTarget(_pos, p => BotSenses.AnyEnemyWithin(p, 10f), p => BotSquad.Bias(Info, p));
            if (pt == null)
            {
                // Random wandering is tried only on a level with no point graph. With a graph and
                // nothing left to explore, the bot idles for 1 s.
                if (BotMap.HasGraph || !WanderSomewhere())
                {
                    // nothing left to explore and nowhere to wander - stand for a moment
                    Current = Task.Idle;
                    _idleUntil = Time.time + 1f;
                }
                else
                {
                    Current = Task.Explore;   // no graph on this level - wandering is all there is
                    Note = "wandering (no level points on this map)";
                }
                return;
            }
            // A point that can't be reached leaves the bot idle for 1 s and it tries again later.
            if (!Nav.SetDestination(_pos, pt.transform.position)) { Current = Task.Idle; _idleUntil = Time.time + 1f; return; }
            _explorePoint = pt;
            _exploreTarget = pt.transform.position;
            // Points are marked visited when chosen rather than when reached, so a failed trip
            // doesn't bring the bot back to the same point.
            Map.MarkVisited(pt);
            Current = Task.Explore;
            Note = "exploring (" + Map.KnownCount + " points mapped)";
        }

        // the enemy's display name, or null when there is none
        private static string EnemyName(Enemy enemy)
        {
            // Returns null for a missing or blank name, or when reading it throws.
            try
            {
                string n = enemy && enemy.EnemyParent ? enemy.EnemyParent.enemyName : null;
                return string.IsNullOrWhiteSpace(n) ? null : n.Trim();
            }
            catch (Exception) { return null; }
        }

        private void StartFlee(Vector3 threatPos, string enemyName, bool shout)
        {
            _threatPos = threatPos;
            // The flee lasts 3 s unless Think keeps extending it.
            _fleeUntil = Time.time + 3f;
            // drop the load to run - except a dead player's head
            if (_held && BotConfig.FleeEnemies.Value && _heldHeadOwner == null) ReleaseHeld();

            // The shout happens only when this call starts a flee, not when it refreshes one.
            if (Current != Task.Flee && shout)
            {
                string line;
                if (enemyName != null && UnityEngine.Random.value < 0.75f)
                    line = BotLines.Pick(BotLines.MonsterNamed, enemyName);
                else
                    line = BotLines.Pick(BotLines.MonsterGeneric);
                BotSpeech.Say(Info, line, true);
            }
            // The screen is let go because the bot can't stay at it while fleeing.
            ReleaseScreen();
            Current = Task.Flee;
            ClearTargets();
            _route = null;
            PickFleeDestination();
        }

        // Head for the known level point that scores best for being far from the threat,
        // not too far from us and in the away direction; fall back to a spot straight away.
        private void PickFleeDestination()
        {
            // Called again whenever the repath time passes or the path ends, so the destination
            // keeps moving with the threat.
            _nextRepath = Time.time + 1.2f;
            Vector3 awayDir = (_pos - _threatPos);
            awayDir.y = 0f;
            if (awayDir.sqrMagnitude < 0.01f) awayDir = -Forward();
            awayDir.Normalize();
            // The fallback destination is 10 m straight away from the threat.
            Vector3 bestPoint = _pos + awayDir * 10f;
            float best = float.MinValue;
            foreach (var pt in BotMap.AllPoints())
            {
                if (pt == null || !Map.Knows(pt.transform.position)) continue;
                Vector3 q = pt.transform.position;
                float fromUs = Vector3.Distance(_pos, q);
                // Only known points 4–35 m away are considered.
                if (fromUs < 4f || fromUs > 35f) continue;
                float fromThreat = Vector3.Distance(_threatPos, q);
                Vector3 dir = (q - _pos); dir.y = 0f;
                float align = Vector3.Dot(dir.normalized, awayDir);
                // A point 20 m from the threat, 10 m from the bot and straight away scores 20 − 3
                // + 8 = 25. One 25 m from the threat, 15 m away and sideways scores 25 − 4.5 =
                // 20.5, so the first wins.
                float score = fromThreat - fromUs * 0.3f + align * 8f;
                if (score <= best) continue;
                best = score; bestPoint = q;
            }
            // If the chosen point can't be planned, the bot tries a spot 6 m straight away,
            // snapped within 4 m of the mesh.
            if (!Nav.SetDestination(_pos, bestPoint))
            {
                BotNav.SampleOnMesh(_pos + awayDir * 6f, 4f, out Vector3 s);
                Nav.SetDestination(_pos, s);
            }
        }

        private void Act(float dt)
        {
            // Sprinting resets every frame; each task has to ask for it again.
            _sprint = false;
            bool crouching = false;
            switch (Current)
            {
                case Task.Idle:
                    Stand(dt);
                    IdleBehaviour(dt);
                    // Idle crouches while the post-flee keep-low time runs.
                    crouching = Time.time < _hideUntil;
                    break;
                case Task.Explore:
                    // Exploring bots check for doors before moving, and a door can interrupt the
                    // walk.
                    if (TryOpenHinge()) break;
                    // When the explore path ends the bot idles 0.6–1.6 s and glances around at
                    // once.
                    if (!Nav.HasPath) { Current = Task.Idle; _idleUntil = Time.time + UnityEngine.Random.Range(0.6f, 1.6f); _nextIdleGlance = 0f; }
                    else Move(dt, BotConfig.WalkSpeed.Value);
                    break;
                case Task.GetLoot: ActGetLoot(dt); break;
                case Task.Carry: ActCarry(dt); break;
                case Task.DropOff: ActDropOff(dt); break;
                case Task.Flee:
                    // Flee re-picks its destination at each repath interval, and when the path
                    // runs out.
                    if (Time.time >= _nextRepath || !Nav.HasPath) PickFleeDestination();
                    _sprint = true;
                    Move(dt, BotConfig.SprintSpeed.Value);
                    break;
                case Task.GoTruck: ActGoTruck(dt); break;
                case Task.AtTruck: ActAtTruck(dt); break;
                case Task.UseScreen: ActUseScreen(dt); break;
                case Task.GetCart: ActGetCart(dt); break;
                case Task.PushCart: ActPushCart(dt); break;
                case Task.CartWait: ActCartWait(dt); break;
                case Task.Follow: crouching = ActFollow(dt); break;
                case Task.Hold: ActHold(dt); break;
                case Task.Hide: crouching = ActHide(dt); break;
                case Task.Shop: ActShop(dt); break;
                case Task.UseUpgrade: ActUseUpgrade(dt); break;
                case Task.Troll: crouching = ActTroll(dt); break;
                case Task.Arena: ActArena(dt); break;
                case Task.OpenHinge: ActOpenHinge(dt); break;
                case Task.NeedHelp: ActNeedHelp(dt); break;
                case Task.HelpCarry: ActHelpCarry(dt); break;
                case Task.Heal: ActHeal(dt); break;
            }
            // The greeting nod overrides the task's crouch for 1 s, crouching for half of each 0.5
            // s.
            if (_greetUntil > Time.time)
                crouching = Mathf.Repeat(_greetUntil - Time.time, 0.5f) > 0.25f;  // quick "hi" nod

            _crouch = crouching;
            // UpdateHeld runs after the task so a lost grip or a stray load is handled the same
            // frame.
            if (_held) UpdateHeld(dt);
        }

        private void ActGetLoot(float dt)
        {
            // another bot asked for help with this one - a helper may grab it even while it's held
            bool rescued = BotHelp.Owner(_target) != null && BotHelp.Owner(_target) != Info;
            // Aborts when the target is gone, when someone else holds it and it isn't a help call,
            // or when helping and the call has ended.
            if (_target == null || _target.dead || (_target.playerGrabbing.Count > 0 && !BotGrab.IsHolding(Info, _target) && !rescued) || (_helping && !rescued))
            { _helping = false; ClearTargets(); Current = Task.Idle; return; }
            Vector3 ip = _target.centerPoint;
            float d = Vector3.Distance(Eye(), ip);
            // low things need the right height to reach - get close before reaching down
            float flat = FlatDistance(_pos, ip);
            // Within reach when the target is within 2.2 m of the eye, or within 1.2 m flat and
            // 3.2 m of the eye for low objects.
            if (d < 2.2f || (flat < 1.2f && d < 3.2f))
            {
                Stand(dt);
                LookAt(ip, 0.5f);
                _grabWindup += dt;
                if (_grabWindup > 0.35f && FacingError(ip) < 25f)
                {
                    if (BotGrab.Start(Info, _target, null))
                    {
                        _held = _target;
                        _heldIsCart = false;
                        _heldHeadOwner = _targetHeadOwner;
                        _heldStrayTimer = 0f;
                        // With the target now in hand, the old route and drop targets are dropped;
                        // the next think picks new ones.
                        _target = null; _dropPoint = null; _dropCart = null;
                        _route = null;   // the route was to the item - now it's to wherever it goes
                        if (_helping)
                        {
                            StartHelpCarry();
                        }
                        else if (_heldHeadOwner == null && _held.rb && _held.rb.mass > BotConfig.MaxCarryMass.Value && BotConfig.AskForHelp.Value)
                        {
                            // Heavier than MaxCarryMass with help asking on, the bot stays put and
                            // calls; heads are never treated as heavy.
                            StartNeedHelp();
                        }
                        else
                        {
                            if (_heldHeadOwner != null) BotSpeech.Say(Info, "Got " + _heldHeadOwner.playerName + "! Taking them to extraction.", false);
                            else if (UnityEngine.Random.value < 0.3f) BotSpeech.Say(Info, BotLines.Pick(BotLines.GotIt), false);
                            Current = Task.Carry;
                        }
                    }
                    else { Blacklist(_target, 45f); ClearTargets(); Current = Task.Idle; }
                }
            }
            else if (!TravelTo(ip, BotConfig.WalkSpeed.Value, dt))
            {
                // No route to the item blacklists it for 45 s.
                Blacklist(_target, 45f); ClearTargets(); Current = Task.Idle;
            }
        }

        private void ActCarry(float dt)
        {
            // Nothing in hand means nothing to carry, so the bot goes idle.
            if (_held == null) { Current = Task.Idle; return; }

            // carrying toward a cart: put it inside
            if (_dropCart != null)
            {
                Vector3 into = BotCart.Inside(_dropCart);
                // Within 1.9 m flat of the cart's inside, the drop starts; otherwise the bot walks
                // to the cart's stand point.
                if (FlatDistance(_pos, into) < 1.9f) { Current = Task.DropOff; _dropTimer = 0f; }
                else CarryMove(BotCart.StandPoint(_dropCart), dt);
                return;
            }

            // nothing to deliver to right now - keep exploring with the load in hand
            if (_dropPoint == null)
            {
                // While lost with a load, a callout comes every 45 s: "need extraction" when any
                // is known, otherwise a lost line.
                if (UnityEngine.Time.time >= _nextLostCallout)
                {
                    _nextLostCallout = UnityEngine.Time.time + 45f;
                    if (_knownExtractions.Count > 0) CalloutNeedExtraction();
                    else BotSpeech.Say(Info, BotLines.Pick(BotLines.Lost), false);
                }
                // Picks a new explore point every 6 s, or when the path runs out, and walks on
                // with the load.
                if (!Nav.HasPath || UnityEngine.Time.time >= _nextRepath)
                {
                    LevelPoint pt = Map.PickExploreTarget(_pos, p => BotSenses.AnyEnemyWithin(p, 10f), p => BotSquad.Bias(Info, p));
                    _nextRepath = UnityEngine.Time.time + 6f;
                    if (pt != null) Nav.SetDestination(_pos, pt.transform.position);
                }
                CarryStep(dt);
                return;
            }

            Vector3 dp = DropPosition(_dropPoint);
            float flat = FlatDistance(_pos, dp);
            ExtractionPoint.State st = _dropPoint.currentState;
            // States where the extraction runs its timer take the load at once; any other state
            // makes the bot wait next to it.
            bool usesTimer = st == ExtractionPoint.State.Idle || st == ExtractionPoint.State.Active
                             || st == ExtractionPoint.State.Warning;
            // Close enough means within 2.3 m flat, or 3 m when the game reports the avatar inside
            // the extraction.
            bool closeEnough = usesTimer
                ? (flat < 2.3f || (Avatar.RoomVolumeCheck && Avatar.RoomVolumeCheck.inExtractionPoint && flat < 3f))
                : flat < 5f;  // any other state: wait next to the point holding the object
            if (closeEnough)
            {
                if (usesTimer)
                {
                    // The bot activates the extraction if it must, then starts the drop.
                    ActivateExtractionIfNeeded();
                    Current = Task.DropOff;
                    _dropTimer = 0f;
                }
                else
                {
                    Stand(dt);
                    LookAt(dp + Vector3.up, 0.5f);
                }
                return;
            }
            CarryMove(dp, dt);
        }

        // move with the carried object in hand: wait for it to catch up when it lags too
        // far behind, and go slower with a heavy load
        private void CarryMove(Vector3 target, float dt)
        {
            // A load heavier than MaxCarryMass may lag up to 2.4 m instead of 1.8 m before the bot
            // waits, and moves at 60% of carry speed.
            float lag = Vector3.Distance(_held.centerPoint, HoldPoint());
            bool heavy = _held.rb && _held.rb.mass > BotConfig.MaxCarryMass.Value;
            if (lag > (heavy ? 2.4f : 1.8f)) Stand(dt);   // catch up - let the load settle first
            else if (!TravelTo(target, BotConfig.CarrySpeed.Value * (heavy ? 0.6f : 1f), dt))
            { _dropPoint = null; _dropCart = null; }
        }

        // follow the current nav path with the load in hand, waiting when it lags
        private void CarryStep(float dt)
        {
            // Keeps to the current nav path with the load, pausing while it lags more than 1.8 m
            // behind.
            float lag = Vector3.Distance(_held.centerPoint, HoldPoint());
            if (lag > 1.8f) Stand(dt);
            else Move(dt, BotConfig.CarrySpeed.Value);
        }

        private void ActivateExtractionIfNeeded()
        {
            // With no activation pending, no drop point, or activation turned off in config, the
            // flag is simply cleared.
            if (!_dropNeedsActivation || _dropPoint == null || !BotConfig.ActivateExtraction.Value) { _dropNeedsActivation = false; return; }
            if (_dropPoint.currentState == ExtractionPoint.State.Idle && !_dropPoint.isLocked)
            {
                // Clicks the extraction only when it is idle and unlocked; any error is logged at
                // debug level and the bot carries on.
                try { _dropPoint.OnClick(); BotSpeech.Say(Info, "Activating extraction!", true); }
                catch (Exception e) { Plugin.Debug("Extraction activation failed: " + e.Message); }
            }
            _dropNeedsActivation = false;
        }

        private void ActDropOff(float dt)
        {
            // The bot stands still for the whole drop.
            Stand(dt);
            // A drop with nothing held, or with no destination, lets go and idles.
            if (_held == null || (_dropPoint == null && _dropCart == null)) { ReleaseHeld(); Current = Task.Idle; return; }
            Vector3 hp = HoldPoint();
            LookAt(hp, 0.3f);
            _dropTimer += dt;
            // the object lags the hand while settling - wait until it's near the hand,
            // then drop (and let go anyway after a few seconds regardless)
            bool nearHand = Vector3.Distance(_held.centerPoint, hp) < 0.9f;
            // A load that settles near the hand at 0.6 s drops then; one that never gets within
            // 0.9 m drops at 2.5 s.
            if ((nearHand && _dropTimer > 0.5f) || _dropTimer > 2.5f)
            {
                PhysGrabObject dropped = _held;
                bool wasHead = _heldHeadOwner != null;
                bool wasCart = _dropCart != null;
                ReleaseHeld();
                Blacklist(dropped, 20f);   // don't grab straight back
                BotSpeech.Say(Info, wasHead ? "Head's in. Extract to bring them back!" : wasCart ? BotLines.Pick(BotLines.IntoCart) : BotLines.Pick(BotLines.DroppedOff), false);
                Express(BotMood.Happy, 2.5f);
                // Shop drop-offs go through the same placement bookkeeping as ActShop uses.
                if (_shopping && _shopOffer != null) OnShopItemPlaced();
                _dropCart = null;
                // A bot driving a cart goes back to it; otherwise it goes exploring for more.
                if (BotCart.DrivenBy(Info) != null)
                {
                    // back to our own cart
                    _cart = BotCart.DrivenBy(Info);
                    Current = Task.GetCart;
                    _route = null; Nav.Clear();
                }
                else
                {
                    // back for more
                    StartExplore();
                }
            }
        }

        // ---------------------------------------------------------------- cart

        private void ActGetCart(float dt)
        {
            // A cart that is blocked, or that another player now holds, is given up and unclaimed.
            if (_cart == null || BotCart.Blocked(_cart) || BotCart.HeldBySomeoneElse(_cart, Info))
            { BotCart.Unclaim(Info); _cart = null; Current = Task.Idle; return; }
            Vector3 stand = BotCart.StandPoint(_cart);
            Vector3 handle = BotCart.Handle(_cart);
            // Within reach when the bot is within 0.8 m flat of the stand point, or the handle is
            // within 1.6 m of the eye.
            if (FlatDistance(_pos, stand) < 0.8f || Vector3.Distance(Eye(), handle) < 1.6f)
            {
                Stand(dt); LookAt(handle, 0.5f); _grabWindup += dt;
                if (_grabWindup > 0.3f && FacingError(handle) < 30f)
                {
                    _grabWindup = 0f;
                    PhysGrabObject body = BotCart.Body(_cart);
                    // Grabs at the handle point. A failed grab blocks the cart for 30 s and
                    // unclaims it.
                    if (body != null && BotGrab.Start(Info, body, handle))
                    {
                        _held = body; _heldIsCart = true; _heldStrayTimer = 0f; _route = null;
                        _cartGrabbedAt = Time.time;
                        // Tells shared bot info the bot is pushing; ReleaseHeld sets it back.
                        Info.PushingCart = true;
                        Current = Task.PushCart;
                    }
                    else { BotCart.Block(_cart, 30f); BotCart.Unclaim(Info); _cart = null; Current = Task.Idle; }
                }
            }
            else
            {
                _grabWindup = 0f;
                // No route to the stand point unclaims the cart.
                if (!TravelTo(stand, BotConfig.WalkSpeed.Value, dt, 0.5f)) { BotCart.Unclaim(Info); _cart = null; Current = Task.Idle; }
            }
        }

        private void ActPushCart(float dt)
        {
            // Losing hold of the cart sends the bot back to GetCart while it still has one.
            if (_held == null || !_heldIsCart || _cart == null) { Current = _cart != null ? Task.GetCart : Task.Idle; return; }
            // A pushed cart moves at 90% of carry speed.
            float speed = BotConfig.CarrySpeed.Value * 0.9f;
            if (_cartDelivering && _dropPoint != null)
            {
                Vector3 dp = DropPosition(_dropPoint);
                // Counts as arrived when the cart is within 2.2 m flat of the platform, or the bot
                // within 2.5 m.
                if (FlatDistance(_cart.transform.position, dp) < 2.2f || FlatDistance(_pos, dp) < 2.5f)
                {
                    ReleaseHeld();
                    ActivateExtractionIfNeeded();
                    _cartDelivering = false;
                    _cartParkedAt = _dropPoint;
                    // The bot waits next to the parked cart for 6 s, or less if the extraction
                    // finishes sooner.
                    _cartWaitUntil = Time.time + 6f;
                    Current = Task.CartWait;
                    BotSpeech.Say(Info, BotLines.Pick(BotLines.CartDelivered), false);
                }
                else if (!TravelTo(dp, speed, dt)) _cartDelivering = false;
            }
            else if (_hasCartExploreTarget)
            {
                // Reaching the cart's explore point marks it visited; the next think picks
                // another.
                if (FlatDistance(_pos, _cartExploreTarget) < 2.5f)
                {
                    _hasCartExploreTarget = false;
                    if (_explorePoint != null) Map.MarkVisited(_explorePoint);
                    Stand(dt);
                }
                else
                {
                    if (!Nav.HasPath || Time.time >= _nextRepath)
                    {
                        _nextRepath = Time.time + 3f;
                        // If no path can be planned, the explore target is dropped and the bot
                        // stands this frame.
                        if (!Nav.SetDestination(_pos, _cartExploreTarget)) { _hasCartExploreTarget = false; return; }
                    }
                    Move(dt, speed);
                }
            }
            else Stand(dt);
        }

        // wait beside the parked cart until the extraction is done with it
        private void ActCartWait(float dt)
        {
            Stand(dt); IdleBehaviour(dt);
            // The bot leaves when the 6 s run out, or as soon as the extraction is no longer busy.
            if (Time.time < _cartWaitUntil && !CartFree()) return;
            _dropPoint = null;
            // It returns to the cart only when the cart is free; otherwise it idles.
            Current = _cart != null && CartFree() ? Task.GetCart : Task.Idle;
            _idleUntil = Time.time + 0.5f;
        }

        // false while the extraction the cart was parked at is still busy
        private bool CartFree()
        {
            // Without a parked extraction the cart is free.
            if (_cartParkedAt == null) return true;
            ExtractionPoint.State st = _cartParkedAt.currentState;
            bool busy = st == ExtractionPoint.State.Active || st == ExtractionPoint.State.Warning
                        || st == ExtractionPoint.State.Extracting;
            // Clears the parked extraction once it has finished, so later checks are cheap.
            if (!busy) _cartParkedAt = null;
            return !busy;
        }

        // ---------------------------------------------------------------- truck

        private void ActGoTruck(float dt)
        {
            // The spot is worked out once per brain, then reused.
            Vector3 spot = TruckSpot();
            float dist = FlatDistance(_pos, spot);
            // Arrived when within 0.8 m flat, or within 1.6 m with less than 0.5 m of path left.
            if (dist < 0.8f || (dist < 1.6f && Nav.HasPath && Nav.RemainingDistance(_pos) < 0.5f))
            {
                Current = Task.AtTruck;
                Nav.Clear(); _route = null;
                return;
            }
            bool far = dist > 15f;
            // Sprints when more than 15 m out, and always in Truck mode.
            _sprint = far || Mode == BotMode.Truck;
            // Within 14 m or off-level, the bot walks the direct nav path. Farther out in a level
            // it takes the map route, and explores to find a way when there is none.
            if (dist < 14f || !SemiFunc.RunIsLevel())
                WalkTo(spot, _sprint ? BotConfig.SprintSpeed.Value : BotConfig.WalkSpeed.Value, dt, 0.2f);
            else if (!TravelTo(spot, far ? BotConfig.SprintSpeed.Value : BotConfig.WalkSpeed.Value, dt))
            {
                if (!Nav.HasPath) StartExploreKeepTask();
                Move(dt, BotConfig.WalkSpeed.Value);
            }
        }

        // each bot gets its own spot in the truck, worked out once
        private Vector3 TruckSpot()
        {
            // Cached after the first call, so later changes to the registry or room don't move it.
            if (_hasTruckSpot) return _truckSpot;
            _hasTruckSpot = true;
            Vector3 truck = BotSenses.TruckPosition(Info);
            _truckSpot = truck;
            // The bot's position in the registry picks its spot; an unregistered bot counts as
            // index 0.
            int index = Mathf.Max(0, BotRegistry.Bots.IndexOf(Info));
            // A truck room spot for the index wins when there is one.
            if (BotTruckRoom.Spot(index, out Vector3 roomSpot)) { _truckSpot = roomSpot; return _truckSpot; }
            Component screen = BotTruck.Screen();
            if (screen == null) return _truckSpot;
            Vector3 stand = BotTruck.StandPoint(screen, truck);
            // Around the screen's stand point, index 0 stands 0.3 m out and the others 0.9 m out,
            // at 72° steps plus 20°: index 1 at 92°, index 2 at 164°. Index 5 repeats index 0's
            // angle.
            Vector3 offset = Quaternion.Euler(0f, index * 72f + 20f, 0f) * Vector3.forward * (index == 0 ? 0.3f : 0.9f);
            _truckSpot = BotNav.SampleOnMesh(stand + offset, 0.8f, out Vector3 s) ? s : stand;
            return _truckSpot;
        }

        // head for an unexplored point without changing the current task
        private void StartExploreKeepTask()
        {
            // Keeps the task and only changes the nav destination.
            LevelPoint pt = Map.PickExploreTarget(_pos, p => BotSenses.AnyEnemyWithin(p, 10f), p => BotSquad.Bias(Info, p));
            if (pt != null) Nav.SetDestination(_pos, pt.transform.position);
        }

        private void ActAtTruck(float dt)
        {
            // A bot pushed more than 1.6 m off its spot walks back.
            if (FlatDistance(_pos, TruckSpot()) > 1.6f) { Current = Task.GoTruck; return; }
            Stand(dt);
            IdleBehaviour(dt);
            // A bot that gave up waits at the truck and may troll until all extractions are done.
            if (_gaveUp && !BotSenses.AllExtractionsDone()) { TryStartTroll(); return; }
            // The screen needs a level with every extraction done, and is used once.
            if (!SemiFunc.RunIsLevel() || !BotSenses.AllExtractionsDone() || _screenUsed) return;
            if (_truckArrived < 0f) _truckArrived = Time.time;
            // Only the first bot at the truck in registry order decides when to leave.
            if (!IsScreenBot()) return;
            float waited = Time.time - _truckArrived;
            bool everyone = BotTruck.AllAliveInTruck();
            float limit = BotConfig.TruckWaitTime.Value;
            if (everyone)
            {
                // With everyone aboard, the screen starts after 4 s of waiting.
                if (waited > 4f) StartScreen();
                return;
            }
            if (limit <= 0f) return;   // wait for everyone, however long it takes
            // With a 120 s limit the bot warns at 60 s, gives the final warning at 105 s and
            // starts the truck at 120 s.
            if (!_truckWarnedHalf && waited > limit * 0.5f)
            {
                _truckWarnedHalf = true;
                BotSpeech.Say(Info, BotLines.Pick(BotLines.TruckHurry), true);
            }
            if (!_truckWarnedFinal && waited > limit - 15f)
            {
                _truckWarnedFinal = true;
                BotSpeech.Say(Info, "Leaving in fifteen seconds!", true);
            }
            if (waited > limit)
            {
                BotSpeech.Say(Info, BotLines.Pick(BotLines.TruckLeaving), true);
                StartScreen();
            }
        }

        // the first live bot at the truck is the one that uses the screen
        private bool IsScreenBot()
        {
            // Returns true only when this bot is the first live bot at the truck or the screen.
            foreach (BotInfo b in BotRegistry.Bots)
            {
                if (!b.Alive || b.Brain == null) continue;
                bool there = b.Brain.Current == Task.AtTruck || b.Brain.Current == Task.UseScreen;
                if (!there) continue;
                return b == Info;
            }
            return false;
        }

        private void StartScreen()
        {
            // Without a screen the bots can't start the truck, so the attempt is marked done
            // rather than retried.
            Component screen = BotTruck.Screen();
            if (screen == null)
            {
                Plugin.Log.LogWarning("Couldn't find the truck screen - bots can't start the truck.");
                _screenUsed = true;
                return;
            }
            Current = Task.UseScreen;
            _screenHoldStart = -1f;
            _screenMessageSent = false;
            _route = null; Nav.Clear();
        }

        private void ActUseScreen(float dt)
        {
            Component screen = BotTruck.Screen();
            // A screen that disappears ends the attempt for good.
            if (screen == null) { Current = Task.AtTruck; _screenUsed = true; return; }
            Vector3 sp = screen.transform.position;
            Vector3 stand = BotTruck.StandPoint(screen, BotSenses.TruckPosition(Info));
            if (_screenHoldStart < 0f)
            {
                // Walks to the stand point until within 0.7 m flat of it, or the screen is within
                // 1.8 m of the eye.
                if (FlatDistance(_pos, stand) > 0.7f && Vector3.Distance(Eye(), sp) > 1.8f)
                {
                    if (!Nav.HasPath || Time.time >= _nextRepath)
                    {
                        _nextRepath = Time.time + 2f;
                        Nav.SetDestination(_pos, stand);
                    }
                    Move(dt, BotConfig.WalkSpeed.Value, 0.3f);
                    return;
                }
                Stand(dt); LookAt(sp, 1f);
                if (FacingError(sp) > 20f) return;
                // The screen is grabbed only once the bot faces it within 20°. A screen without a
                // grab point is still counted as held.
                _screenGrab = BotTruck.ScreenGrab(screen);
                if (_screenGrab != null) BotGrab.StartStatic(Info, _screenGrab, sp);
                _screenHoldStart = Time.time;
                return;
            }
            Stand(dt); LookAt(sp, 1f);
            float held = Time.time - _screenHoldStart;
            // The message is sent at 7 s of holding, and the screen released at 10 s.
            if (held > 7f && !_screenMessageSent)
            {
                _screenMessageSent = true;
                BotTruck.SendMessageAs(Info, screen);
            }
            if (held > 10f)
            {
                ReleaseScreen();
                _screenUsed = true;
                Current = Task.AtTruck;
            }
        }

        private void ReleaseScreen()
        {
            if (_screenGrab)
            {
                BotGrab.ReleaseStatic(Info, _screenGrab);
                _screenGrab = null;
            }
        }

        // ---------------------------------------------------------------- follow & hold

        // Returns true while the bot should crouch (copying the player it follows).
        private bool ActFollow(float dt)
        {
            // A lost follow target sends the bot idle; Think finds a new one.
            if (_followTarget == null) { Current = Task.Idle; return false; }
            Vector3 tp = _followTarget.transform.position;
            float dist = FlatDistance(_pos, tp);
            // Within 2.6 m the bot stops, looks at the player, and crouches when they do.
            if (dist < 2.6f)
            {
                Stand(dt);
                LookAt(_followTarget.PlayerVisionTarget ? _followTarget.PlayerVisionTarget.VisionTransform.position : tp + Vector3.up * 1.4f, 0.3f);
                return _followTarget.isCrouching;
            }
            // Repaths every 0.6 s, or when the player has moved more than 1.5 m from the old
            // destination.
            if (!Nav.HasPath || Time.time >= _nextRepath || Vector3.Distance(Nav.Destination, tp) > 1.5f)
            {
                _nextRepath = Time.time + 0.6f;
                Nav.SetDestination(_pos, tp);
            }
            // Runs when more than 9 m behind and stops 2.2 m short. It copies the player's crouch
            // only while walking.
            bool run = dist > 9f;
            _sprint = run;
            Move(dt, run ? BotConfig.SprintSpeed.Value : BotConfig.WalkSpeed.Value, 2.2f);
            return _followTarget.isCrouching && !run;
        }

        private void ActHold(float dt)
        {
            // Returns to the hold spot when more than 1.5 m away, stopping 0.8 m short.
            if (FlatDistance(_pos, _holdPosition) > 1.5f)
            {
                if (!Nav.HasPath || Time.time >= _nextRepath)
                {
                    _nextRepath = Time.time + 1.5f;
                    // An unreachable hold spot is replaced by the current position, so the bot
                    // stops trying.
                    if (!Nav.SetDestination(_pos, _holdPosition)) _holdPosition = _pos;
                }
                Move(dt, BotConfig.WalkSpeed.Value, 0.8f);
            }
            else
            {
                Stand(dt);
                IdleBehaviour(dt);
            }
        }

        // ---------------------------------------------------------------- tumbling

        private void HandleTumble(float dt)
        {
            // The first tumbling frame drops everything and switches to the Tumbling task.
            PlayerTumble tumble = Avatar.tumble;
            if (!_tumbling)
            {
                _tumbling = true;
                _tumbleStart = Time.time;
                _tumbleCalm = 0f;
                ReleaseHeld();
                ReleaseScreen();
                Nav.Clear(); _route = null;
                Current = Task.Tumbling;
            }
            // Once the tumble ends the bot takes up from the body's position, snapped onto the
            // mesh within 2 m, and idles 0.8 s.
            if (!Avatar.isTumbling || tumble == null)
            {
                // back on our feet - continue from wherever the body ended up
                _tumbling = false;
                // Blocks another knock-down for 2 s after getting up.
                _nextTumbleAllowed = Time.time + 2f;
                Vector3 at = tumble != null ? tumble.transform.position : Avatar.transform.position;
                _pos = BotNav.SampleOnMesh(at, 2f, out Vector3 s) ? BotNav.GroundSnap(s) : BotNav.GroundSnap(at);
                Current = Task.Idle;
                _idleUntil = Time.time + 0.8f;
                return;
            }
            // While down, position follows the tumble body 0.3 m lower and the bot doesn't walk.
            _pos = tumble.transform.position - Vector3.up * 0.3f;
            _speed = 0f;
            Rigidbody rb = tumble.GetComponent<Rigidbody>();
            float vel = rb ? rb.velocity.magnitude : 0f;
            // Calm time counts only while the body moves slower than 0.6 m/s; any faster frame
            // resets it.
            _tumbleCalm = vel < 0.6f ? _tumbleCalm + dt : 0f;
            float down = Time.time - _tumbleStart;
            // Tries to stand every 0.5 s once it has been down 2.5 s with 0.8 s of calm, or after
            // 8 s regardless. A refused request, or 10 s down, forces the tumble off.
            if (((down > 2.5f && _tumbleCalm > 0.8f) || down > 8f) && Time.time >= _nextGetUp)
            {
                _nextGetUp = Time.time + 0.5f;
                if (!BotTumble.Request(tumble, false) || down > 10f) BotTumble.Set(tumble, false);
            }
        }

        // ---------------------------------------------------------------- movement

        // Keep clear of solid things and other players, get knocked down by a tumbling
        // human running into us, and work off accumulated shoves.
        private void PersonalSpace(float dt)
        {
            // Solid objects overlapping the body push it out first.
            Vector3 shove = BotBody.SolidShove(Info, _pos, _held);
            if (shove.sqrMagnitude > 1e-06f)
                _pos = BotNav.GroundSnap(_pos + BotBody.Collide(Info, _pos, shove, _held, shove.magnitude / Mathf.Max(dt, 0.001f), out _));
            if (GameDirector.instance)
            {
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                {
                    if (p == null || p == Avatar || p.isDisabled) continue;
                    Vector3 pp = p.transform.position;
                    // Players more than 1.5 m above or below are on another floor and ignored.
                    if (Mathf.Abs(pp.y - _pos.y) > 1.5f) continue;
                    Vector3 away = _pos - pp;
                    away.y = 0f;
                    float d = away.magnitude;
                    if (d > 0.9f) continue;
                    // A tumbling human who runs into the bot knocks it down with strength 8, away
                    // from them; the rest of the pass is skipped.
                    if (p.isTumbling && d < 0.9f && !BotRegistry.IsBot(p))
                    {
                        OnKnocked(d > 0.01f ? away / d : -Forward(), 8f);
                        return;
                    }
                    // Within 0.6 m the bot is pushed at (0.6 − d) × 6 m/s: 0.3 m apart gives 1.8
                    // m/s outward.
                    if (d < 0.6f)
                    {
                        Vector3 push = (d > 0.01f ? away / d : -Forward()) * (0.6f - d) * 6f * dt;
                        _pos = BotNav.GroundSnap(_pos + BotBody.Collide(Info, _pos, push, _held, 1f, out _));
                    }
                }
            }
            // Shoves under 2 cm are ignored.
            if (_knock.sqrMagnitude > 0.0004f)
            {
                Vector3 step = _knock * Mathf.Min(1f, dt * 6f);
                _pos = BotNav.GroundSnap(_pos + BotBody.Collide(Info, _pos, step, _held, step.magnitude / Mathf.Max(dt, 0.001f), out _));
                _knock -= step;
            }
        }

        // Long-distance travel: a straight nav path when the target is close, otherwise a
        // route over the map's level points, walked one waypoint at a time. Returns false
        // when there's no way there.
        private bool TravelTo(Vector3 target, float speed, float dt, float stop = 0f)
        {
            // Replans when there is no route, when the target has moved more than 2 m, or every 4
            // s.
            bool replan = _route == null || Vector3.Distance(_routeTarget, target) > 2f || Time.time >= _nextRoutePlan;
            if (replan)
            {
                _routeTarget = target;
                _nextRoutePlan = Time.time + 4f;
                float flat = FlatDistance(_pos, target);
                // A close target under 14 m flat with a nav path under 20 m gets a single-waypoint
                // route; anything else uses the map route.
                if (flat < 14f && BotNav.PathLength(_pos, target, out float len) && len < 20f)
                    _route = new List<Vector3> { target };
                else _route = Map.Route(_pos, target);
                _routeIdx = 0;
                Nav.Clear();
                if (_route != null && _route.Count > 2)
                {
                    // start from the nearest waypoint, not the first one
                    float best = float.MaxValue;
                    // The last waypoint is left out of the search, so the walk never skips
                    // straight to the target.
                    for (int i = 0; i < _route.Count - 1; i++)
                    {
                        float d = Vector3.Distance(_pos, _route[i]);
                        if (d < best) { best = d; _routeIdx = i; }
                    }
                }
            }
            if (_route == null || _route.Count == 0) return false;
            // Waypoints within 2.2 m flat are passed; the last one is always walked to.
            while (_routeIdx < _route.Count - 1 && FlatDistance(_pos, _route[_routeIdx]) < 2.2f)
            {
                _routeIdx++;
                Nav.Clear();
            }
            Vector3 next = _route[_routeIdx];
            // Repaths to the current waypoint every 2 s, or when the waypoint has moved more than
            // 1 m.
            if (!Nav.HasPath || Vector3.Distance(Nav.Destination, next) > 1f || Time.time >= _nextRepath)
            {
                _nextRepath = Time.time + 2f;
                // An unplannable waypoint drops the route and reports failure.
                if (!Nav.SetDestination(_pos, next)) { _route = null; return false; }
            }
            bool last = _routeIdx == _route.Count - 1;
            // The stop distance applies only to the last waypoint.
            Move(dt, speed, last ? stop : 0f);
            return true;
        }

        // One step along the current nav path, sliding around whatever the body bumps into.
        private void Move(float dt, float speed, float stopDistance = 0f)
        {
            // Within the stop distance of the path's end the bot just stands.
            if (stopDistance > 0f && Nav.RemainingDistance(_pos) <= stopDistance) { Stand(dt); return; }
            // During a backoff the bot steps along the backoff direction at 60% of walking pace,
            // pulling the blocking door if there is one.
            if (Time.time < _backoffUntil)
            {
                if (_doorToPull != null) BotBody.PullDoor(_doorToPull, _pos);
                Vector3 back = BotBody.Collide(Info, _pos, _backoffDir * BotConfig.WalkSpeed.Value * 0.6f * dt, _held, 1.5f, out _);
                _pos = BotNav.GroundSnap(_pos + back);
                UpdateLook(dt);
                return;
            }
            _doorToPull = null;
            // Stamina may lower the requested speed to walking pace.
            speed = StaminaLimit(speed, dt);
            // Speeds up or slows down at 10 m/s².
            _speed = Mathf.MoveTowards(_speed, speed, 10f * dt);
            Vector3 from = _pos;
            // Saved so a blocked step can undo any corner advance Step made.
            int corner = Nav.CornerIndex;
            Vector3 stepped = Nav.Step(_pos, _speed, dt, out Vector3 heading);
            Vector3 delta = stepped - from;
            delta.y = 0f;
            Vector3 allowed = BotBody.Collide(Info, from, delta, _held, _speed, out bool blocked);
            if (blocked)
            {
                // Restores the corner so the path is not skipped past a point the bot didn't
                // reach.
                Nav.CornerIndex = corner;
                if (allowed.magnitude < delta.magnitude * 0.4f)
                {
                    // try a few angled steps around the obstacle
                    foreach (float angle in SteerAngles)
                    {
                        Vector3 turned = Quaternion.Euler(0f, angle, 0f) * delta;
                        Vector3 got = BotBody.Collide(Info, from, turned, _held, _speed, out _);
                        // An angled try is taken only if it gets at least half of the intended
                        // step.
                        if (got.magnitude > delta.magnitude * 0.5f) { allowed = got; break; }
                    }
                }
                _pos = BotNav.GroundSnap(from + allowed);
                // Lets the path notice corners the bot reached while sliding around the obstacle.
                Nav.AdvanceReached(_pos);
            }
            else _pos = stepped;

            // Random glances while walking, except when pushing a cart or fleeing and hiding.
            if (!_heldIsCart && !LookActive() && Time.time >= _nextWalkGlance && Current != Task.Flee && Current != Task.Hide)
            {
                _nextWalkGlance = Time.time + UnityEngine.Random.Range(2.5f, 5f);
                // Sixty percent of checks glance up to 70° off the heading for 0.5–1.1 s.
                if (UnityEngine.Random.value < 0.6f && heading.sqrMagnitude > 0.001f)
                {
                    float glanceYaw = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg + UnityEngine.Random.Range(-70f, 70f);
                    LookAt(Eye() + Quaternion.Euler(UnityEngine.Random.Range(-10f, 15f), glanceYaw, 0f) * Vector3.forward * 5f, UnityEngine.Random.Range(0.5f, 1.1f));
                }
            }
            if (heading.sqrMagnitude > 0.001f && !LookActive())
            {
                float want = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg;
                // Turns toward the path's heading at 420° a second, or 160° with a cart.
                _yaw = Mathf.MoveTowardsAngle(_yaw, want, (_heldIsCart ? 160f : 420f) * dt);
                _pitch = Mathf.MoveTowards(_pitch, _held ? 12f : 4f, 60f * dt);
            }
            else UpdateLook(dt);
            // Runs after every move attempt, even a blocked one.
            StuckWatchdog(dt);
        }

        // Once a second: no progress while there's a path escalates from repathing, to
        // pulling doors / ignoring loose objects / squeezing past, to giving up.
        private void StuckWatchdog(float dt)
        {
            // Counts time and checks progress once per full second.
            _stuckTimer += dt;
            if (_stuckTimer < 1f) return;
            _stuckTimer = 0f;
            // Counts as stuck when the bot moved less than 0.3 m in that second while a path
            // exists.
            bool stuck = Vector3.Distance(_pos, _stuckRef) < 0.3f && Nav.HasPath;
            _stuckRef = _pos;
            if (!stuck) { _stuckCount = 0; return; }
            _stuckCount++;
            // Only a blocker hit within the last 1.2 s counts.
            Collider blocker = Time.time - Info.LastBlockTime < 1.2f ? Info.LastBlocker : null;
            bool door = BotBody.IsDoor(blocker);
            bool loose = blocker && blocker.attachedRigidbody && !blocker.attachedRigidbody.isKinematic;
            Plugin.Debug($"{Info.Name} stuck ({_stuckCount}) on {(blocker ? blocker.name : "nothing")} door={door}");
            // Each count is one stuck second, so giving up comes on the seventh stuck second in a
            // row.
            switch (_stuckCount)
            {
                case 1:
                    Nav.SetDestination(_pos, Nav.Destination);
                    return;
                case 2:
                    if (door) { _doorToPull = blocker; StartBackoff(0.8f); }
                    else if (loose) BotBody.IgnoreFor(Info, blocker, 2.5f);
                    else Squeeze();
                    return;
                case 3:
                    if (door || loose) BotBody.IgnoreFor(Info, blocker, 2.5f);
                    else StartBackoff(0.5f);
                    return;
                case 4:
                case 5:
                case 6:
                    if (loose) BotBody.IgnoreFor(Info, blocker, 2.5f);
                    Squeeze();
                    Nav.SetDestination(_pos, Nav.Destination);
                    return;
                default:
                    GiveUpStuck();
                    _stuckCount = 0;
                    return;
            }
        }

        private void StartBackoff(float seconds)
        {
            // Backs off opposite the facing, turned up to 35° either way at random.
            Vector3 back = -Forward();
            back.y = 0f;
            _backoffDir = (Quaternion.Euler(0f, UnityEngine.Random.Range(-35f, 35f), 0f) * back).normalized;
            _backoffUntil = Time.time + seconds;
        }

        // nudge a little toward the next corner, if the mesh allows it
        private void Squeeze()
        {
            // Moves at most 0.35 m toward the current corner, and only when the straight line
            // stays on the mesh.
            if (!Nav.HasPath) return;
            Vector3 corner = Nav.CurrentCorner;
            Vector3 to = corner - _pos;
            to.y = 0f;
            if (to.sqrMagnitude < 0.0001f) return;
            Vector3 next = _pos + to.normalized * Mathf.Min(0.35f, to.magnitude);
            if (BotNav.StraightOnMesh(_pos, next)) _pos = BotNav.GroundSnap(next);
        }

        private void GiveUpStuck()
        {
            // The stuck task decides what gets dropped and blacklisted.
            Plugin.Debug($"{Info.Name} gave up: blocked for 8 s during {Current}");
            Nav.Clear(); _route = null;
            // A target the bot couldn't reach is blacklisted for 60 s.
            if (Current == Task.GetLoot && _target != null) Blacklist(_target, 60f);
            if (_heldIsCart && _held != null)
            {
                PhysGrabCart cart = _cart;
                ReleaseHeld();
                BotCart.Block(cart, 45f);
                BotCart.Unclaim(Info);
                _cart = null;
                BotSpeech.Say(Info, "The cart won't fit through here.", false);
            }
            else if (Current == Task.Carry && _held != null)
            {
                PhysGrabObject stuckObject = _held;
                ReleaseHeld();
                Blacklist(stuckObject, 60f);
                BotSpeech.Say(Info, "I can't get this through here.", false);
            }
            ClearTargets();
            // A fleeing bot picks a new escape point instead of going idle.
            if (Current == Task.Flee) PickFleeDestination();
            else { Current = Task.Idle; _idleUntil = Time.time + 0.5f; }
        }

        // ---------------------------------------------------------------- looking

        private bool LookActive() => _hasLookPoint && Time.time < _lookUntil;

        private void Stand(float dt)
        {
            // Slows at 12 m/s² and keeps following the look point.
            _speed = Mathf.MoveTowards(_speed, 0f, 12f * dt);
            UpdateLook(dt);
        }

        private void LookAt(Vector3 point, float hold)
        {
            // Replaces any earlier look point, whatever its hold time.
            _lookPoint = point;
            _hasLookPoint = true;
            _lookUntil = Time.time + hold;
        }

        private void UpdateLook(float dt)
        {
            // Turns at 360° a second in yaw and 240° in pitch, so a look can take several frames
            // to land.
            if (!LookActive()) return;
            Vector3 to = _lookPoint - Eye();
            if (to.sqrMagnitude < 0.0001f) return;
            float wantYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            float wantPitch = -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
            _yaw = Mathf.MoveTowardsAngle(_yaw, wantYaw, 360f * dt);
            _pitch = Mathf.MoveTowards(_pitch, Mathf.Clamp(wantPitch, -70f, 80f), 240f * dt);
        }

        // horizontal angle between where the bot faces and the point
        private float FacingError(Vector3 point)
        {
            // Only the horizontal angle counts; a point straight above or below reads as 0°.
            Vector3 to = point - Eye();
            to.y = 0f;
            if (to.sqrMagnitude < 0.0001f) return 0f;
            float want = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            return Mathf.Abs(Mathf.DeltaAngle(_yaw, want));
        }

        // Standing around: glance at a nearby human (and nod back when they look at us),
        // otherwise look around at random.
        private void IdleBehaviour(float dt)
        {
            // Human glances come every 1.5–3.5 s and last 1–2.5 s; without a human the bot looks
            // around every 0.8–2.4 s.
            IdleFaces();
            if (_greetCooldown > 0f) _greetCooldown -= dt;
            PlayerAvatar human = BotSenses.NearestHuman(_pos, 6f);
            if (human != null)
            {
                Vector3 face = human.PlayerVisionTarget ? human.PlayerVisionTarget.VisionTransform.position : human.transform.position + Vector3.up * 1.4f;
                if (Time.time >= _nextIdleGlance)
                {
                    _nextIdleGlance = Time.time + UnityEngine.Random.Range(1.5f, 3.5f);
                    LookAt(face, UnityEngine.Random.Range(1f, 2.5f));
                }
                Transform look = GameShim.LookTransform(human);
                // Greets when a human within 2.5 m looks at the bot within about 20° (a dot
                // product above 0.94), at most every 20 s.
                if (_greetCooldown <= 0f && FlatDistance(_pos, human.transform.position) < 2.5f && look)
                {
                    Vector3 toMe = (Eye() - look.position).normalized;
                    if (Vector3.Dot(look.forward, toMe) > 0.94f)
                    {
                        _greetUntil = Time.time + 1f;
                        _greetCooldown = 20f;
                        Express(UnityEngine.Random.value < 0.5f ? BotMood.Happy : BotMood.Curious, 2f);
                    }
                }
            }
            else if (Time.time >= _nextIdleGlance)
            {
                _nextIdleGlance = Time.time + UnityEngine.Random.Range(0.8f, 2.4f);
                float glanceYaw = _yaw + UnityEngine.Random.Range(-100f, 100f);
                Vector3 dir = Quaternion.Euler(UnityEngine.Random.Range(-15f, 20f), glanceYaw, 0f) * Vector3.forward;
                LookAt(Eye() + dir * 5f, UnityEngine.Random.Range(0.6f, 1.6f));
            }
        }

        /// <summary>
        /// Crouching lowers the eye from 1.45 m to 0.9 m above the feet.
        /// </summary>
        private Vector3 Eye() => _pos + Vector3.up * (_crouch ? 0.9f : 1.45f);

        private Vector3 Forward() => Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;

        private Vector3 CameraForward() => Quaternion.Euler(_pitch, _yaw, 0f) * Vector3.forward;

        // ---------------------------------------------------------------- holding

        // where the held object should be
        private Vector3 HoldPoint()
        {
            // The cart handle is held 1.1 m ahead and 0.9 m up.
            if (_heldIsCart) return _pos + Forward() * 1.1f + Vector3.up * 0.9f;
            if (HoldOverride(out Vector3 over)) return over;
            if (Current == Task.DropOff)
            {
                if (_dropCart != null) return BotCart.Inside(_dropCart) + Vector3.up * 0.45f;
                if (_dropPoint != null) return DropPosition(_dropPoint) + Vector3.up * 0.5f;
            }
            // A normal load is held 1.4 m ahead of the eye and 0.35 m below it.
            return Eye() + Forward() * 1.4f - Vector3.up * 0.35f;
        }

        private void DriveCart()
        {
            // For the first 0.6 s after grabbing, the handle is pressed. After that the bot steers
            // the cart unless the game is already steering it.
            if (!_heldIsCart || _cart == null || !Avatar) return;
            PhysGrabber grabber = Avatar.physGrabber;
            float since = Time.time - _cartGrabbedAt;
            if (since < 0.6f) BotCart.PressHandle(grabber, _cart);
            else if (!BotCart.GameSteering(_cart)) BotCart.SteerInFront(_cart, grabber, _pos, _yaw, _sprint);
        }

        private void UpdateHeld(float dt)
        {
            // Cart driving runs before the grip check, each frame a load is held.
            DriveCart();
            // A lost grip clears the held state without releasing. A cart sends the bot back to
            // GetCart while it still has one, and carry or drop tasks go idle.
            if (_held == null || !BotGrab.IsHolding(Info, _held))
            {
                if (_held != null && !_held.dead) Plugin.Debug(Info.Name + " no longer holds " + _held.name);
                if (_held != null && _held.dead) BotSpeech.Say(Info, "Oops. That broke.", false);
                bool wasCart = _heldIsCart;
                _held = null;
                _heldIsCart = false;
                _heldHeadOwner = null;
                if (wasCart) Current = _cart != null ? Task.GetCart : Task.Idle;
                else if (Current == Task.Carry || Current == Task.DropOff) Current = Task.Idle;
                return;
            }
            // For a cart the stray distance is measured at the handle, otherwise at the load's
            // centre.
            float stray = Vector3.Distance(_heldIsCart ? BotCart.Handle(_cart) : _held.centerPoint, HoldPoint());
            if (stray > (_heldIsCart ? 2.5f : 3.5f)) _heldStrayTimer += dt;
            else _heldStrayTimer = Mathf.Max(0f, _heldStrayTimer - dt);
            if (!_heldIsCart) Unsnag(stray, dt);
            // A stray normal load is re-grabbed before the bot gives up on it; carts are never
            // re-grabbed.
            if (_heldStrayTimer > 4f && !_heldIsCart && TryRegrab()) return;
            if (_heldStrayTimer > 4f)
            {
                Plugin.Debug(Info.Name + " gave up on stuck/heavy object " + _held.name);
                if (_heldIsCart)
                {
                    PhysGrabCart cart = _cart;
                    ReleaseHeld();
                    BotCart.Block(cart, 45f);
                    BotCart.Unclaim(Info);
                    _cart = null;
                }
                else
                {
                    PhysGrabObject stuckObject = _held;
                    ReleaseHeld();
                    Blacklist(stuckObject, 60f);
                }
                Current = Task.Idle;
            }
        }

        private void ReleaseHeld()
        {
            // Letting go of a load this bot asked help for withdraws the request.
            if (_held != null && BotHelp.Owner(_held) == Info) BotHelp.Done(_held);
            if (_heldIsCart && Avatar) BotCart.EndPush(Avatar.physGrabber);
            Info.PushingCart = false;
            if (_held != null) BotGrab.Release(Info, _held);
            else if (Avatar && Avatar.physGrabber && Avatar.physGrabber.grabbed) BotGrab.Release(Info, null);
            _held = null;
            _heldIsCart = false;
            _heldHeadOwner = null;
        }

        // ---------------------------------------------------------------- helpers

        private static Vector3 DropPosition(ExtractionPoint ep)
        {
            // The platform position when there is one, otherwise the extraction's own position.
            return ep.platform ? ep.platform.position : ep.transform.position;
        }

        private bool Blacklisted(PhysGrabObject pgo)
        {
            // A null object counts as blacklisted, so callers skip it.
            if (pgo == null) return true;
            if (_blacklist.TryGetValue(pgo, out float until))
            {
                if (Time.time < until) return true;
                _blacklist.Remove(pgo);
            }
            return false;
        }

        private void Blacklist(PhysGrabObject pgo, float seconds)
        {
            // A second call replaces the earlier time, even with a shorter one.
            if (pgo != null) _blacklist[pgo] = Time.time + seconds;
        }

        private bool Reachable(Vector3 point)
        {
            // Reachable means a nav path exists and is shorter than 120 m.
            return BotNav.PathLength(_pos, point, out float len) && len < 120f;
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            // Heights are ignored, so a target on the floor above can read as close.
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        // hand this frame's state to the puppet that shows the bot to everyone
        private void Publish()
        {
            // Nothing is published before a puppet exists.
            BotPuppet puppet = Info.Puppet;
            if (puppet == null) return;
            Vector3 eye = Eye();
            Quaternion camRot = Quaternion.Euler(_pitch, _yaw, 0f);
            bool moving = _speed > 0.15f;
            BotState state = puppet.State;
            state.Position = _pos;
            state.Rotation = Quaternion.Euler(0f, _yaw, 0f);
            state.CameraPosition = eye;
            state.CameraRotation = camRot;
            state.VelocityWorld = moving ? _velocity : Vector3.zero;
            // With a load, the puller goes to the hold point; otherwise 1.5 m ahead of the camera.
            state.Puller = _held ? HoldPoint() : eye + CameraForward() * 1.5f;
            state.AimPoint = eye + CameraForward() * 8f;
            state.Crouching = _crouch;
            state.Sprinting = _sprint && moving;
            state.Crawling = false;
            state.Moving = moving;
            state.Grounded = !_tumbling;
            state.DriveInput = _driveInput;
            state.Expression = CurrentExpression();
            puppet.State = state;
            puppet.HasState = true;
        }

        internal string DebugLine()
        {
            // Health reads "?" when the avatar or its health component is missing.
            string health = Avatar != null && Avatar.playerHealth != null ? Avatar.playerHealth.health.ToString() : "?";
            string holding = _heldIsCart ? " pushing cart" : _held ? " holding " + _held.name : "";
            string path = Nav.HasPath ? string.Format(" path {0}/{1} {2:0.0}m", Nav.CornerIndex, Nav.Corners.Count, Nav.RemainingDistance(_pos)) : "";
            return string.Format("{0} [{1}] {2} {3}{4}{5} hp {6} seen {7} mapped {8} exits {9}",
                Info.Name, Mode, Current, Note, holding, path, health, _seen.Count, Map.KnownCount, _knownExtractions.Count);
        }
    }
}
