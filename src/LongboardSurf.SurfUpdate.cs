/*
 * Runs the per-frame surfing state machine for the player's board. While no surf mode is active it
 * tries ground handling, then a swim back to a released board, then an automatic launch once the
 * carried board reaches water. Otherwise it advances the climb, sit, paddle, catch, pop-up, ride
 * and wave-pass modes from keyboard input. Fields such as surfPosition, surfHeading, surfSpeed,
 * surfStateTime and lastSurfSurface carry state between frames. Each active frame ends by writing
 * the board's position and rotation, then fitting and placing the rider, with all timers compared
 * against Game.GameTime in milliseconds.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using WinFormsKeys = System.Windows.Forms.Keys;

public sealed partial class LongboardSurf : Script
{
    /// <summary>
    /// Launches only when the board is carried and still exists, autoLaunchAfter has passed, the
    /// player or beachSkin is in water, and FindLaunch succeeds; its launch point and heading
    /// outputs are not used here. autoLaunchAfter is moved 4000 ms ahead before LaunchSurf, so
    /// another attempt waits at least that long.
    /// </summary>
    private void TryAutoLaunch(Ped player)
    {
        if (!boardCarried || beachBoard == null || !beachBoard.Exists() || Game.GameTime < autoLaunchAfter) return;
        if (!Function.Call<bool>(Hash.IS_ENTITY_IN_WATER, player.Handle) && !Function.Call<bool>(Hash.IS_ENTITY_IN_WATER, beachSkin.Handle)) return;
        Vector3 launch; float heading;
        if (!FindLaunch(player, out launch, out heading)) return;
        autoLaunchAfter = Game.GameTime + 4000;
        LaunchSurf(player);
    }
    /// <summary>
    /// Samples water height 2.5 units behind, at and ahead of surfPosition along the shore heading,
    /// not the board heading. It passes the three heights, the board's angle off the shore and two
    /// style flags to SurfSupport.Active. If any sample cannot be read it returns false, so no wave
    /// support is reported there.
    /// </summary>
    private bool HasWaveFace()
    {
        Vector3 forward = SurfForward(shoreHeading);
        float backWater, centerWater, aheadWater;
        if (!WaterAt(surfPosition - forward * 2.5f, out backWater) || !WaterAt(surfPosition, out centerWater)
            || !WaterAt(surfPosition + forward * 2.5f, out aheadWater)) return false;
        // The last flag is true only while riding a shortboard; the one before it is true for any
        // longboard, in any mode.
        return SurfSupport.Active(backWater, centerWater, aheadWater, AngleDifference(surfHeading, shoreHeading),
            BoardStyle == SurfStyle.Longboard, surfMode == SurfMode.Ride && BoardStyle == SurfStyle.Shortboard);
    }
    /// <summary>
    /// Passes whether the ped is swimming under water to SurfEntryRules.SurfaceReady.
    /// </summary>
    private static bool HeadAboveWater(Ped player) { return SurfEntryRules.SurfaceReady(Function.Call<bool>(Hash.IS_PED_SWIMMING_UNDER_WATER, player.Handle)); }
    /// <summary>
    /// Returns false and clears recoveryBoard when recovery no longer applies: the board was
    /// replaced or is gone, is carried, the player is dead, or another ped is playing. Otherwise it
    /// returns true, which makes UpdateSurf skip auto-launch that frame. The climb starts only
    /// after the return was requested, the player surfaced, reached the route target, stayed
    /// surfaced 500 ms, and the water is deep enough.
    /// </summary>
    private bool RecoverBoard(Ped player)
    {
        if (recoveryBoard != beachBoard || !recoveryBoard.Exists() || boardCarried || player.IsDead || player.Handle != recoveryPed)
        { recoveryBoard = null; return false; }
        bool pressed = Edge(WinFormsKeys.E, ref recoverKeyHeld);
        // With Chop aboard but not riding, F replaces E as the trigger. The E check still runs
        // every frame, but its result is discarded.
        if (ChopAboard && !chopRiding) pressed = Edge(WinFormsKeys.F, ref chopRecoverHeld);
        if (pressed)
        {
            // The route starts from the player's offset in the board's local frame, so
            // recoveryRoute works in board coordinates scaled by halfLength; nextSwimTask = 0 lets
            // the first swim task go out at once.
            swimRequested = true; Vector3 route = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, beachBoard.Handle, player.Position.X, player.Position.Y, player.Position.Z);
            recoveryRoute.Begin(route.X, route.Y, halfLength);
            nextSwimTask = 0;
        }
        // X drops the queued return and the ped's tasks but keeps recovery active, because
        // recoveryBoard stays set and true is returned.
        if (Game.IsKeyPressed(WinFormsKeys.X)) { swimRequested = false; player.Task.ClearAll(); return true; }
        // Until recoveryReady nothing proceeds, and the surfaced timer restarts.
        if (Game.GameTime < recoveryReady) { surfacedSince = -1; return true; }
        Vector3 boardPos = beachBoard.Position;
        if (!Function.Call<bool>(Hash.IS_ENTITY_IN_WATER, player.Handle)) { surfacedSince = -1; swimRequested = false; return true; }
        float water; if (!WaterAt(boardPos, out water)) { surfacedSince = -1; return true; }
        // The board is pinned 0.025 above the water surface each frame while it waits to be
        // recovered.
        boardPos.Z = water + 0.025f; beachBoard.Position = boardPos;
        if (!HeadAboveWater(player))
        {
            surfacedSince = -1;
            MenuText(swimRequested ? "Return queued: surface for air."
                : ChopAboard ? "Surface for air, then press F to return." : "Surface for air, then press E to return.", 0.28f, 0.84f, 0.34f);
            return true;
        }
        // surfacedSince marks the first frame with the head above water; any dive resets it to -1,
        // so the later 500 ms wait needs continuous surfacing.
        if (surfacedSince < 0) surfacedSince = Game.GameTime;
        if (!swimRequested) { SetInstructions(new[] { ChopAboard ? "F" : "E", "Retrieve board" }); return true; }
        Vector3 playerLocal = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, beachBoard.Handle, player.Position.X, player.Position.Y, player.Position.Z);
        float sideways, forwards;
        // sideways and forwards are a board-local target from recoveryRoute, turned into world
        // coordinates next and placed at the water surface.
        bool arrived = recoveryRoute.Target(playerLocal.X, playerLocal.Y, halfWidth, halfLength, out sideways, out forwards);
        Vector3 swimTarget = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS, beachBoard.Handle, sideways, forwards, 0f); swimTarget.Z = water;
        if (!arrived)
        {
            SetInstructions(new[] { "X", "Cancel return" });
            if (Game.GameTime >= nextSwimTask)
            {
                // The swim task is refreshed at most every 900 ms, so its target follows a
                // drifting board; it uses speed 1.7, a 1200 ms timeout, the board's heading and a
                // 0.45 stop distance.
                Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, player.Handle, swimTarget.X, swimTarget.Y, swimTarget.Z, 1.7f, 1200, beachBoard.Heading, 0.45f);
                nextSwimTask = Game.GameTime + 900;
            }
            return true;
        }
        // Climbing also needs 0.65 of depth under the board; in shallower water the player waits
        // at the board.
        if (Game.GameTime - surfacedSince < 500 || !DeepEnough(boardPos, water, 0.65f)) return true;
        // climbApproach 0 selects the longer 0.55 backward slide during the climb traverse.
        climbApproach = 0;
        // If the climb clip cannot be used, recovery stays active and tries again next frame.
        if (!CheckPoseClip("surf_climb")) return true;
        swimRequested = false; player.Task.ClearAll(); surfHeading = beachBoard.Heading; surfPed = player;
        // lastSurfSurface takes back the 0.025 lift to recover the water height; speed, balance,
        // rail and pitch all restart from zero.
        surfPosition = boardPos; lastSurfSurface = boardPos.Z - 0.025f; surfSpeed = surfBalance = surfRailAngle = surfPitchAngle = 0f;
        // Putting lastWaveSupport far in the past keeps stale wave support from counting after the
        // climb.
        surfLastTime = Game.GameTime; lastWaveSupport = -10000;
        // Automatic wave catching stays off for the first 500 ms.
        autoCatchAfter = Game.GameTime + 500; surfHipOffset = Vector3.Zero;
        climbBoardStart = surfPosition;
        recoveryBoard = null; ResetSurfImpacts(player); SetSurfMode(SurfMode.Climb);
        return true;
    }
    /// <summary>
    /// Called every frame. With no surf mode it tries ground handling, recovery, then auto-launch,
    /// each ending the frame early. Otherwise it puts the board away if the surfer or board is
    /// gone, then processes the active mode in a fixed order: climb, exit, dives, nose and pump
    /// moves, steering, takeoff, speed, movement and shore exit.
    /// </summary>
    private void UpdateSurf(Ped player)
    {
        if (ChopOwnsBoardMotion) return;
        if (surfMode == SurfMode.None)
        {
            if (HandleGroundBoard(player)) return;
            if (recoveryBoard != null && RecoverBoard(player)) return;
            TryAutoLaunch(player); return;
        }
        if (surfPed == null || !surfPed.Exists() || surfPed.Handle != player.Handle || player.IsDead || beachBoard == null || !beachBoard.Exists()) { PutAway(); return; }
        Function.Call(Hash.SET_PED_CAN_LEG_IK, player.Handle, false);
        // Frame time is clamped to 0..0.05 s: a 120 ms hitch counts as 0.05, so one frame can't
        // throw the board far, and a backward clock gives 0.
        int now = Game.GameTime; float elapsed = Math.Min(0.05f, Math.Max(0f, (now - surfLastTime) / 1000f)); surfLastTime = now;
        if (CheckSurfImpacts(player, now)) return;
        if (surfMode == SurfMode.Climb)
        {
            // The final pose owns the entire hip. Travel to the nose first, then rise around that fixed
            // contact rather than around the board centre; the same offset is retained afterwards.
            if (now - surfStateTime < ClimbMs)
            {
                // progress runs from 0 to 1 over ClimbMs and drives tilt and traverse.
                float progress = Math.Max(0f, Math.Min(1f, (now - surfStateTime) / (float)ClimbMs));
                float climbWater;
                if (WaterAt(surfPosition, out climbWater))
                {
                    float tilt = SmoothStep(0f, 0.2f, progress) * (1f - SmoothStep(0.35f, 0.7f, progress));
                    float traverse = SmoothStep(0.15f, 0.68f, progress);
                    // The board slides back along its heading by 0.55 (approach 0) or 0.15 times
                    // traverse, and sideways toward heading - 90 by climbApproach * 0.4 times
                    // traverse.
                    surfPosition = climbBoardStart - SurfForward(surfHeading) * ((climbApproach == 0 ? 0.55f : 0.15f) * traverse)
                        + SurfForward(surfHeading - 90f) * (climbApproach * 0.4f * traverse);
                    float climb = 30f * tilt;
                    // At full tilt the board pitches 30 degrees and its centre rises halfLength *
                    // sin 30 minus 0.12; with halfLength 1.5 that is 0.025 + 0.75 - 0.12 = 0.655
                    // above the water.
                    surfPosition.Z = climbWater + 0.025f + halfLength * (float)Math.Sin(climb * Math.PI / 180.0) - 0.12f * tilt;
                    beachBoard.Position = surfPosition; beachBoard.Rotation = new Vector3(climb, 0f, surfHeading); lastSurfSurface = climbWater;
                }
                // The rider is placed even when water height can't be read, keeping the last board
                // position.
                PositionSurfer(); return;
            }
            // Once ClimbMs has passed, the board is levelled and Sit begins; the rest of the frame
            // then runs in Sit.
            beachBoard.Rotation = new Vector3(0f, 0f, surfHeading);
            // The hip drops by halfThickness only when no activePriretoBoard is set.
            surfHipOffset = new Vector3(0f, 0f, activePriretoBoard == null ? -halfThickness : 0f);
            SetSurfMode(SurfMode.Sit);
        }
        // A pending wipeout time set elsewhere ends the ride once reached.
        if (surfMode == SurfMode.Ride && wipeoutAt != 0 && now >= wipeoutAt) { FallSurf("Caught a rail."); return; }
        bool popPressed = Edge(WinFormsKeys.Space, ref surfPopHeld);
        if (Edge(WinFormsKeys.X, ref surfExitHeld))
        {
            ReleaseIntoWater(ChopAboard ? "Chop is waiting. E swims to the tail, waits for a wave and pushes." : "You released the board.");
            return;
        }
        // These controls are disabled on every surfing frame, for player control 0.
        foreach (int controlId in new[]{ 24, 25, 22, 23, 21, 30, 31, 44, 45 })
            Function.Call(Hash.DISABLE_CONTROL_ACTION, /*PlayerControl*/0, controlId, true);
        bool forwardHeld = Game.IsKeyPressed(WinFormsKeys.W);
        // A gives +1 and D gives -1; holding both gives 0.
        int inputTurn = (Game.IsKeyPressed(WinFormsKeys.A) ? 1 : 0) - (Game.IsKeyPressed(WinFormsKeys.D) ? 1 : 0);
        bool fivePressed = Game.IsKeyPressed(WinFormsKeys.R);
        bool bailPressed = Edge(WinFormsKeys.B, ref bailHeld); bool divePressed = Edge(WinFormsKeys.Q, ref diveHeld);
        // With Chop aboard, Q only shows a notice and never dives.
        if (ChopAboard) { if (divePressed) BoardNotice("Keep Chop above water. Paddle to catch automatically; Space pops up."); divePressed = false; }
        if (divePressed && surfMode == SurfMode.Paddle && now >= nextDive)
        {
            // A dive needs clear water both at the board and 4 units ahead, and is only offered
            // while paddling and after the nextDive cooldown.
            if (DiveClear(surfPosition) && DiveClear(surfPosition + SurfForward(surfHeading) * 4f))
            {
                // Board style chooses turtle roll or duck dive; the next dive is allowed
                // WavePassMs + 700 ms later.
                bool turtle = SurfAnimations.Turtle(BoardStyle);
                if (CheckPoseClip(turtle ? "surf_turtle_roll" : "surf_duckdive"))
                { SetSurfMode(turtle ? SurfMode.TurtleRoll : SurfMode.DuckDive); nextDive = now + WavePassMs + 700; }
            }
            else Notification.Show(WavePassHint + " needs deeper, clear water.");
        }
        bool duck = surfMode == SurfMode.DuckDive || TurtleRolling;
        // After WavePassMs the board is levelled; a turtle roll always returns to Paddle, a duck
        // dive only when W is held, else Sit.
        if (duck && now - surfStateTime >= WavePassMs) { bool wasTurtle = TurtleRolling; beachBoard.Rotation = new Vector3(0f, 0f, surfHeading); SetSurfMode(wasTurtle | forwardHeld ? SurfMode.Paddle : SurfMode.Sit); duck = false; }
        if (surfMode == SurfMode.Ride && bailPressed) { FallSurf("Wipeout."); return; }
        bool fivePress = surfMode == SurfMode.Ride && fivePressed;
        // fiveTen is the rising edge of R while riding. Because previousFivePress is updated every
        // frame, R held before the ride began does not count.
        bool fiveTen = fivePress && !previousFivePress;
        previousFivePress = fivePress;
        // Hang five starts only for a board that SurfAnimations.Nose allows, when Chop rules
        // permit, not already on the nose, on a fresh R press, after surfSnapCooldown, and with
        // the clip available.
        if (ChopSurfRules.AllowNoseRide(ChopAboard || chopBoardingAt >= 0) && SurfAnimations.Nose(activePriretoBoard) && !OnNose && fiveTen && now >= surfSnapCooldown
            && CheckPoseClip("surf_hang_five"))
        {
            // The nose move starts at phase 0 with a 4600 ms duration and remembers the steering
            // held at entry for the step-back test.
            nosePhase = 0f; noseEntryTurn = inputTurn; returningFromNose = false; noseHolding = false; noseDuration = 4600; carveAmount = 0f;
            maneuverClip = "surf_hang_five"; noseStarted = now; noseUntil = 0;
            surfFitPending = false; fiveHeldSince = -1; ApplySurfPose(false);
        }
        // pumpPressed is a separate rising edge of R through pumpHeld, so R serves both hang five
        // on nose-capable boards and pump on shortboards.
        bool pumpPressed = fivePressed && !pumpHeld; pumpHeld = fivePressed;
        if (surfMode == SurfMode.Ride && BoardStyle == SurfStyle.Shortboard && pumpPressed && now >= pumpCooldown
            && HasWaveFace() && CheckPoseClip("surf_pump"))
        {
            // The pump animation and the cooldown each run from now with their own lengths from
            // SurfPump.
            pumpStarted = now; pumpUntil = now + SurfPump.AnimationMs; pumpCooldown = now + SurfPump.CooldownMs; maneuverClip = "surf_pump"; surfFitPending = false; ApplySurfPose(false);
        }
        // The notice appears only when the press, mode, style and cooldown would allow a pump and
        // the wave face alone is missing.
        if (pumpPressed && surfMode == SurfMode.Ride && BoardStyle == SurfStyle.Shortboard && now >= pumpCooldown && !HasWaveFace())
            Notification.Show("No wave support: pump unavailable.");
        bool pumping = surfMode == SurfMode.Ride && BoardStyle == SurfStyle.Shortboard && now < pumpUntil;
        // Nose riding counts while on the nose and either not returning or the return animation
        // has not yet reached noseUntil.
        bool nosing = surfMode == SurfMode.Ride && OnNose && (!returningFromNose || now < noseUntil);
        if (nosing) HoldNosePose(now);
        if (nosing && noseHolding && !returningFromNose && maneuverClip == "surf_hang_five" && fivePressed)
        {
            if (fiveHeldSince < 0) fiveHeldSince = now;
            // Holding R through the hang-five hold long enough for NoseProgression.Ready switches
            // to hang ten, with a 5600 ms duration, phase at WalkFraction and a backdated start
            // time.
            if (NoseProgression.Ready(now - fiveHeldSince) && CheckPoseClip("surf_hang_ten_hold"))
            { maneuverClip = "surf_hang_ten"; noseDuration = 5600; nosePhase = WalkFraction; noseStarted = now - 1121; ApplySurfPose(false); }
        } else fiveHeldSince = -1;
        // While the nose state lingers after the return ends, surfStateTime keeps moving to now.
        if (!nosing && OnNose && returningFromNose) surfStateTime = now;
        if (nosing && !returningFromNose)
        {
            // Releasing R, or steering differently from a non-zero entry turn, asks the rider to
            // step back off the nose.
            if (!fivePress || (noseEntryTurn != 0 && noseEntryTurn != inputTurn)) AskForStepBack(now);
        }
        // 99 lies outside -1..1, so the next ride frame always reapplies the steering pose.
        if (!nosing && !pumping && maneuverClip != null) { maneuverClip = null; surfRideDirection = 99; }
        // In Paddle or Sit, W held chooses Paddle and W released chooses Sit.
        if ((surfMode == SurfMode.Paddle || surfMode == SurfMode.Sit) && surfMode != (forwardHeld ? SurfMode.Paddle : SurfMode.Sit))
            SetSurfMode(forwardHeld ? SurfMode.Paddle : SurfMode.Sit);
        if (surfMode == SurfMode.Ride && !nosing && !pumping)
        {
            int direction = inputTurn > 0 ? 1 : inputTurn < 0 ? -1 : 0;
            // Non-shortboards ease carveAmount toward inputTurn by up to 1.6 per second; at 0.05 s
            // per frame each step is at most 0.08, so 0 to 1 takes about 0.63 s.
            if (BoardStyle != SurfStyle.Shortboard) { carveAmount += Math.Max(-elapsed * 1.6f, Math.Min(elapsed * 1.6f, inputTurn - carveAmount)); direction = Math.Sign(carveAmount); }
            if (direction != surfRideDirection) { surfRideDirection = direction; ApplySurfPose(false); }
        }
        if (surfMode == SurfMode.Sit)
        {
            int direction = inputTurn > 0 ? 1 : inputTurn < 0 ? -1 : 0;
            if (direction != surfSitDirection) { surfSitDirection = direction; ApplySurfPose(false); }
        }
        // sitTurnBlend moves toward 1 while turning in Sit and toward 0 otherwise, at a rate of 7
        // per second, capped at a full step.
        sitTurnBlend += ((surfMode == SurfMode.Sit && Math.Abs(inputTurn) > 0.1f ? 1f : 0f) - sitTurnBlend) * Math.Min(1f, elapsed * 7f);
        bool riding = surfMode == SurfMode.Ride;
        // Steering is ignored while diving or on the nose; riding steers with carveAmount, except
        // shortboards, which use raw input.
        float railTarget = duck || nosing ? 0f : riding ? (BoardStyle == SurfStyle.Shortboard ? inputTurn : carveAmount) : inputTurn;
        // Degrees turned this frame: sitting at full input for 0.05 s gives 120 * 0.05 = 6 degrees
        // times the board's paddle-turn factor.
        float headingStep = railTarget * (riding ? BoardHandling.RideTurnRate(activePriretoBoard) : surfMode == SurfMode.Sit ? 120f : 75f) * elapsed * (riding ? (activePriretoBoard == null ? 1f : activePriretoBoard.Turn) : BoardHandling.PaddleTurn(activePriretoBoard));
        float previousBoardHeading = surfHeading;
        // Adding 360 before the modulo keeps the heading within 0..360 after a negative step.
        surfHeading = (surfHeading + headingStep + 360f) % 360f;
        if (surfMode == SurfMode.Sit)
        {
            // Sitting turns swing the board about a point behind its centre, up to 0.38 or 30% of
            // halfLength; with halfLength 1 that is 0.3 at full blend.
            float tailDisplacement = -Math.Min(0.38f, halfLength * 0.3f) * sitTurnBlend;
            surfPosition += (SurfForward(previousBoardHeading) - SurfForward(surfHeading)) * tailDisplacement;
        }
        // Turn rate in degrees per second; the 0.001 floor avoids dividing by zero when elapsed is
        // 0.
        float turnRateDegrees = Math.Abs(AngleDifference(surfHeading, previousBoardHeading)) / Math.Max(0.001f, elapsed);
        bool wave = HasWaveFace(); if (wave) lastWaveSupport = now;
        // Losing the wave, a Catch lasting over 4000 ms, or facing more than 75 degrees off the
        // shore drops back to Paddle or Sit and blocks auto-catch for 1500 ms.
        bool waveLost = (surfMode == SurfMode.Catch || surfMode == SurfMode.PopUp || surfMode == SurfMode.Ride) && SurfTakeoff.WaveLost(now, lastWaveSupport);
        bool timedOut = surfMode == SurfMode.Catch && now - surfStateTime > 4000;
        bool knownShoreWrongWay = (surfMode == SurfMode.Catch || surfMode == SurfMode.PopUp) && Math.Abs(AngleDifference(surfHeading, shoreHeading)) > 75f;
        if (waveLost || timedOut || knownShoreWrongWay)
        {
            // An interrupted pop-up gets normal animation speed back before its pose is stopped.
            if (surfMode == SurfMode.PopUp) { Function.Call(Hash.SET_ENTITY_ANIM_SPEED, player.Handle, SurfDict, surfClip, 1f); StopOwnPose(player, SurfDict, surfClip); }
            autoCatchAfter = now + 1500;
            SetSurfMode(forwardHeld ? SurfMode.Paddle : SurfMode.Sit);
        }
        else if (popPressed && surfMode == SurfMode.Catch) SetSurfMode(SurfMode.PopUp);
        else if (surfMode == SurfMode.Paddle && chopBoardingAt < 0
            && SurfTakeoff.Ready(forwardHeld, wave, surfSpeed, AngleDifference(surfHeading, shoreHeading), now,
                                 autoCatchAfter, BoardStyle == SurfStyle.Longboard))
        { SetSurfMode(SurfMode.Catch); Notification.Show("Wave caught! Press Space to pop up."); }
        // PopUp turns into Ride after PopUpMs, so riding is read again because the mode may have
        // changed this frame.
        if (surfMode == SurfMode.PopUp && now - surfStateTime >= PopUpMs) SetSurfMode(SurfMode.Ride);
        riding = surfMode == SurfMode.Ride;
        bool sprint = surfMode == SurfMode.Paddle && forwardHeld && (Game.IsKeyPressed(WinFormsKeys.ShiftKey) || Game.IsKeyPressed(WinFormsKeys.LShiftKey) || Game.IsKeyPressed(WinFormsKeys.RShiftKey));
        if (sprint != surfSprint)
        {
            // The animation phase is saved and restored so switching between sprint and normal
            // paddling does not restart the stroke.
            float sprintPhase = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, player.Handle, SurfDict, surfClip);
            surfSprint = sprint; ApplySurfPose(false);
            Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, player.Handle, SurfDict, surfClip, sprintPhase);
        }
        bool sim = riding || surfMode == SurfMode.Catch || surfMode == SurfMode.PopUp;
        float pitch = SurfacePitch();
        bool wantsDropLean = SurfEntryRules.LeanForward(riding && wave && !nosing && !pumping, pitch, dropLean);
        if (wantsDropLean != dropLean) { dropLean = wantsDropLean; if (riding && !nosing && !pumping) ApplySurfPose(false); }
        bool pumpActive = riding && BoardStyle == SurfStyle.Shortboard && pumpStarted >= 0 && now - pumpStarted < SurfPump.BoostMs;
        if (sim)
        {
            float face = wave ? 1f : 0f;
            // The pump push is SurfPump.ForwardDelta between last frame's and this frame's pump
            // time, divided by elapsed to give a rate.
            float pumpPush = pumpActive && elapsed > 0f ? SurfPump.ForwardDelta(now - pumpStarted - elapsed * 1000f, now - pumpStarted) / elapsed : 0f;
            surfSpeed = SurfDynamics.Step(surfSpeed, elapsed, pitch, surfRailAngle, turnRateDegrees,
                activePriretoBoard == null ? 1.06f : activePriretoBoard.Speed, face, pumpPush,
                BoardHandling.TurnLoss(activePriretoBoard), 2.8f,
                riding ? BoardHandling.WaveDrag(activePriretoBoard) : 1f);
        }
        else
        {
            // Target speeds: 2.2 in a dive, 0 sitting, 2.3 paddling or 4.6 sprinting with W, 0.15
            // drifting without it, and 4.5 in any other mode.
            float paddle = duck ? 2.2f : surfMode == SurfMode.Sit ? 0f : surfMode == SurfMode.Paddle ? (forwardHeld ? (surfSprint ? 4.6f : 2.3f) : 0.15f) : 4.5f;
            if (activePriretoBoard != null) paddle *= surfMode == SurfMode.Paddle ? activePriretoBoard.Paddle : activePriretoBoard.Speed;
            // Duck dive speed comes from the entry speed and the fraction of DiveMs used; other
            // modes ease toward the target at 8, 3 or 1.5 per second.
            if (surfMode == SurfMode.DuckDive) surfSpeed = SurfDuckDive.Speed(duckEntrySpeed, Math.Min(1f, (now - surfStateTime) / (float)DiveMs));
            else surfSpeed += (paddle - surfSpeed) * Math.Min(1f, elapsed * (surfMode == SurfMode.Sit ? 8f : surfSprint ? 3f : 1.5f));
        }
        // Very slow sitting drift snaps to a full stop.
        if (surfMode == SurfMode.Sit && surfSpeed < 0.03f) surfSpeed = 0f;
        if (riding)
        {
            // Full steering leans the rail toward 20 degrees, approached at the board's response
            // rate.
            float turnRail = railTarget * 20f;
            float railLerp = Math.Min(1f, elapsed * BoardHandling.Response(activePriretoBoard));
            surfRailAngle += (turnRail - surfRailAngle) * railLerp;
            surfPitchAngle += (pitch + (pumping ? SurfPump.Pitch(now - pumpStarted) : 0f) - surfPitchAngle) * Math.Min(1f, elapsed * 12f);
            // Balance reaching 1 ends the ride in a fall.
            surfBalance = SurfBalance.Step(surfBalance, ref surfOverloadSeconds, elapsed, surfSpeed, turnRateDegrees, railTarget, BoardHandling.Grip(activePriretoBoard));
            if (surfBalance >= 1f) { FallSurf("Lost balance and fell off."); return; }
        }
        else { surfRailAngle += (SurfaceRail() - surfRailAngle) * Math.Min(1f, elapsed * 5f); surfPitchAngle += ((pitch + 14f * sitTurnBlend) - surfPitchAngle) * Math.Min(1f, elapsed * 5f); }
        // target is one frame's travel ahead; steps of 0.001 or less count as standing still.
        Vector3 target = surfPosition + SurfForward(surfHeading) * surfSpeed * elapsed; bool moving = surfSpeed * elapsed > 0.001f;
        // Moving into water needs 0.2 of depth at the target; a board standing still only needs
        // readable water.
        float water; bool hasWater = WaterAt(target, out water) && (!moving || DeepEnough(target, water, 0.2f));
        bool blocked = false; Vector3 hit = Vector3.Zero;
        if (moving && hasWater)
        {
            // The line-of-sight probe runs 0.3 above board height from the board to the target and
            // ignores the player.
            int scan = Function.Call<int>(Hash.START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE, surfPosition.X, surfPosition.Y, surfPosition.Z + 0.3f, target.X, target.Y, target.Z + 0.3f, /*object hazards*/19, player.Handle, 7);
            OutputArgument res = new OutputArgument(), end = new OutputArgument(), normal = new OutputArgument(), ent = new OutputArgument();
            // Only a hit result counts as blocked; hits on Chop, the board or beachSkin are
            // ignored.
            blocked = Function.Call<int>(Hash.GET_SHAPE_TEST_RESULT, scan, res, end, normal, ent) == 2 && res.GetResult<int>() != 0 && !IsChopEntity(ent.GetResult<int>()) && ent.GetResult<int>() != beachBoard.Handle && (beachSkin == null || ent.GetResult<int>() != beachSkin.Handle);
            if (blocked) hit = normal.GetResult<Vector3>();
        }
        Vector3 shoreProbe = target + SurfForward(surfHeading) * 0.9f;
        OutputArgument shoreSurface = new OutputArgument();
        bool facingShore = Math.Abs(AngleDifference(surfHeading, shoreHeading)) < 85f;
        float shoreWater;
        // Landing is wanted when moving or holding W, within 85 degrees of the shore, not blocked,
        // with ground 0.9 ahead within 0.8 of the water surface and no water there or under 0.2
        // above ground.
        bool wantsShore = ((moving || forwardHeld) && facingShore && !blocked
            && Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, shoreProbe.X, shoreProbe.Y, lastSurfSurface + 3f, shoreSurface, false, false)
            && Math.Abs(shoreSurface.GetResult<float>() - lastSurfSurface) < 0.8f
            && (!WaterAt(shoreProbe, out shoreWater) || shoreWater - shoreSurface.GetResult<float>() < 0.2f));
        // The landing condition must hold for 350 ms without a break before the surfer steps
        // ashore.
        if (!wantsShore) shoreSince = -1;
        else if (shoreSince < 0) shoreSince = now;
        else if (now - shoreSince >= 350)
        {
            shoreSince = -1; ExitSurf(false);
            // The player is set 1 unit above the found ground, then tries to pick up the board.
            Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, player.Handle, shoreProbe.X, shoreProbe.Y, shoreSurface.GetResult<float>() + 1f, false, false, true);
            if (!CarryBoard(player)) BoardNotice("Board left at the shoreline.");
            else BoardNotice("Back on shore with your board.");
            return;
        }
        // Obstacles hit faster than 0.65 throw the rider into the water; slower contact just stops
        // the board.
        if (blocked && surfSpeed > 0.65f) { ReleaseIntoWater("Hit an obstacle.", ImpactVelocity(hit, Vector3.Zero, false)); return; }
        // A blocked or dry step keeps the board in place at zero speed, falling back to the last
        // surface height when water can't be read.
        if (!hasWater || blocked) { target = surfPosition; surfSpeed = 0f; if (!WaterAt(target, out water)) water = lastSurfSurface; if (forwardHeld) MenuText("Turn toward open water, or press X to leave.", 0.27f, 0.79f, 0.3f); }
        lastSurfSurface = water;
        // A dive ends early when the water ahead is no longer clear, with the same Paddle or Sit
        // choice as a finished dive.
        if (duck && !DiveClear(target)) { beachBoard.Rotation = new Vector3(0f, 0f, surfHeading); SetSurfMode(TurtleRolling | forwardHeld ? SurfMode.Paddle : SurfMode.Sit); duck = false; }
        float waveFraction = duck ? Math.Min(1f, (float)(now - surfStateTime) / WavePassMs) : 0f;
        float diveSink = TurtleRolling ? SurfWavePass.Sink(waveFraction) : SurfDuckDive.Sink(waveFraction);
        // The board rests 0.025 above water, minus any dive sink, plus pump lift while pumping.
        surfPosition = new Vector3(target.X, target.Y, water + 0.025f - diveSink + (pumping ? SurfPump.Lift(now - pumpStarted) : 0f));
        Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, beachBoard.Handle, surfPosition.X, surfPosition.Y, surfPosition.Z, true, true, true);
        // Turtle rolls roll the board with zero pitch; duck dives pitch it; otherwise pitch
        // follows surfPitchAngle and roll is the negated rail angle.
        beachBoard.Rotation = new Vector3(TurtleRolling ? 0f : duck ? SurfDuckDive.Pitch(waveFraction) : surfPitchAngle, TurtleRolling ? SurfWavePass.Roll(waveFraction) : -surfRailAngle, surfHeading);
        FitSurfPose();
        PositionSurfer();
        if (now >= surfAnimCheck)
        {
            surfAnimCheck = now + 1000;
            // Once a second the current surf clip is checked and reapplied if it is no longer
            // playing.
            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, player.Handle, SurfDict, surfClip, 3))
            { ApplySurfPose(false); surfAnimCheck = now + 1000; }
        }
        if (riding)
        {
            // The key hints follow mode, Chop and board style, so a pump hint shows only on
            // shortboards and a nose hint only on nose-capable boards.
            if (ChopAboard) SetInstructions(new[] { "A/D", "Carve", "B", "Wipeout", "X", "Leave", "J", "End Chop session" });
            else if (BoardStyle == SurfStyle.Shortboard) SetInstructions(new[] { "A/D", "Turn", "R", "Pump", "B", "Wipeout", "X", "Leave" });
            else if (SurfAnimations.Nose(activePriretoBoard)) SetInstructions(new[] { "A/D", "Carve", "R", "Hold: hang five / ten", "B", "Wipeout", "X", "Leave" });
            else SetInstructions(new[] { "A/D", "Carve", "B", "Wipeout", "X", "Leave" });
        }
        else if (surfMode == SurfMode.Catch) SetInstructions(new[] { "Space", "Pop up", "X", "Leave" });
        else if (ChopAboard) SetInstructions(new[] { "W", "Paddle", "Shift", "Sprint", "A/D", "Turn", "E", "Solo push", "J", "End Chop session", "X", "Leave" });
        else SetInstructions(new[] { "W", "Paddle", "Shift", "Sprint", "A/D", "Turn", "Q", WavePassHint, "X", "Leave" });
    }
}
