/*
 * Runs the in-game board shop and the ambient surfers who walk in from the beach.
 * UpdatePriretoRental polls the phone browser each tick and turns a gated page request into
 * OrderPrireto. OrderPrireto validates the request, parks any current board, records a pending
 * order and calls OrderRental. CompletePriretoOrder later charges the cash and saves a purchase at
 * handoff. For the surfers, UpdateNpcSurfers wraps TickNpcSurfers, which opens a visit when
 * surfing starts, spawns surfers via SpawnNpcSurfer, NpcBeachRoute and NpcOuterLineup, and then
 * steps each one through NpcStepLand on land or StepNpcSurfer in water.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

public sealed partial class LongboardSurf : Script
{
    /// <summary>
    /// Draws one string in white with an outline at screen coordinates x and y. Only the second
    /// scale argument is varied; the first is always 0.
    /// </summary>
    private static void MenuText(string text, float x, float y, float scale)
    {
        Function.Call(Hash.SET_TEXT_FONT, 0);
        Function.Call(Hash.SET_TEXT_SCALE, 0.0f, scale);
        Function.Call(Hash.SET_TEXT_COLOUR, 255, 255, 255, 255);
        Function.Call(Hash.SET_TEXT_OUTLINE);
        Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
        Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
    }

    /// <summary>
    /// Ownership is cached per character model hash, so switching characters forces a reread. The
    /// file name is the hash as eight lowercase hex digits, so a hash of 255 reads 000000ff.txt and
    /// -1 reads ffffffff.txt. On any exception the cache is dropped, so the next call tries the
    /// file again.
    /// </summary>
    private bool ReadOwnership(Ped player)
    {
        if (boardOwnership != null && ownershipCharacter == player.Model.Hash) return true;
        try
        {
            boardOwnership = new PriretoOwnership(Path.Combine("scripts", "PriretoBoards", player.Model.Hash.ToString("x8") + ".txt"));
            ownershipCharacter = player.Model.Hash;
            return true;
        }
        catch (Exception) { boardOwnership = null; BoardNotice("We could not check your board collection. You have not been charged."); return false; }
    }

    /// <summary>
    /// Rejects the order before any state changes when the index is out of range, the player is
    /// dead, a courier is already out, or the current board cannot be parked. Cash is only compared
    /// here; nothing is charged until CompletePriretoOrder.
    /// </summary>
    private void OrderPrireto(Ped player, int index, bool purchase)
    {
        if (index < 0 || index >= PriretoBoardCatalog.All.Length || !IsLiving(player)) return;
        if (courier != null || (owner != null && !CanParkGroundBoard(player)))
        {
            BoardNotice("Finish the current delivery, or put your board down on dry land first."); return;
        }
        // Ownership is read before the current board is parked, so an unreadable file leaves the
        // player's board where it is.
        if (!ReadOwnership(player)) return;
        PriretoBoard board = PriretoBoardCatalog.All[index];
        bool owned = boardOwnership.Has(board.Id);
        if (owned && purchase) { BoardNotice("You own " + board.Name + ". Collect it from your home board storage."); return; }
        // A rental of a board the player already owns still uses board.Rent. orderPurchase is true
        // only when buying a board that is not yet owned.
        int price = purchase ? board.Buy : board.Rent;
        if (Game.Player.Money < price) { BoardNotice("Not enough cash: $" + price + " needed. No charge made."); return; }
        // Parking happens after every refusal check, so a refused order never leaves the player
        // without their board.
        if (owner != null && !ParkGroundBoard(player)) return;
        activeBoardOwned = false;
        activePriretoBoard = board; orderPrice = price; orderPurchase = purchase && !owned;
        orderCharacter = player.Model.Hash; orderPending = true; OrderRental(player);
        // OrderRental is expected to produce a courier. If none exists afterwards, the pending
        // order is rolled back so a later handoff cannot charge for it.
        if (courier == null) { orderPending = false; activePriretoBoard = null; return; }
        BoardNotice(board.Name + " ordered. " + (price == 0 ? "Owned-board delivery is free." : "Pay $" + price + " when you press H to accept."));
    }

    /// <summary>
    /// Returns true when no order is pending, so callers can use it as a gate. It returns false
    /// when the character model changed since ordering or ownership cannot be read. In either case
    /// nothing is charged.
    /// </summary>
    private bool CompletePriretoOrder(Ped player)
    {
        if (!orderPending) return true;
        if (activePriretoBoard == null || player.Model.Hash != orderCharacter || !ReadOwnership(player)) return false;
        int before = Game.Player.Money;
        // Cash is checked again because it can change between ordering and handoff; the check in
        // OrderPrireto charges nothing.
        if (before < orderPrice) { BoardNotice("Not enough cash at handoff. Delivery cancelled; no charge."); return false; }
        try
        {
            // Money is deducted before the purchase is recorded. If Add throws, the catch puts
            // back the exact earlier balance: with 500 before and a price of 300, cash drops to
            // 200 and is reset to 500.
            Game.Player.Money = before - orderPrice;
            if (orderPurchase) boardOwnership.Add(activePriretoBoard.Id);
        }
        catch (Exception) { Game.Player.Money = before; BoardNotice("Checkout could not save. Cash restored; delivery cancelled."); return false; }
        // The active board counts as owned only when this handoff bought it.
        activeBoardOwned = orderPurchase;
        orderPending = false;
        BoardNotice(activePriretoBoard.Name + (orderPurchase ? " purchased. It is saved in your home collection." : orderPrice == 0 ? " delivered from your collection." : " rented for this session.") + " H returns or stores your board.");
        return true;
    }

    /// <summary>
    /// Detects an open browser by counting running threads of the appinternet script. Any exception
    /// sets priretoBridgeFailed, which disables this bridge from then on.
    /// </summary>
    private void UpdatePriretoRental(Ped player)
    {
        // While priretoBridgeFailed is set, the browser bridge does nothing.
        if (priretoBridgeFailed) return;
        try
        {
            bool open = IsLiving(player) && Function.Call<int>(Hash.GET_NUMBER_OF_THREADS_RUNNING_THE_SCRIPT_WITH_THIS_HASH, Game.GenerateHash("appinternet")) > 0;
            // When the browser is closed, both gates are reset and the last site and page are set
            // to int.MinValue. This makes the first page seen after reopening count as a change.
            if (!open) { beachGate.Observe(false, 0, 0); priretoRequestGate.Reset(); priretoLastSite = priretoLastPage = int.MinValue; return; }
            int site = Function.Call<int>(Hash.GET_CURRENT_WEBSITE_ID);
            int page = Function.Call<int>(Hash.GET_CURRENT_WEBPAGE_ID);
            if (site != priretoLastSite || page != priretoLastPage)
            {
                priretoLastSite = site; priretoLastPage = page;
            }
            // A non-negative result picks one of four beach coordinate pairs; for example, 2 sets
            // a waypoint at (-3195, 1284).
            int beach = beachGate.Observe(open, site, page);
            if (beach >= 0)
            {
                float[] xs = { -1355f, -1486f, -3195f, -160f }, ys = { -1490f, -1005f, 1284f, 6600f };
                Function.Call(Hash.SET_NEW_WAYPOINT, xs[beach], ys[beach]);
                BoardNotice("Beach GPS set. Close the browser to follow your waypoint.");
            }
            int index; bool purchase;
            // The request gate yields a catalog index and a buy-or-rent flag, which go straight
            // into OrderPrireto with its own validation.
            if (priretoRequestGate.Observe(open, site, page, out index, out purchase)) OrderPrireto(player, index, purchase);
        }
        catch (Exception) { priretoBridgeFailed = true; priretoRequestGate.Reset(); }
    }

    /// <summary>
    /// Because of the Conditional attribute, calls to this method and the evaluation of their
    /// arguments are dropped from builds without DEBUG defined.
    /// </summary>
    [Conditional("DEBUG")]
    private void PriretoTextureLog(string message)
    {
    }

    /// <summary>
    /// Polls at most once per 1000 ms of game time and issues the stream request only once. It
    /// stops polling after the dictionary loads or after an exception, and priretoTextureFailed is
    /// never cleared here.
    /// </summary>
    private void UpdatePriretoTextures()
    {
        if (priretoTextureReady || priretoTextureFailed || Game.GameTime < priretoTextureNextCheck) return;
        priretoTextureNextCheck = Game.GameTime + 1000;
        try
        {
            if (!priretoTextureRequested)
            {
                Function.Call(Hash.REQUEST_STREAMED_TEXTURE_DICT, PriretoTextureDict, false);
                priretoTextureRequested = true;
            }
            if (Function.Call<bool>(Hash.HAS_STREAMED_TEXTURE_DICT_LOADED, PriretoTextureDict))
            {
                priretoTextureReady = true;
            }
        }
        catch (Exception) { priretoTextureFailed = true; }
    }

    /// <summary>
    /// Releases the dictionary only if it was requested. Clearing both flags lets
    /// UpdatePriretoTextures request it again later.
    /// </summary>
    private void DisposePriretoTextures()
    {
        if (!priretoTextureRequested) return;
        try { Function.Call(Hash.SET_STREAMED_TEXTURE_DICT_AS_NO_LONGER_NEEDED, PriretoTextureDict); }
        catch { }
        priretoTextureRequested = priretoTextureReady = false;
    }
    /// <summary>
    /// Tries six random points seaward of the entry. Each point sits at a skill-based distance and
    /// within 10 m sideways. It must have depth of 1.2, 2.5 or 4.0 m for skill 0, 1 or 2, and be at
    /// least 15 m from every other surfer's home. The straight line from the entry is then sampled
    /// at 10 points, 10% to 100%, and each needs 0.5 m depth. On failure, home is left unchanged.
    /// </summary>
    private bool NpcOuterLineup(Vector3 entry, int skill, ref Vector3 home)
    {
        Vector3 shoreward = SurfForward(npcShore), across = SurfForward(npcShore + 90f);
        for (int t = 0; t < 6; t++)
        {
            Vector3 p = entry - shoreward * SurfPresentationRules.LineupDistance(skill, npcRandom.NextDouble())
                + across * (float)(npcRandom.NextDouble() * 20.0 - 10.0);
            float w;
            bool clear = WaterAt(p, out w) && DeepEnough(p, w,
                skill == 0 ? 1.2f : (skill == 1 ? 2.5f : 4.0f));
            foreach (NpcSurfer s in npcSurfers) if (s.Home.DistanceTo(p) < 15f) clear = false;
            for (int k = 1; clear && k <= 10; k++)
            {
                Vector3 q = entry + (p - entry) * (k / 10f); float qw;
                if (!WaterAt(q, out qw) || !DeepEnough(q, qw, 0.5f)) clear = false;
            }
            // The lineup height is pinned 0.035 m above the water surface, matching the float
            // height used in NpcStartWater.
            if (clear) { p.Z = w + 0.035f; home = p; return true; }
        }
        return false;
    }
    /// <summary>
    /// Samples water 8 m shoreward and 8 m seaward and passes the seaward-minus-shoreward surface
    /// difference to CatchSize. alongShore is the entry-to-position offset projected on the
    /// shoreward direction. It returns false if either sample is not over water.
    /// </summary>
    private bool NpcCatchSize(NpcSurfer n)
    {
        Vector3 shoreward = SurfForward(npcShore); float shoreW, seaW;
        if (!WaterAt(n.Position + shoreward * 8f, out shoreW) || !WaterAt(n.Position - shoreward * 8f, out seaW))
            return false;
        float alongShore = Vector3.Dot(n.Entry - n.Position, shoreward);
        return SurfPresentationRules.CatchSize(n.Skill, alongShore, seaW - shoreW);
    }
    /// <summary>
    /// These five states are the ones handled by NpcStepLand; every other state is stepped in
    /// water.
    /// </summary>
    private static bool NpcOnLand(NpcSurfer n) { return n.State == NpcSurfState.Arrive || n.State == NpcSurfState.BeachPause || n.State == NpcSurfState.EnterWater || n.State == NpcSurfState.ExitWater || n.State == NpcSurfState.Leave; }
    /// <summary>
    /// Tests a sphere of radius 2 centred 1 m above the point.
    /// </summary>
    private static bool NpcVisible(Vector3 p) { return Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, p.X, p.Y, p.Z + 1f, 2f); }
    /// <summary>
    /// Probes ground from 40 m above the point and rejects NaN or infinite heights, so callers
    /// never receive an unusable Z.
    /// </summary>
    private static bool NpcGround(Vector3 p, out float ground)
    {
        OutputArgument result = new OutputArgument();
        bool found = Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, p.X, p.Y, p.Z + 40f, result, false);
        ground = found ? result.GetResult<float>() : 0f;
        return found && !float.IsNaN(ground) && !float.IsInfinity(ground);
    }
    /// <summary>
    /// A point counts as dry only if the ground is at least 0.12 m above any water there. Ground at
    /// 0.10 over water at 0.00 fails. When it succeeds, dry carries the ground height.
    /// </summary>
    private static bool NpcDry(Vector3 p, out Vector3 dry)
    {
        dry = p; float ground; if (!NpcGround(p, out ground)) return false;
        float water; if (WaterAt(p, out water) && ground < water + 0.12f) return false;
        dry.Z = ground; return true;
    }
    /// <summary>
    /// Samples roughly every 4 m, with at least one step. A 10 m path checks the 50% and 100%
    /// points. Each sample must be dry and differ by no more than 1.5 m in height from the previous
    /// point, starting from start.Z.
    /// </summary>
    private static bool NpcDryPath(Vector3 start, Vector3 end)
    {
        Vector3 last = start; int steps = Math.Max(1, (int)(start.DistanceTo(end) / 4f));
        for (int i = 1; i <= steps; i++) { Vector3 p; if (!NpcDry(start + (end - start) * (i / (float)steps), out p) || Math.Abs(p.Z - last.Z) > 1.5f) return false; last = p; }
        return true;
    }
    /// <summary>
    /// Walks shoreward from the lineup in 3 m steps up to 165 m. entry becomes the last point with
    /// water 0.65 to 1.25 m deep, so later matches overwrite earlier ones. beach is the first point
    /// after an entry whose ground lies 0.12 to 2 m above the entry's water level or above local
    /// water. An arrival spot is then chosen out of the player's view.
    /// </summary>
    private bool NpcBeachRoute(Vector3 home, Ped player, out Vector3 beach, out Vector3 entry, out Vector3 arrival)
    {
        beach = entry = arrival = Vector3.Zero; Vector3 shore = SurfForward(npcShore), across = SurfForward(npcShore + 90f); bool entryFound = false, beachFound = false;
        for (int d = 3; d <= 165; d += 3)
        {
            Vector3 p = home + shore * d; float g; if (!NpcGround(p, out g)) continue;
            float w; if (!WaterAt(p, out w))
            {
                // Dry ground is skipped until an entry exists, and also when it is too low or too
                // high relative to the entry's water surface.
                if (!entryFound || g <= entry.Z + 0.12f || g >= entry.Z + 2f) continue;
                beach = p; beach.Z = g; beachFound = true; break;
            }
            float depth = w - g;
            if (depth >= 0.65f && depth <= 1.25f)
            {
                entry = p; entry.Z = w; entryFound = true;
            }
            if (entryFound && depth < -0.12f && depth > -2f) { beach = p; beach.Z = g; beachFound = true; break; }
        }
        if (!beachFound) return false;
        for (int a = 0; a < 12; a++)
        {
            // Each of the 12 tries offsets 45 to 99 m to either side and 6 to 21 m further inland.
            // The spot must be 45 to 190 m from the player, not visible, and reachable from the
            // beach over dry ground.
            Vector3 p; if (NpcDry(beach + across * (npcRandom.Next(2) == 0 ? -1 : 1) * npcRandom.Next(45, 100) + shore * npcRandom.Next(6, 22), out p) && p.DistanceTo(player.Position) > 45f && p.DistanceTo(player.Position) < 190f && !NpcVisible(p) && NpcDryPath(beach, p)) { arrival = p; return true; }
        }
        return false;
    }
    /// <summary>
    /// The carry animation is checked and reissued at most every 800 ms, but the board is
    /// reattached on every call. The attach offset scales with the board's half-width: a Width of
    /// 0.3 gives x about -0.013 and z about -0.267 before the fixed OnEdge term.
    /// </summary>
    private void NpcCarry(NpcSurfer n, int now)
    {
        if (now >= n.AnimAt)
        {
            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, n.Ped.Handle, CarryDict, CarryClip, 3))
                Function.Call(Hash.TASK_PLAY_ANIM, n.Ped.Handle, CarryDict, CarryClip, 8f, -8f, -1, 49, 1f, false, false, false);
            n.AnimAt = now + 800;
        }
        Vector3 rbone = Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, n.Ped.Handle, 40269, 0f, 0f, 0f);
        Vector3 carryOffset = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS, n.Ped.Handle, rbone.X, rbone.Y, rbone.Z) + new Vector3(0.049f - 0.208f * n.Width, 0.09f, 0.978f * n.Width - 0.56f) + OnEdge(new Vector3(0f, 0f, -0.04f));
        Attach(n.Board, n.Ped, carryOffset, Angles(OnEdge(new Vector3(1f,0f,0f)), OnEdge(new Vector3(0f,1f,0f)), OnEdge(new Vector3(0f,0f,1f))));
    }
    /// <summary>
    /// Tasks are reissued at most every 6.5 to 9.5 s so the ped is not restarted every tick.
    /// Callers set NextWalk to 0 to force an immediate new task. Wading goes straight toward the
    /// goal using npcShore as the final heading, while walking on land follows the navmesh.
    /// </summary>
    private void NpcWalk(NpcSurfer n, Vector3 goal, int now, bool wading = false)
    {
        if (now < n.NextWalk) return;
        n.NextWalk = now + 6500 + npcRandom.Next(3000);
        if (wading)
            Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, n.Ped.Handle, goal.X, goal.Y, goal.Z, n.WalkSpeed, 9000, npcShore, 1f);
        else
            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, n.Ped.Handle, goal.X, goal.Y, goal.Z, n.WalkSpeed, 10000, 1.2f, 0, 0f);
    }
    /// <summary>
    /// Undoes the water setup from NpcStartWater by unfreezing the board, stopping any surf clip
    /// and restoring collision and gravity. It forces an immediate walk and starts carrying the
    /// board.
    /// </summary>
    private void NpcStartLand(NpcSurfer n, NpcSurfState state, int now)
    {
        n.Ped.Detach(); n.Board.Detach(); n.Board.IsPositionFrozen = false;
        if (n.Clip != null) Function.Call(Hash.STOP_ANIM_TASK, n.Ped.Handle, SurfDict, n.Clip, 2f);
        Function.Call(Hash.SET_ENTITY_COLLISION, n.Ped.Handle, true, true);
        Function.Call(Hash.SET_ENTITY_HAS_GRAVITY, n.Ped.Handle, true);
        NpcSetState(n, state, now); n.NextWalk = 0; NpcCarry(n, now);
    }
    /// <summary>
    /// Does nothing unless the ped stands in water. The board is frozen at the surface and the ped
    /// loses collision and gravity so water stepping can place it directly. The heading is turned
    /// seaward, so npcShore 270 gives 90, and the session end time is fixed here.
    /// </summary>
    private void NpcStartWater(NpcSurfer n, int now)
    {
        float w; if (!WaterAt(n.Ped.Position, out w)) return;
        n.Position = n.Ped.Position; n.Position.Z = w + 0.035f;
        n.Board.Detach(); n.Board.IsPositionFrozen = true; n.Board.Position = n.Position;
        Function.Call(Hash.STOP_ANIM_TASK, n.Ped.Handle, CarryDict, CarryClip, 2f);
        n.Ped.Task.ClearAll();
        Function.Call(Hash.SET_ENTITY_COLLISION, n.Ped.Handle, false, false);
        Function.Call(Hash.SET_ENTITY_HAS_GRAVITY, n.Ped.Handle, false);
        n.Heading = (npcShore + 180f) % 360f; n.LeaveAt = now + NpcSurfTiming.SessionLength(npcRandom);
        NpcSetState(n, NpcSurfState.PaddleOut, now);
        NpcPose(n, now);
    }
    /// <summary>
    /// Drives the land states from the ped's actual position. Arrive pauses within 2.5 m of the
    /// beach. EnterWater wades until within 3 m of the entry. ExitWater leaves once near the beach
    /// and on dry ground. Leave walks to the exit until the surfer may vanish.
    /// </summary>
    private void NpcStepLand(NpcSurfer n, Ped player, int now)
    {
        n.Position = n.Ped.Position; n.LastStep = now; NpcCarry(n, now);
        if (n.State == NpcSurfState.Arrive)
        {
            // The beach pause lasts 2 to 30 s, since the upper bound of Next is exclusive.
            if (n.Position.DistanceTo(n.Beach) < 2.5f) { NpcSetState(n, NpcSurfState.BeachPause, now); n.PauseUntil = now + npcRandom.Next(2000, 30001); }
            else NpcWalk(n, n.Beach, now);
        }
        else if (n.State == NpcSurfState.BeachPause)
        {
            if (now >= n.PauseUntil) { NpcSetState(n, NpcSurfState.EnterWater, now); n.NextWalk = 0; }
        }
        else if (n.State == NpcSurfState.EnterWater)
        {
            if (n.Position.DistanceTo(n.Entry) < 3f) NpcStartWater(n, now);
            else NpcWalk(n, n.Entry, now, true);
        }
        else if (n.State == NpcSurfState.ExitWater)
        {
            Vector3 dry; if (n.Position.DistanceTo(n.Beach) < 3f && NpcDry(n.Position, out dry)) { NpcSetState(n, NpcSurfState.Leave, now); n.NextWalk = 0; }
            else NpcWalk(n, n.Beach, now, true);
        }
        else if (n.State == NpcSurfState.Leave)
        {
            bool atExit = n.Position.DistanceTo(n.Exit) < 4f;
            if (NpcSurfTiming.CanDisappear(n.Position.DistanceTo(player.Position), NpcVisible(n.Position), atExit)) { n.Done = true; return; }
            // At the exit point, the exit is moved 25 m sideways toward Side when that spot and
            // the path to it are dry, so a surfer who cannot vanish yet keeps walking.
            Vector3 alt; if (atExit && NpcDry(n.Exit + SurfForward(npcShore + 90 * n.Side) * 25f, out alt) && NpcDryPath(n.Exit, alt)) { n.Exit = alt; n.NextWalk = 0; }
            NpcWalk(n, n.Exit, now);
        }
        // Arrive or EnterWater lasting over 120 s switches to Leave, which keeps a stuck surfer
        // from staying forever.
        if (n.State == NpcSurfState.Arrive || n.State == NpcSurfState.EnterWater)
        {
            if (now - n.StateAt > 120000) { NpcSetState(n, NpcSurfState.Leave, now); n.NextWalk = 0; }
        }
    }

    private bool NpcRiding(NpcSurfer n) { return n.State == NpcSurfState.Takeoff || n.State == NpcSurfState.Pop || n.State == NpcSurfState.Ride; }
    private void ClearNpcSurfers()
    {
        foreach (NpcSurfer n in npcSurfers) DeleteNpcSurfer(n);
        // Setting npcRemaining to 0 stops further arrivals for the current visit.
        npcSurfers.Clear(); npcRemaining = 0;
    }
    private void DeleteNpcSurfer(NpcSurfer n)
    {
        // Each deletion is guarded separately, so a failure with the ped still lets the board be
        // deleted.
        try { if (n.Ped != null && n.Ped.Exists()) { n.Ped.Detach(); n.Ped.Delete(); } } catch { }
        try { if (n.Board != null && n.Board.Exists()) n.Board.Delete(); } catch { }
    }
    private void UpdateNpcSurfers(Ped player)
    {
        // A creation/asset fault must not escape into the Tick handler.
        // Retire every surfer and hold the visit until the player leaves the break.
        try { TickNpcSurfers(player); }
        catch (Exception) { ClearNpcSurfers(); npcVisit = true; npcBreak = player != null && player.Exists() ? player.Position : Vector3.Zero; }
    }
    /// <summary>
    /// A visit starts the first time surfing is active. It stores the break, shore heading, a 55%
    /// chance of one arrival and a first arrival time 8 to 90 s later. It ends, clearing all
    /// surfers, once the player is more than 300 m from the break.
    /// </summary>
    private void TickNpcSurfers(Ped player)
    {
        int now = Game.GameTime;
        if (!IsLiving(player)) { ClearNpcSurfers(); return; }
        if (npcVisit && player.Position.DistanceTo(npcBreak) > 300f) { ClearNpcSurfers(); npcVisit = false; }
        if (!npcVisit && surfMode != SurfMode.None) { npcVisit = true; npcBreak = surfPosition; npcShore = shoreHeading; npcVisitAt = now; npcRemaining = npcRandom.NextDouble() < 0.55 ? 1 : 0; npcSpawnAt = now + npcRandom.Next(8000, 90001); }
        if (!npcVisit) return;
        if (NpcSurfTiming.CanArrive(npcRemaining > 0, npcSurfers.Count, now, npcSpawnAt))
        {
            Function.Call(Hash.REQUEST_ANIM_DICT, SurfDict);
            Function.Call(Hash.REQUEST_ANIM_DICT, CarryDict);
            // Spawning waits until both animation dictionaries are loaded, retrying every 3 s.
            // When they are ready, each open slot has a 75% chance of a surfer.
            if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, SurfDict) && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, CarryDict))
            {
                if (npcRandom.NextDouble() < 0.75) SpawnNpcSurfer(player, now);
                npcSpawnAt = now + NpcSurfTiming.ArrivalGap(npcRandom);
            }
            else npcSpawnAt = now + 3000;
        }
        // The loop runs backwards so RemoveAt does not shift surfers still to be visited. Surfers
        // that are done, dead, boardless or more than 350 m from the player are deleted.
        for (int i = npcSurfers.Count - 1; i >= 0; i--)
        {
            NpcSurfer n = npcSurfers[i];
            if (n.Done || !IsLiving(n.Ped) || n.Board == null || !n.Board.Exists() || n.Position.DistanceTo(player.Position) > 350f) { DeleteNpcSurfer(n); npcSurfers.RemoveAt(i); continue; }
            if (NpcOnLand(n)) { NpcStepLand(n, player, now); continue; }
            StepNpcSurfer(n, player, now);
        }
    }

    /// <summary>
    /// Picks a water home 24 to 48 m to either side of the break and 8 to 32 m seaward. It must be
    /// more than 28 m from the player, 15 m from other homes and 1.5 m deep. Any failure in
    /// routing, lineup or model loading returns without creating entities.
    /// </summary>
    private void SpawnNpcSurfer(Ped player, int now)
    {
        Vector3 across = SurfForward(npcShore + 90f), shoreward = SurfForward(npcShore);
        Vector3 home = Vector3.Zero, entry = Vector3.Zero, arrival = Vector3.Zero; float w = 0f; bool ok = false;
        for (int t = 0; t < 10; t++)
        {
            home = npcBreak + across * (npcRandom.Next(2) == 0 ? -1 : 1) * (24 + npcRandom.Next(25)) - shoreward * (8 + npcRandom.Next(25));
            bool clear = home.DistanceTo(player.Position) > 28f;
            foreach (NpcSurfer n in npcSurfers) if (n.Home.DistanceTo(home) < 15f) clear = false;
            if (clear && WaterAt(home, out w) && DeepEnough(home, w, 1.5f)) { ok = true; break; }
        }
        if (!ok) return;
        Vector3 beach; if (!NpcBeachRoute(home, player, out beach, out entry, out arrival)) return;
        int skill = npcRandom.Next(3);
        // The route's entry decides the final lineup, which replaces the first home, so the water
        // level is read again at the new spot.
        if (!NpcOuterLineup(entry, skill, ref home)) return;
        if (!WaterAt(home, out w)) return;
        int boardIndex;
        // Skill 0 always gets catalog board 0, skill 1 gets boards 1 to 3, and skill 2 gets boards
        // 2 to 5.
        switch (skill)
        {
            case 0: boardIndex = 0; break;
            case 1: boardIndex = npcRandom.Next(1, 4); break;
            default: boardIndex = npcRandom.Next(2, 6); break;
        }
        PriretoBoard spec = PriretoBoardCatalog.All[boardIndex];
        Model occupantModel = new Model(new[] { "a_m_y_surfer_01", "a_f_y_beach_01" }[npcRandom.Next(2)]);
        Model model = new Model(spec.Model);
        Ped occupant = null; Prop prop = null; bool complete = false;
        try
        {
            // Each model gets a 200 ms load wait. If either is unavailable, the spawn is skipped
            // and the finally block releases both.
            if (!occupantModel.IsInCdImage || !model.IsInCdImage || !occupantModel.Request(200) || !model.Request(200)) return;
            home.Z = w + 0.035f;
            prop = World.CreatePropNoOffset(model, arrival, false);
            if (prop == null || !prop.Exists()) return;
            occupant = World.CreatePed(occupantModel, arrival + new Vector3(0f, 0f, 0.1f), 0f);
            if (occupant == null || !occupant.Exists()) { prop.Delete(); return; }
            prop.IsPersistent = true; prop.IsPositionFrozen = true; prop.IsInvincible = true;
            occupant.IsPersistent = true; occupant.BlockPermanentEvents = true; occupant.CanRagdoll = false;
            Function.Call(Hash.SET_PED_DIES_WHEN_INJURED, occupant.Handle, false);
            Function.Call(Hash.SET_ENTITY_HAS_GRAVITY, occupant.Handle, false);
            Function.Call(Hash.SET_ENTITY_COLLISION, prop.Handle, false, false);
            Function.Call(Hash.SET_ENTITY_COLLISION, occupant.Handle, false, false);
            Function.Call(Hash.SET_PED_RANDOM_COMPONENT_VARIATION, occupant.Handle, 0);
            NpcSurfer n = new NpcSurfer { Ped = occupant, Board = prop, Spec = spec, Skill = skill, Position = arrival, Home = home, Beach = beach, Entry = entry, Exit = arrival, WalkSpeed = 0.85f + (float)npcRandom.NextDouble() * 0.45f, Heading = npcShore, LastStep = now, WaitAt = now + npcRandom.Next(8000), Side = npcRandom.Next(2) == 0 ? -1 : 1 };
            OutputArgument minCorner = new OutputArgument(), maxCorner = new OutputArgument();
            Function.Call(Hash.GET_MODEL_DIMENSIONS, model.Hash, minCorner, maxCorner);
            // Width is half of the model's X extent, which NpcCarry uses to place the board.
            n.Width = (maxCorner.GetResult<Vector3>().X - minCorner.GetResult<Vector3>().X) * 0.5f;
            // complete is set before NpcStartLand, so an exception there leaves the surfer in the
            // list. UpdateNpcSurfers then clears it rather than this finally block.
            npcSurfers.Add(n); complete = true;
            NpcStartLand(n, NpcSurfState.Arrive, now);
        }
        finally
        {
            if (!complete)
            {
                if (occupant != null && occupant.Exists()) occupant.Delete();
                if (prop != null && prop.Exists()) prop.Delete();
            }
            occupantModel.MarkAsNoLongerNeeded(); model.MarkAsNoLongerNeeded();
        }
    }
}
