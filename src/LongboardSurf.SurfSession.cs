/*
 * Starts, animates and ends a surfing session in which the player rides a board prop held on the
 * water surface. LaunchSurf checks that the board is carried, finds deep water ahead, loads the
 * animation dictionaries and verifies each clip that RequiredSurfClips lists. Only then does it
 * move the board into the water, freeze it and attach the rider. SetSurfMode switches state,
 * resets per-mode fields and calls ApplySurfPose, which picks and plays a clip; PositionSurfer
 * re-attaches the ped at a mode-dependent offset and scrubs timed clips by elapsed time. ExitSurf
 * and ReleaseIntoWater end the session and set the board-recovery fields, all through shared class
 * fields such as surfMode, surfPed, beachBoard and maneuverClip.
 */
using System;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public sealed partial class LongboardSurf : Script
{
    /// <summary>
    /// Builds the clip list that LaunchSurf verifies before the board swap. The set depends on
    /// BoardStyle and activePriretoBoard, so it is rebuilt on every launch. Ride clips come from
    /// SurfAnimations.Ride for directions 1 and -1, and the loop at the end adds a "_drop" variant
    /// for each of -1, 0 and 1.
    /// </summary>
    string[] RequiredSurfClips()
    {
        var required = new System.Collections.Generic.List<string>(new[]
        {
            "surf_sit", "surf_sit_left", "surf_sit_right", "surf_sprint", "surf_paddle", "surf_popup",
            "surf_ride", "surf_climb", "surf_catch", "surf_wipeout_left",
        });
        required.Add("surf_climb_side_left");
        required.Add("surf_climb_side_right");
        required.Add(SurfAnimations.Turtle(BoardStyle) ? "surf_turtle_roll" : "surf_duckdive");
        required.Add(SurfAnimations.Ride(BoardStyle, 1));
        required.Add(SurfAnimations.Ride(BoardStyle, -1));
        if (BoardStyle == SurfStyle.Shortboard) required.Add("surf_pump");
        if (SurfAnimations.Nose(activePriretoBoard))
        {
            required.Add("surf_hang_five"); required.Add("surf_hang_ten");
            required.Add("surf_hang_five_hold"); required.Add("surf_hang_ten_hold");
        }
        foreach (int direction in new[] { -1, 0, 1 }) required.Add(SurfAnimations.Ride(BoardStyle, direction) + "_drop");
        return required.ToArray();
    }

    /// <summary>
    /// Signed difference a minus b, wrapped to -180..180 degrees. Adding 540 keeps the left operand
    /// of % positive for headings in 0..360, because C# % keeps the sign of the dividend. Example:
    /// a=10, b=350 gives (200 % 360) - 180 = 20.
    /// </summary>
    static float AngleDifference(float a, float b)
    {
        return (((a - b + 540f) % 360f) - 180f);
    }

    /// <summary>
    /// Turns a game heading in degrees into a flat unit vector. Heading 0 gives (0,1,0) and heading
    /// 90 gives (-1,0,0), so headings turn counterclockwise from +Y.
    /// </summary>
    static Vector3 SurfForward(float heading)
    {
        double radians = heading * Math.PI / 180.0;
        return new Vector3(-(float)Math.Sin(radians), (float)Math.Cos(radians), 0f);
    }

    static bool WaterAt(Vector3 p, out float height)
    {
        var result = new OutputArgument();
        // The probe starts 20 m above p so that it begins above the surface. The height is 0 when
        // nothing is found, and a NaN or infinite result counts as no water.
        bool found = Function.Call<bool>(Hash.GET_WATER_HEIGHT, p.X, p.Y, p.Z + 20f, result);
        height = found ? result.GetResult<float>() : 0f;
        return found && !float.IsNaN(height) && !float.IsInfinity(height);
    }

    // A modest water depth so the board never grazes a sand bar.
    static bool DeepEnough(Vector3 p, float water, float minimum = 0.65f)
    {
        var ground = new OutputArgument();
        bool haveGround = Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, p.X, p.Y, water + 3f, ground, false);
        // With no ground found under the water, the spot counts as deep enough. Otherwise the
        // depth must exceed minimum; for example, water at 1.0 and ground at 0.2 gives 0.8, which
        // passes at the default 0.65.
        return !haveGround || (water - ground.GetResult<float>()) > minimum;
    }

    /// <summary>
    /// Stricter than DeepEnough: needs water at p and more than 2.4 m from the surface to the
    /// ground, probing for ground from 2 m above the water.
    /// </summary>
    static bool DiveClear(Vector3 p)
    {
        float water;
        if (!WaterAt(p, out water)) return false;
        var ground = new OutputArgument();
        bool haveGround = Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, p.X, p.Y, water + 2f, ground, false);
        return !haveGround || (water - ground.GetResult<float>()) > 2.4f;
    }

    void LaunchSurf(Ped player)
    {
        // Works as a toggle: a call made during a session ends it and returns the board to carry.
        if (surfMode != SurfMode.None) { ExitSurf(true); return; }
        if (!boardCarried || beachBoard == null || !beachBoard.Exists())
        {
            Notification.Show("Take your board with H and carry it to the water first.", false);
            return;
        }

        Vector3 launch; float water;
        if (!FindLaunch(player, out launch, out water))
        {
            Notification.Show("Face out to sea at the water's edge. The board needs deeper water ahead.", false);
            return;
        }
        // Requests every dictionary, then polls for up to three seconds, yielding one frame per
        // pass. If the player stops being Available, the launch is dropped without a message.
        foreach (string dict in SurfDicts) Function.Call(Hash.REQUEST_ANIM_DICT, dict);
        DateTime loadUntil = DateTime.UtcNow.AddSeconds(3);
        while (DateTime.UtcNow < loadUntil)
        {
            if (!Available(player)) return;
            bool everyResident = true;
            foreach (string dict in SurfDicts) everyResident &= Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict);
            if (everyResident) break;
            Script.Wait(0);
        }
        // Any dictionary still unloaded after the wait aborts the launch before the board is
        // touched.
        foreach (string dict in SurfDicts)
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict))
            { Notification.Show("You cannot start surfing right now. You still have your board.", false); return; }
        // Each clip must pass CheckPoseClip; the first failure returns.
        foreach (string clip in RequiredSurfClips()) if (!CheckPoseClip(clip)) return;

        // Frames have passed during loading, so everything is checked again: the same ped is still
        // the player's character, the board is still loose, and FindLaunch runs again to refresh
        // launch and water.
        if (!Available(player) || player.Handle != Game.Player.Character.Handle || !HasLooseBoard || !FindLaunch(player, out launch, out water)) return;

        // Put the board into the water first, then attach the rider.
        // Never make this final swap before the animation and water have been checked
        beachBoard.Position = launch;
        // The skin moves onto beachBoard, which now sits at the launch point. ConfirmAttachment
        // must succeed before any carry state is cleared.
        beachSkin.Detach();
        Attach(beachSkin, beachBoard, skinCenter, deckAngles);
        if (!ConfirmAttachment(player, beachBoard))
        {
            // If the player or the board is gone, the board is put away. Otherwise the skin is
            // detached and the carry is realigned.
            if (!Available(player) || !HasLooseBoard || beachSkin == null || !beachSkin.Exists()) { PutAway(); return; }
            beachSkin.Detach();
            // A moved target cancels and the player keeps their board.
            AlignCarry(player);
            return;
        }
        // From here the board leaves carry: collision is off and the board is frozen, so only the
        // SET_ENTITY_COORDS_NO_OFFSET placements move it.
        StopCarryPose();
        beachBoard.Detach();
        boardCarried = false;
        Function.Call(Hash.SET_ENTITY_COLLISION, beachBoard.Handle, false, false);
        Function.Call(Hash.FREEZE_ENTITY_POSITION, beachBoard.Handle, true);
        surfPed = player;
        // The board rests 0.025 m above the sampled surface.
        surfPosition = new Vector3(launch.X, launch.Y, water + 0.025f);
        lastSurfSurface = water; surfHeading = player.Heading;
        // FindLaunch required facing the water, so shore lies the opposite way. Example: heading
        // 30 gives 210, and heading 270 gives 90.
        shoreHeading = (surfHeading + 180f) % 360f;
        surfSpeed = 0f;
        shoreSince = -1;
        surfLastTime = Game.GameTime;
        // Stores the current Space and X key states in surfPopHeld and surfExitHeld at launch.
        surfPopHeld = Game.IsKeyPressed(Keys.Space);
        surfExitHeld = Game.IsKeyPressed(Keys.X);
        maneuverClip = null; surfRailAngle = surfPitchAngle = surfBalance = surfOverloadSeconds = 0f;
        surfSnapCooldown = nextDive = 0;
        Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, beachBoard.Handle, surfPosition.X, surfPosition.Y, surfPosition.Z, true, true, true);
        beachBoard.Rotation = new Vector3(0f, 0f, surfHeading);
        // The hip offset is measured only after the board has been placed and leveled to
        // surfHeading; PositionSurfer subtracts it.
        surfHipOffset = RelativeHipOffset(player, beachBoard);
        autoCatchAfter = 0;
        lastWaveSupport = -10000; ResetSurfImpacts(player);
        SetSurfMode(SurfMode.Sit);
        Notification.Show("Paddle toward shore to catch a wave automatically. Space pops up.", false);
    }

    /// <summary>
    /// duckEntrySpeed is captured before any reset. Entering Ride clears balance and wipeoutAt,
    /// while leaving Ride clears the nose, pump and maneuver state. ApplySurfPose(true) repositions
    /// the rider before the new clip plays.
    /// </summary>
    void SetSurfMode(SurfMode mode)
    {
        if (mode == SurfMode.DuckDive) duckEntrySpeed = surfSpeed;
        surfOverloadSeconds = 0f;
        if (mode == SurfMode.Ride) { surfBalance = 0f; wipeoutAt = 0; }
        previousFivePress = false; returningFromNose = false; noseHolding = false; carveAmount = 0f;
        surfMode = mode;
        surfStateTime = Game.GameTime;
        surfAnimCheck = 0;
        if (mode != SurfMode.Ride) dropLean = false;
        if (mode != SurfMode.Ride) { noseUntil = 0; pumpUntil = 0; pumpStarted = -1; maneuverClip = null; }
        if (mode != SurfMode.Paddle) surfSprint = false;
        if (mode != SurfMode.Ride) surfRideDirection = 0;
        if (mode == SurfMode.Catch) lastWaveSupport = Game.GameTime;
        sitTurnBlend = 0f; surfSitDirection = 0;
        // Climb, DuckDive, TurtleRoll and PopUp place the rider by explicit offsets, so they skip
        // the hip refit that FitSurfPose runs 300 ms later.
        surfFitPending = mode != SurfMode.Climb && mode != SurfMode.DuckDive && mode != SurfMode.TurtleRoll && mode != SurfMode.PopUp;
        surfFitAt = Game.GameTime + 300;
        ApplySurfPose(true);
    }

    /// <summary>
    /// The "_hold" suffix is only ever added to surfClip, so OnNose stays true while holding.
    /// </summary>
    bool OnNose { get { return maneuverClip == "surf_hang_five" || maneuverClip == "surf_hang_ten"; } }

    /// <summary>
    /// The phase at which the outward walk stops. Example: with noseDuration 2000, hang ten stops
    /// at 0.925 and hang five at 0.74.
    /// </summary>
    float WalkFraction { get { return (maneuverClip == "surf_hang_ten" ? 1850f : 1480f) / noseDuration; } }

    /// <summary>
    /// Linear interpolation in the travel profile at nosePhase, scaled by noseScale. Example: with
    /// 5 entries and phase 0.6, scaled is 2.4 and index is 2, giving profile[2] +
    /// 0.4*(profile[3]-profile[2]). At phase 1 the upper index is clamped to the last entry.
    /// </summary>
    float NoseTravel()
    {
        float[] profile = maneuverClip == "surf_hang_ten" ? TenTravel : FiveTravel;
        float scaled = nosePhase * (profile.Length - 1);
        int index = (int)scaled;
        return noseScale * (profile[index] + (profile[Math.Min(index + 1, profile.Length - 1)] - profile[index]) * (scaled - index));
    }

    void HoldNosePose(int now)
    {
        // Walking out, the phase grows from noseStarted and is capped at WalkFraction. Returning,
        // it grows from returnFromPhase up to 1.
        nosePhase = returningFromNose
            ? Math.Min(1f, returnFromPhase + (now - returnStarted) * WalkSpeed / noseDuration)
            : Math.Min(WalkFraction, (now - noseStarted) * WalkSpeed / noseDuration);
        if (!returningFromNose && nosePhase >= WalkFraction)
        {
            // The switch to the hold clip happens once, guarded by noseHolding, so the animation
            // is not restarted every frame.
            if (!noseHolding) { noseHolding = true; ApplySurfPose(false); }
            return;
        }
        // While walking, the clip is frozen and scrubbed to nosePhase.
        Function.Call(Hash.SET_ENTITY_ANIM_SPEED, surfPed.Handle, SurfDict, surfClip, 0f);
        Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, surfPed.Handle, SurfDict, surfClip, nosePhase);
    }

    void AskForStepBack(int now)
    {
        if (returningFromNose) return;
        // The return starts at the mirror of the outward phase. Example: phase 0.74 gives 0.26,
        // and reaching 1 then takes 0.74*noseDuration/WalkSpeed ms, which matches noseUntil.
        returnFromPhase = 1f - nosePhase;
        returnStarted = now;
        returningFromNose = true;
        if (noseHolding) { noseHolding = false; ApplySurfPose(false); }
        // The duration is at least 1 ms. surfSnapCooldown shares the same end time.
        noseUntil = now + Math.Max(1, (int)Math.Ceiling(nosePhase * noseDuration / WalkSpeed));
        surfSnapCooldown = noseUntil;
        HoldNosePose(now);
    }

    void ApplySurfPose(bool positionFirst = false)
    {
        if (surfPed == null || !surfPed.Exists() || beachBoard == null || !beachBoard.Exists()) return;
        // Later assignments below override this base choice in order, so Ride, maneuver, Climb,
        // DuckDive, turtle roll and Catch each take precedence.
        surfClip = surfMode == SurfMode.Sit
            ? (surfSitDirection > 0 ? "surf_sit_left" : surfSitDirection < 0 ? "surf_sit_right" : "surf_sit")
            : surfMode == SurfMode.PopUp ? "surf_popup"
            : surfMode == SurfMode.Ride ? (surfRideDirection > 0 ? "surf_ride_left" : surfRideDirection < 0 ? "surf_ride_right" : "surf_ride")
            : surfMode == SurfMode.Paddle && surfSprint ? "surf_sprint" : "surf_paddle";
        if (surfMode == SurfMode.Ride) surfClip = SurfAnimations.Ride(BoardStyle, surfRideDirection) + (dropLean ? "_drop" : "");
        // A maneuver replaces the ride clip; the "_hold" suffix is added only while on the nose
        // and holding.
        if (surfMode == SurfMode.Ride && maneuverClip != null) surfClip = maneuverClip + (OnNose && noseHolding ? "_hold" : "");
        if (surfMode == SurfMode.Climb) surfClip = climbApproach < 0 ? "surf_climb_side_left" : climbApproach > 0 ? "surf_climb_side_right" : "surf_climb";
        if (surfMode == SurfMode.DuckDive) surfClip = "surf_duckdive";
        if (TurtleRolling) surfClip = "surf_turtle_roll";
        if (surfMode == SurfMode.Catch) surfClip = "surf_catch";
        if (positionFirst) PositionSurfer();
        // Blend-in is 6 for PopUp and Climb and 4 otherwise. The flag is 2 for one-shot moves and
        // non-holding maneuvers and 1 for the rest, each combined with 8.
        Function.Call(Hash.TASK_PLAY_ANIM, surfPed.Handle, SurfDict, surfClip,
            surfMode == SurfMode.PopUp || surfMode == SurfMode.Climb ? 6f : 4f, -4f, -1,
            (surfMode == SurfMode.PopUp || surfMode == SurfMode.Climb || surfMode == SurfMode.DuckDive || TurtleRolling || (maneuverClip != null && !noseHolding) ? 2 : 1) | 8,
            1f, true, true, false);
        Function.Call(Hash.SET_ENTITY_ANIM_SPEED, surfPed.Handle, SurfDict, surfClip, 1f);
        // surfAnimCheck is set 400 ms ahead.
        surfAnimCheck = Game.GameTime + 400;
    }

    void ExitSurf(bool carry)
    {
        // surfMode is cleared before any entity work, so a nested call returns at once.
        if (surfMode == SurfMode.None) return;
        wipeoutAt = 0; maneuverClip = null; noseHolding = false;
        Ped oldPed = surfPed; surfMode = SurfMode.None; surfFitPending = false;
        surfPed = null; surfSpeed = 0f; surfSprint = false;
        // autoLaunchAfter is set 4 s ahead.
        autoLaunchAfter = Game.GameTime + 4000;
        if (oldPed != null && oldPed.Exists())
        {
            oldPed.Detach();
            StopOwnPose(oldPed, SurfDict, surfClip);
            Function.Call(Hash.SET_PED_CAN_LEG_IK, oldPed.Handle, true);
        }
        if (carry && oldPed != null && oldPed.Exists() && !oldPed.IsDead && beachBoard != null && beachBoard.Exists())
        {
            // If CarryBoard fails while the board is still loose, recovery is armed with a 500 ms
            // delay.
            if (!CarryBoard(oldPed) && HasLooseBoard)
            {
                surfacedSince = -1;
                recoverKeyHeld = Game.IsKeyPressed(Keys.E);nextSwimTask = 0;
                recoveryBoard = beachBoard; recoveryPed = oldPed.Handle;
                recoveryReady = Game.GameTime + 500; swimRequested = false;
                BoardNotice("Your longboard is floating nearby. Surface and press E to retrieve the board.");
            }
        }
    }

    void FallSurf(string reason)
    {
        // Passing null makes ReleaseIntoWater derive the push from heading and speed.
        ReleaseIntoWater(reason, null);
    }

    void ReleaseIntoWater(string reason, Vector3? impactVelocity = null)
    {
        Ped oldPed = surfPed;
        // The push is captured before ExitSurf zeroes surfSpeed and surfPed. Example: heading 0
        // and speed 5 give (0, 5, 0.65).
        Vector3 push = impactVelocity ?? SurfForward(surfHeading) * surfSpeed + new Vector3(0f, 0f, 0.65f);
        ExitSurf(false);
        if (beachBoard != null && beachBoard.Exists()) beachBoard.Rotation = new Vector3(0f, 0f, surfHeading);
        if (oldPed != null && oldPed.Exists() && !oldPed.IsDead)
        {
            surfacedSince = -1;
            recoverKeyHeld = Game.IsKeyPressed(Keys.E);nextSwimTask = 0;
            recoveryBoard = beachBoard; recoveryPed = oldPed.Handle;
            // Recovery waits 1500 ms here, against 500 ms in ExitSurf.
            recoveryReady = Game.GameTime + 1500; swimRequested = false;
            // Tasks are cleared and ragdoll is started before the velocity is set, so the
            // ragdolled body carries the push.
            Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, oldPed.Handle);
            Function.Call(Hash.SET_PED_CAN_RAGDOLL, oldPed.Handle, true);
            Function.Call(Hash.SET_PED_TO_RAGDOLL, oldPed.Handle,
                900, 1600, 0, false, false, false);
            Function.Call(Hash.SET_ENTITY_VELOCITY, oldPed.Handle, push.X, push.Y, push.Z);
            BeginWipeoutVoice(oldPed);
        }
        Notification.Show(reason + " Surface, then press E to retrieve the board.", false);
    }

    /// <summary>
    /// Both points are expressed in the board's local frame before subtracting, so the result does
    /// not depend on the board's rotation.
    /// </summary>
    static Vector3 RelativeHipOffset(Ped ped, Prop support)
    {
        Vector3 pelvis = Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, ped.Handle, 11816, 0f, 0f, 0f);
        Vector3 origin = ped.Position;
        Vector3 pelvisOnBoard = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, support.Handle, pelvis.X, pelvis.Y, pelvis.Z);
        Vector3 originOnBoard = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, support.Handle, origin.X, origin.Y, origin.Z);
        return pelvisOnBoard - originOnBoard;
    }

    float SurfHipHeight()
    {
        return surfMode == SurfMode.Sit ? 0.17f : surfMode == SurfMode.Ride ? 0.74f : surfMode == SurfMode.PopUp ? 0.14f : 0.1f;
    }

    void FitSurfPose()
    {
        // surfFitPending is cleared before the checks, so each SetSurfMode gives one fit attempt
        // even when it is rejected.
        if (!surfFitPending || Game.GameTime < surfFitAt || surfMode == SurfMode.PopUp) return;
        surfFitPending = false;
        if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, surfPed.Handle, SurfDict, surfClip, 3))
            return;
        Vector3 pelvis = Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, surfPed.Handle, 11816, 0f, 0f, 0f);
        float raw = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, beachBoard.Handle, pelvis.X, pelvis.Y, pelvis.Z).Z - SurfHipHeight();
        // Accepts only a residual between 0.025 and 0.65 m. Example: 0.01 and 0.8 are ignored,
        // while 0.3 triggers a remeasure.
        if (float.IsNaN(raw) || float.IsInfinity(raw) || Math.Abs(raw) > 0.65f || Math.Abs(raw) < 0.025f) return;
        surfHipOffset = RelativeHipOffset(surfPed, beachBoard);
    }

    void PositionSurfer()
    {
        if (!IsLiving(surfPed)) return;
        Vector3 feetOffset = Vector3.Zero;
        bool upright = surfMode == SurfMode.Ride && !OnNose;
        if (upright)
        {
            Vector3 leftFoot = Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, surfPed.Handle, 14201, 0f, 0f, 0f);
            Vector3 rightFoot = Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, surfPed.Handle, 52301, 0f, 0f, 0f);
            Vector3 middle = (leftFoot + rightFoot) * .5f;
            feetOffset = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, surfPed.Handle, middle.X, middle.Y, middle.Z);
        }
        // Base offset: the mode's hip height minus the measured hip offset. Upright riding uses
        // the feet midpoint instead.
        Vector3 offset = new Vector3(0f, 0f, SurfHipHeight()) - surfHipOffset;
        // A feet midpoint 2.5 m or more away is ignored, and the hip offset is kept.
        if (upright && feetOffset.Length() < 2.5f)
        {
            float deck = activePriretoBoard == null ? halfThickness : 0f;
            // The deck top is halfThickness when activePriretoBoard is null and 0 otherwise, plus
            // 0.11 m.
            offset = new Vector3(0f, 0f, deck + 0.11f) - feetOffset;
        }
        if (OnNose)
        {
            offset.Y += NoseTravel();
            float steady = Math.Min(nosePhase, 1f - nosePhase);
            // steady is the distance of nosePhase from the nearer end of the walk. The thickness
            // lift is full once steady reaches 0.09; for example, 0.045 gives half of
            // halfThickness.
            offset.Z += halfThickness * Math.Min(1f, steady / .09f) + .08f * Math.Min(1f, steady * noseDuration / 370f);
        }
        // While turning seated, the rider shifts back by up to 0.38 m or 30% of halfLength, scaled
        // by sitTurnBlend.
        if (surfMode == SurfMode.Sit) offset.Y -= Math.Min(0.38f, halfLength * .30f) * sitTurnBlend;
        if (surfMode == SurfMode.Climb)
        {
            float climbProgress = Math.Min(1f, (Game.GameTime - surfStateTime) / (float)ClimbMs);
            // The climb starts at -(halfLength - 1.4) along Y and slides to 0 as SmoothStep rises
            // between progress 0.12 and 0.70.
            offset = new Vector3(0f, -(halfLength - 1.4f) * (1f - SmoothStep(.12f, .70f, climbProgress)), activePriretoBoard == null ? halfThickness : 0f);
        }
        if (surfMode == SurfMode.PopUp)
        {
            float popUpProgress = Math.Max(0f, Math.Min(1f, (Game.GameTime - surfStateTime) / (float)PopUpMs));
            offset = new Vector3(0f, 0f, (activePriretoBoard == null ? halfThickness : 0f) + SurfPosePlacement.PopupLift(popUpProgress));
        }
        if (surfMode == SurfMode.DuckDive) offset = new Vector3(0f, 0f, (activePriretoBoard == null ? halfThickness : 0f) + .10f);
        // ChopAboard applies after every mode override, moving the rider 0.25 m back.
        if (ChopAboard) offset.Y -= .25f;
        Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, surfPed.Handle, beachBoard.Handle, -1,
            offset.X, offset.Y, offset.Z, 0f, 0f, 0f, false, false, false, true, 2, true);
        // Timed clips are frozen and set to the elapsed fraction of their duration, keeping the
        // pose in step with the offsets above.
        if (surfMode == SurfMode.PopUp)
        {
            Function.Call(Hash.SET_ENTITY_ANIM_SPEED, surfPed.Handle, SurfDict, surfClip, 0f);
            float popUpProgress = Math.Min(1f, (Game.GameTime - surfStateTime) / (float)PopUpMs);
            Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, surfPed.Handle, SurfDict, surfClip, popUpProgress);
        }
        if (surfMode == SurfMode.Ride && maneuverClip == "surf_pump")
        {
            float cycle = Math.Max(0f, Math.Min(1f, (Game.GameTime - pumpStarted) / (float)SurfPump.AnimationMs));
            Function.Call(Hash.SET_ENTITY_ANIM_SPEED, surfPed.Handle, SurfDict, surfClip, 0f);
            Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, surfPed.Handle, SurfDict, surfClip, cycle);
        }
        if (surfMode == SurfMode.Climb)
        {
            float climbProgress = Math.Max(0f, Math.Min(1f, (Game.GameTime - surfStateTime) / (float)ClimbMs));
            Function.Call(Hash.SET_ENTITY_ANIM_SPEED, surfPed.Handle, SurfDict, surfClip, 0f);
            Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, surfPed.Handle, SurfDict, surfClip, climbProgress);
        }
        if (surfMode == SurfMode.DuckDive)
        {
            float diveProgress = Math.Max(0f, Math.Min(1f, (Game.GameTime - surfStateTime) / (float)DiveMs));
            Function.Call(Hash.SET_ENTITY_ANIM_SPEED, surfPed.Handle, SurfDict, surfClip, 0f);
            Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, surfPed.Handle, SurfDict, surfClip, diveProgress);
        }
        if (TurtleRolling)
        {
            float rollProgress = Math.Max(0f, Math.Min(1f, (Game.GameTime - surfStateTime) / (float)SurfWavePass.TurtleMs));
            Function.Call(Hash.SET_ENTITY_ANIM_SPEED, surfPed.Handle, SurfDict, surfClip, 0f);
            Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, surfPed.Handle, SurfDict, surfClip, rollProgress);
        }
    }

    static bool FindLaunch(Ped player, out Vector3 launch, out float water)
    {
        Vector3 at = player.Position;
        Vector3 away = SurfForward(player.Heading);
        water = 0f;
        launch = at;
        // Fails when the player is in water with the head under.
        if (Function.Call<bool>(Hash.IS_ENTITY_IN_WATER, player.Handle) && !HeadAboveWater(player)) return false;
        // Tries 1.5, 2.5 and 3.5 m ahead, then the player's own spot. Each candidate needs water
        // within 3 m of the player's height and DeepEnough. On failure, launch and water keep the
        // last probe's values.
        foreach (float ahead in new[] { 1.5f, 2.5f, 3.5f, 0f })
        {
            launch = at + away * ahead;
            if (WaterAt(launch, out water) && Math.Abs(at.Z - water) < 3f && DeepEnough(launch, water))
                return true;
        }
        return false;
    }
}
