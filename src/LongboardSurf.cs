/*
 * Holds the state of a board-surfing script, with its courier, dog, service truck, audio and
 * surf-ride fields, and runs the beach-board pickup hint, a brief camera turn toward arriving
 * characters, and the flow for handing a carried board back to a collection attendant.
 * RequestBoardReturn chooses car loading, home storage, a direct return or a new courier, which it
 * spawns at a dry spot found by FindDeliverySpot and DrySpawn. UpdateBoardCollection then runs
 * repeatedly to walk that courier in, greet the player, move the board onto the courier and start
 * its departure. CancelBoardCollection releases the courier and any truck or dog it leads whenever
 * the flow stops early.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.UI;
using GTA.Native;

public sealed partial class LongboardSurf : Script
{
    /// <summary>
    /// Character the gameplay camera is being turned toward; null when no turn is active.
    /// </summary>
    private Ped arrivalFocusActor;
    /// <summary>
    /// Game time in milliseconds at which the camera turn stops, set 900 ms after FocusArrival.
    /// </summary>
    private int arrivalFocusUntil;

    private Ped courier;
    private int rentalStarted;
    private bool offeredBoard;
    private bool courierGreeted;
    /// <summary>
    /// Stop distance RouteCourier passes to WalkCourier for the courier.
    /// </summary>
    private const float CourierStopDistance = 3.2f;
    private const float CourierOfferDistance = 3.8f;
    private Blip courierMarker;
    /// <summary>
    /// Positions and time saved by RouteCourier each time it re-routes the courier, with the next
    /// check 1.5 s later.
    /// </summary>
    private Vector3 lastCourierPosition;
    private Vector3 lastRoutedPlayer;
    private int nextRouteCheck;
    private bool chopEnding;
    private bool chopExitPlaced;
    private int chopExitNext;
    private Vector3 chopExitSpot;
    private bool chopShorePlaying;
    private bool chopLandNearBoard;
    private int chopNextRoam;
    private int chopNextBark;
    private int chopRoamStep;
    private bool chopShoreRoute;
    private int chopShoreCheck;
    private Vector3 chopShoreStart;
    private Vector3 chopShoreTarget;
    private const float ChopSeatLift = 0.45f;
    private int chopAttachedBoard;
    private float chopAttachedY;
    private float chopAttachedZ;
    private bool chopContactLocked;
    private int chopContactSamples;
    private int chopBoardingMs;
    private int chopBoardingLastRequest;
    private int chopBoardingRetries;
    private bool chopLandPending;
    private int chopSwimTick;
    private int chopBoardingNotice;
    private bool chopSwimming;
    private const string ChopSwimDict = "creatures@rottweiler@swim@";
    private Vector3 chopBoardingStart;
    private const string ChopSit = "creatures@rottweiler@amb@world_dog_sitting@base";
    private const string ChopStand = "creatures@rottweiler@move";
    private Ped surfChop;
    private Ped chopPreparedPlayer;
    private Blip chopBlip;
    private bool chopWasInvincible;
    private bool chopWasPersistent;
    private bool[] chopSavedProofs;
    private int chopRecoveryWindow;
    private int chopRecoveryCount;
    private int chopRecoveryNext;
    private int chopPoseCheck;
    private bool chopAtTail;
    private int chopExitReady;
    private int chopPrepareAt;
    private bool chopPushPrepared;
    private bool chopPushPoseInterrupted;
    private bool chopManualPush;
    private bool chopCallHeld;
    private bool chopPushHeld;
    private bool chopAboard;
    private bool chopRiding;
    private int chopPushAt;
    private int chopTick;
    private int chopRideStarted;
    private int chopLastWave;
    private int chopNextFollow;
    private int chopNextPose;
    private Vector3 chopShore;
    private Vector3 chopPushOrigin;
    private int chopPushPed;
    private int chopApproachUntil;
    private int chopApproachTask;
    private const int ChopPushMs = 1600;
    private float chopSpeed;
    private float chopPitch;
    private string chopPoseDict;
    private string chopPoseClip;
    private const string ChopSitIdle = "creatures@rottweiler@amb@world_dog_sitting@idle_a";
    private bool chopStandingPose;
    private int chopIdleNext;
    private int chopIdleUntil;
    private int chopIdleVariant;
    private int chopPushBarkNext;
    private string chopIdleClip;
    private Vehicle serviceTruck;
    private Ped serviceDriver;
    /// <summary>
    /// In the shown code, phase 3 widens the collection abort radius from 100 m to 180 m.
    /// </summary>
    private int servicePhase;
    private int serviceDeadline;
    private Vector3 serviceGoal;
    private bool dogInTruck;
    private bool serviceLegacyRetry;
    private bool serviceBraking;
    private bool serviceExitRecoveryPending;
    private int serviceBrakeAt;
    private int serviceNextBrake;
    private int serviceParkAfter;
    private int serviceNextRetarget;
    private Vector3 serviceOrderedAt;
    private int serviceExitAttempts;
    private int serviceNextExitLog;
    private int serviceRepositions;
    private int serviceTripUntil;
    private float serviceDogZ;
    private float serviceDogBed;
    private int serviceDogSettle;
    private Ped deliveryDog;
    private Ped dogLeader;
    private bool dogDeparting;
    private bool dogVehicleTrip;
    private int departAfter;
    private int nextDogCheck;
    private int lastDogTask;
    private Vector3 lastDogPosition;
    private Vector3 dogLeadTarget;
    private int dogProgressAt;
    private int nextLeaderRoute;
    private bool dogHasFollowTask;
    private bool dogLeadingApproach;
    private int nextGreetingBark;
    private int serviceLastProgress;
    private Vector3 serviceLastPosition;
    private const string CarryDict = "dlb_carry";
    private const string CarryClip = "dlb_rail_grip";
    private Prop beachBoard;
    private Ped owner;
    private Prop beachSkin;
    private Prop borrowedSource;
    private int sourceHash;
    private Vector3 sourcePosition;
    private float halfWidth;
    private float halfThickness;
    private Vector3 skinCenter;
    private Vector3 deckAngles;
    private Vector3 carryAngles;
    private bool boardCarried;
    /// <summary>
    /// True while the player holds the board; a return can only be requested and a collection only
    /// continues while it is set.
    /// </summary>
    private bool pickupHeld;
    /// <summary>
    /// Game time of the next carry pose refresh, spaced 1.5 s apart during a collection.
    /// </summary>
    private int nextCarryCheck;
    private int noseUntil;
    private int rackSearchRays;
    private bool groundBoardHeld;
    private bool boardPlacedOnLand;
    private bool storedGroundHeld;
    private bool selectingHome;
    private bool homeLeftHeld;
    private bool homeRightHeld;
    private int homeSelection;
    private Blip homeBlip;
    private Prop homeRack;
    private float homeHeading;
    private int nextStorageUpdate;
    private Vector3 boardHome;
    private bool homeReady;
    private bool homeFindWall;
    private int nextHomeWallSearch;
    private int nextRackAssetLog;
    private bool rackModelPending;
    private int instructionMovie;
    private string[] instructionKeys;
    private string instructionSignature;
    private SurfMode surfMode;
    private Ped surfPed;
    private Vector3 surfPosition;
    private float surfHeading;
    private float shoreHeading;
    private float surfSpeed;
    private int surfLastTime;
    private int surfStateTime;
    private int surfAnimCheck;
    private bool surfPopHeld;
    private bool surfExitHeld;
    private bool surfSprint;
    private int surfRideDirection;
    private int surfSitDirection;
    private int surfFitAt;
    private bool surfFitPending;
    private int autoLaunchAfter;
    private int lastWaveSupport;
    private int autoCatchAfter;
    private string surfClip;
    private Vector3 surfHipOffset;
    private float lastSurfSurface;
    private bool bailHeld;
    private bool diveHeld;
    private int nextDive;
    private const int DiveMs = 2300;
    private float sitTurnBlend;
    private float duckEntrySpeed;
    private string maneuverClip;
    private int pumpUntil;
    private int pumpCooldown;
    private bool pumpHeld;
    private Prop recoveryBoard;
    private int recoveryPed;
    private int recoveryReady;
    private bool swimRequested;
    private bool recoverKeyHeld;
    private int nextSwimTask;
    private const int ClimbMs = 800;
    private const int PopUpMs = 800;
    private Vector3 climbBoardStart;
    private int climbApproach;
    private float surfRailAngle;
    private float surfPitchAngle;
    private float surfBalance;
    private float surfOverloadSeconds;
    private int surfSnapCooldown;
    private const string SurfDict = "dlb_waves";
    private float carveAmount;
    private bool dropLean;
    private bool returningFromNose;
    private bool noseHolding;
    private int noseDuration;
    private int noseStarted;
    private int noseEntryTurn;
    private bool previousFivePress;
    private float nosePhase;
    private float returnFromPhase;
    private int returnStarted;
    private const float WalkSpeed = 1.65f;
    private int wipeoutAt;
    private bool chopRecoverHeld;
    private PriretoBoard activePriretoBoard;
    private PriretoOwnership boardOwnership;
    private int orderCharacter;
    private int orderPrice;
    private bool orderPurchase;
    private bool orderPending;
    private bool activeBoardOwned;
    private bool priretoBridgeFailed;
    private const string PriretoTextureDict = "www_prireto_com";
    private bool priretoTextureRequested;
    private bool priretoTextureReady;
    private bool priretoTextureFailed;
    private int priretoTextureNextCheck;
    private bool npcVisit;
    private Vector3 npcBreak;
    private float npcShore;
    private int npcRemaining;
    private int npcSpawnAt;
    private int npcWaveAfter;
    private int npcVisitAt;
    private SpatialVoice oceanWash;
    private SpatialVoice oceanWashNext;
    private int oceanAt;
    private int oceanNextAt;
    private int oceanProbeAt;
    private int oceanLastAt;
    private float oceanGain;
    private float oceanTarget;
    private float oceanWaveHold;
    private int nextStrokeSound;
    private int strokeStarted;
    private string strokeClip;
    private SpatialVoice strokeVoice;
    private SpatialVoice rentalVoice;
    private Ped voiceActor;
    private Ped queuedVoiceActor;
    private string queuedRentalVoice;
    private int rentalVoiceUntil;
    private int voiceStarted;
    private int nextMouthCheck;
    private bool mouthTalking;
    private Vehicle selectingRoof;
    private int roofSelection;
    private int roofSelectStarted;
    private bool roofLeftHeld;
    private bool roofRightHeld;
    private int courierHeadingAt;
    private int gruntAt;
    private Ped gruntPed;
    private bool wipeoutCurse;
    private const string FoamDictionary = "mz_surffoam";
    private bool foamTextureRequested;
    private int nextImpactProbe;
    private int impactGraceUntil;
    private int impactHealth;
    private SpatialVoice diveSound;
    private int diveSoundAt;
    private SurfMode soundSurfMode;
    private int waterFxFrame;
    private int waterLoadLogAt;
    private bool waterFxRequested;

    /// <summary>
    /// Starts a 900 ms camera turn toward the actor, but only when the actor is alive, the player
    /// is available and out of water, and no character switch is in progress.
    /// </summary>
    private void FocusArrival(Ped actor)
    {
        Ped player = Game.Player.Character;
        if (!IsLiving(actor) || !Available(player) || player.IsInWater ||
            Function.Call<bool>(Hash.IS_PLAYER_SWITCH_IN_PROGRESS)) return;
        arrivalFocusActor = actor;
        arrivalFocusUntil = Game.GameTime + 900;
    }

    /// <summary>
    /// Each call turns the camera part of the way toward the focus actor. The turn ends early if
    /// time runs out, the actor or player is lost, or either look axis (controls 1 and 2) is moved
    /// beyond 0.05, so the player can always take the camera back.
    /// </summary>
    private void UpdateArrivalFocus()
    {
        if (arrivalFocusActor == null) return;
        if (Game.GameTime >= arrivalFocusUntil || !IsLiving(arrivalFocusActor) || !Available(Game.Player.Character) ||
            Math.Abs(Function.Call<float>(Hash.GET_CONTROL_NORMAL, 0, 1)) > 0.05f ||
            Math.Abs(Function.Call<float>(Hash.GET_CONTROL_NORMAL, 0, 2)) > 0.05f)
        {
            arrivalFocusActor = null;
            return;
        }
        Vector3 toActor = arrivalFocusActor.Position - GameplayCamera.Position;
        // Heading in the game's convention, where 0 faces +Y and a point at -X gives 90 degrees.
        float desired = (float)(Math.Atan2(-toActor.X, toActor.Y) * 180.0 / Math.PI);
        float current = GameplayCamera.Rotation.Z;
        // Wraps the difference into the range -180 to 180 so the camera takes the shorter way:
        // desired 170 and current -170 give (340 + 540) % 360 - 180 = -20.
        float delta = (((desired - current + 540f) % 360f) - 180f);
        float heading = Function.Call<float>(Hash.GET_GAMEPLAY_CAM_RELATIVE_HEADING);
        // Moves a share of the remaining angle that depends on frame time, capped at all of it: at
        // 60 fps about 0.117 of the gap per frame, which gives an eased turn.
        Function.Call(Hash.SET_GAMEPLAY_CAM_RELATIVE_HEADING, heading + delta * Math.Min(1f, Game.LastFrameTime * 7f));
    }

    /// <summary>
    /// Distance from the player to the board's model bounding box, measured in the board's local
    /// frame. The player's local position is clamped onto the box, so the result is 0 inside the
    /// box. Example: local X 1.0 against box X from -0.3 to 0.3 clamps to 0.3 and gives a 0.7 gap.
    /// A missing board returns float.MaxValue so every reach test fails.
    /// </summary>
    private static float BoardReachDistance(Ped player, Prop board)
    {
        if (board == null || !board.Exists()) return float.MaxValue;
        OutputArgument minimum = new OutputArgument();
        OutputArgument maximum = new OutputArgument();
        Function.Call(Hash.GET_MODEL_DIMENSIONS, board.Model.Hash, minimum, maximum);
        Vector3 low = minimum.GetResult<Vector3>();
        Vector3 high = maximum.GetResult<Vector3>();
        Vector3 local = board.GetPositionOffset(player.Position);
        float x = Math.Max(low.X, Math.Min(high.X, local.X));
        float y = Math.Max(low.Y, Math.Min(high.Y, local.Y));
        float z = Math.Max(low.Z, Math.Min(high.Z, local.Z));
        return new Vector3(local.X - x, local.Y - y, local.Z - z).Length();
    }

    /// <summary>
    /// Searches four board numbers, each in two model families, and returns the unattached, visible
    /// prop with the smallest reach distance no greater than 2 m. Because the test uses &lt;=, a
    /// later equal candidate replaces an earlier one. flat is always set to the ldn model of the
    /// matching number, whichever family matched, and stays Model(0) when nothing is found.
    /// </summary>
    private Prop FindBeachBoard(Ped player, out Model flat)
    {
        Prop best = null;
        flat = new Model(0);
        float bestDistance = 2f;
        for (int index = 1; index <= 4; index++)
        {
            Model candidateModel = new Model("prop_surf_board_ldn_0" + index);
            Model[] models = { new Model("prop_surf_board_0" + index), candidateModel };
            foreach (Model model in models)
            {
                // The closest-object query adds a prop the nearby-props list may also hold; a
                // duplicate only repeats the same distance test.
                List<Prop> candidates = new List<Prop>(World.GetNearbyProps(player.Position, 4.5f, model));
                int exact = Function.Call<int>(Hash.GET_CLOSEST_OBJECT_OF_TYPE, player.Position.X, player.Position.Y,
                    player.Position.Z, 4.5f, model.Hash, false, false, false);
                if (exact != 0) candidates.Add(Entity.FromHandle(exact) as Prop);
                foreach (Prop candidate in candidates)
                {
                    // Attached boards are skipped, such as ones already carried or racked.
                    if (candidate == null || !candidate.Exists() || !candidate.IsVisible ||
                        Function.Call<bool>(Hash.IS_ENTITY_ATTACHED, candidate.Handle)) continue;
                    float distance = BoardReachDistance(player, candidate);
                    if (distance <= bestDistance)
                    {
                        best = candidate;
                        flat = candidateModel;
                        bestDistance = distance;
                    }
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Game time of the next full board scan; scans run at most every 400 ms.
    /// </summary>
    private int beachBoardScanAt;
    /// <summary>
    /// Board found by the last scan, rechecked on every call between scans.
    /// </summary>
    private Prop nearbyBeachBoard;

    /// <summary>
    /// Shows the H pickup hint for a board within reach. The costly model search is throttled, but
    /// the cached board's existence, visibility and exact 2 m reach are checked on every call, so
    /// the hint drops as soon as the player steps away.
    /// </summary>
    private void ShowBeachBoardPickup(Ped player)
    {
        if (!Available(player) || player.IsInWater) return;
        if (Game.GameTime >= beachBoardScanAt)
        {
            Model flatModel;
            nearbyBeachBoard = FindBeachBoard(player, out flatModel);
            beachBoardScanAt = Game.GameTime + 400;
        }
        if (nearbyBeachBoard == null || !nearbyBeachBoard.Exists() || !nearbyBeachBoard.IsVisible ||
            BoardReachDistance(player, nearbyBeachBoard) > 2f) return;
        GroundBoardHint("H", "Pick up beach board");
    }

    /// <summary>
    /// State of one board-collection attendant; only one can be active, and RequestBoardReturn
    /// refuses a second while collectionCourier is set.
    /// </summary>
    private Ped collectionCourier;
    private Blip collectionBlip;
    private int collectionStarted;
    private int collectionNextRoute;
    private bool collectionGreeted;

    /// <summary>
    /// Branches run in a fixed order: the board must be carried on land, a car loads an active
    /// Prireto-type board first, an owned board goes home or onto a car, a borrowed rack board
    /// returns in place, and only otherwise is an attendant spawned. Every failure leaves the board
    /// with the player and shows a notice.
    /// </summary>
    private void RequestBoardReturn(Ped player)
    {
        if (surfMode != SurfMode.None || !boardCarried || player.IsInWater)
        {
            BoardNotice("Carry the board onto dry land first.");
            return;
        }
        Vehicle parkedCar = NearbyRoofCar(player);
        // An Prireto board goes onto a nearby car before any ownership or home check.
        if (activePriretoBoard != null && parkedCar != null)
        {
            LoadBoardOnCar(player, parkedCar);
            return;
        }
        if (IsOwnedActive(player))
        {
            if (NearBoardHome(player))
            {
                PutAway();
                BoardNotice("Board stored at home.");
                return;
            }
            // Owned boards reach this search only when the first car search found no car or the
            // board is not a Prireto-type one.
            Vehicle carForLoading = NearbyRoofCar(player);
            if (carForLoading != null)
            {
                LoadBoardOnCar(player, carForLoading);
                return;
            }
            BoardNotice("Bring your board to a parked car to load it, or home to store it.");
            return;
        }

        if (borrowedSource != null)
        {
            PutAway();
            BoardNotice("Beach board returned.");
            return;
        }
        if (collectionCourier != null)
        {
            BoardNotice("The collection attendant is already on the way.");
            return;
        }

        Vector3 spot;
        // Passing false asks for the far rings, so the attendant appears 5 to 28 m away and walks
        // in.
        if (!FindDeliverySpot(player, false, out spot))
        {
            BoardNotice("Move to open, dry ground for board collection.");
            return;
        }
        Model pedModel = new Model("a_m_y_beach_01");
        try
        {
            // The model load can wait up to 1.5 s, so player availability and the carry are
            // checked again after it; a failed load returns without a notice.
            if (!pedModel.Request(1500) || !Available(player) || !boardCarried) return;
            // Spawned facing the player, using the player's offset from the spot.
            collectionCourier = World.CreatePed(pedModel, spot, CourierTravelRules.Facing(
                player.Position.X - spot.X, player.Position.Y - spot.Y));
            if (!IsLiving(collectionCourier))
            {
                CancelBoardCollection();
                BoardNotice("Collection unavailable. Your board is still with you.");
                return;
            }
            collectionCourier.IsPersistent = true;
            collectionCourier.BlockPermanentEvents = true;
            ResetCourierWalk(collectionCourier);
            collectionStarted = Game.GameTime;
            collectionNextRoute = 0; collectionGreeted = false;
            BringDeliveryDog(collectionCourier);
            // In city locations the attendant must start a trip, presumably by the service truck;
            // if it cannot, everything spawned so far is released.
            if (CityLocation(player) && !StartCityTrip(collectionCourier, player, null, false))
            {
                CancelBoardCollection();
                BoardNotice("Pickup collection could not start. Please stand near a road.");
                return;
            }
            collectionBlip = collectionCourier.AddBlip();
            if (collectionBlip != null)
            {
                collectionBlip.Name = "Board collection";
                collectionBlip.Color = BlipColor.Yellow;
            }
            BoardNotice("Board collection requested. Keep holding the board. H cancels collection.");
        }
        catch (Exception)
        {
            CancelBoardCollection();
            BoardNotice("Collection unavailable. Your board is still with you.");
        }
        finally { pedModel.MarkAsNoLongerNeeded(); }
    }

    /// <summary>
    /// Runs repeatedly while a collection is active; cancel is the player's H press. It waits out a
    /// pending city trip, aborts on any lost condition, walks the attendant in, and on arrival
    /// moves the board skin from the player to the attendant.
    /// </summary>
    private void UpdateBoardCollection(Ped player, bool cancel)
    {
        if (cancel)
        {
            CancelBoardCollection();
            BoardNotice("Collection cancelled. You still have the board.");
            return;
        }
        SetInstructions(new[] { "H", "Cancel return" });
        // While the city trip is still pending, no abort or walk checks run, so the 120 s limit is
        // not checked yet either.
        if (IsLiving(collectionCourier) && CityTripPending(collectionCourier, player)) return;
        // Aborts if the attendant dies, the player enters water or drops the board, 120 s have
        // passed, or the attendant is farther than 100 m (32400 is 180 squared, used in service
        // phase 3).
        if (!IsLiving(collectionCourier) || player.IsInWater || !boardCarried ||
            Game.GameTime - collectionStarted > 120000 ||
            collectionCourier.Position.DistanceToSquared(player.Position) >
                (servicePhase == 3 ? 32400f : 10000f))
        {
            CancelBoardCollection();
            BoardNotice("Collection interrupted. Your board is still with you.");
            return;
        }
        if (Game.GameTime >= nextCarryCheck)
        {
            PlayCarry(player);
            AlignCarry(player);
            nextCarryCheck = Game.GameTime + 1500;
        }
        // Greets once, within 4 m (16 is 4 squared), with a camera turn and speech.
        if (!collectionGreeted && collectionCourier.Position.DistanceToSquared(player.Position) < 16f)
        {
            collectionGreeted = true;
            FocusArrival(collectionCourier);
            RentalSpeech("collection_hello", collectionCourier);
        }
        // The handoff needs both a close enough distance and a small enough height gap; until then
        // the attendant keeps walking toward a 1.5 m stop.
        if (!CourierTravelRules.CanHandoff(collectionCourier.Position.DistanceTo(player.Position),
            collectionCourier.Position.Z - player.Position.Z))
        {
            WalkCourier(collectionCourier, player, 1.5f);
            return;
        }

        // Clearing the walk task first lets the carry pose play on the attendant before the hand
        // position is read.
        Function.Call(Hash.CLEAR_PED_TASKS, collectionCourier.Handle);
        PlayCarry(collectionCourier);
        // Hand bone position converted into the attendant's local frame to set the board's height.
        Vector3 collectionHand = Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS,
            collectionCourier.Handle, 40269, 0f, 0f, 0f);
        Vector3 collectionOffset = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, collectionCourier.Handle,
            collectionHand.X, collectionHand.Y, collectionHand.Z);
        // Uses the measured hand height only when it is between 0.2 and 1.5 m, otherwise a fixed
        // height. Example: hand Z 0.6 and halfWidth 0.3 give 0.6 + 0.2934 - 0.56 = 0.3334.
        Vector3 rail = new Vector3(0.235f, 0.09f,
            Math.Abs(collectionOffset.Z) < 1.5f && collectionOffset.Z > 0.2f
                ? collectionOffset.Z + 0.978f * halfWidth - 0.56f : 0.978f * halfWidth - 0.1f);
        beachSkin.Detach();
        Attach(beachSkin, collectionCourier, rail + OnEdge(skinCenter), carryAngles);
        // If the attachment does not hold, the board is reattached to the player and the carry
        // restored before cancelling.
        if (!ConfirmAttachment(player, collectionCourier))
        {
            AlignCarry(player);
            PlayCarry(player);
            CancelBoardCollection();
            BoardNotice("Handoff interrupted. Your board is still with you.");
            return;
        }

        ResetCourierWalk(collectionCourier);
        // The tracked record keeps the attendant and board together for the departure after the
        // fields below are cleared.
        ReturnedBoard tracked = TrackReturnedBoard(collectionCourier, beachSkin,
            rail + OnEdge(skinCenter), carryAngles, deckAngles);
        // Both references are cleared before PutAway so the board now held by the attendant is no
        // longer treated as the player's carried skin.
        collectionCourier = null;
        beachSkin = null;
        StopCarryPose();
        if (collectionBlip != null && collectionBlip.Exists()) collectionBlip.Delete();
        collectionBlip = null;
        PutAway();
        RentalSpeech("collection", tracked.Courier);
        BeginReturnedBoardDeparture(tracked);
        BoardNotice("Board returned. The attendant has collected it.");
    }

    /// <summary>
    /// Releases the attendant and, if it is the truck driver or dog leader, the truck and dog too;
    /// it is then set back to ambient wandering and marked no longer needed.
    /// </summary>
    private void CancelBoardCollection()
    {
        ResetCourierWalk(collectionCourier);
        if (collectionCourier != null && serviceDriver == collectionCourier) ClearServiceTruck();
        if (collectionCourier != null && dogLeader == collectionCourier) ClearDeliveryDog();
        if (collectionBlip != null && collectionBlip.Exists()) collectionBlip.Delete();
        collectionBlip = null;
        if (collectionCourier != null && collectionCourier.Exists())
        {
            collectionCourier.BlockPermanentEvents = false;
            Function.Call(Hash.TASK_WANDER_STANDARD, collectionCourier.Handle, 10f, 10);
            collectionCourier.MarkAsNoLongerNeeded();
        }
        collectionCourier = null;
    }

    /// <summary>
    /// Tries rings of distances around the anchor, far to near: 28 to 5 m for collection, or 2 and
    /// 3.5 m when beside is set. Each ring tests front-left, front-right, behind and right in the
    /// anchor's own frame, and the first dry, clear spot wins. Example: 28 m with direction (0, -1,
    /// 0) probes 28 m straight behind.
    /// </summary>
    private static bool FindDeliverySpot(Ped anchor, bool beside, out Vector3 spot)
    {
        float[] ringDistances = beside ? new float[] { 2f, 3.5f } : new float[] { 28f, 22f, 16f, 10f, 5f };
        Vector3[] offsets = new[]
        {
            new Vector3(-0.7f, 0.7f, 0f), new Vector3(0.7f, 0.7f, 0f),
            new Vector3(0f, -1f, 0f), new Vector3(1f, 0f, 0f)
        };
        foreach (float distance in ringDistances)
        foreach (Vector3 direction in offsets)
        {
            Vector3 probe = anchor.GetOffsetPosition(direction * distance);
            // A safe ped coordinate is used only if it is non-zero and within 2 m of the probe (4
            // is 2 squared); otherwise the raw probe is tested next.
            Vector3 node = World.GetSafeCoordForPed(probe, false);
            if (node.DistanceToSquared(Vector3.Zero) > 0.01f && node.DistanceToSquared(probe) < 4f &&
                DrySpawn(anchor, node, beside, out spot)) return true;
            if (DrySpawn(anchor, probe, beside, out spot)) return true;
        }
        spot = Vector3.Zero;
        return false;
    }

    /// <summary>
    /// Accepts a probe only if it is at least 1 m (beside) or 4 m from the anchor, has ground
    /// within 2.2 m of the anchor's height, has no water more than 4 cm above that ground, and is
    /// not occupied within 0.55 m by vehicles or peds other than the anchor.
    /// </summary>
    private static bool DrySpawn(Ped anchor, Vector3 probe, bool beside, out Vector3 spot)
    {
        spot = Vector3.Zero;
        if (probe.DistanceToSquared(anchor.Position) < (beside ? 1f : 16f)) return false;
        OutputArgument ground = new OutputArgument();
        // Ground is sampled from 3 m above the anchor's height so slightly raised terrain is still
        // found.
        if (!Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, probe.X, probe.Y, anchor.Position.Z + 3f, ground, false, false))
            return false;
        float surface;
        if (Math.Abs(ground.GetResult<float>() - anchor.Position.Z) > 2.2f ||
            (WaterAt(probe, out surface) && surface > ground.GetResult<float>() + 0.04f)) return false;
        if (Function.Call<bool>(Hash.IS_POSITION_OCCUPIED, probe.X, probe.Y, ground.GetResult<float>() + 0.8f, 0.55f,
            false, true, true, false, false, anchor.Handle, false)) return false;
        // The spot is raised 8 cm above the ground.
        spot = new Vector3(probe.X, probe.Y, ground.GetResult<float>() + 0.08f);
        return true;
    }

    /// <summary>
    /// Sends the main courier toward the player and stores the player and courier positions and a
    /// check time 1.5 s ahead.
    /// </summary>
    private void RouteCourier(Ped player)
    {
        WalkCourier(courier, player, CourierStopDistance);
        lastRoutedPlayer = player.Position;
        lastCourierPosition = courier.Position;
        nextRouteCheck = Game.GameTime + 1500;
    }
}
