/*
 * Runs a pickup-truck delivery in the city. StartCityTrip spawns a truck on a nearby road with the
 * staff ped driving, the board loaded and the dog seated in the bed. CityTripPending and
 * CheckServiceArrival then move the trip through numbered phases: 1 driving, 2 getting out, 3 on
 * foot, 4 getting back in and 5 driving away. UpdateServiceTruck runs the departure phases and
 * releases the truck, and ClearServiceTruck resets the shared service fields to phase 0 on the
 * failure paths. WalkCourier and ClearCourierWalk choose between a straight walk and a navmesh
 * route using per-ped progress state, and BringDeliveryDog spawns a dog that follows its assigned
 * leader.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System;
using System.Windows.Forms;
using System.Collections.Generic;

public sealed partial class LongboardSurf : Script
{
    /// <summary>
    /// Called each phase-1 tick from CityTripPending. It may retarget the goal when the player has
    /// moved from where the trip was ordered, then opens a brake window once the truck is near.
    /// While braking it re-issues a temporary vehicle action every second. Once the truck has
    /// stopped and its exit is clear, it sets the handbrake, tells the driver to get out and moves
    /// to phase 2 with an 8 s deadline.
    /// </summary>
    private void CheckServiceArrival(Ped player, Ped staff)
    {
        int now = Game.GameTime;
        if (!serviceBraking && DeliveryArrivalRules.Retarget(
            player.Position.DistanceTo(serviceOrderedAt), now, serviceNextRetarget))
        {
            // Set before the street lookup, so a failed lookup still waits 4 s before the next
            // try.
            serviceNextRetarget = now + 4000;
            Vector3 target = World.GetNextPositionOnStreet(player.Position, false);
            // A zero vector counts as a failed lookup. 22500 is 150 squared, so a goal more than
            // 150 m from the player is ignored and the old goal is kept.
            if (target.DistanceToSquared(Vector3.Zero) > 1 && target.DistanceToSquared(player.Position) < 22500f)
            {
                serviceGoal = target;
                // Resetting the order point makes later retarget checks measure distance from
                // here.
                serviceOrderedAt = player.Position;
                DriveServiceRoute();
            }
        }
        // Evaluated every tick, including while braking, because losing nearness ends the brake
        // window.
        bool near = DeliveryArrivalRules.Nearby(
            serviceTruck.Position.DistanceTo(player.Position),
            serviceTruck.Position.DistanceTo(serviceGoal),
            serviceTruck.Position.Z - player.Position.Z,
            now - serviceLastProgress);
        // serviceParkAfter blocks a new brake attempt for 3 s after an abandoned one. It starts at
        // 0, so the first attempt can begin at once.
        if (!serviceBraking && now >= serviceParkAfter && near)
        {
            serviceBraking = true;
            serviceBrakeAt = now;
            // Zero makes the first brake action go out in this same tick.
            serviceNextBrake = 0;
        }
        if (serviceBraking)
        {
            // Gives up after 8 s, or as soon as the truck drifts out of range, then resumes the
            // route and waits 3 s before braking can start again.
            if (now - serviceBrakeAt > 8000 || !near)
            {
                serviceBraking = false;
                serviceParkAfter = now + 3000;
                DriveServiceRoute();
                return;
            }
            if (now >= serviceNextBrake)
            {
                Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, staff.Handle, serviceTruck.Handle, 27, 2000);
                serviceNextBrake = now + 1000;
            }
            if (!DeliveryArrivalRules.Stopped(serviceTruck.Speed))
            {
                return;
            }
            // A stopped truck whose exit is blocked is repositioned instead of unloading.
            // serviceBraking stays set, so the next tick brakes again.
            if (!ServiceExitClear())
            {
                if (now >= serviceNextExitLog)
                {
                    serviceNextExitLog = now + 5000;
                }
                RepositionService(player);
                return;
            }
            // The handbrake holds the empty truck still. The carry pose and tasks are cleared so
            // that nothing overrides the leave-vehicle task.
            Function.Call(Hash.SET_VEHICLE_HANDBRAKE, serviceTruck.Handle, true);
            StopOwnPose(staff, CarryDict, CarryClip);
            Function.Call(Hash.CLEAR_PED_TASKS, staff.Handle);
            Function.Call(Hash.TASK_LEAVE_VEHICLE, staff.Handle, serviceTruck.Handle, 0);
            // Resets the exit-retry state that phase 2 works with.
            serviceExitAttempts = 0;
            serviceExitRecoveryPending = false;
            serviceBraking = false;
            servicePhase = 2;
            serviceDeadline = now + 8000;
        }
    }
    /// <summary>
    /// Returns false without touching state when the player is not at a city location or the staff
    /// is dead. Otherwise it drops any earlier truck, spawns a new one on a road toward the street
    /// point nearest the player, and starts phase 1 with a 150 s limit. legacy is passed to
    /// CreateDeliveryPickup and stored so that CityTripPending allows only one rebuild. Any failed
    /// step or exception leaves the trip at phase 0.
    /// </summary>
    private bool StartCityTrip(Ped staff, Ped player, Prop board, bool legacy = false)
    {
        if (!CityLocation(player) || !IsLiving(staff))
        {
            return false;
        }
        ClearServiceTruck();
        serviceLegacyRetry = legacy;
        serviceRepositions = 0;
        try
        {
            serviceGoal = World.GetNextPositionOnStreet(player.Position, false);
            serviceOrderedAt = player.Position;
            // Blocks retargeting for the first 4 s of the trip.
            serviceNextRetarget = Game.GameTime + 4000;
            serviceBraking = false;
            serviceParkAfter = 0;
            Vector3 spawn;
            float heading;
            if (!FindServiceRoadSpawn(player, serviceGoal, out spawn, out heading))
            {
                return false;
            }
            Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, staff.Handle);
            serviceTruck = CreateDeliveryPickup(staff, spawn, heading, legacy);
            if (serviceTruck == null)
            {
                return false;
            }
            // serviceDriver is set before the dog is brought, so BringDeliveryDog sees this staff
            // as the truck's driver.
            serviceDriver = staff;
            Function.Call(Hash.SET_VEHICLE_ENGINE_ON, serviceTruck.Handle, true, true, false);
            // The board is optional, but a board that exists and cannot be loaded onto the truck
            // aborts the whole trip.
            if (board != null && board.Exists() && !TryLoadServiceBoard(board, serviceTruck, deckAngles))
            {
                ClearServiceTruck();
                return false;
            }
            if (!IsLiving(deliveryDog))
            {
                BringDeliveryDog(staff);
            }
            // Only a dog led by this staff counts as riding along with the truck.
            dogVehicleTrip = dogLeader == staff;
            SeatServiceDog();
            servicePhase = 1;
            serviceTripUntil = Game.GameTime + 150000;
            serviceDeadline = serviceTripUntil;
            // Progress tracking starts at the spawn point, so the 25 s stall timer in
            // CityTripPending counts from now.
            serviceLastProgress = Game.GameTime;
            serviceLastPosition = spawn;
            DriveServiceRoute();
            BoardNotice("The attendant is coming by pickup.");
            return true;
        }
        catch (System.Exception)
        {
            ClearServiceTruck();
            return false;
        }
    }
    /// <summary>
    /// Local Y of the truck bed. The dog's seat point is 0.15 m further along Y.
    /// </summary>
    private float ServiceBedY { get { return -1.25f; } }
    /// <summary>
    /// Casts a line probe straight down through the truck at local (x, y), from 1.35 m to -0.8 m,
    /// ignoring the player character, and returns the hit height in truck-local Z. It succeeds only
    /// when the probe hits the truck itself, the surface faces mostly up (world normal Z above
    /// 0.8), and the height is under 0.85, so higher or steeper surfaces are rejected.
    /// </summary>
    private bool ServiceBedHeight(float x, float y, out float z)
    {
        z = 0;
        Vector3 top = serviceTruck.GetOffsetPosition(new Vector3(x, y, 1.35f));
        Vector3 bottom = serviceTruck.GetOffsetPosition(new Vector3(x, y, -0.8f));
        var hit = new OutputArgument();
        var point = new OutputArgument();
        var normal = new OutputArgument();
        var entity = new OutputArgument();
        int ray = Function.Call<int>(Hash.START_SHAPE_TEST_LOS_PROBE, top.X, top.Y, top.Z,
            bottom.X, bottom.Y, bottom.Z, 2, Game.Player.Character.Handle, 4);
        // The result is read in the same call that starts the probe, and any status other than 2
        // counts as a miss.
        if (Function.Call<int>(Hash.GET_SHAPE_TEST_RESULT, ray, hit, point, normal, entity) != 2
            || hit.GetResult<int>() == 0 || entity.GetResult<int>() != serviceTruck.Handle)
        {
            return false;
        }
        Vector3 local = serviceTruck.GetPositionOffset(point.GetResult<Vector3>());
        z = local.Z;
        return normal.GetResult<Vector3>().Z > 0.8f && z < 0.85f;
    }
    /// <summary>
    /// Re-attaching with a new serviceDogZ is how SettleServiceDog raises or lowers the dog. The x
    /// of 0.52 and the Y of bed + 0.15 match the point probed in SeatServiceDog.
    /// </summary>
    private void AttachServiceDog()
    {
        Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, deliveryDog.Handle, serviceTruck.Handle,
            -1, 0.52f, ServiceBedY + 0.15f, serviceDogZ, 0, 0, 0, false, false, false, true, 2, true);
    }
    /// <summary>
    /// Puts a living dog into the truck bed. It measures the bed height, waits up to 1.5 s for the
    /// sitting animation, attaches the dog at that height, and opens a 4 s window in which
    /// SettleServiceDog corrects the height.
    /// </summary>
    private void SeatServiceDog()
    {
        if (!IsLiving(deliveryDog) || serviceTruck == null || !serviceTruck.Exists())
        {
            return;
        }
        Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, deliveryDog.Handle);
        if (!ServiceBedHeight(0.52f, ServiceBedY + 0.15f, out serviceDogBed))
        {
            // Fallback local bed height when the probe misses.
            serviceDogBed = 0.05f;
        }
        Function.Call(Hash.REQUEST_ANIM_DICT, "creatures@retriever@amb@world_dog_sitting@base");
        int deadline = Game.GameTime + 1500;
        // Blocks with Wait(0) for at most 1.5 s. If the dictionary is still not loaded, the dog is
        // attached without the sitting animation.
        while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, "creatures@retriever@amb@world_dog_sitting@base") && Game.GameTime < deadline)
        {
            Wait(0);
        }
        serviceDogZ = serviceDogBed;
        AttachServiceDog();
        if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, "creatures@retriever@amb@world_dog_sitting@base"))
        {
            Function.Call(Hash.TASK_PLAY_ANIM, deliveryDog.Handle,
                "creatures@retriever@amb@world_dog_sitting@base", "base", 4f, -4f, -1, 1, 1f, false, false, false);
        }
        dogInTruck = true;
        serviceDogSettle = Game.GameTime + 4000;
    }
    /// <summary>
    /// For 4 s after seating, nudges the attach height so the average truck-local Z of the dog's
    /// two finger bones sits 0.025 above the bed. Each call moves at most 0.04 and does nothing
    /// within 0.01. Example: bed 0.30 and fingers averaging 0.20 give an error of 0.125, so
    /// serviceDogZ rises by 0.04, and later calls continue until the error is under 0.01.
    /// </summary>
    private void SettleServiceDog()
    {
        if (!dogInTruck || !IsLiving(deliveryDog) || Game.GameTime > serviceDogSettle)
        {
            return;
        }
        float average = 0f;
        int count = 0;
        foreach (string bone in new string[] { "SKEL_L_Finger01", "SKEL_R_Finger01" })
        {
            int index = Function.Call<int>(Hash.GET_ENTITY_BONE_INDEX_BY_NAME, deliveryDog.Handle, bone);
            if (index >= 0)
            {
                Vector3 world = Function.Call<Vector3>(Hash.GET_WORLD_POSITION_OF_ENTITY_BONE, deliveryDog.Handle, index);
                average += serviceTruck.GetPositionOffset(world).Z;
                count++;
            }
        }
        // Both bones are required, because one bone alone would give a one-sided reading.
        if (count != 2)
        {
            return;
        }
        float error = serviceDogBed + 0.025f - average / count;
        if (Math.Abs(error) < 0.01f)
        {
            return;
        }
        serviceDogZ += Math.Max(-0.04f, Math.Min(0.04f, error));
        AttachServiceDog();
    }
    /// <summary>
    /// Clears dogInTruck first, so the flag drops even when the dog is dead. A living dog is
    /// detached, unfrozen and given collision back. It is moved to a delivery spot near the driver
    /// when one is found, then set to follow its leader again.
    /// </summary>
    private void UnseatServiceDog()
    {
        dogInTruck = false;
        if (!IsLiving(deliveryDog))
        {
            return;
        }
        deliveryDog.Detach();
        deliveryDog.IsPositionFrozen = false;
        Function.Call(Hash.SET_ENTITY_COLLISION, deliveryDog.Handle, true, true);
        Function.Call(Hash.CLEAR_PED_TASKS, deliveryDog.Handle);
        Vector3 spot;
        if (IsLiving(serviceDriver) && FindDeliverySpot(serviceDriver, true, out spot))
        {
            deliveryDog.Position = spot;
        }
        FollowDogLeader();
    }
    /// <summary>
    /// Runs the arrival half of a trip for the staff who is the current truck driver in phases 1
    /// and 2. Returns true while the trip still owns the staff, including the tick in which it is
    /// aborted. Returns false when the staff is not on a trip, or has just left the truck and
    /// entered phase 3, so the caller takes over on foot.
    /// </summary>
    private bool CityTripPending(Ped staff, Ped player)
    {
        if (serviceDriver == null || staff.Handle != serviceDriver.Handle || servicePhase == 0 || servicePhase >= 3)
        {
            return false;
        }
        // Past the 150 s limit, a courier's delivery is put away and any other staff cancels the
        // board collection.
        if (Game.GameTime > serviceTripUntil)
        {
            bool assigned = staff == courier;
            ClearServiceTruck();
            if (assigned) PutAway(); else CancelBoardCollection();
            BoardNotice(assigned
                ? "The delivery could not reach you safely. Please order again at an open spot."
                : "The attendant could not reach you safely. Please try an open spot. Your board is still with you.");
            return true;
        }
        // A vanished truck is rebuilt once with the legacy flag, and serviceLegacyRetry blocks a
        // second rebuild. A courier's rebuild carries beachSkin again.
        if (serviceTruck == null || !serviceTruck.Exists())
        {
            bool assigned = staff == courier;
            if (!serviceLegacyRetry && StartCityTrip(staff, player, assigned ? beachSkin : null, true))
            {
                return true;
            }
            ClearServiceTruck();
            if (assigned) PutAway(); else CancelBoardCollection();
            BoardNotice("Pickup delivery was interrupted. Please order again near a road.");
            return true;
        }
        if (servicePhase == 1)
        {
            // Progress means moving more than 3 m (9 is 3 squared) from the last mark. 25 s
            // without progress ends the trip.
            if (serviceTruck.Position.DistanceToSquared(serviceLastPosition) > 9f)
            {
                serviceLastPosition = serviceTruck.Position;
                serviceLastProgress = Game.GameTime;
            }
            CheckServiceArrival(player, staff);
            // Checks servicePhase again because CheckServiceArrival may have moved the trip to
            // phase 2.
            if (servicePhase == 1 && (Game.GameTime > serviceDeadline
                || Game.GameTime - serviceLastProgress > 25000))
            {
                bool assigned = staff == courier;
                ClearServiceTruck();
                if (assigned) PutAway(); else CancelBoardCollection();
                BoardNotice("The pickup could not reach you. Please order again near an open road.");
                return true;
            }
        }
        // The in-vehicle test is repeated below, so if the driver is out once RetryServiceExit
        // returns, phase 3 starts in this same tick.
        if (servicePhase == 2 && Function.Call<bool>(Hash.IS_PED_IN_VEHICLE, staff.Handle, serviceTruck.Handle, false))
        {
            RetryServiceExit(staff, player);
        }
        if (servicePhase == 2 && !Function.Call<bool>(
            Hash.IS_PED_IN_VEHICLE, staff.Handle, serviceTruck.Handle, false))
        {
            if (serviceExitRecoveryPending)
            {
                // Passes a fixed 6000 in the elapsed-time slot that CheckServiceArrival fills with
                // the time since last progress.
                bool nearRecovery = DeliveryArrivalRules.Nearby(
                    serviceTruck.Position.DistanceTo(player.Position),
                    serviceTruck.Position.DistanceTo(serviceGoal),
                    serviceTruck.Position.Z - player.Position.Z, 6000);
                Vector3 spotRecovery;
                bool foundRecovery = ServiceExitSpot(out spotRecovery);
                bool inVehicleRecovery = Function.Call<bool>(Hash.IS_PED_IN_ANY_VEHICLE, staff.Handle, false);
                if (CourierTravelRules.RecoveryPlacement(serviceExitRecoveryPending, inVehicleRecovery,
                        nearRecovery, DeliveryArrivalRules.Stopped(serviceTruck.Speed), foundRecovery))
                {
                    Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, staff.Handle, spotRecovery.X, spotRecovery.Y, spotRecovery.Z,
                        false, false, true);
                    staff.Heading = CourierTravelRules.Facing(player.Position.X - spotRecovery.X,
                        player.Position.Y - spotRecovery.Y);
                }
                // Recovery is tried only once, and the flag clears whether or not the driver was
                // moved.
                serviceExitRecoveryPending = false;
            }
            servicePhase = 3;
            Function.Call(Hash.CLEAR_PED_TASKS, staff.Handle);
            ResetCourierWalk(staff);
            UnseatServiceDog();
            rentalStarted = Game.GameTime;
            collectionStarted = Game.GameTime;
            if (staff == courier && beachSkin != null && beachSkin.Exists())
            {
                // The board's attach Z comes from bone 40269's height in the driver's local frame,
                // plus a halfWidth term and the OnEdge(skinCenter) offset, so the carry height
                // follows the driver model.
                Vector3 grip = Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, staff.Handle, 40269, 0f, 0f, 0f);
                Vector3 bone = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, staff.Handle, grip.X, grip.Y, grip.Z);
                Attach(beachSkin, staff, new Vector3(0.235f, 0.09f, bone.Z + 0.978f * halfWidth - 0.56f)
                    + OnEdge(skinCenter), carryAngles);
                PlayCarry(staff);
                RouteCourier(player);
            }
            else
            {
                // Without a board to carry, only collectionNextRoute is reset to 0.
                collectionNextRoute = 0;
            }
            return false;
        }
        return true;
    }
    /// <summary>
    /// Sends the driver back into the truck for departure: it clears the carry pose, re-seats the
    /// dog, and moves to phase 4 with a 15 s deadline. Returns false when there is no live truck or
    /// the staff is not its driver.
    /// </summary>
    private bool BeginCityDeparture(Ped staff)
    {
        if (serviceTruck == null || !serviceTruck.Exists() || serviceDriver == null || staff.Handle != serviceDriver.Handle)
        {
            return false;
        }
        StopOwnPose(staff, CarryDict, CarryClip);
        SeatServiceDog();
        Function.Call(Hash.TASK_ENTER_VEHICLE, staff.Handle, serviceTruck.Handle,
            12000, -1, 1.3f, 1, 0);
        servicePhase = 4;
        serviceDeadline = Game.GameTime + 15000;
        return true;
    }
    /// <summary>
    /// Per-call upkeep of the truck. It drops the trip when the player or the driver is dead and
    /// keeps the dog settled. In phase 4 it waits for the driver to be seated, then releases the
    /// handbrake and wanders as phase 5. Phase 5 ends after 60 s or once the truck is more than 120
    /// m from the player.
    /// </summary>
    private void UpdateServiceTruck()
    {
        if (serviceTruck == null)
        {
            return;
        }
        if (!IsLiving(Game.Player.Character) || !IsLiving(serviceDriver))
        {
            ClearServiceTruck();
            return;
        }
        if (!serviceTruck.Exists())
        {
            // In phases 1 and 2 a missing truck is left for CityTripPending, which can rebuild it;
            // in other phases the trip simply resets.
            if (servicePhase != 1 && servicePhase != 2)
            {
                ClearServiceTruck();
            }
            return;
        }
        SettleServiceDog();
        if (servicePhase == 4)
        {
            if (Function.Call<bool>(Hash.IS_PED_IN_VEHICLE, serviceDriver.Handle, serviceTruck.Handle, false))
            {
                Function.Call(Hash.SET_VEHICLE_HANDBRAKE, serviceTruck.Handle, false);
                servicePhase = 5;
                serviceDeadline = Game.GameTime + 60000;
                Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, serviceDriver.Handle, serviceTruck.Handle,
                    12f, 786603);
            }
            else if (Game.GameTime > serviceDeadline)
            {
                // The driver did not get in within 15 s, so the dog is put down and the truck is
                // released.
                UnseatServiceDog();
                ClearServiceTruck();
            }
        }
        else if (servicePhase == 5 && (Game.GameTime > serviceDeadline
            || serviceTruck.Position.DistanceToSquared(Game.Player.Character.Position) > 120f * 120f))
        {
            ClearServiceTruck();
        }
    }
    /// <summary>
    /// Ends any trip. It unseats a riding dog, resets the braking and recovery flags, releases the
    /// handbrake, and hands the truck back to the game with MarkAsNoLongerNeeded. Then it nulls the
    /// truck and driver and returns to phase 0. Only the driver reference is dropped; the ped
    /// itself is not deleted.
    /// </summary>
    private void ClearServiceTruck()
    {
        if (dogInTruck)
        {
            UnseatServiceDog();
        }
        serviceBraking = false;
        serviceExitRecoveryPending = false;
        serviceParkAfter = 0;
        if (serviceTruck != null && serviceTruck.Exists())
        {
            Function.Call(Hash.SET_VEHICLE_HANDBRAKE, serviceTruck.Handle, false);
            serviceTruck.MarkAsNoLongerNeeded();
        }
        serviceTruck = null;
        serviceDriver = null;
        servicePhase = 0;
    }
    /// <summary>
    /// Dropping the entry makes the ped's next WalkCourier call start with fresh state and NextTask
    /// 0, as a first route.
    /// </summary>
    private void ResetCourierWalk(Ped staff)
    {
        if (staff != null)
        {
            courierWalk.Remove(staff.Handle);
        }
    }
    /// <summary>
    /// Tests whether a straight walk to target is open. The distance must be 0.1 to 50 m and pass
    /// NpcDryPath. Then six line probes, in three parallel lanes (-0.35, 0 and +0.35 m sideways) at
    /// 0.45 m and 1.1 m up, must all complete with no hit.
    /// </summary>
    private bool ClearCourierWalk(Ped staff, Vector3 target)
    {
        Vector3 start = staff.Position;
        Vector3 path = target - start;
        float length = path.Length();
        if (length < 0.1f || length > 50f || !NpcDryPath(start, target))
        {
            return false;
        }
        // Perpendicular in the ground plane. Dividing by the full 3D length gives exactly 0.35 m
        // lane spacing only on flat paths, and slightly less on slopes.
        Vector3 side = new Vector3(-path.Y, path.X, 0) * (0.35f / length);
        foreach (float offset in new float[] { -1f, 0f, 1f })
        {
            foreach (float lift in new float[] { 0.45f, 1.1f })
            {
                Vector3 from = start + side * offset + new Vector3(0, 0, lift);
                Vector3 to = target + side * offset + new Vector3(0, 0, lift);
                var hit = new OutputArgument();
                var point = new OutputArgument();
                var normal = new OutputArgument();
                var entity = new OutputArgument();
                int status = Function.Call<int>(Hash.GET_SHAPE_TEST_RESULT, Function.Call<int>(
                    Hash.START_SHAPE_TEST_LOS_PROBE, from.X, from.Y, from.Z, to.X, to.Y, to.Z,
                    19, staff.Handle, 4), hit, point, normal, entity);
                if (status != 2 || hit.GetResult<int>() != 0)
                {
                    return false;
                }
            }
        }
        return true;
    }
    /// <summary>
    /// Walks staff toward the player and stops stop metres short, keeping per-handle progress state
    /// in courierWalk. A new task goes out at most every 6.5 s unless the player moves more than 2
    /// m from the last target. When CourierTravelRules.ShouldRoute declines, the next check is 1.5
    /// s later.
    /// </summary>
    private void WalkCourier(Ped staff, Ped player, float stop)
    {
        if (!IsLiving(staff))
        {
            return;
        }
        int now = Game.GameTime;
        CourierWalkState state;
        if (!courierWalk.TryGetValue(staff.Handle, out state))
        {
            state = new CourierWalkState { Position = staff.Position, ProgressAt = now };
            courierWalk[staff.Handle] = state;
        }
        // 0.36 is 0.6 squared, so moving more than 0.6 m counts as progress.
        if (staff.Position.DistanceToSquared(state.Position) > 0.36f)
        {
            state.Position = staff.Position;
            state.ProgressAt = now;
        }
        bool playerMoved = state.Target.DistanceToSquared(player.Position) > 4f;
        if (now < state.NextTask && !playerMoved)
        {
            return;
        }
        if (!CourierTravelRules.ShouldRoute(state.NextTask == 0, playerMoved, now - state.ProgressAt))
        {
            state.NextTask = now + 1500;
            return;
        }
        Vector3 target = player.Position;
        Vector3 away = staff.Position - target;
        float distance = away.Length();
        // Example: a staff 10 m from the player with stop 2 gets a target 2 m from the player on
        // the staff's side. When the staff is already within stop, the target is the player's
        // position.
        if (distance > stop)
        {
            target += away / distance * stop;
        }
        // ClearCourierWalk runs its probes on every routing call because it is evaluated as an
        // argument. DirectFallback picks a straight walk; otherwise the staff follows the navmesh
        // to the player, with stop passed as the stopping range.
        if (CourierTravelRules.DirectFallback(now - state.ProgressAt, ClearCourierWalk(staff, target)))
        {
            Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, staff.Handle, target.X, target.Y, target.Z,
                1f, 6000, CourierTravelRules.Facing(player.Position.X - staff.Position.X,
                    player.Position.Y - staff.Position.Y), 0.35f);
        }
        else
        {
            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, staff.Handle,
                player.Position.X, player.Position.Y, player.Position.Z, 1f, 20000, stop, 36, 0f);
        }
        // Stores the player's position rather than the stop point, so playerMoved compares against
        // where the player stood.
        state.Target = player.Position;
        state.NextTask = now + 6500;
    }
    /// <summary>
    /// Replaces any existing dog with one led by attendant, or by the courier when none is given.
    /// It picks a random model and falls back to a husky if that model is missing or does not load
    /// within 4 s. The dog spawns at a delivery spot, or else at the first dry spot on rings of
    /// 1.2, 2, 4 and 6 m in eight 45° steps. It is then made persistent and set to follow its
    /// leader.
    /// </summary>
    private void BringDeliveryDog(Ped attendant = null)
    {
        Ped assigned = attendant ?? courier;
        // The old dog is cleared before the living check, so a dead attendant still ends up with
        // no dog.
        ClearDeliveryDog();
        string[] outfits = new[] { "dlb_suit1", "dlb_pack1", "dlb_baja1", "dlb_cact1", "dlb_scen1", "dlb_palo1", "dlb_nght1" };
        Model chosen = new Model(outfits[deliveryRandom.Next(outfits.Length)]);
        try
        {
            if (!IsLiving(assigned))
            {
                return;
            }
            if (!chosen.IsInCdImage || !chosen.Request(4000))
            {
                chosen.MarkAsNoLongerNeeded();
                chosen = new Model("a_c_husky");
                if (!chosen.Request(3000))
                {
                    return;
                }
            }
            Vector3 spot;
            if (!FindDeliverySpot(assigned, true, out spot))
            {
                bool found = false;
                spot = assigned.Position;
                foreach (float distance in new float[] { 1.2f, 2f, 4f, 6f })
                {
                    for (int i = 0; i < 8; i++)
                    {
                        if (DrySpawn(assigned, assigned.Position + SurfForward(i * 45) * distance, true, out spot))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found)
                    {
                        break;
                    }
                }
                if (!found)
                {
                    return;
                }
            }
            deliveryDog = World.CreatePed(chosen, spot, assigned.Heading);
            if (!IsLiving(deliveryDog))
            {
                ClearDeliveryDog();
                return;
            }
            dogLeader = assigned;
            // True only when this attendant drives a current truck; StartCityTrip sets the flag
            // again after this call returns.
            dogVehicleTrip = assigned == serviceDriver && serviceTruck != null;
            nextGreetingBark = 0;
            deliveryDog.IsPersistent = true;
            deliveryDog.BlockPermanentEvents = true;
            deliveryDog.IsPositionFrozen = false;
            Function.Call(Hash.SET_PED_DEFAULT_COMPONENT_VARIATION, deliveryDog.Handle);
            lastDogPosition = deliveryDog.Position;
            dogProgressAt = Game.GameTime;
            FollowDogLeader();
            nextDogCheck = Game.GameTime + 650;
        }
        catch (Exception)
        {
            ClearDeliveryDog();
        }
        finally
        {
            // Runs on every path, including the early returns, releasing the model request.
            chosen.MarkAsNoLongerNeeded();
        }
    }
}
