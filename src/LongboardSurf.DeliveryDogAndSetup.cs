/*
 * Runs a delivery dog that trails a courier or service driver, lets it lead an arriving courier up
 * to the player, and removes it when it leaves or any ped involved dies. It also checks road spawn
 * points for the service vehicle with shape-test probes, holds much of the partial class's state,
 * and wires the per-tick updates and the abort cleanup. Each tick, CheckDeliveryDog barks and then
 * calls FollowDogLeader at most every 650 ms. FollowDogLeader first lets LeadDeliveryApproach
 * claim the dog, and otherwise sends the dog to a dry spot beside, ahead of or behind its leader.
 * FindServiceRoadSpawn samples vehicle nodes in rings around the player and keeps the best-scoring
 * node whose footprint ClearPickupFootprint accepts.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

public sealed partial class LongboardSurf : Script
{
    private void FollowDogLeader()
    {
        // A dead or missing leader falls back to the courier; if neither is living, or walking is
        // not allowed, the dog keeps its current task.
        if (!IsLiving(dogLeader) && IsLiving(courier)) dogLeader = courier;
        if (!IsLiving(dogLeader) || !IsLiving(deliveryDog)) return;
        if (!CourierTravelRules.DogMayWalk(dogInTruck, dogLeader == serviceDriver, servicePhase)) return;
        if (LeadDeliveryApproach()) return;
        // Progress is sampled against the last recorded position, so dogProgressAt stays old while
        // the dog is stuck.
        if (deliveryDog.Position.DistanceTo(lastDogPosition) > .15f) { lastDogPosition = deliveryDog.Position; dogProgressAt = Game.GameTime; }
        // An existing task is reissued only after 2.2 s, or once the dog has made no progress for
        // 3 s.
        if (dogHasFollowTask && Game.GameTime - lastDogTask < 2200 && Game.GameTime - dogProgressAt < 3000) return;
        // Uses horizontal speed only, so falling or climbing does not change the direction of
        // travel.
        Vector3 velocity = dogLeader.Velocity; float leaderSpeed = (float)Math.Sqrt(velocity.X*velocity.X + velocity.Y*velocity.Y);
        // Below 0.25 m/s the velocity direction is noisy, so the leader's heading is used instead.
        Vector3 dir = leaderSpeed > .25f ? new Vector3(velocity.X/leaderSpeed,velocity.Y/leaderSpeed,0) : SurfForward(dogLeader.Heading);
        Vector3 side = new Vector3(dir.Y,-dir.X,0);
        Vector3 toDog = deliveryDog.Position - dogLeader.Position;
        // Counts as ahead when the dog's offset projects at least 0.5 m forward along the leader's
        // direction.
        bool ahead = toDog.X*dir.X + toDog.Y*dir.Y >= .5f;
        // Wider side offsets are used during a vehicle trip or when the dog is behind; the last
        // entry, 0, keeps the spot directly in line.
        float[] sides = dogVehicleTrip || !ahead ? new float[] { -1.15f, 1.15f, 0f } : new float[] { -.55f, .55f, 0f };
        Vector3 target = Vector3.Zero; bool found = false;
        foreach (float sideOffset in sides)
        {
            // During a vehicle trip the spot is 1.8 m behind the leader, otherwise 2.2 m ahead.
            // For example, a leader at the origin moving along +X gives the first candidate (2.2,
            // .55) with side offset -.55.
            Vector3 approx = dogLeader.Position + dir * (dogVehicleTrip ? -1.8f : 2.2f) + side * sideOffset;
            // A dog already within .65 m of a candidate is close enough, so nothing is issued this
            // round.
            if (deliveryDog.Position.DistanceTo(approx) < .65f) return;
            if (DrySpawn(dogLeader, approx, true, out target)) { found = true; break; }
        }
        if (!found) return;
        float distance = deliveryDog.Position.DistanceTo(target);
        if (distance < .45f) return;
        // Skips a new task when the target moved less than .65 m from the last one and the dog is
        // still making progress.
        if (dogHasFollowTask && target.DistanceTo(dogLeadTarget) < .65f && Game.GameTime - dogProgressAt < 3000) return;
        // The dog is unfrozen before tasking so the new task can move it.
        deliveryDog.IsPositionFrozen = false;
        // Runs at 2.8 when behind or more than 3.5 m away; otherwise at leader speed plus .5,
        // clamped to 1.25–2.4. A leader at 0.5 gives 1.25, and one at 3 gives 2.4.
        float speed = !ahead || distance > 3.5f ? 2.8f : Math.Max(1.25f, Math.Min(2.4f,leaderSpeed + .5f));
        // A straight-line task is used only under 8 m with a clear line of sight; otherwise the
        // dog uses the navmesh.
        if (distance < 8f && DogLeadPathClear(target)) Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, deliveryDog.Handle,
            target.X, target.Y, target.Z,
            speed, 3000, dogLeader.Heading, .3f);
        else Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, deliveryDog.Handle, target.X, target.Y, target.Z,
            speed, -1, .3f, 0, 0f);
        // These values feed the throttles above on the next call.
        dogLeadTarget = target;
        dogHasFollowTask = true; lastDogTask = Game.GameTime;
    }
    /// <summary>
    /// Returns true while the dog is leading the arriving courier to the player, which keeps
    /// FollowDogLeader from retasking it.
    /// </summary>
    private bool LeadDeliveryApproach()
    {
        if (!CourierTravelRules.DogMayLeadAttendant(dogVehicleTrip)) return false;
        Ped player = Game.Player.Character;
        if (dogDeparting || !IsLiving(player) || player.IsInWater) return false;
        // && binds tighter than ||, so this is true for the courier before the board is offered,
        // or for the collection courier before the greeting.
        bool arrival = dogLeader == courier && !offeredBoard || dogLeader == collectionCourier && !collectionGreeted;
        // Leading ends when the arrival is over or the leader is within 5 m of the player; the
        // leader is then sent to stop near the player once.
        if (!arrival || dogLeader.Position.DistanceTo(player.Position) < 5f)
        {
            if (dogLeadingApproach)
            {
                Vector3 halt = player.Position;
                Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, dogLeader.Handle,
                    halt.X, halt.Y, halt.Z,
                    1f, -1,
                    (dogLeader == courier ? CourierStopDistance : 1.8f), 0, 0f);
                // Cleared so the stop task is issued only on the first call after leading ends.
                dogLeadingApproach = false;
            }
            return false;
        }
        // Between reroutes this still returns true, so FollowDogLeader cannot overwrite the dog's
        // lead task.
        if (Game.GameTime < nextLeaderRoute) return true;
        Vector3 toPlayer = player.Position - dogLeader.Position;
        float horizontal = (float)Math.Sqrt(toPlayer.X*toPlayer.X + toPlayer.Y*toPlayer.Y);
        // Guards the division below when leader and player stand on almost the same spot.
        if (horizontal < .1f) return false;
        Vector3 direction = new Vector3(toPlayer.X/horizontal, toPlayer.Y/horizontal, 0f);
        // The dog's spot is 2.4 m short of the player, on the line from the leader.
        Vector3 dogSpot = player.Position - direction*2.4f, dryDogSpot;
        if (!DrySpawn(dogLeader, dogSpot, true, out dryDogSpot)) return false;
        Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, deliveryDog.Handle,
            dryDogSpot.X, dryDogSpot.Y, dryDogSpot.Z,
            1.7f, -1, .7f, 0, 0f);
        // The leader follows 1.8 m behind the dog, so the dog appears to lead the way.
        Function.Call(Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY, dogLeader.Handle,
            deliveryDog.Handle, 0f, -1.8f,
            0f, 1f, -1, 1.5f, true);
        dogLeadingApproach = true;
        // Routes are refreshed every 5 s, and the other two route timers are pushed half a second
        // past this one.
        nextLeaderRoute = Game.GameTime + 5000;
        nextRouteCheck = Game.GameTime + 5500;
        collectionNextRoute = Game.GameTime + 5500;
        // Cleared so FollowDogLeader issues a fresh task as soon as the approach stops claiming
        // the dog.
        dogHasFollowTask = false;
        return true;
    }
    private bool DogLeadPathClear(Vector3 target)
    {
        // Both ends are raised .5 m so ground bumps at the feet do not count as blockers.
        Vector3 from = deliveryDog.Position + new Vector3(0f, 0f, .5f), to = target + new Vector3(0f, 0f, .5f);
        OutputArgument blocked = new OutputArgument(), hit = new OutputArgument(), normal = new OutputArgument(), entity = new OutputArgument();
        int probe = Function.Call<int>(Hash.START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE, from.X, from.Y, from.Z, to.X, to.Y, to.Z, 19, deliveryDog.Handle, 4);
        // Counts as clear only when the result status is 2 and nothing was hit; any other status
        // counts as blocked.
        return Function.Call<int>(Hash.GET_SHAPE_TEST_RESULT, probe, blocked, hit, normal, entity) == 2 && blocked.GetResult<int>() == 0;
    }
    private void CheckDeliveryDog(Ped player)
    {
        // With no dog there is nothing to check, so the leader and player state is ignored.
        if (deliveryDog == null) return;
        if (!IsLiving(deliveryDog) || !IsLiving(player) || !IsLiving(dogLeader)) { ClearDeliveryDog(); return; }
        // A departing dog is removed once its time runs out or it is more than 40 m (1600 squared)
        // from the player.
        if (dogDeparting && (Game.GameTime >= departAfter || deliveryDog.Position.DistanceToSquared(player.Position) > 1600f)) { ClearDeliveryDog(); return; }
        if (!CourierTravelRules.DogMayWalk(dogInTruck, dogLeader == serviceDriver, servicePhase)) return;
        // Barks within 35 m (1225 squared), then waits 2.5 to 4.3 s before the next bark.
        if (deliveryDog.Position.DistanceToSquared(player.Position) < 1225f && Game.GameTime >= nextGreetingBark)
        { Function.Call(Hash.PLAY_ANIMAL_VOCALIZATION, deliveryDog.Handle, 2, "bark");
            nextGreetingBark = Game.GameTime + 2500 + deliveryRandom.Next(1800); }
        if (Game.GameTime < nextDogCheck) return; nextDogCheck = Game.GameTime + 650;
        FollowDogLeader();
    }
    [System.Diagnostics.Conditional("DEBUG")]
    private static void DogMotionLog(string message) { }
    /// <summary>
    /// Resets every dog field, with nextDogCheck set to 0, so the next dog starts from a clean
    /// state and is checked immediately.
    /// </summary>
    private void ClearDeliveryDog()
    {
        if (deliveryDog != null && deliveryDog.Exists()) deliveryDog.Delete();
        // Only a departing leader is released, and never the service driver.
        if (dogDeparting && dogLeader != null && dogLeader.Exists() && dogLeader != serviceDriver) dogLeader.MarkAsNoLongerNeeded();
        dogVehicleTrip = false;
        dogLeadingApproach = false;
        nextLeaderRoute = 0;
        deliveryDog = null; dogLeader = null; dogDeparting = false; departAfter = 0; dogHasFollowTask = false; nextDogCheck = 0;
    }
    /// <summary>
    /// Same line-of-sight test as DogLeadPathClear, but between any two points, and it skips the
    /// player's own ped.
    /// </summary>
    private bool RoadSegmentClear(Vector3 a, Vector3 b)
    {
        OutputArgument blocked = new OutputArgument(), hit = new OutputArgument(), normal = new OutputArgument(), entity = new OutputArgument();
        int probe = Function.Call<int>(Hash.START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE, a.X, a.Y, a.Z, b.X, b.Y, b.Z, 19, Game.Player.Character.Handle, 4);
        return Function.Call<int>(Hash.GET_SHAPE_TEST_RESULT, probe, blocked, hit, normal, entity) == 2 && blocked.GetResult<int>() == 0;
    }
    /// <summary>
    /// Accepts a vehicle node only if it is on the road, outside interiors and at least 7 m from
    /// any vehicle, and if a grid of probes finds level, dry, open ground.
    /// </summary>
    private bool ClearPickupFootprint(Vector3 node, float heading)
    {
        if (!Function.Call<bool>(Hash.IS_POINT_ON_ROAD, node.X, node.Y, node.Z, 0)) return false;
        if (Function.Call<int>(Hash.GET_INTERIOR_AT_COORDS, node.X, node.Y, node.Z + 1f) != 0) return false;
        if (Function.Call<bool>(Hash.IS_ANY_VEHICLE_NEAR_POINT, node.X, node.Y, node.Z, 7f)) return false;
        Vector3 forward = SurfForward(heading), right = SurfForward(heading + 90f);
        // Checks a 3×3 grid covering about 2.3 m across by 5.6 m along the node heading.
        foreach (float lateral in new[] { -1.15f, 0f, 1.15f })
        {
            foreach (float longitudinal in new[] { -2.8f, 0f, 2.8f })
            {
                Vector3 point = node + right * lateral + forward * longitudinal;
                OutputArgument blocked = new OutputArgument(), hit = new OutputArgument(), normal = new OutputArgument(), entity = new OutputArgument();
                // Probes downward from 1 m above to 2 m below each grid point; missing the ground
                // rejects the node.
                int probe = Function.Call<int>(Hash.START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE, point.X, point.Y, point.Z + 1f, point.X, point.Y, point.Z - 2f, 17, 0, 4);
                if (Function.Call<int>(Hash.GET_SHAPE_TEST_RESULT, probe, blocked, hit, normal, entity) != 2 || blocked.GetResult<int>() == 0) return false;
                Vector3 ground = hit.GetResult<Vector3>();
                // Ground must lie within .65 m of the node's height, and its normal Z must be at
                // least .94, which allows a slope of about 20°.
                if (Math.Abs(ground.Z - node.Z) > .65f || normal.GetResult<Vector3>().Z < .94f) return false;
                float water; if (WaterAt(ground, out water) && water >= ground.Z - .1f) return false;
                // Needs 3 m of open headroom above each grid point.
                if (!RoadSegmentClear(ground + new Vector3(0f, 0f, .2f), ground + new Vector3(0f, 0f, 3.2f))) return false;
            }
        }
        // At three heights, lines run 6 m along and 2.4 m across the footprint, so low walls,
        // rails and overhangs all reject the node.
        foreach (float height in new[] { .65f, 1.35f, 2.1f })
        {
            foreach (float lateral in new[] { -1.15f, 0f, 1.15f })
                if (!RoadSegmentClear(node + right*lateral - forward*3f + new Vector3(0f,0f,height),
                    node + right*lateral + forward*3f + new Vector3(0f,0f,height))) return false;
            foreach (float longitudinal in new[] { -2.8f, 0f, 2.8f })
                if (!RoadSegmentClear(node + forward*longitudinal - right*1.2f + new Vector3(0f,0f,height),
                    node + forward*longitudinal + right*1.2f + new Vector3(0f,0f,height))) return false;
        }
        return true;
    }
    private bool FindServiceRoadSpawn(Ped player, Vector3 goal, out Vector3 spawn, out float heading)
    {
        spawn = Vector3.Zero; heading = 0;
        // A goal within 1 m of the world origin counts as unset, and a goal more than 150 m (22500
        // squared) from the player is refused.
        if (goal.DistanceToSquared(Vector3.Zero) < 1f || goal.DistanceToSquared(player.Position) > 22500f) return false;
        bool found = false; float best = float.MaxValue;
        foreach (float radius in DeliverySpawnRules.Radii) for (int i=0;i<16;i++)
        {
            // Samples 16 bearings, 22.5° apart, on each radius.
            Vector3 approx = player.Position + SurfForward(i*22.5f)*radius;
            OutputArgument node = new OutputArgument(), nodeHeading = new OutputArgument();
            if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, approx.X, approx.Y, approx.Z, node, nodeHeading, 1, 3f, 0f)) continue;
            Vector3 nodePosition = node.GetResult<Vector3>();
            // The node's heading is adjusted toward the player using the offset from the node.
            float candidateHeading = CourierTravelRules.TowardHeading(nodeHeading.GetResult<float>(), player.Position.X-nodePosition.X, player.Position.Y-nodePosition.Y);
            float actualDistance = nodePosition.DistanceTo(player.Position);
            if (!DeliverySpawnRules.DistanceAllowed(actualDistance)) continue;
            float route = Function.Call<float>(Hash.CALCULATE_TRAVEL_DISTANCE_BETWEEN_POINTS, nodePosition.X, nodePosition.Y, nodePosition.Z, goal.X, goal.Y, goal.Z);
            if (!DeliverySpawnRules.RouteAllowed(route)) continue;
            bool inView = Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, nodePosition.X, nodePosition.Y, nodePosition.Z, 4f);
            float score = DeliverySpawnRules.Score(actualDistance, route, inView);
            // Lower scores are better; the costly footprint probes run only for a node that would
            // beat the current best.
            if (score >= best || !ClearPickupFootprint(nodePosition, candidateHeading)) continue;
            spawn = nodePosition; heading = candidateHeading; best = score; found = true;
        }
        // When nothing is found, spawn and heading stay at zero.
        return found;
    }
    private SurfStyle BoardStyle
    {
        get { return SurfAnimations.Style(activePriretoBoard); }
    }
    private string BoardMoveHint
    {
        // With Chop aboard, one fixed hint is shown; otherwise the hint depends on the board style
        // and whether the board supports nose riding.
        get { return !ChopAboard ? (BoardStyle == SurfStyle.Shortboard ? "R pump; A/D turn" : (SurfAnimations.Nose(activePriretoBoard) ? "hold R: hang five, then automatic hang ten" : "A/D sweeping carve")) : "A/D carve; Chop rides the nose"; }
    }
    private bool HasLooseBoard
    {
        get { return beachBoard != null && beachBoard.Exists(); }
    }

    private int chopDrySince=-1, chopJumpStarted=-1, chopBoardingAt=-1;
    private readonly BoardRecoveryRoute chopTailRoute = new BoardRecoveryRoute();
    private float chopOffsetZ=.45f, chopOffsetY=.8f, chopSeatedHeight=.35f;
    private readonly Dictionary<int, CourierWalkState> courierWalk = new Dictionary<int, CourierWalkState>();
    private readonly Random deliveryRandom = new Random();
    private float halfLength = 1.4f;
    private readonly List<GroundStoredBoard> groundBoards = new List<GroundStoredBoard>();
    private readonly Dictionary<int, Vector3> homePreviewPositions = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Prop> homeBoards = new Dictionary<int, Prop>();
    private int homeCharacter = int.MinValue;
    private int pumpStarted=-1, shoreSince=-1;
    private readonly BoardRecoveryRoute recoveryRoute = new BoardRecoveryRoute();
    private float noseScale = 1f;
    private int fiveHeldSince=-1, surfacedSince=-1;
    private int ownershipCharacter = int.MinValue;
    private readonly PriretoBeachGate beachGate = new PriretoBeachGate();
    private readonly PriretoRequestGate priretoRequestGate = new PriretoRequestGate();
    private int priretoLastSite = int.MinValue, priretoLastPage = int.MinValue;
    private readonly List<NpcSurfer> npcSurfers = new List<NpcSurfer>();
    private readonly Random npcRandom = new Random();
    private float underwaterMix = 1f;
    private float previousStrokePhase = -1f;
    private readonly List<ReturnedBoard> returnedBoards = new List<ReturnedBoard>();
    private readonly List<RoofBoard> roofBoards = new List<RoofBoard>();
    private int lastWipeoutVoice = -10000;
    private readonly List<FoamMark> surfFoam = new List<FoamMark>();
    private readonly Dictionary<int, Vector3> foamLastPosition = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, float> foamNextSpacing = new Dictionary<int, float>();
    private readonly Random foamPatternRandom = new Random();
    private readonly Dictionary<int, BoardWaterFx> boardWaterFx = new Dictionary<int, BoardWaterFx>();
    private readonly ParticleEffectAsset waterFxAsset = new ParticleEffectAsset("core");
    private readonly ParticleEffectAsset waterSplashAsset = new ParticleEffectAsset("scr_trevor1");
    private readonly List<WaterShot> waterShots = new List<WaterShot>();
    /// <summary>
    /// Tick runs every update in a fixed order each frame, and Aborted disposes effects and audio
    /// and removes spawned peds, props and vehicles when the script stops.
    /// </summary>
    public LongboardSurf()
    {
        Tick += (s, e) =>
        {
            // The instruction keys are reset at the start of each tick; AddChopInstructions and
            // DrawInstructions run last, after all the updates.
            instructionKeys = null;
            UpdatePriretoTextures();
            Ped player = Game.Player.Character;
            UpdatePriretoRental(player);
            UpdateOwnedStorage(player);
            UpdateReturnedBoard(player);
            UpdateServiceTruck();
            UpdateChopSurf(player);
            UpdateGroundStorage(player);
            UpdateCompanion();
            UpdateNpcSurfers(player);
            CheckDeliveryDog(player);
            UpdateRentalVoice();
            UpdateArrivalFocus();
            UpdatePaddleAudio();
            UpdateCourierHeading();
            UpdateWipeoutVoice();
            UpdateSurfWaterEffects();
            UpdateSurfSounds();
            UpdateOceanAmbience();
            AddChopInstructions();
            DrawInstructions();
        };
        Aborted += (s, e) =>
        {
            DisposeOceanAmbience();
            DisposeSurfSounds();
            DisposeSurfWaterEffects();
            ClearNpcSurfers();
            DisposeInstructions();
            AbortSurfChop();
            ClearGroundStorage();
            DisposePriretoTextures();
            PutAway();
            ClearOwnedStorage();
            ClearReturnedBoard();
            // ClearDeliveryDog runs after PutAway and before ClearServiceTruck.
            ClearDeliveryDog();
            ClearServiceTruck();
            DisposePaddleAudio();
            DisposeRentalVoice();
        };
    }
    /// <summary>
    /// Reports only the press edge. With held false and the key down, it returns true once; it then
    /// returns false while the key stays down.
    /// </summary>
    private static bool Edge(Keys key, ref bool held)
    {
        bool down = Game.IsKeyPressed(key);
        bool pressed = down && !held;
        held = down;
        return pressed;
    }
    private static void BoardNotice(string text) { Notification.Show(text, false); }
    private static bool IsLiving(Ped p)
    {
        // Checks the native dying state as well as IsDead, so a ped that is still dying already
        // counts as not living.
        return p != null && p.Exists() && !p.IsDead && !Function.Call<bool>(Hash.IS_PED_DEAD_OR_DYING, p.Handle, true);
    }
    /// <summary>
    /// Counts a ped as busy if it is attached to anything, or if a nearby board prop within 3 m is
    /// attached to it.
    /// </summary>
    private bool OtherBoardInUse(Ped p)
    {
        // A surfer attached to his own board is not a borrowed-board conflict.
        if (surfPed != null && p.Handle == surfPed.Handle && HasLooseBoard
            && Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ENTITY, p.Handle, beachBoard.Handle))
            return false;
        if (Function.Call<bool>(Hash.IS_ENTITY_ATTACHED, p.Handle)) return true;
        foreach (Prop prop in World.GetNearbyProps(p.Position, 3f,
            new Model("discoexp_board")))
            if (prop.Exists() && Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ENTITY,
                prop.Handle, p.Handle)) return true;
        return false;
    }
    private void StopOwnPose(Ped p, string dict, string clip)
    {
        // The stop is sent only while that clip is actually playing, and it blends out over 2.
        if (IsLiving(p) && !string.IsNullOrEmpty(clip) && Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, p.Handle,
            dict, clip, 3))
            Function.Call(Hash.STOP_ANIM_TASK, p.Handle,
                dict, clip, 2f);
    }
    private void StopCarryPose() { StopOwnPose(owner, CarryDict, CarryClip); }
    private void PutAway()
    {
        // Leaves Chop mode first, then detaches the surfer and restores leg IK before the board
        // and owner references are dropped.
        boardPlacedOnLand = false;
        LandSurfChop(false);
        if (surfPed != null && surfPed.Exists()) surfPed.Detach();
        if (surfPed != null && surfPed.Exists()) Function.Call(Hash.SET_PED_CAN_LEG_IK, surfPed.Handle, true);
        CancelBoardCollection();
        orderPending = false;
        activeBoardOwned = false;
        activePriretoBoard = null;
        DisposeRentalVoice();
        DismissCourier(false);
        StopCarryPose(); StopOwnPose(owner, SurfDict, surfClip);
        if (beachSkin != null && beachSkin.Exists()) beachSkin.Delete(); beachSkin = null;
        // The borrowed prop is shown again only if it still has the same model and lies within .2
        // m (.04 squared) of where it was taken from.
        if (borrowedSource != null && borrowedSource.Exists() && borrowedSource.Model.Hash == sourceHash &&
            borrowedSource.Position.DistanceToSquared(sourcePosition) < .04f)
            borrowedSource.IsVisible = true;
        borrowedSource = null;
        if (HasLooseBoard) beachBoard.Delete(); beachBoard = null; owner = null;
        boardCarried = false;
        // Resets the surf state to None so the next session starts with no surfer, clip or wipeout
        // time.
        recoveryBoard = null; surfPed = null; surfMode = SurfMode.None; surfClip = null; wipeoutAt = 0;
    }
}
