/*
 * Runs the water-side effects of surfing. It ends a ride when the player loses health or when a
 * ring of shape tests around the board meets something closing in, and it plays a dive clip
 * through a small waveOut voice. It also keeps wake and paddle-splash state for each board, keyed
 * by board handle. UpdateSurfWaterEffects expires timed splash shots, requests the particle
 * assets, and calls ApplyBoardWaterFx for the player's board and for each NPC surfer not on land.
 * It then stops and drops every board entry it did not stamp that frame. DisposeSurfWaterEffects
 * and DisposeSurfSounds release the foam texture, particle handles and audio device, and the
 * nested types hold per-board, per-NPC, courier and audio state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public sealed partial class LongboardSurf : Script
{
    private static readonly string[] SurfDicts = new[] { SurfDict };
    /// <summary>
    /// A symmetric table of 49 values that rises from near zero to a flat run of 1.125 and falls
    /// back in the reverse order.
    /// </summary>
    private static readonly float[] FiveTravel = { 4.3368087e-18f, 0.06909975f, 0.21871136f, 0.3623034f, 0.4160456f, 0.47269127f, 0.5747104f, 0.664763f, 0.69363445f, 0.752784f, 0.84524983f, 0.91994697f, 0.94118166f, 0.99302f, 1.0651835f, 1.1180553f, 1.125f, 1.125f, 1.125f, 1.125f, 1.125f, 1.125f, 1.125f, 1.125f, 1.125f, 1.125f, 1.125f, 1.125f, 1.125f, 1.125f, 1.125f, 1.125f, 1.125f, 1.1180553f, 1.0651835f, 0.99302f, 0.94118166f, 0.91994697f, 0.84524983f, 0.752784f, 0.69363445f, 0.664763f, 0.5747104f, 0.47269127f, 0.4160456f, 0.3623034f, 0.21871136f, 0.06909975f, 4.3368087e-18f };
    /// <summary>
    /// The same shape as FiveTravel, with a flat run of 1.245.
    /// </summary>
    private static readonly float[] TenTravel = { 4.3368087e-18f, 0.097762205f, 0.2869674f, 0.4114934f, 0.46150422f, 0.58384085f, 0.68105286f, 0.71719784f, 0.82077146f, 0.9177615f, 0.9470048f, 1.0210254f, 1.1021938f, 1.1283019f, 1.1697451f, 1.2234416f, 1.245f, 1.245f, 1.245f, 1.245f, 1.245f, 1.245f, 1.245f, 1.245f, 1.245f, 1.245f, 1.245f, 1.245f, 1.245f, 1.245f, 1.245f, 1.245f, 1.245f, 1.2234416f, 1.1697451f, 1.1283019f, 1.1021938f, 1.0210254f, 0.9470048f, 0.9177615f, 0.82077146f, 0.71719784f, 0.68105286f, 0.58384085f, 0.46150422f, 0.4114934f, 0.2869674f, 0.097762205f, 4.3368087e-18f };

    /// <summary>
    /// Empties the foam marks and the per-board spacing maps. The streamed foam texture is released
    /// only while foamTextureRequested is set, so a second call releases nothing.
    /// </summary>
    private void ClearSurfFoam()
    {
        surfFoam.Clear();
        foamLastPosition.Clear();
        foamNextSpacing.Clear();
        if (foamTextureRequested)
        {
            Function.Call(Hash.SET_STREAMED_TEXTURE_DICT_AS_NO_LONGER_NEEDED, FoamDictionary);
            foamTextureRequested = false;
        }
    }
    /// <summary>
    /// Opens a 650 ms window in which CheckSurfImpacts ignores damage. It sets the
    /// health-plus-armour baseline and clears the last-damager record, so an earlier hit is not
    /// later blamed on a ped nearby.
    /// </summary>
    private void ResetSurfImpacts(Ped player)
    {
        impactGraceUntil = Game.GameTime + 650;
        nextImpactProbe = 0;
        impactHealth = player.Health + player.Armor;
        Function.Call(Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, player.Handle);
    }
    /// <summary>
    /// Vectors shorter than 0.001 come back as zero rather than being divided. Callers can
    /// therefore test the result's length to spot a degenerate direction.
    /// </summary>
    private static Vector3 UnitImpact(Vector3 v)
    {
        float length = v.Length();
        return length > 0.001f ? v / length : Vector3.Zero;
    }
    /// <summary>
    /// Passes the board's travel velocity (heading direction times surfSpeed), the contact normal
    /// and the other body's velocity to SurfImpactResponse. incoming marks that the other body
    /// drove into the board.
    /// </summary>
    private Vector3 ImpactVelocity(Vector3 normal, Vector3 otherVelocity, bool incoming)
    {
        return SurfImpactResponse.Velocity(SurfForward(surfHeading) * surfSpeed, normal,
            otherVelocity, incoming);
    }
    /// <summary>
    /// Each true return follows exactly one ReleaseIntoWater call. The damage check runs on every
    /// call, but the ray ring runs at most once every 100 ms.
    /// </summary>
    private bool CheckSurfImpacts(Ped player, int now)
    {
        // The baseline keeps following health during the grace window, so damage taken then is not
        // counted once the window ends.
        if (now < impactGraceUntil)
        {
            impactHealth = player.Health + player.Armor;
            return false;
        }
        // Any drop in health plus armour since the previous call counts as a hit. For example, 200
        // falling to 185 triggers it.
        if (player.Health + player.Armor < impactHealth)
        {
            impactHealth = player.Health + player.Armor;
            // Searches 80 m around the player for a ped the game records as having damaged the
            // player. The first match pushes the rider horizontally away from that ped.
            foreach (Ped nearby in World.GetNearbyPeds(player.Position, 80.0f))
                if (nearby.Handle != player.Handle &&
                    Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY,
                        player.Handle, nearby.Handle, true))
                {
                    Vector3 away = player.Position - nearby.Position;
                    away.Z = 0f; away = UnitImpact(away);
                    // Cleared so the same damager is not matched again on a later hit.
                    Function.Call(Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, player.Handle);
                    // The away direction scaled by 3 stands in for the damager's velocity and is
                    // marked as incoming.
                    ReleaseIntoWater("Knocked off the board.", ImpactVelocity(away,
                        away * 3.0f, true));
                    return true;
                }
            // When no nearby ped is recorded as the damager, the rider leaves along the board's
            // travel velocity with a 0.65 upward lift.
            ReleaseIntoWater("Hit while on the board.",
                SurfForward(surfHeading) * surfSpeed + new Vector3(0.0f, 0.0f, 0.65f));
            return true;
        }
        impactHealth = player.Health + player.Armor;
        if (now < nextImpactProbe) return false;
        nextImpactProbe = now + 100;
        // Two rings of eight rays each, at 45° steps and 0.16 and 0.7 above the board centre. The
        // end points form an ellipse 0.43 across and reach along the board.
        for (int ring = 0; ring < 2; ring++)
            for (int sample = 0; sample < 8; sample++)
            {
                float angle = sample * (float)Math.PI * 0.25f;
                // With halfLength 1.4, reach is 1.55. Boards with halfLength below 0.85 still get
                // a reach of 1.0.
                float reach = Math.Max(0.85f, halfLength) + 0.15f;
                Vector3 localPoint = new Vector3(
                    (float)Math.Sin(angle) * 0.43f, (float)Math.Cos(angle) * reach,
                    ring == 0 ? 0.16f : 0.7f);
                // Each ray starts at the board centre raised to the ring height. It ends at the
                // local point carried through the board's orientation, so the ring turns with the
                // board.
                Vector3 origin = surfPosition + new Vector3(0.0f, 0.0f, localPoint.Z);
                Vector3 target = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS,
                    beachBoard.Handle, localPoint.X, localPoint.Y, localPoint.Z);
                int ray = Function.Call<int>(Hash.START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE,
                    origin.X, origin.Y, origin.Z, target.X, target.Y, target.Z, 31,
                    player.Handle, 7);
                OutputArgument raycastHit = new OutputArgument(),
                    endCoords = new OutputArgument(),
                    normal = new OutputArgument(),
                    otherEntity = new OutputArgument();
                int result = Function.Call<int>(Hash.GET_SHAPE_TEST_RESULT, ray, raycastHit,
                    endCoords, normal, otherEntity);
                if (result != 2 || raycastHit.GetResult<int>() == 0) continue;
                int other = otherEntity.GetResult<int>();
                // The rider's own props, the player and anything IsChopEntity accepts never count
                // as obstacles.
                if (IsChopEntity(other) || other == player.Handle || other == beachBoard.Handle ||
                    (beachSkin != null && other == beachSkin.Handle)) continue;
                Vector3 impactNormal = normal.GetResult<Vector3>();
                // Near-horizontal surfaces (normal Z above 0.75) are skipped, so only side
                // contacts count. The normal is then flattened, and if it collapses below half
                // length it is dropped as well.
                if (Math.Abs(impactNormal.Z) > 0.75f) continue;
                impactNormal.Z = 0f;
                impactNormal = UnitImpact(impactNormal);
                if (impactNormal.Length() < 0.5f) continue;
                // A hit with no entity (handle 0) is treated as a still obstacle.
                Vector3 otherVelocity = other != 0
                    ? Function.Call<Vector3>(Hash.GET_ENTITY_VELOCITY, other)
                    : Vector3.Zero;
                // The contact counts only when the obstacle closes on the board along the normal
                // at 0.65 or more. For example, riding at 4 m/s straight into a still wall gives 4
                // and knocks the rider off, while 0.5 m/s is ignored.
                Vector3 relative = otherVelocity -
                    SurfForward(surfHeading) * surfSpeed;
                if (Vector3.Dot(relative, impactNormal) < 0.65f) continue;
                // The impact is flagged as incoming when the other body itself moves along the
                // normal faster than 0.65.
                ReleaseIntoWater("Collision knocked you off.",
                    ImpactVelocity(impactNormal, otherVelocity,
                        Vector3.Dot(otherVelocity, impactNormal) > 0.65f));
                return true;
            }
        return false;
    }
    /// <summary>
    /// Loads an embedded WAV built from the clip name. It returns null when no such resource
    /// exists, and callers then play nothing.
    /// </summary>
    private SpatialVoice SurfSound(string name)
    {
        Stream pcm = typeof(LongboardSurf).Assembly.GetManifestResourceStream(
            "Surflie.SurfAudio." + name + ".wav");
        return pcm == null ? null : new SpatialVoice(pcm);
    }
    private void DisposeSurfSounds()
    {
        if (diveSound != null) diveSound.Dispose();
        diveSound = null;
        // Resetting the tracked mode to None makes the next dive mode look new, so a fresh clip
        // starts.
        soundSurfMode = SurfMode.None;
    }
    /// <summary>
    /// Starts one clip each time surfMode enters DuckDive or TurtleRoll, detected by soundSurfMode
    /// lagging behind surfMode. The clip is dropped when the mode leaves diving or its duration in
    /// game time has passed. Any exception disposes the voice and resets the tracked mode.
    /// </summary>
    private void UpdateSurfSounds()
    {
        try
        {
            int now = Game.GameTime;
            if (!IsLiving(Game.Player.Character)) { DisposeSurfSounds(); return; }
            bool diveMode = surfMode == SurfMode.DuckDive || surfMode == SurfMode.TurtleRoll;
            // A direct switch between DuckDive and TurtleRoll also disposes the old clip and
            // starts the other one.
            if ((soundSurfMode != surfMode) && diveMode)
            {
                if (diveSound != null) diveSound.Dispose();
                diveSound = SurfSound(surfMode == SurfMode.TurtleRoll
                    ? "turtle_roll" : "duck_dive");
                diveSoundAt = now;
            }
            soundSurfMode = surfMode;
            if (diveSound == null) return;
            if (!diveMode || now - diveSoundAt >= diveSound.DurationMs)
            {
                diveSound.Dispose(); diveSound = null; return;
            }
            // Pause state is applied before SetGain, because SetGain pumps audio and a paused
            // voice writes no blocks.
            diveSound.SetPaused(Game.IsPaused);
            diveSound.SetGain(0.36f, 0.36f);
        }
        catch (Exception) { DisposeSurfSounds(); }
    }
    /// <summary>
    /// Requests both particle assets on every call and reports ready once either one has loaded.
    /// StartWaterWake and StrokeSplash can fall back to the splash asset alone.
    /// </summary>
    private bool WaterFxReady()
    {
        waterFxAsset.Request();
        waterSplashAsset.Request();
        waterFxRequested = true;
        if (Game.GameTime >= waterLoadLogAt) waterLoadLogAt = Game.GameTime + 30000;
        return waterFxAsset.IsLoaded || waterSplashAsset.IsLoaded;
    }
    /// <summary>
    /// Besides stopping a looped wake, this clears pulse mode and the retry time, so the next
    /// ApplyBoardWaterFx may start a wake at once.
    /// </summary>
    private static void StopBoardWake(BoardWaterFx fx)
    {
        if (fx.Wake != 0)
        {
            Function.Call(Hash.STOP_PARTICLE_FX_LOOPED, fx.Wake, false);
            fx.Wake = 0;
        }
        fx.PulseWake = false;
        fx.RetryAt = 0;
    }
    private void ClearWaterShots()
    {
        foreach (WaterShot shot in waterShots)
            Function.Call(Hash.STOP_PARTICLE_FX_LOOPED, shot.Handle, false);
        waterShots.Clear();
    }
    /// <summary>
    /// The assets are marked as no longer needed only if WaterFxReady requested them since the last
    /// release.
    /// </summary>
    private void DisposeSurfWaterEffects()
    {
        ClearSurfFoam();
        foreach (BoardWaterFx fx in boardWaterFx.Values) StopBoardWake(fx);
        boardWaterFx.Clear();
        ClearWaterShots();
        if (!waterFxRequested) return;
        waterFxAsset.MarkAsNoLongerNeeded();
        waterSplashAsset.MarkAsNoLongerNeeded(); waterFxRequested = false;
    }
    /// <summary>
    /// Tries each wake name first as a looped effect and then as a one-shot. A one-shot success
    /// switches fx to pulse mode, which ApplyBoardWaterFx re-fires every 140 ms after a first gap
    /// of 120 ms. The last fallback is the splash asset at a fixed scale of 0.12, and MissionWake
    /// records which asset to re-fire. It returns false only when every attempt fails.
    /// </summary>
    private bool StartWaterWake(BoardWaterFx fx, Vector3 at, float heading, float scale)
    {
        string[] wakeNames = { "water_boat_wash", "water_boat_bow" };
        foreach (string name in wakeNames)
        {
            ParticleEffect wake = World.CreateParticleEffect(
                waterFxAsset, name, at, new Vector3(0f, 0f, heading), scale,
                InvertAxisFlags.None);
            if (wake != null)
            {
                fx.MissionWake = false;
                fx.Wake = wake.Handle;
                fx.WakeName = name;
                if (!fx.WakeLogged) fx.WakeLogged = true;
                return true;
            }
            if (World.CreateParticleEffectNonLooped(waterFxAsset, name, at,
                    new Vector3(0f, 0f, heading), scale, InvertAxisFlags.None))
            {
                fx.MissionWake = false;
                fx.PulseWake = true;
                fx.WakeName = name;
                fx.PulseAt = Game.GameTime + 120;
                if (!fx.WakeLogged) fx.WakeLogged = true;
                return true;
            }
        }
        if (waterSplashAsset.IsLoaded &&
            World.CreateParticleEffectNonLooped(waterSplashAsset,
                "scr_trev1_trailer_splash", at, new Vector3(0f, 0f, heading), 0.12f,
                InvertAxisFlags.None))
        {
            fx.PulseWake = true;
            fx.MissionWake = true;
            fx.WakeName = "scr_trev1_trailer_splash";
            fx.PulseAt = Game.GameTime + 140;
            if (!fx.WakeLogged) fx.WakeLogged = true;
            return true;
        }
        if (!fx.WakeLogged) fx.WakeLogged = true;
        return false;
    }
    private bool StrokeSplash(Vector3 at, float heading)
    {
        string[] strokeNames = { "water_splash_ped_wade", "water_splash_ped_in" };
        foreach (string name in strokeNames)
        {
            if (World.CreateParticleEffectNonLooped(waterFxAsset, name, at,
                    new Vector3(0f, 0f, heading), 0.75f, InvertAxisFlags.None))
                return true;
            ParticleEffect sustained = World.CreateParticleEffect(waterFxAsset, name, at,
                new Vector3(0f, 0f, heading), 0.75f, InvertAxisFlags.None);
            if (sustained != null)
            {
                waterShots.Add(new WaterShot { Handle = sustained.Handle,
                    Until = Game.GameTime + 180 });
                return true;
            }
        }
        return waterSplashAsset.IsLoaded && World.CreateParticleEffectNonLooped(
            waterSplashAsset, "scr_trev1_trailer_splash", at,
            new Vector3(0f, 0f, heading), 0.16f, InvertAxisFlags.None);
    }
    private void UpdateSurfWaterEffects()
    {
        // The frame counter stamps each touched board's Seen for the sweep below.
        waterFxFrame++;
        // The list is walked in reverse so RemoveAt does not skip entries. Pausing stops every
        // pending shot at once.
        for (int i = waterShots.Count - 1; i >= 0; i--)
            if (Game.IsPaused || Game.GameTime >= waterShots[i].Until)
            {
                Function.Call(Hash.STOP_PARTICLE_FX_LOOPED, waterShots[i].Handle, false);
                waterShots.RemoveAt(i);
            }
        WaterFxReady();
        // While paused, no board is stamped, so the sweep below stops every wake.
        if (!Game.IsPaused)
        {
            // For the player, paddle splashes are enabled only in Paddle mode while W is held.
            if (surfMode == SurfMode.Paddle || surfMode == SurfMode.Sit ||
                surfMode == SurfMode.Catch || surfMode == SurfMode.PopUp ||
                surfMode == SurfMode.Ride)
                ApplyBoardWaterFx(beachBoard, surfPed, surfSpeed, halfLength,
                    surfMode == SurfMode.Paddle && Game.IsKeyPressed(Keys.W), surfClip,
                    activePriretoBoard == null ? null : activePriretoBoard.Model);
            else if (chopRiding)
                ApplyBoardWaterFx(beachBoard, null, chopSpeed, halfLength, false, null,
                    activePriretoBoard == null ? null : activePriretoBoard.Model);
            foreach (NpcSurfer npc in npcSurfers)
            {
                if (NpcOnLand(npc)) continue;
                bool paddling = npc.State == NpcSurfState.Takeoff ||
                    npc.State == NpcSurfState.Return || npc.State == NpcSurfState.PaddleOut ||
                    npc.State == NpcSurfState.HeadIn;
                // Board length per style: Shortboard 1.45, Midlength 1.15, and any other style
                // 0.9.
                ApplyBoardWaterFx(npc.Board, npc.Ped, npc.Speed,
                    npc.Spec.Style == SurfStyle.Shortboard ? 1.45f :
                    npc.Spec.Style == SurfStyle.Midlength ? 1.15f : 0.9f,
                    paddling, npc.Clip, npc.Spec.Model);
            }
        }
        // Keys are collected first because the dictionary cannot be changed while it is being
        // enumerated.
        List<int> stale = new List<int>();
        foreach (KeyValuePair<int, BoardWaterFx> entry in boardWaterFx)
            if (entry.Value.Seen != waterFxFrame)
            {
                StopBoardWake(entry.Value);
                stale.Add(entry.Key);
            }
        foreach (int key in stale)
        {
            boardWaterFx.Remove(key);
            // Foam spacing state for a swept board is forgotten along with its effects.
            foamLastPosition.Remove(key);
            foamNextSpacing.Remove(key);
        }
        DrawSurfFoam();
    }
    /// <summary>
    /// Does nothing for boards more than 90 m from the player or more than 1.8 m off the water
    /// surface. Otherwise it lays foam and keeps a stern wake while speed exceeds 0.45. It also
    /// fires a hand splash when the ped's clip phase crosses 0.2 (left) or 0.7 (right).
    /// </summary>
    private void ApplyBoardWaterFx(Prop board, Ped ped, float speed, float length,
        bool paddling, string clip, string boardModel = null)
    {
        if (board == null || !board.Exists() ||
            board.Position.DistanceTo(Game.Player.Character.Position) > 90.0f) return;
        float surface;
        if (!WaterAt(board.Position, out surface) ||
            Math.Abs(board.Position.Z - surface) > 1.8f) return;
        LeaveBoardFoam(board, speed, length, WakeRailHalfWidth(boardModel));
        BoardWaterFx fx;
        if (!boardWaterFx.TryGetValue(board.Handle, out fx))
        {
            fx = new BoardWaterFx(); boardWaterFx.Add(board.Handle, fx);
        }
        fx.Seen = waterFxFrame;
        // The stern sits length − 0.2 behind centre, and at least 0.55. For example, a length of
        // 1.45 puts it 1.25 m back.
        Vector3 stern = board.Position - SurfForward(board.Heading) *
            Math.Max(0.55f, length - 0.2f);
        float sternWater, handWater;
        bool left, right;
        if (speed > 0.45f && WaterAt(stern, out sternWater))
        {
            // Wake scale grows with speed: 5 m/s gives 0.65, and the cap of 0.9 is reached at
            // 11.25 m/s.
            float scale = Math.Min(0.9f, 0.45f + Math.Abs(speed) * 0.04f);
            // A looped handle the engine has already removed is forgotten, so a new wake can
            // start.
            if (fx.Wake != 0 && !Function.Call<bool>(Hash.DOES_PARTICLE_FX_LOOPED_EXIST, fx.Wake))
                fx.Wake = 0;
            // A start is attempted at most once every 3 s per board, whether or not it succeeds.
            if (fx.Wake == 0 && !fx.PulseWake && Game.GameTime >= fx.RetryAt)
            {
                StartWaterWake(fx, new Vector3(stern.X, stern.Y, sternWater + 0.05f),
                    board.Heading, scale);
                fx.RetryAt = Game.GameTime + 3000;
            }
            if (fx.PulseWake && Game.GameTime >= fx.PulseAt)
            {
                fx.PulseAt = Game.GameTime + 140;
                bool pulsed = World.CreateParticleEffectNonLooped(fx.MissionWake
                        ? waterSplashAsset : waterFxAsset, fx.WakeName,
                    new Vector3(stern.X, stern.Y, sternWater + 0.05f),
                    new Vector3(0f, 0f, board.Heading),
                    fx.MissionWake ? 0.12f : scale, InvertAxisFlags.None);
                // A failed pulse drops pulse mode, and the next looped attempt waits for RetryAt.
                if (!pulsed) fx.PulseWake = false;
            }
            if (fx.Wake != 0)
            {
                // A looped wake is moved to the current stern and heading on every update.
                Function.Call(Hash.SET_PARTICLE_FX_LOOPED_OFFSETS, fx.Wake, stern.X,
                    stern.Y, sternWater + 0.04f, 0f, 0f, board.Heading);
                Function.Call(Hash.SET_PARTICLE_FX_LOOPED_SCALE, fx.Wake, scale);
            }
        }
        else StopBoardWake(fx);
        // Any break in stroke tracking sets Phase to −1, so the next sample cannot register as a
        // crossing.
        if (!paddling || !IsLiving(ped) || string.IsNullOrEmpty(clip) ||
            !Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM,
                ped.Handle, SurfDict, clip, 3))
        {
            fx.Phase = -1.0f; return;
        }
        // A different clip restarts phase tracking.
        if (fx.Clip != clip) { fx.Phase = -1.0f; fx.Clip = clip; }
        float nextPhase = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME,
            ped.Handle, SurfDict, clip);
        left = fx.Phase >= 0.0f && CrossedStroke(fx.Phase, nextPhase, 0.2f);
        right = fx.Phase >= 0.0f && CrossedStroke(fx.Phase, nextPhase, 0.7f);
        fx.Phase = nextPhase;
        if (!(left || right) || Game.GameTime < fx.StrokeAt) return;
        // Splashes on one board are spaced at least 180 ms apart.
        fx.StrokeAt = Game.GameTime + 180;
        // The hand bone is picked by which stroke threshold was crossed.
        Vector3 hand = Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS,
            ped.Handle, left ? 18905 : 57005, 0f, 0f, 0f);
        if (!WaterAt(hand, out handWater))
        {
            // When the hand is not over water, a point 0.42 m to one side of the board centre,
            // across the heading, is used instead.
            hand = board.Position + SurfForward(board.Heading + 90.0f) *
                (left ? -0.42f : 0.42f);
            if (!WaterAt(hand, out handWater)) return;
        }
        AddFoamMark(new Vector3(hand.X, hand.Y, handWater), SurfForward(board.Heading + 90.0f),
            0f, true);
        StrokeSplash(new Vector3(hand.X, hand.Y, handWater + 0.05f), board.Heading);
        if (!fx.SplashLogged) fx.SplashLogged = true;
    }
    [Conditional("DEBUG")] private static void WaterFxLog(string text) { }

    /// <summary>
    /// Samples the water height on both rails at 0.85 × halfWidth, and at least 0.18 (halfWidth 0.3
    /// gives 0.255), then passes them to SurfWaveSection.Pitch. It returns 0 when either sample is
    /// not over water.
    /// </summary>
    private float SurfaceRail()
    {
        float rail = Math.Max(0.18f, halfWidth * 0.85f);
        float port, starboard;
        Vector3 forward = SurfForward(surfHeading);
        // The forward vector turned 90° in the horizontal plane.
        Vector3 lateral = new Vector3(forward.Y, -forward.X, 0f);
        if (!WaterAt(surfPosition + lateral * rail, out starboard) ||
            !WaterAt(surfPosition - lateral * rail, out port)) return 0f;
        return SurfWaveSection.Pitch(starboard, port, rail);
    }
    /// <summary>
    /// Works like SurfaceRail but along the board, at 0.85 × halfLength and at least 0.6. For
    /// example, halfLength 1.4 gives 1.19.
    /// </summary>
    private float SurfacePitch()
    {
        float span = Math.Max(0.6f, halfLength * 0.85f);
        float bow, stern;
        Vector3 forward = SurfForward(surfHeading);
        if (!WaterAt(surfPosition + forward * span, out bow) ||
            !WaterAt(surfPosition - forward * span, out stern)) return 0f;
        return SurfWaveSection.Pitch(bow, stern, span);
    }

    private sealed class CourierWalkState
    {
        internal Vector3 Position;
        internal Vector3 Target;
        internal int ProgressAt;
        internal int NextTask;
    }

    private sealed class GroundStoredBoard
    {
        internal Prop Root;
        internal Prop Skin;
        internal Prop Borrowed;
        internal PriretoBoard Board;
        internal bool Owned;
        internal int Character;
        internal int SourceHash;
        internal Vector3 SourcePosition;
        internal Vector3 Center;
        internal Vector3 Deck;
        internal Vector3 Carry;
        internal float HalfWidth;
        internal float HalfThickness;
        internal float HalfLength;
        internal float NoseScale;
    }

    private sealed class NpcSurfer
    {
        internal Ped Ped;
        internal Prop Board;
        internal PriretoBoard Spec;
        internal Vector3 Beach;
        internal Vector3 Entry;
        internal Vector3 Exit;
        internal float Width;
        internal float WalkSpeed;
        internal int LeaveAt;
        internal int NextWalk;
        internal int PauseUntil;
        internal bool Done;
        internal Vector3 Position;
        internal Vector3 Home;
        internal Vector3 Detour;
        internal float Heading;
        internal float Speed;
        internal float Pitch;
        internal float Carve;
        internal int Skill;
        internal int StateAt;
        internal int WaitAt;
        internal int WaveAt;
        internal int LastStep;
        internal int AnimAt;
        internal int TurnAt;
        internal int RecoverMs;
        internal NpcSurfState State;
        internal string Clip;
        internal int Side;
        internal int ReturnLeg;
        internal int AvoidUntil;
    }

    private sealed class ReturnedBoard
    {
        internal Ped Courier;
        internal Ped Dog;
        internal Prop Board;
        internal Vehicle Truck;
        internal Vector3 CarryOffset;
        internal Vector3 CarryRotation;
        internal Vector3 DeckRotation;
        internal Vector3 Approach;
        internal ReturnStage Stage;
        internal int Deadline;
        internal int NextRoute;
        internal int NextCarry;
        internal int NextDog;
    }

    private sealed class RoofBoard
    {
        internal Prop Skin;
        internal Vehicle Car;
        internal PriretoBoard Board;
        internal bool Owned;
        internal float X;
        internal float Width;
        internal Vector3 Offset;
    }

    private sealed class FoamMark
    {
        internal Vector3 Position;
        internal Vector3 Side;
        internal Vector3 Drift;
        internal float Radius;
        internal float Aspect;
        internal float Rotation;
        internal float Spin;
        internal float Life;
        internal float Opacity;
        internal float Growth;
        internal int Born;
        internal int Tone;
        internal bool Stroke;
        internal string Texture;
    }

    /// <summary>
    /// Wake and stroke state for one board, keyed by board handle in boardWaterFx. Wake 0 means no
    /// looped effect, and PulseWake marks the one-shot alternative.
    /// </summary>
    private sealed class BoardWaterFx
    {
        internal int Wake;
        /// <summary>
        /// Frame stamp, and any entry not stamped this frame is swept.
        /// </summary>
        internal int Seen;
        internal int StrokeAt;
        internal int RetryAt;
        internal bool WakeLogged;
        internal bool SplashLogged;
        internal bool PulseWake;
        internal string WakeName;
        internal bool MissionWake;
        internal int PulseAt;
        internal string Clip;
        /// <summary>
        /// −1 means no previous animation sample.
        /// </summary>
        internal float Phase = -1f;
    }

    /// <summary>
    /// A looped splash handle and the game time at which UpdateSurfWaterEffects stops it.
    /// </summary>
    private sealed class WaterShot
    {
        internal int Handle;
        internal int Until;
    }

    /// <summary>
    /// One 16-bit PCM WAV clip played on the sound device through winmm's waveOut, in blocks of
    /// 50 ms written about 150 ms ahead of the clip's own clock (game time, stopped while paused),
    /// each block scaled by the latest left and right gains. Without a device the clip still keeps
    /// time and reports its level.
    /// </summary>
    private sealed class SpatialVoice : IDisposable
    {
        /// <summary>
        /// −1 lets winmm pick the default output device. 1 is the header flag the device sets once
        /// a block has finished.
        /// </summary>
        private const int WaveMapper = -1, HeaderDone = 1;
        /// <summary>
        /// Size of the WAVEHDR placed at the start of each block, with the PCM data right after it.
        /// </summary>
        private static readonly int HeaderSize = IntPtr.Size == 8 ? 48 : 32;
        private readonly short[] samples;
        private readonly int channels, rate;
        /// <summary>
        /// Each block must stay allocated until the device marks it done. Release frees it after
        /// that.
        /// </summary>
        private readonly List<IntPtr> blocks = new List<IntPtr>();
        private IntPtr device;
        /// <summary>
        /// written counts frames already queued, and playedMs is the clip clock measured in game
        /// time.
        /// </summary>
        private int written, playedMs, lastTime = Game.GameTime;
        private float left, right;
        private bool paused;

        /// <summary>
        /// Copies and disposes the stream, takes DurationMs from WavDurationMs, and scans RIFF
        /// chunks from offset 12 for fmt and data. It accepts only 16-bit samples, then opens
        /// stereo 16-bit output at the clip's rate. An open failure or a missing winmm leaves
        /// device zero, and the voice then only keeps time.
        /// </summary>
        internal SpatialVoice(Stream wav)
        {
            byte[] data;
            using (MemoryStream copy = new MemoryStream()) { wav.CopyTo(copy); data = copy.ToArray(); }
            wav.Dispose();
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data))) DurationMs = WavDurationMs(reader);
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                // WavDurationMs has already checked the chunk layout; this reads the format and samples.
                reader.BaseStream.Position = 12;
                short bits = 16;
                while (samples == null)
                {
                    string id = new string(reader.ReadChars(4)); int size = reader.ReadInt32();
                    // Chunks are padded to even sizes, so a 17-byte chunk is skipped as 18.
                    long next = reader.BaseStream.Position + size + (size & 1);
                    // Reads, in order, format tag, channels, rate, byte rate, block align and
                    // bits, keeping channels, rate and bits.
                    if (id == "fmt ") { reader.ReadUInt16(); channels = reader.ReadUInt16(); rate = reader.ReadInt32(); reader.ReadUInt32(); reader.ReadUInt16(); bits = reader.ReadInt16(); }
                    if (id == "data")
                    {
                        if (bits != 16) throw new InvalidDataException();
                        samples = new short[size / 2];
                        for (int i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16();
                    }
                    reader.BaseStream.Position = next;
                }
            }
            try
            {
                // Output is always stereo, and Pump maps mono clips onto both sides.
                WaveFormat format = new WaveFormat { Tag = 1, Channels = 2, Rate = rate, BytesPerSecond = rate * 4, BlockAlign = 4, Bits = 16 };
                if (waveOutOpen(out device, WaveMapper, ref format, IntPtr.Zero, IntPtr.Zero, 0) != 0) device = IntPtr.Zero;
            }
            catch (DllNotFoundException) { device = IntPtr.Zero; }
            catch (EntryPointNotFoundException) { device = IntPtr.Zero; }
        }

        internal int DurationMs { get; private set; }

        /// <summary>The loudness (RMS, 0 to 1) of the 40 ms of the clip around ms.</summary>
        internal float Level(int ms)
        {
            // The window is rate/50 frames each side, 20 ms, read from the first channel only. At
            // 44100 Hz that is 1764 frames. Positions past the clip give 0.
            int frames = samples.Length / channels, centre = (int)((long)ms * rate / 1000), half = rate / 50;
            double sum = 0; int count = 0;
            for (int frame = Math.Max(0, centre - half); frame < Math.Min(frames, centre + half); frame++, count++)
            {
                double value = samples[frame * channels] / 32768.0;
                sum += value * value;
            }
            return count == 0 ? 0f : (float)Math.Sqrt(sum / count);
        }

        internal void SetGain(float leftGain, float rightGain)
        {
            // Gains are clamped to 0..1 and then pumped. Blocks already queued, up to about 150
            // ms, keep the old gains.
            left = Math.Max(0f, Math.Min(1f, leftGain)); right = Math.Max(0f, Math.Min(1f, rightGain));
            Pump();
        }

        internal void SetPaused(bool pause)
        {
            // Advance runs first, so time up to now is counted under the old pause state.
            if (pause == paused) return;
            Advance();
            paused = pause;
            if (device != IntPtr.Zero) { if (pause) waveOutPause(device); else waveOutRestart(device); }
        }

        private void Pump()
        {
            Advance();
            if (device == IntPtr.Zero || paused) return;
            int frames = samples.Length / channels;
            // For example, at 44100 Hz and playedMs 1000, ahead is 1150 × 44.1 = 50715 frames,
            // capped at the clip length. Each block adds at most rate/20 frames, which is 50 ms.
            int ahead = (int)Math.Min(frames, (playedMs + 150L) * rate / 1000);
            while (written < ahead)
            {
                int count = Math.Min(ahead - written, Math.Max(1, rate / 20));
                IntPtr block = Marshal.AllocHGlobal(HeaderSize + count * 4);
                for (int i = 0; i < HeaderSize; i++) Marshal.WriteByte(block, i, 0);
                for (int i = 0; i < count; i++)
                {
                    int frame = (written + i) * channels;
                    // The left side takes the first channel and the right side the last, so mono
                    // gives the same sample on both.
                    Marshal.WriteInt16(block, HeaderSize + i * 4, (short)(samples[frame] * left));
                    Marshal.WriteInt16(block, HeaderSize + i * 4 + 2, (short)(samples[frame + channels - 1] * right));
                }
                // WAVEHDR: lpData, dwBufferLength, ... dwFlags at byte 24 on 64-bit.
                Marshal.WriteIntPtr(block, 0, block + HeaderSize);
                // The length field follows the data pointer, at offset IntPtr.Size.
                Marshal.WriteInt32(block, IntPtr.Size, count * 4);
                waveOutPrepareHeader(device, block, HeaderSize);
                waveOutWrite(device, block, HeaderSize);
                blocks.Add(block);
                written += count;
            }
            for (int i = blocks.Count - 1; i >= 0; i--)
                if ((Marshal.ReadInt32(blocks[i], IntPtr.Size * 2 + 8) & HeaderDone) != 0) Release(i);
        }

        private void Advance()
        {
            // The clock advances only while unpaused, and a negative game-time step is clamped to
            // 0.
            if (!paused) playedMs += Math.Max(0, Game.GameTime - lastTime);
            lastTime = Game.GameTime;
        }

        private void Release(int index)
        {
            waveOutUnprepareHeader(device, blocks[index], HeaderSize);
            Marshal.FreeHGlobal(blocks[index]);
            blocks.RemoveAt(index);
        }

        /// <summary>
        /// waveOutReset returns every queued block, so each one can then be unprepared and freed
        /// before the device closes.
        /// </summary>
        public void Dispose()
        {
            if (device == IntPtr.Zero) return;
            waveOutReset(device);
            for (int i = blocks.Count - 1; i >= 0; i--) Release(i);
            waveOutClose(device);
            device = IntPtr.Zero;
        }

        /// <summary>
        /// Pack 2 gives the WAVEFORMATEX layout, and Extra stays 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct WaveFormat { internal short Tag, Channels; internal int Rate, BytesPerSecond; internal short BlockAlign, Bits, Extra; }

        [DllImport("winmm.dll")] private static extern int waveOutOpen(out IntPtr device, int id, ref WaveFormat format, IntPtr callback, IntPtr instance, int flags);
        [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr device, IntPtr header, int size);
        [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr device, IntPtr header, int size);
        [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr device, IntPtr header, int size);
        [DllImport("winmm.dll")] private static extern int waveOutPause(IntPtr device);
        [DllImport("winmm.dll")] private static extern int waveOutRestart(IntPtr device);
        [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr device);
        [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr device);
    }

    private enum NpcSurfState
    {
        Wait,
        Takeoff,
        Pop,
        Ride,
        Recover,
        Return,
        Arrive,
        BeachPause,
        EnterWater,
        PaddleOut,
        HeadIn,
        ExitWater,
        Leave
    }

    private enum ReturnStage
    {
        WalkingToTruck,
        EnteringTruck,
        Driving,
        OnFoot,
        Grounded
    }

    /// <summary>
    /// DuckDive and TurtleRoll trigger the dive sound, while Paddle, Sit, Catch, PopUp and Ride
    /// draw board water effects.
    /// </summary>
    private enum SurfMode
    {
        None,
        Paddle,
        DuckDive,
        TurtleRoll,
        Climb,
        Sit,
        Catch,
        PopUp,
        Ride
    }
}
