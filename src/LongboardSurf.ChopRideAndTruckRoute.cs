/*
 * Runs a companion ped that rides a loose longboard after the player pushes it, plus helpers that
 * decide whether the player stands in a city and that spawn, route and unload a delivery truck.
 * UpdateChopSurf is the per-tick dispatcher: after exit, landing, boarding and shore states it
 * picks one phase, namely an active push, a ride, a tail approach or a new push request. A push
 * runs BeginChopPush, then StartPreparedChopPush after 150 ms, then UpdateChopPush sliding the
 * board, then ReleaseChopBoard starting the ride that FinishChopRide ends. The phases share
 * chopPushAt, chopApproachUntil, chopPushPrepared and chopRiding, and CancelChopPush resets the
 * push fields together. The truck helpers share serviceTruck, serviceDriver, serviceGoal and a
 * retry deadline.
 */
using System;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

public sealed partial class LongboardSurf : Script
{
    private void BeginChopPush(Ped player, bool manual = false)
    {
        // Board-local offset of the player; water only counts when the player is off the board, in
        // water and with the head up, and it must coincide with reaching the tail.
        Vector3 rel = beachBoard.GetPositionOffset(player.Position);
        bool water = surfMode == SurfMode.None
            && Function.Call<bool>(Hash.IS_ENTITY_IN_WATER, player) && HeadAboveWater(player);
        bool reached = ChopSurfRules.AtTail(rel.X, rel.Y, halfLength);
        // Either a manual press or a wave face is enough, and CanPush also weighs how far the
        // board heading is from the shore heading.
        if (!ChopSurfRules.CanPush(BoardStyle == SurfStyle.Longboard, ChopAboard,
            water && reached, manual || HasWaveFace(), AngleDifference(surfHeading, shoreHeading)))
        { BoardNotice("E: get off, swim to the tail and wait for a wave to push Chop."); return; }
        if (!CheckPoseClip("surf_chop_push")) { BoardNotice("Chop cannot launch right now. Try again shortly."); return; }
        // A manual press on an already prepared push upgrades it, so StartPreparedChopPush will
        // not drop it when the wave face disappears.
        if (manual) chopManualPush = true;
        // Preparation is done once: a repeat call does not reset chopPrepareAt, so
        // SwimToChopTail's 150 ms start delay and 1500 ms staleness limit count from the first
        // call.
        if (!chopPushPrepared)
        { chopManualPush = manual; chopApproachUntil = Game.GameTime + 30000; chopPreparedPlayer = player;
            chopPushPed = player.Handle; chopPushPrepared = true; chopPrepareAt = Game.GameTime; ChopPose(true); }
    }

    /// <summary>
    /// Called from SwimToChopTail once the preparation is 150 ms old.
    /// </summary>
    private void StartPreparedChopPush(Ped player)
    {
        if (!HeadAboveWater(player)) { CancelChopPush(); return; }
        // A wave-driven push whose wave has gone clears only the preparation; chopApproachUntil
        // stays set, so the approach continues and may prepare again.
        if (!chopManualPush && !HasWaveFace()) { chopPushPrepared = false; chopPrepareAt = 0; chopPreparedPlayer = null; return; }
        swimRequested = false; nextSwimTask = 0; chopApproachUntil = 0;
        // A nonzero chopPushAt is what sends UpdateChopSurf into UpdateChopPush; the fixed origin
        // lets each tick compute the slide from the same start point.
        chopPushOrigin = beachBoard.Position; chopPushAt = Game.GameTime; chopPushPoseInterrupted = false;
        player.Heading = surfHeading;
        Function.Call(Hash.TASK_PLAY_ANIM, player, SurfDict,
            "surf_chop_push", 3f, -3f, ChopPushMs, 0x30, 1f, false, false, false);
    }

    private void CancelChopPush()
    {
        // Only stop the dict+clip we actually played, never whatever other anim this ped has.
        if (chopPushAt > 0 && chopPreparedPlayer != null && chopPreparedPlayer.Exists())
            StopOwnPose(chopPreparedPlayer, SurfDict, "surf_chop_push");
        // Clearing every push field together returns UpdateChopSurf to its idle branch; chopRiding
        // is left alone, so ReleaseChopBoard can call this before starting the ride.
        chopApproachUntil = 0; chopPushAt = 0; chopPushPed = 0; chopPreparedPlayer = null;
        chopPushPrepared = false; chopPrepareAt = 0; chopManualPush = false;
    }

    private static float SmoothStep(float a, float b, float t)
    {
        // Clamps t's position between a and b to 0..1, then applies the cubic ease 3x²−2x³; for
        // a=0.2, b=0.85, t=0.525 the clamp gives 0.5 and the result is 0.5.
        float x = Math.Max(0f, Math.Min(1f, (t - a) / (b - a)));
        return x * x * (3f - 2f * x);
    }

    private void UpdateChopPush(Ped player, int now)
    {
        // The push belongs to the handle stored by BeginChopPush; another ped, a dead player or a
        // board that is no longer loose ends it.
        if (player.Handle != chopPushPed || !IsLiving(player) || !HasLooseBoard)
        { CancelChopPush(); return; }
        // Fraction of ChopPushMs elapsed since StartPreparedChopPush, clamped to 0..1.
        float progress = Math.Max(0f, Math.Min(1f, (now - chopPushAt) / (float)ChopPushMs));
        // The board holds still for the first 20% of the clip and reaches the full 0.65 by 85%; at
        // progress 0.525 it has moved 0.325.
        float distance = 0.65f * SmoothStep(0.20f, 0.85f, progress);
        Vector3 candidate = chopPushOrigin + SurfForward(surfHeading) * distance;
        float water;
        // A dry or shallower-than-0.4 spot cancels the push and leaves the board where the last
        // tick put it.
        if (!WaterAt(candidate, out water) || !DeepEnough(candidate, water, 0.4f))
        { CancelChopPush(); return; }
        // The board floats 0.025 above the surface, and surfPosition is kept equal to it because
        // the ride continues from surfPosition.
        candidate.Z = water + 0.025f;
        beachBoard.Position = surfPosition = candidate;
        // X cancels only after this tick's move has been applied.
        if (Game.IsKeyPressed(Keys.X)) { CancelChopPush(); return; }
        // Give the clip time to start, then note whenever GTA no longer reports it playing.
        if (!chopPushPoseInterrupted && progress < 0.90f && now - chopPushAt > 350
            && !Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, player, SurfDict,
                "surf_chop_push", 3))
            chopPushPoseInterrupted = true;
        // Once the full clip time has passed the board is released into a ride.
        if (progress >= 1f) ReleaseChopBoard(player);
    }

    private void ReleaseChopBoard(Ped player)
    {
        // Cancelling first zeroes chopPushAt, so the next UpdateChopSurf tick takes the chopRiding
        // branch instead of the push branch.
        CancelChopPush();
        // The board becomes recoverable by this player only 700 ms from now; the current E state
        // is recorded rather than assumed released.
        recoveryBoard = beachBoard; recoveryPed = player.Handle; recoveryReady = Game.GameTime + 700;
        swimRequested = false; recoverKeyHeld = Game.IsKeyPressed(Keys.E); surfacedSince = -1;
        // All three timestamps start at now, so the first ride tick has zero elapsed time and the
        // stop timers begin fresh at 2.6 speed.
        chopSpeed = 2.6f; chopRiding = true; chopRideStarted = chopLastWave = chopTick = Game.GameTime;
        chopPitch = 0f; ChopPose(false); BoardNotice("Go, Chop! Swim after him. When the ride ends, F returns you to the board.");
    }

    /// <summary>
    /// Stops the ride; a null notice means the caller shows its own message.
    /// </summary>
    private void FinishChopRide(string notice)
    {
        chopRiding = false; chopSpeed = 0f;
        if (HasLooseBoard)
        {
            // Pitch and roll are cleared so the recovered board sits level on the ride's heading,
            // and recovery opens after 200 ms for the current player.
            beachBoard.Rotation = new Vector3(0f, 0f, surfHeading);
            recoveryBoard = beachBoard; recoveryPed = Game.Player.Character.Handle;
            recoveryReady = Game.GameTime + 200;
        }
        swimRequested = false; surfacedSince = -1;
        recoverKeyHeld = Game.IsKeyPressed(Keys.E); nextSwimTask = 0;
        if (IsLiving(surfChop)) ChopPose(false);
        if (notice != null) BoardNotice(notice);
    }

    private void RideChopWave(Ped player, int now)
    {
        // Elapsed time is clamped to 0..0.05 s, so a 200 ms hitch moves the board as if only 50 ms
        // passed.
        float seconds = Math.Min(0.05f, Math.Max(0f, (now - chopTick) / 1000f));
        chopTick = now;
        bool waveActive = HasWaveFace();
        // chopLastWave feeds ChopSurfRules.Stop the time since a wave face was last seen.
        if (waveActive) chopLastWave = now;
        float pitch = SurfacePitch();
        // Without an active board the ride uses a 1.06 speed factor.
        chopSpeed = ChopSurfRules.Speed(chopSpeed, seconds, pitch,
            activePriretoBoard == null ? 1.06f : activePriretoBoard.Speed, waveActive);
        // At speed 4 and 0.05 s the board advances 0.2 along the surf heading.
        Vector3 candidate = surfPosition + SurfForward(surfHeading) * chopSpeed * seconds;
        float water;
        // Running out of water ends the ride and lands Chop next to the board.
        if (!WaterAt(candidate, out water) || !DeepEnough(candidate, water, 0.4f))
        { FinishChopRide(null); LandSurfChop(true); BoardNotice("Chop reached shore. Retrieve your board for another ride."); return; }
        Vector3 bow = candidate + SurfForward(surfHeading) * 0.9f;
        // Probes 0.9 ahead of the new position at 0.25 above the water, ignoring the player.
        int ray = Function.Call<int>(Hash.START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE, candidate.X, candidate.Y,
            water + 0.25f, bow.X, bow.Y, water + 0.25f, 31, player, 7);
        OutputArgument hit = new OutputArgument(), point = new OutputArgument(),
            normal = new OutputArgument(), entity = new OutputArgument();
        // Result 2 means the probe finished; a hit on the board, its skin or Chop itself does not
        // block.
        if (Function.Call<int>(Hash.GET_SHAPE_TEST_RESULT, ray, hit, point, normal, entity) == 2
            && hit.GetResult<int>() != 0)
        {
            int occupant = entity.GetResult<int>();
            if (occupant != beachBoard.Handle && (beachSkin == null || occupant != beachSkin.Handle) && !IsChopEntity(occupant))
            { FinishChopRide("Chop's path is blocked. F: swim back to the board."); return; }
        }
        candidate.Z = water + 0.025f;
        surfPosition = candidate; lastSurfSurface = water; beachBoard.Position = candidate;
        // Pitch eases toward the surface pitch at rate 6 per second; a 0.05 s tick covers 30% of
        // the gap.
        chopPitch += (pitch - chopPitch) * Math.Min(1f, seconds * 6f);
        beachBoard.Rotation = new Vector3(chopPitch, 0f, surfHeading);
        // Stop weighs milliseconds since the last wave, current speed, ride duration and the
        // player's distance from the board.
        if (ChopSurfRules.Stop(now - chopLastWave, chopSpeed, now - chopRideStarted,
            player.Position.DistanceTo(candidate)))
        { FinishChopRide("Chop's wave is over. F: swim back and collect him."); return; }
        SetInstructions("E", "Stop Chop nearby", "J", "End session");
    }

    private void UpdateChopSurf(Ped player)
    {
        // Both edges are read before any early return so the held flags follow the keys on every
        // tick.
        bool call = Edge(Keys.J, ref chopCallHeld);
        bool push = Edge(Keys.E, ref chopPushHeld);

        if (chopEnding) { UpdateChopExit(Game.GameTime); return; }
        if (!IsLiving(player)) { ClearSurfChop(false); return; }
        if (!CanControlSurfChop(player))
        {
            // Losing control starts an exit only when Chop still exists.
            if (surfChop != null && surfChop.Exists()) BeginChopExit(); return;
        }
        if (call) CallSurfChop(player);
        if (surfChop == null) return;
        // Rechecked after the J handling, so if chopEnding is now set the exit update runs in this
        // same tick.
        if (chopEnding) { UpdateChopExit(Game.GameTime); return; }
        if (!surfChop.Exists()) { ClearSurfChop(false); return; }
        if (!IsLiving(surfChop)) { RecoverSurfChop(Game.GameTime); return; }
        ProtectSurfChop();
        int now = Game.GameTime;

        // Climbing back on the board (any mode but None) drops any push in progress and stops the ride.
        if (surfMode != SurfMode.None && (chopRiding || chopPushAt > 0 || chopApproachUntil > 0))
        { CancelChopPush(); chopRiding = false; chopSpeed = 0f; }

        if (chopLandPending)
        {
            // A pending landing waits until chopNextFollow, then lands near the board or not as
            // stored.
            if (now >= chopNextFollow) LandSurfChop(chopLandNearBoard);
            return;
        }
        // Chop dismounts when the board is no longer loose, is carried, or is not a longboard.
        if (chopAboard && (!HasLooseBoard || boardCarried || BoardStyle != SurfStyle.Longboard))
        { LandSurfChop(false); return; }

        if (chopBoardingAt >= 0) { UpdateChopBoarding(now); return; }
        if (chopShorePlaying)
        {
            // Shore play ends when the player sits or paddles on an uncarried board; zeroing
            // chopNextFollow lets the follow logic run at once.
            if (!boardCarried && (surfMode == SurfMode.Sit || surfMode == SurfMode.Paddle))
            { chopShorePlaying = false; chopNextFollow = 0; }
            else { UpdateChopShore(player, now); return; }
        }

        if (!chopAboard)
        {
            TryBoardChop(player, now);
            if (chopBoardingAt >= 0) return;
            // Following is re-issued at most every 2 s, and only while the player is on foot out
            // of water, refreshing chopShore when a delivery spot is found.
            if (surfMode == SurfMode.None && now >= chopNextFollow)
            {
                chopNextFollow = now + 2000;
                if (!Function.Call<bool>(Hash.IS_ENTITY_IN_WATER, player) && !player.IsInVehicle())
                {
                    Vector3 spot;
                    if (FindDeliverySpot(player, true, out spot)) chopShore = spot;
                    Function.Call(Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY, surfChop, player, -1.2f, -1f, 0f, 2f, -1, 1f, true);
                }
            }
        }

        if (!ChopAboard) return;

        // Chop holds the push pose while the approach, preparation or push is in progress.
        ChopPose(chopApproachUntil > 0 || chopPushPrepared || chopPushAt > 0);
        if (chopPushAt > 0)
        {
            SetInstructions("X", "Cancel push", "J", "End session");
            UpdateChopPush(player, now);
        }
        else if (chopRiding)
        {
            // The squared distance 9 means E stops the ride only within 3 units of the board.
            if (Game.IsKeyPressed(Keys.E)
                && player.Position.DistanceToSquared(beachBoard.Position) < 9f)
                FinishChopRide("Chop is waiting. Press F to retrieve the board.");
            else RideChopWave(player, now);
        }
        else if (chopApproachUntil > 0)
        {
            if (push)
            {
                if (AtChopTail(player)) BeginChopPush(player, true);
                else RequestChopPush(player);
            }
            SwimToChopTail(player, now);
        }
        else if (push)
        {
            if (AtChopTail(player)) BeginChopPush(player, true);
            else RequestChopPush(player);
        }
        if (ChopAboard) AttachSurfChop();
        // The idle prompt shows only when no push, approach or ride is active and the player is
        // off the board.
        if (!chopRiding && chopApproachUntil == 0 && chopPushAt == 0 && surfMode == SurfMode.None)
            SetInstructions("E", "Solo push", "F", "Retrieve board", "J", "End session");
    }

    private void SwimToChopTail(Ped player, int now)
    {
        // The approach times out unless the player already reached the tail; X or climbing on also
        // ends it.
        if ((!chopAtTail && now >= chopApproachUntil) || Game.IsKeyPressed(Keys.X) || surfMode != SurfMode.None)
        { CancelChopPush(); player.Task.ClearAll(); return; }
        if (chopPushPrepared)
        {
            // Prepared push has its own identity/freshness guards; one failed tick must not
            // strand Chop showing push instructions with no animation.
            if (player.Handle != chopPushPed || !HasLooseBoard || now - chopPrepareAt > 1500)
            { CancelChopPush(); return; }
            // Before 150 ms the preparation just waits; after 1500 ms it is stale and cancelled
            // above.
            if (now - chopPrepareAt >= 150) StartPreparedChopPush(player);
            return;
        }
        // Nothing moves until chopExitReady passes.
        if (now < chopExitReady) return;
        if (!HeadAboveWater(player)) { SetInstructions("X", "Cancel push"); return; }
        float water;
        if (!WaterAt(beachBoard.Position, out water)) { CancelChopPush(); return; }
        // While the player swims, the board is pinned to the current water surface plus 0.025.
        Vector3 maintained = beachBoard.Position; maintained.Z = water + 0.025f;
        beachBoard.Position = surfPosition = maintained;
        Vector3 rel = beachBoard.GetPositionOffset(player.Position);
        if (ChopSurfRules.AtTail(rel.X, rel.Y, halfLength))
        {
            if (!chopAtTail) player.Task.ClearAll();
            chopAtTail = true;
            // At the tail the push starts on its own only with a wave face and a heading within
            // 80° of the shore heading; otherwise E is offered.
            if (!HasWaveFace() || Math.Abs(AngleDifference(surfHeading, shoreHeading)) >= 80f)
                SetInstructions("E", "Push now", "X", "Cancel push");
            else BeginChopPush(player);
            return;
        }
        chopAtTail = false;
        float sideX, targetY;
        // chopTailRoute gives a side offset and a target along the board, converted to world space
        // at water level.
        chopTailRoute.Target(rel.X, rel.Y, halfWidth, halfLength, out sideX, out targetY);
        Vector3 tail = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS, beachBoard, sideX, targetY, 0f);
        tail.Z = water;
        // The swim task is re-issued every 2200 ms, matching the task's own 2200 ms limit.
        if (now >= chopApproachTask)
        {
            Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, player, tail.X, tail.Y, tail.Z, 1.7f, 2200, beachBoard.Heading, 0.4f);
            chopApproachTask = now + 2200;
        }
        SetInstructions("E", "Retry push", "X", "Cancel tail approach");
    }

    /// <summary>
    /// Returns false for a dead player or one in water, then lets CourierTravelRules.UseTruck
    /// decide from beach zone, road, shore and street distance and height.
    /// </summary>
    private bool CityLocation(Ped player)
    {
        if (!IsLiving(player) || player.IsInWater) return false;
        Vector3 position = player.Position;
        string zone = Function.Call<string>(Hash.GET_NAME_OF_ZONE, position.X, position.Y, position.Z);
        bool beachZone = zone == "BEACH" || zone == "DELBE" || zone == "PROCOB";
        Vector3 street = World.GetNextPositionOnStreet(position, false);
        // A street result within 1 unit of the world origin is treated as no street found.
        if (street.DistanceToSquared(Vector3.Zero) < 1f) return false;
        bool onRoad = Function.Call<bool>(Hash.IS_POINT_ON_ROAD, position.X, position.Y, position.Z, 0);
        bool shore = false;
        if (!onRoad)
        {
            // Off road, up to 32 probes, 8 headings 45° apart at four radii, look for shore
            // evidence and stop at the first hit.
            foreach (float radius in new float[] { 12f, 30f, 60f, 90f })
            {
                for (int i = 0; i < 8; i++)
                {
                    Vector3 probe = position + SurfForward(i * 45f) * radius;
                    float water;
                    if (!WaterAt(probe, out water)) continue;
                    float ground;
                    bool hasGround = NpcGround(probe, out ground);
                    if (CourierTravelRules.ShoreEvidence(position.Z - water, hasGround, water - ground))
                    { shore = true; break; }
                }
                if (shore) break;
            }
        }
        return CourierTravelRules.UseTruck(beachZone, onRoad, shore, street.DistanceTo(position), street.Z - position.Z);
    }

    private Vehicle CreateDeliveryPickup(Ped driver, Vector3 spawn, float heading, bool legacy)
    {
        // Models are tried in order; the legacy list omits the first.
        string[] models = legacy ? new string[] { "bison", "sadler" } : new string[] { "waltonl35", "bison", "sadler" };
        foreach (string name in models)
        {
            Model model = new Model(name);
            Vehicle created = null;
            try
            {
                // An unavailable model or one not loaded within 2500 ms moves on to the next.
                if (!model.IsInCdImage || !model.Request(2500)) continue;
                // A blocked footprint aborts the whole attempt instead of trying another model.
                if (!ClearPickupFootprint(spawn, heading)) return null;
                Vehicle vehicle = World.CreateVehicle(model, spawn, heading);
                created = vehicle;
                if (vehicle == null || !vehicle.Exists()) continue;
                vehicle.IsPersistent = true;
                // The vehicle is deleted if it cannot be grounded or settles more than 2 units
                // from the spawn point.
                if (!Function.Call<bool>(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, vehicle, 5f)
                    || vehicle.Position.DistanceTo(spawn) > 2f)
                { vehicle.Delete(); continue; }
                Function.Call(Hash.SET_PED_INTO_VEHICLE, driver, vehicle, -1);
                if (!Function.Call<bool>(Hash.IS_PED_IN_VEHICLE, driver, vehicle, false))
                { vehicle.Delete(); continue; }
                return vehicle;
            }
            catch (Exception)
            {
                if (created != null && created.Exists()) created.Delete();
                continue;
            }
            finally
            {
                // Runs on every exit path, including continue and return; the returned vehicle
                // stays through IsPersistent.
                model.MarkAsNoLongerNeeded();
            }
        }
        return null;
    }

    private void DriveServiceRoute()
    {
        // The handbrake is released before the long-range drive to serviceGoal at speed 10 with an
        // 8-unit stop range.
        Function.Call(Hash.SET_VEHICLE_HANDBRAKE, serviceTruck, false);
        Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, serviceDriver, serviceTruck,
            serviceGoal.X, serviceGoal.Y, serviceGoal.Z, 10f, 786603, 8f);
    }

    private bool ServiceExitClear()
    {
        Vector3 spot;
        return ServiceExitSpot(out spot);
    }

    /// <summary>
    /// Rejects a truck inside an interior, then tests four door spots, 0.8 beyond each side of the
    /// model bounds at 0.4 and −1.3 along the length, and returns the first that passes.
    /// </summary>
    private bool ServiceExitSpot(out Vector3 spot)
    {
        spot = Vector3.Zero;
        Vector3 truck = serviceTruck.Position;
        if (Function.Call<int>(Hash.GET_INTERIOR_AT_COORDS, truck.X, truck.Y, truck.Z) != 0) return false;
        OutputArgument min = new OutputArgument(), max = new OutputArgument();
        Function.Call(Hash.GET_MODEL_DIMENSIONS, serviceTruck.Model.Hash, min, max);
        foreach (float side in new float[] { min.GetResult<Vector3>().X - 0.8f, max.GetResult<Vector3>().X + 0.8f })
        {
            foreach (float along in new float[] { 0.4f, -1.3f })
            {
                Vector3 door = serviceTruck.GetOffsetPosition(new Vector3(side, along, 0f));
                OutputArgument groundArg = new OutputArgument();
                if (!Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, door.X, door.Y, truck.Z + 3f, groundArg, false, false)) continue;
                float ground = groundArg.GetResult<float>();
                // Ground must be found and lie within 1.5 of the truck's height, and the spot must
                // not be under water.
                if (Math.Abs(ground - truck.Z) > 1.5f) continue;
                float water;
                if (WaterAt(door, out water) && water > ground - 0.05f) continue;
                if (Function.Call<bool>(Hash.IS_POSITION_OCCUPIED, door.X, door.Y, ground + 0.85f, 0.5f,
                    false, true, true, false, false, serviceTruck, false)) continue;
                bool clear = true;
                // Three vertical probes at −0.3, 0 and 0.3 across, from 0.15 to 1.9 above ground,
                // check headroom; an unfinished probe counts as blocked.
                foreach (float shift in new float[] { -0.3f, 0f, 0.3f })
                {
                    OutputArgument hit = new OutputArgument(), point = new OutputArgument(),
                        normal = new OutputArgument(), entity = new OutputArgument();
                    int ray = Function.Call<int>(Hash.START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE,
                        door.X + shift, door.Y, ground + 0.15f, door.X + shift, door.Y, ground + 1.9f, 17, serviceTruck, 4);
                    if (Function.Call<int>(Hash.GET_SHAPE_TEST_RESULT, ray, hit, point, normal, entity) != 2
                        || hit.GetResult<int>() != 0)
                    { clear = false; break; }
                }
                if (clear)
                {
                    // The exit point sits 0.08 above the found ground.
                    spot = new Vector3(door.X, door.Y, ground + 0.08f);
                    return true;
                }
            }
        }
        return false;
    }

    private void RepositionService(Ped player)
    {
        // Resets the service to phase 1 with fresh timers and a 45 s deadline.
        servicePhase = 1;
        serviceExitRecoveryPending = false;
        serviceBraking = false;
        serviceParkAfter = Game.GameTime + 4000;
        serviceLastProgress = Game.GameTime;
        serviceDeadline = Game.GameTime + 45000;
        serviceRepositions++;
        // The counter is raised first, so the first reposition looks 10 units to −90° of the truck
        // heading and the next to +90°.
        Vector3 street = World.GetNextPositionOnStreet(player.Position
            + SurfForward(serviceTruck.Heading + (serviceRepositions % 2 == 0 ? 90 : -90)) * 10f, false);
        // The street point is taken only within 40 units and 3 units of height of the player;
        // otherwise the old goal is driven again.
        if (street.DistanceToSquared(Vector3.Zero) > 1f && street.DistanceTo(player.Position) <= 40f
            && Math.Abs(street.Z - player.Position.Z) < 3f)
            serviceGoal = street;
        DriveServiceRoute();
    }

    private void RetryServiceExit(Ped staff, Ped player)
    {
        // Nothing happens until the current deadline passes.
        if (Game.GameTime <= serviceDeadline) return;
        Vector3 exit;
        // The truck must be near the player and goal, stopped, and have an exit spot; otherwise it
        // repositions.
        if (!CourierTravelRules.SafeExit(DeliveryArrivalRules.Nearby(serviceTruck.Position.DistanceTo(player.Position),
                serviceTruck.Position.DistanceTo(serviceGoal), serviceTruck.Position.Z - player.Position.Z, 6000),
            DeliveryArrivalRules.Stopped(serviceTruck.Speed), ServiceExitSpot(out exit)))
        {
            RepositionService(player);
            return;
        }
        serviceExitAttempts++;
        Function.Call(Hash.CLEAR_PED_TASKS, staff);
        // From the second attempt on, the recovery flag is set and a different leave flag is used;
        // each attempt gets a further 6 s.
        if (serviceExitAttempts >= 2)
        {
            serviceExitRecoveryPending = true;
            Function.Call(Hash.TASK_LEAVE_VEHICLE, staff, serviceTruck, 16);
        }
        else Function.Call(Hash.TASK_LEAVE_VEHICLE, staff, serviceTruck, 262144);
        serviceDeadline = Game.GameTime + 6000;
    }
}
