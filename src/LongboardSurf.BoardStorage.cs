/*
 * Manages where the player's surfboards rest when they are not carried. Boards can be parked on
 * the ground as records, shown on a home rack, or picked back up from either. ParkGroundBoard
 * snapshots the active board's state into a GroundStoredBoard record and clears the active fields.
 * UpdateGroundStorage later copies such a record back into those same fields. UpdateOwnedStorage
 * builds the home rack and one display prop per owned board that is not elsewhere.
 * HandleHomeSelection and TakeOwnedBoard turn one of those displays into the carried board. A set
 * of key and label pairs is also kept and drawn each frame as a native instructional-button
 * overlay.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public sealed partial class LongboardSurf : Script
{
    /// <summary>
    /// Snapshots every field describing the active board into a new ground record, then nulls or
    /// resets those fields so no board is active. If CanParkGroundBoard refuses, nothing changes
    /// and false is returned. Chop is landed first when aboard, boarding or riding.
    /// </summary>
    private bool ParkGroundBoard(Ped player)
    {
        if (!CanParkGroundBoard(player)) return false;
        if (chopAboard || chopBoardingAt >= 0 || chopRiding) LandSurfChop(true);
        groundBoards.Add(new GroundStoredBoard
        {
            Root = beachBoard,
            Skin = beachSkin,
            Board = activePriretoBoard,
            Owned = activeBoardOwned,
            Character = player.Model.Hash,
            Borrowed = borrowedSource,
            SourceHash = sourceHash,
            SourcePosition = sourcePosition,
            Center = skinCenter,
            Deck = deckAngles,
            Carry = carryAngles,
            HalfWidth = halfWidth,
            HalfThickness = halfThickness,
            HalfLength = halfLength,
            NoseScale = noseScale
        });
        beachBoard = beachSkin = null;
        borrowedSource = null;
        owner = null;
        activePriretoBoard = null;
        activeBoardOwned = false;
        recoveryBoard = null;
        swimRequested = false;
        surfacedSince = -1;
        boardPlacedOnLand = false;
        orderPending = false;
        return true;
    }

    /// <summary>
    /// Deletes the record's root and skin props. It shows the borrowed world prop again only if
    /// that prop still has the recorded model and sits within 0.2 m of where it was taken, since a
    /// squared distance of 0.04 means a 0.2 m radius.
    /// </summary>
    private void ReleaseGroundRecord(GroundStoredBoard item)
    {
        if (item.Root != null && item.Root.Exists()) item.Root.Delete();
        if (item.Skin != null && item.Skin.Exists()) item.Skin.Delete();
        if (item.Borrowed != null && item.Borrowed.Exists()
            && item.Borrowed.Model.Hash == item.SourceHash
            && item.Borrowed.Position.DistanceToSquared(item.SourcePosition) < 0.04f)
                item.Borrowed.IsVisible = true;
    }

    /// <summary>
    /// Releases every record before emptying the list, so no parked prop outlives its record.
    /// </summary>
    private void ClearGroundStorage()
    {
        foreach (GroundStoredBoard item in groundBoards) ReleaseGroundRecord(item);
        groundBoards.Clear();
    }

    /// <summary>
    /// Runs each tick. It prunes broken records, finds the nearest parked board within 2.5 m that
    /// was parked by the same character model, and on E swaps it into the active board fields.
    /// </summary>
    private void UpdateGroundStorage(Ped player)
    {
        // Edge is read before any early return, so storedGroundHeld is updated on every tick,
        // including ticks that return early.
        bool pressed = Edge(Keys.E, ref storedGroundHeld);
        // Walks backwards so RemoveAt does not shift the indexes still to be visited. A record is
        // dropped when either its root or its skin prop is gone.
        for (int i = groundBoards.Count - 1; i >= 0; i--) if (!groundBoards[i].Root.Exists() || !groundBoards[i].Skin.Exists())
        {
            ReleaseGroundRecord(groundBoards[i]);
            groundBoards.RemoveAt(i);
        }
        // A held board only blocks pickup when it cannot be parked, because a parkable board is
        // swapped out below.
        if (!IsLiving(player) || !Available(player) || courier != null || collectionCourier != null
            || player.IsInVehicle() || surfMode != SurfMode.None || (owner != null && !CanParkGroundBoard(player))) return;
        GroundStoredBoard found = null;
        // Compares squared distances, so 6.25 means 2.5 m.
        float bestDistance = 2.5f * 2.5f;
        foreach (GroundStoredBoard item in groundBoards) if (item.Character == player.Model.Hash)
        {
            float distance = player.Position.DistanceToSquared(item.Root.Position);
            if (distance < bestDistance) { found = item; bestDistance = distance; }
        }
        if (found == null) return;
        GroundBoardHint("E", "Pick up " + (found.Board == null ? "board" : found.Board.Name));
        if (!pressed) return;
        // When a board is already active it is parked first, so pressing E beside a parked board
        // exchanges the two. If parking fails, the pickup is abandoned before any field is
        // overwritten.
        if (owner != null && !ParkGroundBoard(player)) return;
        beachBoard = found.Root;
        beachSkin = found.Skin;
        activePriretoBoard = found.Board;
        activeBoardOwned = found.Owned;
        owner = player;
        borrowedSource = found.Borrowed;
        sourceHash = found.SourceHash;
        sourcePosition = found.SourcePosition;
        skinCenter = found.Center;
        deckAngles = found.Deck;
        carryAngles = found.Carry;
        halfWidth = found.HalfWidth;
        halfThickness = found.HalfThickness;
        halfLength = found.HalfLength;
        noseScale = found.NoseScale;
        // The board starts as placed on land with recovery armed. It stays that way if CarryBoard
        // fails, leaving it recoverable where it lies.
        boardPlacedOnLand = true;
        boardCarried = false;
        recoveryBoard = beachBoard;
        recoveryPed = player.Handle;
        recoveryReady = Game.GameTime;
        // The record leaves the list before CarryBoard, so its props are now owned by the active
        // fields alone and the next prune pass cannot delete them.
        groundBoards.Remove(found);
        groundBoardHeld = true;
        if (CarryBoard(player))
        {
            // Carrying succeeded, so the land and recovery state is cleared and auto launch is
            // allowed 2000 ms from now.
            boardPlacedOnLand = false;
            recoveryBoard = null;
            swimRequested = false;
            autoLaunchAfter = Game.GameTime + 2000;
        }
    }

    /// <summary>
    /// Returns catalog indexes in ascending order, keeping only those with a live rack prop.
    /// Positions in this list are what homeSelection counts.
    /// </summary>
    private List<int> HomeChoices()
    {
        List<int> result = new List<int>();
        for (int i = 0; i < PriretoBoardCatalog.All.Length; i++)
        {
            Prop prop;
            if (homeBoards.TryGetValue(i, out prop) && prop != null && prop.Exists()) result.Add(i);
        }
        return result;
    }

    /// <summary>
    /// Moves every previewed display back to the baseline recorded when it was first previewed,
    /// resets its alpha, and ends selection. It is safe to call when nothing is previewed.
    /// </summary>
    private void RestoreHomePreview()
    {
        foreach (KeyValuePair<int, Vector3> saved in homePreviewPositions)
        {
            Prop prop;
            if (homeBoards.TryGetValue(saved.Key, out prop) && prop != null && prop.Exists())
            {
                prop.Position = saved.Value;
                Function.Call(Hash.RESET_ENTITY_ALPHA, prop.Handle);
            }
        }
        homePreviewPositions.Clear();
        selectingHome = false;
    }

    /// <summary>
    /// Returns true when it has taken over the input this tick. While selecting, holding H keeps
    /// the chooser open, Left and Right cycle, Esc cancels, and releasing H takes the highlighted
    /// board. Otherwise it offers the hint at the nearest rack board and opens the chooser when
    /// pressed.
    /// </summary>
    private bool HandleHomeSelection(Ped player, bool pressed)
    {
        if (selectingHome)
        {
            // Any condition that would make taking a board impossible closes the preview, which
            // restores the displays, but still reports the input as handled for this tick.
            if ((owner != null && !CanParkGroundBoard(player)) || courier != null || !IsLiving(player) || player.IsInVehicle() || player.IsInWater || !NearBoardHome(player))
            {
                RestoreHomePreview();
                return true;
            }
            List<int> choices = HomeChoices();
            if (choices.Count == 0) { RestoreHomePreview(); return true; }
            // homeSelection is a position in choices, not a catalog index. It is rewrapped against
            // the current count every tick because boards can disappear between ticks.
            homeSelection = RoofPacking.Wrap(homeSelection, choices.Count);
            if (Edge(Keys.Left, ref homeLeftHeld)) homeSelection = RoofPacking.Wrap(homeSelection - 1, choices.Count);
            if (Edge(Keys.Right, ref homeRightHeld)) homeSelection = RoofPacking.Wrap(homeSelection + 1, choices.Count);
            // These three control actions are suppressed every tick while choosing so the arrow
            // keys do not also act in game.
            foreach (int control in new int[] { 30, 31, 37 })
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, control, true);
            for (int position = 0; position < choices.Count; position++)
            {
                int index = choices[position];
                Prop display = homeBoards[index];
                Vector3 baseline;
                // The baseline is recorded only on first sight, so the 0.18 m lift is never
                // stacked on an already-lifted position.
                if (!homePreviewPositions.TryGetValue(index, out baseline))
                {
                    baseline = display.Position;
                    homePreviewPositions[index] = baseline;
                }
                bool selected = position == homeSelection;
                // The highlighted board is drawn with alpha 153 and raised 0.18 m, while the
                // others stay opaque at their baseline.
                Function.Call(Hash.SET_ENTITY_ALPHA, display.Handle, selected ? 153 : 255, false);
                display.Position = baseline + (selected ? new Vector3(0f, 0f, .18f) : Vector3.Zero);
            }
            SetInstructions("Left/Right", "Choose board", "H", "Release: take " + PriretoBoardCatalog.All[choices[homeSelection]].Name, "Esc", "Cancel");
            if (Game.IsKeyPressed(Keys.Escape)) { RestoreHomePreview(); return true; }
            // The hold-and-release scheme takes the board once H is no longer down. The index is
            // read before RestoreHomePreview, which clears the selection state.
            if (!Game.IsKeyPressed(Keys.H))
            {
                int selectedIndex = choices[homeSelection];
                RestoreHomePreview();
                TakeOwnedBoard(player, selectedIndex);
            }
            return true;
        }
        // Outside selection, water and vehicles are checked here, but unlike the selecting branch,
        // life is not.
        if ((owner != null && !CanParkGroundBoard(player)) || courier != null || !NearBoardHome(player) || player.IsInVehicle() || player.IsInWater) return false;
        List<int> homeChoices = HomeChoices();
        int nearest = -1;
        // Distance is measured after flattening Z to the player's height, so only horizontal
        // distance counts. 5.76 is 2.4 m squared.
        float nearestDistance = 2.4f * 2.4f;
        for (int choice = 0; choice < homeChoices.Count; choice++)
        {
            Vector3 displayPosition = homeBoards[homeChoices[choice]].Position;
            displayPosition.Z = player.Position.Z;
            float distance = displayPosition.DistanceToSquared(player.Position);
            if (distance < nearestDistance) { nearest = choice; nearestDistance = distance; }
        }
        if (nearest < 0) return false;
        SetInstructions("H", "Hold: choose rack board");
        if (pressed)
        {
            // Stores the nearest board's position within homeChoices, which matches the list
            // HomeChoices rebuilds when selection starts.
            homeSelection = nearest;
            selectingHome = true;
            homeLeftHeld = homeRightHeld = false;
        }
        return true;
    }

    /// <summary>
    /// True only when the active board is flagged as owned, has a catalog entry, and the ownership
    /// record read for this player still lists its id.
    /// </summary>
    private bool IsOwnedActive(Ped player)
    {
        return activeBoardOwned && activePriretoBoard != null && ReadOwnership(player) && boardOwnership.Has(activePriretoBoard.Id);
    }

    private bool NearBoardHome(Ped player)
    {
        // 36 is 6 m squared. A home that never loaded, with homeReady false, is never near.
        return homeReady && player.Position.DistanceToSquared(boardHome) < 36f;
    }

    /// <summary>
    /// Picks an ini section by character model, using a built-in default home for the three named
    /// characters and the origin for any other. Values from scripts/PriretoStorage.ini override
    /// those defaults.
    /// </summary>
    private void LoadBoardHome(Ped player)
    {
        int character = player.Model.Hash;
        string section;
        Vector3 defaultHome;
        if (character == Game.GenerateHash("player_zero")) { section = "Michael"; defaultHome = new Vector3(-814.3945f, 183.2831f, 72.2f); }
        else if (character == Game.GenerateHash("player_one")) { section = "Franklin"; defaultHome = new Vector3(18.8f, 548.8f, 175.5f); }
        else if (character == Game.GenerateHash("player_two")) { section = "Trevor"; defaultHome = new Vector3(1983f, 3812f, 32.3f); }
        else { section = "Custom"; defaultHome = Vector3.Zero; }
        ScriptSettings settings = ScriptSettings.Load("scripts/PriretoStorage.ini");
        boardHome = new Vector3(
            settings.GetValue(section, "X", defaultHome.X),
            settings.GetValue(section, "Y", defaultHome.Y),
            settings.GetValue(section, "Z", defaultHome.Z));
        // The wall search runs only for the Michael and Franklin sections, and only while their
        // coordinates stay within 0.1 m of the default.
        homeFindWall = (section == "Michael" || section == "Franklin") && boardHome.DistanceToSquared(defaultHome) < .01f;
        nextHomeWallSearch = 0;
        homeHeading = settings.GetValue(section, "Heading", 0f);
        // A home within 1 m of the origin counts as unset. The Custom section therefore stays
        // disabled unless the ini gives it coordinates.
        homeReady = boardHome.DistanceToSquared(Vector3.Zero) > 1f;
        homeCharacter = character;
    }

    /// <summary>
    /// Throttled to one pass per 1000 ms. Between throttled passes it does nothing, but a dead
    /// player clears the displays immediately on every tick.
    /// </summary>
    private void UpdateOwnedStorage(Ped player)
    {
        if (!IsLiving(player)) { ClearHomeDisplays(); return; }
        if (Game.GameTime < nextStorageUpdate) return;
        nextStorageUpdate = Game.GameTime + 1000;
        // A character change tears down all storage for the previous model and reloads the home
        // for the new one.
        if (homeCharacter != player.Model.Hash)
        {
            ClearOwnedStorage();
            LoadBoardHome(player);
        }
        CleanRoofCargo();
        if (!homeReady || !ReadOwnership(player)) return;
        if (homeBlip == null || !homeBlip.Exists())
        {
            homeBlip = World.CreateBlip(boardHome);
            homeBlip.Sprite = (BlipSprite)473;
            homeBlip.Color = (BlipColor)66;
            homeBlip.Name = "Home board storage";
            homeBlip.IsShortRange = false;
        }
        // Beyond 50 m the rack and displays are deleted to free props, while the blip is kept.
        if (player.Position.DistanceToSquared(boardHome) > 50f * 50f) { ClearHomeDisplays(); return; }

        if (homeFindWall)
        {
            // The wall search retries at most every 10 s until it succeeds. After success,
            // boardHome and homeHeading are replaced and the search stops.
            if (Game.GameTime < nextHomeWallSearch) return;
            nextHomeWallSearch = Game.GameTime + 10000;
            Vector3 wallPoint;
            float wallHeading;
            if (!FindGarageRackWall(boardHome, out wallPoint, out wallHeading)) return;
            boardHome = wallPoint;
            homeHeading = wallHeading;
            homeFindWall = false;
            if (homeBlip != null && homeBlip.Exists()) homeBlip.Position = boardHome;
        }

        if (homeRack == null || !homeRack.Exists())
        {
            Model rackModel = new Model("mz_homerack");
            rackModel.Request();
            rackModelPending = true;
            // If the rack model is not loaded yet, the pass ends and retries on the next throttled
            // pass. rackModelPending lets ClearHomeDisplays release the request if the player
            // leaves first.
            if (!rackModel.IsLoaded)
            {
                if (Game.GameTime >= nextRackAssetLog)
                {
                    nextRackAssetLog = Game.GameTime + 10000;
                }
                return;
            }
            try
            {
                Vector3 rackPosition = boardHome;
                OutputArgument rackGround = new OutputArgument();
                // Ground is probed from 2 m above the home point. If the probe fails, the
                // configured Z is used as is.
                if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, rackPosition.X, rackPosition.Y, rackPosition.Z + 2f, rackGround, false, false))
                    rackPosition.Z = rackGround.GetResult<float>();
                homeRack = World.CreatePropNoOffset(rackModel, rackPosition, false);
                if (homeRack != null && homeRack.Exists())
                {
                    homeRack.IsPersistent = true;
                    homeRack.Heading = homeHeading;
                    Function.Call(Hash.FREEZE_ENTITY_POSITION, homeRack.Handle, true);
                    // The rack is frozen and has its collision turned off, so it is only
                    // decoration that cannot block the player.
                    Function.Call(Hash.SET_ENTITY_COLLISION, homeRack.Handle, false, false);
                }
            }
            finally
            {
                rackModel.MarkAsNoLongerNeeded();
                rackModelPending = false;
            }
        }

        const float heightClearance = .12f;
        for (int index = 0; index < PriretoBoardCatalog.All.Length; index++)
        {
            PriretoBoard board = PriretoBoardCatalog.All[index];
            // A rack display exists only for an owned board that is not the active owned board,
            // not loaded on a roof, and not parked on the ground. Any other display is deleted, so
            // each board appears in one place.
            bool shouldExistHere = boardOwnership.Has(board.Id)
                && (!activeBoardOwned || activePriretoBoard == null || activePriretoBoard.Id != board.Id)
                && !OwnedOnRoof(board.Id)
                && !OwnedOnGround(board.Id);
            Prop display;
            homeBoards.TryGetValue(index, out display);
            if (!shouldExistHere)
            {
                if (display != null && display.Exists()) display.Delete();
                homeBoards.Remove(index);
                continue;
            }
            if (display != null && display.Exists()) continue;
            Model model = new Model(board.Model);
            try
            {
                // A model not loaded within the 150 ms request is skipped and retried on a later
                // pass.
                if (!model.Request(150)) continue;
                float heading = homeHeading * (float)Math.PI / 180f;
                // Boards are spread 0.28 m apart along the heading direction, centred on index
                // 2.5. For example, index 0 sits 0.7 m to one side and index 5 sits 0.7 m to the
                // other.
                float spread = (index - 2.5f) * .28f;
                Vector3 location = boardHome + new Vector3(spread * (float)Math.Cos(heading), spread * (float)Math.Sin(heading), 0f);
                OutputArgument ground = new OutputArgument();
                if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, location.X, location.Y, location.Z + 2f, ground, false, false))
                    location.Z = ground.GetResult<float>();
                OutputArgument rackMinimum = new OutputArgument();
                OutputArgument rackMaximum = new OutputArgument();
                Function.Call(Hash.GET_MODEL_DIMENSIONS, model.Hash, rackMinimum, rackMaximum);
                float minimumY = rackMinimum.GetResult<Vector3>().Y;
                // .104528 and .994522 are the sine and cosine of 6 degrees, matching the shelf
                // tilt. The model's rear extent, the negated minimum Y, is split into a forward
                // shift and a lift. For a minimum Y of -1 that gives about 0.105 m forward and
                // 0.995 m up, plus the 0.12 m clearance.
                float centeredForwardOffset = -minimumY * .104528f;
                // (-sin, cos) of the heading is the forward direction used here, so the board
                // moves forward along the rack's heading.
                location.X -= centeredForwardOffset * (float)Math.Sin(heading);
                location.Y += centeredForwardOffset * (float)Math.Cos(heading);
                location.Z += (-minimumY * .994522f) + heightClearance;
                Prop prop = World.CreatePropNoOffset(model, location, false);
                if (prop == null || !prop.Exists()) continue;
                prop.IsPersistent = true;
                SetRackBoardRotation(prop, homeHeading);
                Function.Call(Hash.FREEZE_ENTITY_POSITION, prop.Handle, true);
                Function.Call(Hash.SET_ENTITY_COLLISION, prop.Handle, false, false);
                homeBoards[index] = prop;
            }
            finally
            {
                model.MarkAsNoLongerNeeded();
            }
        }
    }

    /// <summary>
    /// Builds the display board's orientation as a single quaternion from half angles. The heading
    /// is offset by 90 degrees, and .70710677 is the cosine and sine of 45 degrees, the half angle
    /// of a 90 degree base rotation.
    /// </summary>
    private static void SetRackBoardRotation(Prop prop, float heading)
    {
        const float halfShelfPitch = 3f * (float)Math.PI / 180f;
        const float floorUp = .70710677f;
        const float floorNorth = .70710677f;

        float floorZ = floorNorth;
        float floorW = floorNorth;
        float tiltSin = (float)Math.Sin(halfShelfPitch);
        float tiltCos = (float)Math.Cos(halfShelfPitch);
        float yaw = (heading + 90f) * .5f * (float)Math.PI / 180f;
        float yawSin = (float)Math.Sin(yaw);
        float yawCos = (float)Math.Cos(yaw);
        // The result is the yaw combined with a 6 degree shelf tilt (3 degrees as a half angle) and
        // a fixed base rotation, written out as one quaternion.
        Function.Call(Hash.SET_ENTITY_QUATERNION,
            prop.Handle,
            yawCos * tiltCos * floorUp - yawSin * tiltSin * floorZ,
            yawCos * tiltSin * floorZ + yawSin * tiltCos * floorUp,
            yawSin * tiltCos * floorZ - yawCos * tiltSin * floorUp,
            yawCos * tiltCos * floorW + yawSin * tiltSin * floorUp);
    }

    /// <summary>
    /// Releases a pending rack model request, undoes any preview, and deletes every display and the
    /// rack. The blip and home data survive.
    /// </summary>
    private void ClearHomeDisplays()
    {
        if (rackModelPending) { new Model("mz_homerack").MarkAsNoLongerNeeded(); rackModelPending = false; }
        RestoreHomePreview();
        foreach (Prop prop in homeBoards.Values) if (prop != null && prop.Exists()) prop.Delete();
        homeBoards.Clear();
        if (homeRack != null && homeRack.Exists()) homeRack.Delete();
        homeRack = null;
    }

    /// <summary>
    /// homeCharacter is set to int.MinValue so the next throttled pass sees a character change and
    /// reloads the home.
    /// </summary>
    private void ClearOwnedStorage()
    {
        ClearRoofCargo();
        ClearHomeDisplays();
        if (homeBlip != null && homeBlip.Exists()) homeBlip.Delete();
        homeBlip = null;
        homeReady = false;
        homeCharacter = int.MinValue;
    }

    /// <summary>
    /// Returns the closest car within 4.5 m that is nearly stopped, at 0.3 or less, is not a
    /// convertible, and is not dead. It returns null if there is none.
    /// </summary>
    private Vehicle NearbyRoofCar(Ped player)
    {
        Vehicle best = null;
        float nearest = 4.5f * 4.5f;
        foreach (Vehicle candidate in World.GetNearbyVehicles(player.Position, 4.5f))
        {
            if (!candidate.Exists()) continue;
            if (candidate.Speed > .3f) continue;
            if (!Function.Call<bool>(Hash.IS_THIS_MODEL_A_CAR, candidate.Model.Hash)) continue;
            if (Function.Call<bool>(Hash.IS_VEHICLE_A_CONVERTIBLE, candidate.Handle, false)
                || Function.Call<bool>(Hash.IS_ENTITY_DEAD, candidate.Handle, false)) continue;
            float distance = candidate.Position.DistanceToSquared(player.Position);
            if (distance < nearest) { nearest = distance; best = candidate; }
        }
        return best;
    }

    /// <summary>
    /// Routes the board key by priority: an open home chooser first, then an open roof chooser,
    /// then new selections when the current board can be parked. Otherwise, while a board is held,
    /// only hints are shown.
    /// </summary>
    private bool HandleStoredBoard(bool pressed)
    {
        Ped player = Game.Player.Character;
        if (!IsLiving(player))
        {
            // On death, both previews are undone and roof selection is dropped so no board stays
            // lifted or faded.
            RestoreHomePreview(); RestoreCargoPreview(); selectingRoof = null; return false;
        }
        if (selectingHome && HandleHomeSelection(player, pressed)) return true;
        if (selectingRoof != null && HandleRoofSelection(player, pressed)) return true;
        if (CanParkGroundBoard(player) && (HandleHomeSelection(player, pressed) || HandleRoofSelection(player, pressed))) return true;
        if (owner != null)
        {
            if (boardCarried && activePriretoBoard != null && surfMode == SurfMode.None)
            {
                Vehicle roofCar = NearbyRoofCar(player);
                if (roofCar != null) SetInstructions("H", "Load board onto car");
                else if (IsOwnedActive(player) && NearBoardHome(player)) SetInstructions("H", "Store board");
                else if (roofCar != null) SetInstructions("H", "Load board onto car");
            }
            return false;
        }
        if (HandleHomeSelection(player, pressed)) return true;
        if (HandleRoofSelection(player, pressed)) return true;
        return false;
    }

    /// <summary>
    /// Turns a rack display into the carried board. An invisible, collisionless longboard prop
    /// becomes the physical root, and the rack prop itself becomes the visible skin.
    /// </summary>
    private void TakeOwnedBoard(Ped player, int index)
    {
        if ((owner != null && !CanParkGroundBoard(player)) || courier != null || !Available(player) || player.IsInWater || !NearBoardHome(player) || !ReadOwnership(player)) return;
        if (index < 0 || index >= PriretoBoardCatalog.All.Length) return;
        PriretoBoard selected = PriretoBoardCatalog.All[index];
        if (!boardOwnership.Has(selected.Id)) return;
        Prop source;
        if (!homeBoards.TryGetValue(index, out source) || source == null || !source.Exists()) return;
        Model model = new Model("dlb_longboard");
        bool bodyCreated = false;
        try
        {
            if (!model.Request(1500)) return;
            Function.Call(Hash.REQUEST_ANIM_DICT, CarryDict);
            int assetDeadline = Game.GameTime + 2000;
            while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, CarryDict) && Game.GameTime < assetDeadline) Wait(0);
            Prop current;
            if (index < 0 || index >= PriretoBoardCatalog.All.Length || !homeBoards.TryGetValue(index, out current)
                || current != source || !source.Exists() || !boardOwnership.Has(selected.Id) || player.IsInWater
                || !Available(player) || !NearBoardHome(player) || !Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, CarryDict)) return;
            Prop body = World.CreatePropNoOffset(model, player.Position, false);
            if (body == null || !body.Exists()) return;
            // An active parkable board is parked only once the new body exists. If parking fails,
            // the fresh body is deleted so nothing leaks.
            if (owner != null && !ParkGroundBoard(player)) { body.Delete(); return; }
            beachBoard = body; bodyCreated = true; owner = player;
            activeBoardOwned = true; activePriretoBoard = selected; beachSkin = source;
            // The display leaves homeBoards before anything else can fail, so the rack rebuild
            // cannot delete the prop now used as the skin.
            homeBoards.Remove(index);
            Function.Call(Hash.FREEZE_ENTITY_POSITION, source.Handle, false);
            beachBoard.IsPersistent = true;
            beachBoard.IsVisible = false;
            Function.Call(Hash.SET_ENTITY_COLLISION, beachBoard.Handle, false, false);
            OutputArgument minimum = new OutputArgument();
            OutputArgument maximum = new OutputArgument();
            Function.Call(Hash.GET_MODEL_DIMENSIONS, beachSkin.Model.Hash, minimum, maximum);
            // The skin is fitted from its own model bounds, since catalog boards differ in size.
            FitBeachSkin(minimum.GetResult<Vector3>(), maximum.GetResult<Vector3>());
            if (!CarryBoard(player))
            {
                // If the carry fails, PutAway undoes the setup and the notice tells the player the
                // board stays in the home collection.
                PutAway();
                BoardNotice("Could not take the board. It remains in your home collection.");
                return;
            }
            orderPending = false;
            autoLaunchAfter = Game.GameTime + 2000;
            BoardNotice(selected.Name + " taken from storage. H beside a parked car loads it.");
        }
        catch (Exception)
        {
            // PutAway is only needed once the body is assigned. Before that, any prop created is
            // simply dropped with the exception.
            if (bodyCreated) PutAway();
            BoardNotice("Board storage unavailable. Your purchase is still saved.");
        }
        finally
        {
            model.MarkAsNoLongerNeeded();
        }
    }

    /// <summary>
    /// Takes alternating pairs of key and label. Several keys may share one slot when joined with a
    /// slash, such as "Left/Right".
    /// </summary>
    private void SetInstructions(params string[] keysAndLabels)
    {
        instructionKeys = keysAndLabels;
    }

    /// <summary>
    /// Adds or relabels the J pair in the current instruction list, which is why it must run after
    /// the tick's SetInstructions call. An existing J label is overwritten rather than duplicated.
    /// </summary>
    private void AddChopInstructions()
    {
        if (chopEnding || !CanControlSurfChop(Game.Player.Character)) return;
        if (!IsLiving(Game.Player.Character) || Game.Player.Character.IsInVehicle()) return;
        bool active = IsLiving(surfChop);
        bool canCall = CanCallSurfChop(Game.Player.Character);
        if (!active && !canCall) return;
        List<string> labels = new List<string>(instructionKeys ?? new string[0]);
        int existing = -1;
        for (int i = 0; i < labels.Count; i += 2) if (labels[i] == "J") { existing = i; break; }
        if (existing >= 0) labels[existing + 1] = active ? "End Chop session" : "Call Chop";
        else { labels.Add("J"); labels.Add(active ? "End Chop session" : "Call Chop"); }
        instructionKeys = labels.ToArray();
    }

    /// <summary>
    /// Sends one scaleform method. Each argument is pushed by its runtime type as int, float or
    /// bool, and anything else is sent as a string.
    /// </summary>
    private void InstructionCall(string method, params object[] args)
    {
        Function.Call(Hash.BEGIN_SCALEFORM_MOVIE_METHOD, instructionMovie, method);
        foreach (object argument in args)
        {
            if (argument is int) Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, (int)argument);
            else if (argument is float) Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_FLOAT, (float)argument);
            else if (argument is bool) Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_BOOL, (bool)argument);
            else Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_TEXTURE_NAME_STRING, (string)argument);
        }
        Function.Call(Hash.END_SCALEFORM_MOVIE_METHOD);
    }

    /// <summary>
    /// The movie is requested lazily and rebuilt only when the joined key and label signature
    /// changes, then drawn fullscreen every call. For example, ["H","Store board"] becomes
    /// SET_DATA_SLOT(0, "t_H", "Store board").
    /// </summary>
    private void DrawInstructions()
    {
        if (instructionKeys == null || instructionKeys.Length == 0 || Game.IsPaused || !IsLiving(Game.Player.Character)) return;
        if (instructionMovie == 0) instructionMovie = Function.Call<int>(Hash.REQUEST_SCALEFORM_MOVIE_INSTANCE, "INSTRUCTIONAL_BUTTONS");
        if (!Function.Call<bool>(Hash.HAS_SCALEFORM_MOVIE_LOADED, instructionMovie)) return;
        string signature = string.Join("|", instructionKeys);
        if (signature != instructionSignature)
        {
            InstructionCall("CLEAR_ALL");
            InstructionCall("TOGGLE_MOUSE_BUTTONS", false);
            InstructionCall("SET_MAX_WIDTH", .88f);
            InstructionCall("SET_BACKGROUND_COLOUR", 0, 0, 0, 180);
            for (int slot = 0; slot < instructionKeys.Length; slot += 2)
            {
                List<object> arguments = new List<object>();
                arguments.Add(slot / 2);
                // A slashed key becomes several button parameters in one slot. "Left/Right" adds
                // "t_Left" and "t_Right" before the label.
                foreach (string key in instructionKeys[slot].Split('/')) arguments.Add("t_" + key);
                arguments.Add(instructionKeys[slot + 1]);
                InstructionCall("SET_DATA_SLOT", arguments.ToArray());
            }
            InstructionCall("DRAW_INSTRUCTIONAL_BUTTONS", 0);
            instructionSignature = signature;
        }
        Function.Call(Hash.DRAW_SCALEFORM_MOVIE_FULLSCREEN, instructionMovie, 255, 255, 255, 255, 0);
    }

    private void DisposeInstructions()
    {
        if (instructionMovie != 0)
        {
            // The release native takes the handle by reference, hence the OutputArgument wrapper.
            OutputArgument handle = new OutputArgument(instructionMovie);
            Function.Call(Hash.SET_SCALEFORM_MOVIE_AS_NO_LONGER_NEEDED, handle);
        }
        // Resetting the handle and signature means the next draw requests the movie and rebuilds
        // every slot.
        instructionMovie = 0;
        instructionSignature = null;
        instructionKeys = null;
    }

    private bool TurtleRolling { get { return surfMode == SurfMode.TurtleRoll; } }
    /// <summary>
    /// The wave pass lasts SurfWavePass.TurtleMs during a turtle roll and DiveMs otherwise.
    /// </summary>
    private int WavePassMs { get { return TurtleRolling ? SurfWavePass.TurtleMs : DiveMs; } }
    /// <summary>
    /// The hint follows the board's animation style rather than the current mode, so it can be
    /// shown before a pass starts.
    /// </summary>
    private string WavePassHint { get { return SurfAnimations.Turtle(BoardStyle) ? "turtle roll" : "duck dive"; } }
}
