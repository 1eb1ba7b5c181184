/*
 * Runs a beach board-rental delivery and the lifecycle of a companion dog ("Chop") that joins a
 * surf session. OrderRental spawns an attendant ped and two board props, then routes the attendant
 * toward the player. UpdateDelivery takes an accept flag from its caller and either cancels the
 * rental, walks the attendant closer, or hands the board over and calls DismissCourier.
 * CallSurfChop adopts an existing Chop ped and saves its persistence, invincibility and proofs.
 * BeginChopExit, UpdateChopExit and AbortSurfChop return the dog to dry ground before
 * ClearSurfChop, and UpdateChopShore makes it bark and roam around the chopShore anchor.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

public sealed partial class LongboardSurf : Script
{
    /// <summary>
    /// Each guard returns before any model is requested. After that point, every exit passes
    /// through the finally block, which releases all three model requests, including early returns.
    /// </summary>
    void OrderRental(Ped player)
    {
        // A non-null courier means a delivery is already in flight, so only one rental can exist
        // at a time.
        if (courier != null) { BoardNotice("Your rental is already on its way."); return; }
        if (owner != null || !Available(player)) { BoardNotice("Put your board away and order on foot."); return; }
        if (player.IsInWater) { BoardNotice("Stand on dry land for delivery."); return; }
        Vector3 spot;
        if (!FindDeliverySpot(player, false, out spot)) { BoardNotice("Could not find clear, dry ground nearby. Move a few steps inland and try again."); return; }
        Model pedModel = new Model("a_m_y_beach_01"), boardModel = new Model("dlb_longboard");
        // The visible prop uses activePriretoBoard's model when one is set and a default surfboard
        // model otherwise. The dlb_longboard prop is the hidden board created below.
        Model skinModel = new Model(activePriretoBoard == null ? "prop_surf_board_ldn_01" : activePriretoBoard.Model);
        try
        {
            // Each Request waits up to 1500 ms. No entity exists yet, so nothing needs tearing
            // down here.
            if (!pedModel.Request(1500) || !boardModel.Request(1500) || !skinModel.Request(1500)) { BoardNotice("That board is unavailable right now. You have not been charged."); return; }
            Function.Call(Hash.REQUEST_ANIM_DICT, CarryDict);
            int started = Game.GameTime;
            // Polls for up to 2000 ms of game time and yields one frame with Wait(0) between
            // checks.
            while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, CarryDict)) { if (Game.GameTime - started > 2000) { BoardNotice("Rental carry pose unavailable."); return; } Wait(0); }
            // The loading above can span many frames, so the player is checked again. The order is
            // dropped if they left foot travel, entered water, or moved more than 40 m from the
            // spot.
            if (!Available(player) || player.IsInWater || spot.DistanceTo(player.Position) > 40f) { BoardNotice("Rental interrupted. Order again on foot near the beach."); return; }
            courier = World.CreatePed(pedModel, spot, CourierTravelRules.Facing(player.Position.X - spot.X, player.Position.Y - spot.Y));
            // Resetting courier to null stops the guard at the top from treating a failed spawn as
            // a pending rental.
            if (courier == null || !courier.Exists()) { courier = null; BoardNotice("No rental attendant available."); return; }
            owner = player;
            courier.IsPersistent = true;
            courier.BlockPermanentEvents = true;
            ResetCourierWalk(courier);
            beachBoard = World.CreatePropNoOffset(boardModel, spot, false);
            beachSkin = World.CreatePropNoOffset(skinModel, spot, false);
            // beachSkin is checked directly, and the hidden board is covered by the HasLooseBoard
            // condition. Because courier and owner are already set, failures from here on go
            // through PutAway.
            if (!HasLooseBoard || beachSkin == null || !beachSkin.Exists()) { PutAway(); BoardNotice("The attendant could not prepare the board."); return; }
            beachBoard.IsPersistent = beachSkin.IsPersistent = true;
            // The board is hidden, has no collision and is frozen, so only the skin prop is seen
            // while the attendant carries it.
            beachBoard.IsVisible = false;
            Function.Call(Hash.SET_ENTITY_COLLISION, beachBoard.Handle, false, false);
            Function.Call(Hash.FREEZE_ENTITY_POSITION, beachBoard.Handle, true);
            OutputArgument min = new OutputArgument(), max = new OutputArgument();
            Function.Call(Hash.GET_MODEL_DIMENSIONS, skinModel.Hash, min, max);
            // This runs before the carry offset is built from halfWidth and skinCenter.
            FitBeachSkin(min.GetResult<Vector3>(), max.GetResult<Vector3>());
            // Only X and Y survive, because Z is always replaced on the next statements.
            Vector3 hipsToBoard = new Vector3(0.235f, 0.09f, halfWidth * 0.978f + 0.025f);
            Vector3 bonePosition = Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, courier.Handle, 40269, 0f, 0f, 0f);
            // Converts bone 40269's world position into the attendant's local frame, so Z becomes
            // a height above the ped root.
            Vector3 boneOffset = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, courier.Handle, bonePosition.X, bonePosition.Y, bonePosition.Z);
            // The bone height is used only when it lies between 0.2 and 1.5 m; otherwise a fixed
            // estimate applies. Example with halfWidth 0.3: a bone Z of 0.9 gives 0.9 + 0.2934 −
            // 0.56 = 0.6334, while the fallback gives 0.2934 − 0.10 = 0.1934.
            bool boneAboveRoot = System.Math.Abs(boneOffset.Z) < 1.5f && boneOffset.Z > 0.2f;
            hipsToBoard.Z = boneAboveRoot
                ? boneOffset.Z + halfWidth * 0.978f - 0.56f
                : halfWidth * 0.978f - 0.10f;
            Attach(beachSkin, courier, hipsToBoard + OnEdge(skinCenter), carryAngles);
            if (!ConfirmAttachment(player, courier)) { PutAway(); BoardNotice("The attendant could not carry the board."); return; }
            PlayCarry(courier);
            RouteCourier(player);
            BringDeliveryDog(null);
            // In a city location StartCityTrip must succeed, and a false result aborts the whole
            // order.
            if (CityLocation(player) && !StartCityTrip(courier, player, beachSkin, false))
            {
                PutAway();
                BoardNotice("Pickup delivery could not start. Please order near a road.");
                return;
            }
            // The map marker is added only after every abort path above has been passed.
            courierMarker = courier.AddBlip();
            if (courierMarker != null && courierMarker.Exists()) { courierMarker.Name = "Board rental"; courierMarker.Color = BlipColor.Yellow; courierMarker.IsShortRange = false; }
            offeredBoard = false;
            courierGreeted = false;
            // rentalStarted starts the 120000 ms limit that UpdateDelivery enforces.
            rentalStarted = Game.GameTime;
            // The wording depends on whether BringDeliveryDog left a deliveryDog.
            BoardNotice(deliveryDog != null ? "Rental dispatched. Look for Board rental on the map." : "Rental dispatched. The attendant is coming without the dog.");
        }
        catch (Exception) { PutAway(); BoardNotice("Delivery unavailable. Try again on open ground."); }
        finally { skinModel.MarkAsNoLongerNeeded(); boardModel.MarkAsNoLongerNeeded(); pedModel.MarkAsNoLongerNeeded(); }
    }

    /// <summary>
    /// Returns early while a city trip is still pending. After that, it cancels when the attendant
    /// is dead, the player is in water, more than 120000 ms have passed, or the attendant is too
    /// far away. The distance limit is 180 m while servicePhase is 3 and 65 m otherwise, both
    /// compared squared.
    /// </summary>
    void UpdateDelivery(Ped player, bool accept)
    {
        if (IsLiving(courier) && CityTripPending(courier, player)) return;
        if (!IsLiving(courier) || player.IsInWater || Game.GameTime - rentalStarted > 120000 ||
            courier.Position.DistanceToSquared(player.Position) > (servicePhase == 3 ? 180f * 180f : 65f * 65f)) { PutAway(); BoardNotice("Rental delivery cancelled."); return; }
        // The distance is compared squared, so the offer happens within 3.8 m.
        if (courier.Position.DistanceToSquared(player.Position) > CourierOfferDistance * CourierOfferDistance)
        {
            // offeredBoard is cleared whenever the player is out of range, so stepping away and
            // back replays the offer.
            WalkCourier(courier, player, CourierStopDistance);
            offeredBoard = false;
            return;
        }
        // The offer runs once per approach: it clears tasks, turns the attendant for 800 ms and
        // re-applies the carry pose after the clear. courierGreeted keeps the arrival focus and
        // speech to once per rental.
        if (!offeredBoard)
        {
            Function.Call(Hash.CLEAR_PED_TASKS, courier.Handle);
            Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, courier.Handle, player.Handle, 800);
            PlayCarry(courier);
            BoardNotice("Your board is here. Press H to take it.");
            offeredBoard = true;
            if (!courierGreeted) { FocusArrival(courier); RentalSpeech("arrival"); courierGreeted = true; }
        }
        // The prompt is refreshed on every in-range update, and accept is only acted on after it.
        SetInstructions("H", "Take board");
        if (!accept) return;
        // Both CarryBoard and CompletePriretoOrder must succeed, and either failure tears down
        // with PutAway. The attendant is dismissed as a handoff only when both pass.
        if (!CarryBoard(player)) { PutAway(); BoardNotice("Handoff failed. You can order again."); return; }
        if (!CompletePriretoOrder(player)) { PutAway(); return; }
        RentalSpeech("handoff");
        DismissCourier(true);
        autoLaunchAfter = 0;
        BoardNotice("Have fun out there! Carry your board into the water. H requests return / storage.");
    }

    /// <summary>
    /// With handoff true, the service truck is kept and a living delivery dog follows the attendant
    /// for up to 45000 ms. Without a handoff, the dog is cleared unless it is already departing.
    /// </summary>
    void DismissCourier(bool handoff = false)
    {
        ResetCourierWalk(courier);
        if (!handoff && courier != null && serviceDriver == courier) ClearServiceTruck();
        if (courierMarker != null && courierMarker.Exists()) courierMarker.Delete();
        courierMarker = null;
        if (handoff && IsLiving(deliveryDog))
        {
            dogLeader = courier;
            dogDeparting = true;
            departAfter = Game.GameTime + 45000;
            FollowDogLeader();
        }
        else if (!dogDeparting) ClearDeliveryDog();
        // When BeginCityDeparture accepts the attendant, only the references are dropped here and
        // the ped itself is left alone.
        if (handoff && IsLiving(courier) && BeginCityDeparture(courier))
        {
            courier = null;
            offeredBoard = courierGreeted = false;
            return;
        }
        if (courier != null && courier.Exists())
        {
            // A living attendant is released: its pose is stopped, its tasks cleared, events
            // unblocked, and it is set wandering.
            if (IsLiving(courier))
            {
                StopOwnPose(courier, CarryDict, CarryClip);
                Function.Call(Hash.CLEAR_PED_TASKS, courier.Handle);
                courier.BlockPermanentEvents = false;
                Function.Call(Hash.TASK_WANDER_STANDARD, courier.Handle, 10f, 10);
            }
            // The ped is not released while the dog is departing, because dogLeader still refers
            // to it.
            if (!dogDeparting) courier.MarkAsNoLongerNeeded();
        }
        ResetCourierWalk(courier);
        courier = null;
        offeredBoard = courierGreeted = false;
    }

    /// <summary>
    /// chopEnding makes repeat calls do nothing. chopExitNext 0 lets the next UpdateChopExit run at
    /// once, and chopDrySince −1 means the dryness timer has not started. An active ride is
    /// finished before the push is cancelled and the ride flags are cleared.
    /// </summary>
    void BeginChopExit()
    {
        if (chopEnding) return;
        chopEnding = true;
        chopExitPlaced = false;
        chopExitNext = 0;
        chopDrySince = -1;
        if (chopRiding) FinishChopRide(null);
        CancelChopPush();
        chopAboard = chopRiding = false;
        chopBoardingAt = chopJumpStarted = -1;
        chopShorePlaying = chopLandPending = chopSwimming = false;
        ProtectSurfChop();
        BoardNotice("Chop is heading back to shore.");
    }

    /// <summary>
    /// The ground is searched from 10 m above the probe. Ground that is missing, non-finite, or
    /// more than 8 m vertically from the probe is rejected. Space 0.8 m above the ground within
    /// 0.55 m must be free of vehicles and peds, with the dog itself excluded. Example: probe Z 2,
    /// ground 1.2, water 0.9 gives 1.2 &lt; 1.35, so it is rejected. spot stays zeroed on every
    /// failure, and a success is lifted 0.1 m.
    /// </summary>
    bool TryChopExitGround(Vector3 probe, out Vector3 spot)
    {
        spot = new Vector3();
        OutputArgument groundZ = new OutputArgument();
        if (!Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD,
                probe.X, probe.Y, probe.Z + 10f, groundZ, false, false))
            return false;
        float z = groundZ.GetResult<float>();
        if (float.IsNaN(z) || float.IsInfinity(z) || Math.Abs(z - probe.Z) > 8f) return false;
        float water;
        // Ground must sit at least 0.45 m above the local water surface.
        if (WaterAt(new Vector3(probe.X, probe.Y, z), out water) && z < water + 0.45f)
            return false;
        if (Function.Call<bool>(Hash.IS_POSITION_OCCUPIED,
                probe.X, probe.Y, z + 0.8f, 0.55f,
                false, true, true, false, false, surfChop.Handle, false))
            return false;
        spot = new Vector3(probe.X, probe.Y, z + 0.1f);
        return true;
    }

    /// <summary>
    /// Tries three origins in order: the dog, then the player (or chopShore when the player cannot
    /// control Chop), then chopShore. Each origin tests its centre, then rings of 3, 6, 12 and 20 m
    /// with 8 points each, so up to 33 probes per origin. The first valid point wins, so spots
    /// nearer the dog are preferred.
    /// </summary>
    bool FindChopExitSpot(out Vector3 spot)
    {
        Ped player = Game.Player.Character;
        Vector3[] origins = { surfChop.Position,
            CanControlSurfChop(player) ? player.Position : chopShore, chopShore };
        foreach (Vector3 origin in origins)
        {
            if (TryChopExitGround(origin, out spot)) return true;
            foreach (float ring in new[] { 3f, 6f, 12f, 20f })
            {
                for (int i = 0; i < 8; ++i)
                {
                    // Steps of π/4 give 0°, 45° … 315°. For example, i = 2 on the 6 m ring yields
                    // an offset of (0, 6).
                    double angle = i * Math.PI / 4d;
                    Vector3 probe = origin + new Vector3((float)Math.Cos(angle) * ring,
                        (float)Math.Sin(angle) * ring, 0f);
                    if (TryChopExitGround(probe, out spot)) return true;
                }
            }
        }
        spot = new Vector3();
        return false;
    }

    /// <summary>
    /// Work is throttled to once every 500 ms, and chopExitNext is set before the revive so a
    /// failure retries later. The first phase places the dog on a found spot. The second phase
    /// confirms it stays out of water on valid ground for 2000 ms before clearing it. Example: dry
    /// first at 10000, then cleared at the check at or after 12000.
    /// </summary>
    void UpdateChopExit(int now)
    {
        if (surfChop == null || !surfChop.Exists()) { ClearSurfChop(true); return; }
        ProtectSurfChop();
        if (now < chopExitNext) return;
        chopExitNext = now + 500;
        if (!ReviveSurfChop()) return;
        if (!chopExitPlaced)
        {
            // On failure chopExitPlaced stays false, so the search runs again on the next allowed
            // update.
            if (!FindChopExitSpot(out chopExitSpot)) return;
            surfChop.Detach();
            surfChop.Task.ClearAllImmediately();
            RestoreChopPhysics();
            surfChop.Position = chopExitSpot;
            // Zeroing velocity after the teleport keeps earlier motion from carrying the dog off
            // the chosen spot.
            Function.Call(Hash.SET_ENTITY_VELOCITY, surfChop.Handle, 0f, 0f, 0f);
            Function.Call(Hash.TASK_STAND_STILL, surfChop.Handle, 3000);
            chopExitPlaced = true;
            chopDrySince = -1;
            return;
        }
        Vector3 measured;
        // If the dog is back in water or its ground no longer passes, the spot is searched again
        // and the dryness timer restarts.
        if (Function.Call<bool>(Hash.IS_ENTITY_IN_WATER, surfChop.Handle) ||
            !TryChopExitGround(surfChop.Position, out measured))
        {
            chopExitPlaced = false;
            chopDrySince = -1;
            return;
        }
        if (chopDrySince < 0) { chopDrySince = now; return; }
        if (now - chopDrySince < 2000) return;
        ClearSurfChop(true);
        BoardNotice("Chop's surf session ended. He's safe on shore.");
    }

    /// <summary>
    /// A best-effort move onto dry ground without any waiting. If no spot is found, the dog is
    /// cleared where it stands.
    /// </summary>
    void AbortSurfChop()
    {
        if (surfChop != null && surfChop.Exists())
        {
            ProtectSurfChop();
            ReviveSurfChop();
            Vector3 spot;
            if (FindChopExitSpot(out spot))
            {
                surfChop.Detach();
                surfChop.Task.ClearAllImmediately();
                RestoreChopPhysics();
                surfChop.Position = spot;
            }
        }
        ClearSurfChop(true);
    }

    /// <summary>
    /// Samples the straight line at 25, 50, 75 and 100 percent of the way to target, not at the
    /// start. Each sample needs ground and free space 0.8 m above it within 0.45 m.
    /// </summary>
    bool ChopShorePath(Vector3 target)
    {
        Vector3 start = surfChop.Position;
        for (int i = 1; i <= 4; ++i)
        {
            Vector3 probe = start + (target - start) * (i / 4f);
            float ground;
            if (!BoardGround(probe, 0f, out ground)) return false;
            if (Function.Call<bool>(Hash.IS_POSITION_OCCUPIED,
                    probe.X, probe.Y, ground + 0.8f, 0.45f,
                    false, true, true, false, false, surfChop.Handle, false)) return false;
        }
        return true;
    }

    void PlayChopCall(Ped player)
    {
        Model franklinModel = new Model("player_one");
        // Only the player_one model gets the call line.
        if (player.Model.Hash != franklinModel.Hash) return;
        Function.Call(Hash.PLAY_PED_AMBIENT_SPEECH_WITH_VOICE_NATIVE,
            player.Handle, "CALL_CHOP", "FRANKLIN_NORMAL",
            "SPEECH_PARAMS_FORCE_NORMAL", false);
    }

    /// <summary>
    /// Requires the dog aboard, a loose board, no surf mode and the player in water. The player's
    /// position is converted into the board's local frame for ChopSurfRules.AtTail.
    /// </summary>
    bool AtChopTail(Ped player)
    {
        if (!ChopAboard || !HasLooseBoard || surfMode != SurfMode.None ||
            !Function.Call<bool>(Hash.IS_ENTITY_IN_WATER, player.Handle)) return false;
        Vector3 playerLocal = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS,
            beachBoard.Handle, player.Position.X, player.Position.Y, player.Position.Z);
        return ChopSurfRules.AtTail(playerLocal.X, playerLocal.Y, halfLength);
    }

    /// <summary>
    /// Falls back to 15 candidates along shoreHeading: steps of 6, 9 and 12 m, each with turns of
    /// 0, −35, 35, −70 and 70 degrees. The nearest step is tried at every turn before the next
    /// step. The first fallback is 6 m straight along shoreHeading.
    /// </summary>
    bool FindChopShoreSpot(out Vector3 spot)
    {
        if (FindDeliverySpot(surfChop, true, out spot)) return true;
        foreach (float step in new[] { 6f, 9f, 12f })
        foreach (float turn in new[] { 0f, -35f, 35f, -70f, 70f })
        {
            Vector3 raw = surfChop.Position + SurfForward(shoreHeading + turn) * step;
            if (DrySpawn(surfChop, raw, true, out spot)) return true;
        }
        spot = new Vector3();
        return false;
    }

    /// <summary>
    /// Keeps the dog unattached and unfrozen every call. One action is then chosen in priority
    /// order: re-check a pending route, bark, or pick a new roam point.
    /// </summary>
    void UpdateChopShore(Ped player, int now)
    {
        if (!IsLiving(surfChop)) return;
        if (Function.Call<bool>(Hash.IS_ENTITY_ATTACHED, surfChop.Handle))
            RestoreChopPhysics();
        Function.Call(Hash.FREEZE_ENTITY_POSITION, surfChop.Handle, false);
        WakeChopPhysics();
        if (chopShoreRoute && now >= chopShoreCheck)
        {
            chopShoreRoute = false;
            // A nav-mesh route gets 1500 ms. If the dog has moved less than 0.5 m (0.25 squared),
            // is still over 1 m from the target, and the straight path is clear, it is sent
            // straight there for 2200 ms. chopShoreRoute is cleared either way.
            if (surfChop.Position.DistanceToSquared(chopShoreStart) < 0.25f &&
                surfChop.Position.DistanceToSquared(chopShoreTarget) > 1f &&
                ChopShorePath(chopShoreTarget))
            {
                surfChop.Task.ClearAllImmediately();
                RestoreChopPhysics();
                Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD,
                    surfChop.Handle, chopShoreTarget.X, chopShoreTarget.Y,
                    chopShoreTarget.Z, 3f, 2200, 0f, 0.5f);
                chopNextRoam = now + 2300;
                // Barking is held off for the same 2300 ms.
                chopNextBark = Math.Max(chopNextBark, now + 2300);
                return;
            }
        }
        if (now >= chopNextBark)
        {
            // Barks only within 40 m, and turns to face the player only when no route is running.
            // The next bark comes after 3500, 4200 or 4900 ms, depending on chopRoamStep % 3.
            if (surfChop.Position.DistanceToSquared(player.Position) < 40f * 40f)
            {
                if (!chopShoreRoute)
                    Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, surfChop.Handle, player.Handle, 650);
                Function.Call(Hash.PLAY_ANIMAL_VOCALIZATION,
                    surfChop.Handle, 3, "bark");
                chopNextBark = now + 3500 + ((chopRoamStep % 3) * 700);
                if (!chopShoreRoute) chopNextRoam = now + 800;
                return;
            }
        }
        if (now < chopNextRoam) return;
        chopNextRoam = now + 2500;
        Vector3 heroAnchor;
        // When the dog is over 25 m from a player on dry land, chopShore is re-anchored near the
        // player.
        if (surfChop.Position.DistanceToSquared(player.Position) > 25f * 25f &&
            !Function.Call<bool>(Hash.IS_ENTITY_IN_WATER, player.Handle) &&
            FindDeliverySpot(player, true, out heroAnchor))
            chopShore = heroAnchor;
        for (int tries = 0; tries < 6; ++tries)
        {
            // Each try advances the angle by 2.399963 rad. For example, step 1 gives an offset of
            // about (−2.58, 2.36) on the 3.5 m circle. chopRoamStep advances even on failed tries,
            // and after six failures the dog waits 2500 ms.
            double angle = ++chopRoamStep * 2.399963;
            Vector3 destination = chopShore + new Vector3((float)Math.Cos(angle) * 3.5f,
                (float)Math.Sin(angle) * 3.5f, 0f);
            Vector3 spot;
            if (!DrySpawn(surfChop, destination, true, out spot)) continue;
            chopShoreStart = surfChop.Position;
            chopShoreTarget = spot;
            chopShoreCheck = now + 1500;
            chopShoreRoute = true;
            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                surfChop.Handle, spot.X, spot.Y, spot.Z, 3f, 2400, 0.5f, 0, 0f);
            return;
        }
    }

    /// <summary>
    /// True only when no surf mode is active and the dog is riding, or a push time or approach
    /// deadline is positive.
    /// </summary>
    bool ChopOwnsBoardMotion
    { get { return surfMode == SurfMode.None && (chopRiding || chopPushAt > 0 || chopApproachUntil > 0); } }

    void ResetChopContact()
    {
        chopContactLocked = false;
        chopContactSamples = 0;
        // The next pose is deferred by 800 ms after the contact state is cleared.
        chopNextPose = Game.GameTime + 800;
    }

    bool ChopAboard
    { get { return chopAboard && IsLiving(surfChop); } }

    bool IsChopEntity(int handle)
    {
        return surfChop != null && surfChop.Exists() && surfChop.Handle == handle;
    }

    /// <summary>
    /// Requires a living player_one ped that is the current player character, with no character
    /// switch in progress.
    /// </summary>
    static bool CanControlSurfChop(Ped player)
    {
        return IsLiving(player) && player.Model.Hash == Game.GenerateHash("player_one") &&
            player.Handle == Game.Player.Character.Handle &&
            !Function.Call<bool>(Hash.IS_PLAYER_SWITCH_IN_PROGRESS);
    }

    bool CanCallSurfChop(Ped player)
    {
        // Adds ownership of the rental, a carried loose board, no surf mode, not being in a
        // vehicle, and being out of water.
        return CanControlSurfChop(player) && owner != null && owner.Handle == player.Handle &&
            boardCarried && HasLooseBoard && surfMode == SurfMode.None && !player.IsInVehicle() &&
            !Function.Call<bool>(Hash.IS_ENTITY_IN_WATER, player.Handle);
    }

    /// <summary>
    /// If a dog is already adopted, the call starts its exit instead and drops Catch mode to Sit.
    /// Otherwise the nearest existing Chop within 150 m is picked, and no new ped is spawned.
    /// </summary>
    void CallSurfChop(Ped player)
    {
        if (!CanControlSurfChop(player)) return;
        if (surfChop != null && surfChop.Exists()) { BeginChopExit(); if (surfMode == SurfMode.Catch) SetSurfMode(SurfMode.Sit); return; }
        if (!CanCallSurfChop(player)) return;
        Vector3 spot;
        if (player.IsInVehicle() || Function.Call<bool>(Hash.IS_ENTITY_IN_WATER, player.Handle) ||
            !FindDeliverySpot(player, true, out spot)) { BoardNotice("Call Chop with J from open, dry ground before paddling out."); return; }
        int chopHash = new Model("a_c_chop").Hash;
        Ped nearestChop = null;
        float best = float.MaxValue;
        foreach (Ped picked in World.GetAllPeds())
        {
            if (picked == null || !picked.Exists() || picked.Model.Hash != chopHash) continue;
            float distance = picked.Position.DistanceToSquared(player.Position);
            // A dead dog adds 22500 to its squared distance. Example: a living dog at 100 m scores
            // 10000 and a dead one at 10 m scores 22600, so the living one wins.
            float score = distance + (IsLiving(picked) ? 0f : 150f * 150f);
            if (distance < 150f * 150f && score < best) { nearestChop = picked; best = score; }
        }
        if (nearestChop == null) { BoardNotice("Bring Chop nearby, then press J. No extra dog will be spawned."); return; }
        // A dead pick is resurrected with at least 200 health and moved to the delivery spot.
        if (!IsLiving(nearestChop))
        {
            Function.Call(Hash.RESURRECT_PED, nearestChop.Handle);
            nearestChop.Health = Math.Max(200, nearestChop.MaxHealth);
            nearestChop.Task.ClearAll();
            nearestChop.Position = spot;
        }
        if (!IsLiving(nearestChop)) { BoardNotice("Chop could not be recovered. Reload your save before starting a surf session."); return; }
        surfChop = nearestChop;
        // The original flags are saved here, before persistence and protection change below.
        chopWasInvincible = surfChop.IsInvincible;
        chopWasPersistent = surfChop.IsPersistent;
        PlayChopCall(player);
        chopShorePlaying = chopStandingPose = false;
        chopIdleClip = null;
        chopIdleNext = 0;
        CaptureChopProofs();
        chopRecoveryWindow = Game.GameTime;
        chopRecoveryCount = 0;
        chopRecoveryNext = 0;
        chopShore = spot;
        surfChop.IsPersistent = true;
        surfChop.BlockPermanentEvents = true;
        surfChop.Task.ClearAll();
        ProtectSurfChop();
        Function.Call(Hash.REQUEST_ANIM_DICT, ChopSit);
        Function.Call(Hash.REQUEST_ANIM_DICT, ChopStand);
        chopBlip = surfChop.AddBlip();
        if (chopBlip != null) { chopBlip.Name = "Chop — surf buddy"; chopBlip.Sprite = BlipSprite.Chop; chopBlip.Color = BlipColor.Yellow; }
        chopNextFollow = 0;
        chopSwimTick = Game.GameTime;
        chopBoardingNotice = 0;
        Function.Call(Hash.REQUEST_ANIM_DICT, ChopSwimDict);
        BoardNotice("Chop is coming. Wait near shore on your longboard so he can climb aboard.");
    }

    /// <summary>
    /// Reads eight flags in the order bullet, fire, explosion, collision, melee, steam, smoke,
    /// drown. They are stored only when the native reports success; otherwise chopSavedProofs stays
    /// null and restoring does nothing.
    /// </summary>
    void CaptureChopProofs()
    {
        chopSavedProofs = null;
        OutputArgument bullet = new OutputArgument(), fire = new OutputArgument();
        OutputArgument explosion = new OutputArgument(), collision = new OutputArgument();
        OutputArgument melee = new OutputArgument(), steam = new OutputArgument();
        OutputArgument smoke = new OutputArgument(), drown = new OutputArgument();
        if (Function.Call<bool>(Hash.GET_ENTITY_PROOFS, surfChop.Handle,
            bullet, fire, explosion, collision, melee, steam, smoke, drown))
            chopSavedProofs = new[] { bullet.GetResult<bool>(), fire.GetResult<bool>(),
                explosion.GetResult<bool>(), collision.GetResult<bool>(),
                melee.GetResult<bool>(), steam.GetResult<bool>(),
                smoke.GetResult<bool>(), drown.GetResult<bool>() };
    }

    /// <summary>
    /// Writes the flags back in the same order, and keepWaterProtection forces the last (drown)
    /// flag on. Clearing the array makes a second call do nothing.
    /// </summary>
    void RestoreChopProofs(bool keepWaterProtection = false)
    {
        if (chopSavedProofs == null) return;
        Function.Call(Hash.SET_ENTITY_PROOFS, surfChop.Handle, chopSavedProofs[0],
            chopSavedProofs[1], chopSavedProofs[2], chopSavedProofs[3], chopSavedProofs[4],
            chopSavedProofs[5], chopSavedProofs[6],
            keepWaterProtection || chopSavedProofs[7]);
        chopSavedProofs = null;
    }

    /// <summary>
    /// Returns false when the dog is gone and true at once when it is alive. Otherwise it protects,
    /// resurrects, sets health to at least 200, revives, clears tasks and protects again. The
    /// result reports whether the dog is living afterwards.
    /// </summary>
    bool ReviveSurfChop()
    {
        if (surfChop == null || !surfChop.Exists()) return false;
        if (IsLiving(surfChop)) return true;
        ProtectSurfChop();
        Function.Call(Hash.RESURRECT_PED, surfChop.Handle);
        surfChop.Health = Math.Max(200, surfChop.MaxHealth);
        Function.Call(Hash.REVIVE_INJURED_PED, surfChop.Handle);
        surfChop.Task.ClearAllImmediately();
        ProtectSurfChop();
        return IsLiving(surfChop);
    }
}
