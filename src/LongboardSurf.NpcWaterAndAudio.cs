/*
 * Runs the NPC surfers, places each rider on its board, and drives three sounds: the ocean
 * ambience, paddle strokes and the rental courier's speech. StepNpcSurfer moves one surfer each
 * tick through a state machine. Surfers wait in a shared queue, take off, pop up, ride, then
 * recover or return, and paddle in or out. Each step probes the water around the surfer and yields
 * to the player and to other riders. NpcPose then attaches the ped to its board. The audio updates
 * are polled each frame, keep their voices and timers in fields, and dispose everything when an
 * exception is thrown or the player is no longer living.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System.Media;


public sealed partial class LongboardSurf : Script
{
    /// <summary>
    /// Clears Clip and AnimAt so NpcPose restarts the animation for the new state. Wait stamps
    /// WaitAt, which sets the surfer's place in the takeoff queue. Return picks a random Side of -1
    /// or 1. Recover sets RecoverMs to between 3000 and 5999 ms.
    /// </summary>
    private void NpcSetState(NpcSurfer n, NpcSurfState state, int now)
    {
        n.State = state;
        n.StateAt = now;
        n.AnimAt = 0;
        n.Clip = null;
        if (state == NpcSurfState.Wait) { n.WaitAt = now; n.Speed = 0f; n.Heading = npcShore; }
        if (state == NpcSurfState.Return) { n.ReturnLeg = 0; n.Side = npcRandom.Next(2)==0 ? -1 : 1; }
        if (state == NpcSurfState.Recover) { n.Speed = 0f; n.RecoverMs = 3000 + npcRandom.Next(3000); }
    }
    /// <summary>
    /// True when the player has right of way. That is the case within 65 m while the player is
    /// catching, popping up or riding, or while ChopOwnsBoardMotion holds. It is also the case
    /// within 22 m while the player paddles on a heading within 85 degrees of the shore heading.
    /// </summary>
    private bool NpcPriority(NpcSurfer n, Ped player)
    {
        if ((surfMode == SurfMode.Catch || surfMode == SurfMode.PopUp || surfMode == SurfMode.Ride)
            && player.Position.DistanceTo(n.Position) < 65f) return true;
        if (ChopOwnsBoardMotion && player.Position.DistanceTo(n.Position) < 65f) return true;
        if (surfMode == SurfMode.Paddle && player.Position.DistanceTo(n.Position) < 22f &&
            Math.Abs(AngleDifference(surfHeading, npcShore)) < 85f) return true;
        return false;
    }
    /// <summary>
    /// Reports a conflict at a candidate position if any of these hold: within 7 m of the player;
    /// inside the player's look-ahead corridor while the player is on a wave; within 8 m of another
    /// surfer; or inside a riding surfer's corridor. Look-ahead vectors use a minimum speed of 2,
    /// so a stopped rider still has a corridor.
    /// </summary>
    private bool NpcLaneBusy(NpcSurfer n, Vector3 position, Ped player)
    {
        var fromPlayer = player.Position - position;
        if (fromPlayer.Length() < 7f) return true;
        var ahead = SurfForward(surfHeading) * Math.Max(2f, surfSpeed);
        if ((surfMode == SurfMode.Ride || surfMode == SurfMode.PopUp || surfMode == SurfMode.Catch) &&
            NpcSurfRules.Corridor(-fromPlayer.X, -fromPlayer.Y, ahead.X, ahead.Y, 3f, 8f)) return true;
        foreach (NpcSurfer other in npcSurfers)
        {
            if (other == n) continue;
            // The variable is reused to hold the offset of the tested position from the other
            // surfer.
            fromPlayer = position - other.Position;
            if (fromPlayer.Length() < 8f) return true;
            ahead = SurfForward(other.Heading) * Math.Max(2f, other.Speed);
            if (NpcRiding(other) && NpcSurfRules.Corridor(fromPlayer.X, fromPlayer.Y, ahead.X, ahead.Y, 3f, 9f)) return true;
        }
        return false;
    }
    /// <summary>
    /// Order matters: arrival and leave checks, then the time step and water probes, state
    /// transitions, desired heading, turning, speed, movement with collision and depth checks,
    /// board placement and finally the pose.
    /// </summary>
    private void StepNpcSurfer(NpcSurfer n, Ped player, int now)
    {
        // A surfer heading in hands over to NpcStartLand once within 1.2 m of its Entry point.
        if (n.State == NpcSurfState.HeadIn && n.Position.DistanceTo(n.Entry) < 1.2f)
        {
            NpcStartLand(n, NpcSurfState.ExitWater, now);
            return;
        }
        // The leave timer never interrupts HeadIn or PaddleOut. ShouldLeave is told whether the
        // surfer is riding or recovering.
        if (n.State != NpcSurfState.HeadIn && n.State != NpcSurfState.PaddleOut &&
            NpcSurfTiming.ShouldLeave(now, n.LeaveAt, NpcRiding(n) || n.State == NpcSurfState.Recover)) NpcSetState(n, NpcSurfState.HeadIn, now);
        // The time step is clamped to 0..0.05 s, so a 200 ms gap is stepped as 50 ms.
        float dt = Math.Min(0.05f, Math.Max(0f, (now - n.LastStep) / 1000f)); n.LastStep = now;
        float water;
        // With no water below, the surfer switches to Return and skips the rest of this step.
        if (!WaterAt(n.Position, out water)) { NpcSetState(n, NpcSurfState.Return, now); return; }
        float shoreWater, seaWater;
        var shoreward = SurfForward(npcShore);
        // The non-short-circuit & runs both probes, so shoreWater and seaWater are always assigned
        // before later use. The probes sit 2 m either side along the shore heading, 4 m apart in total.
        bool surfaceKnown = WaterAt(n.Position + shoreward * 2, out shoreWater) & WaterAt(n.Position - shoreward * 2, out seaWater);
        // WaveAt is refreshed on every step a wave supports the surfer. Takeoff and Ride measure
        // how stale the wave is from this stamp.
        bool waveSupported = surfaceKnown && SurfSupport.Active(seaWater, water, shoreWater, 0f, n.Spec.Style == SurfStyle.Longboard, false);
        if (waveSupported) n.WaveAt = now;
        // Center-minus-shore is wave height, not pitch. Convert the actual height
        // difference across the two-metre probe into local water angle.
        float surfaceSlope = surfaceKnown ? (float)(Math.Atan2(shoreWater - seaWater, 4.0) * 180.0 / Math.PI) : 0f;
        // firstInQueue stays true only if no other waiting surfer has an earlier WaitAt, so the
        // longest waiter goes first. Equal times both count as first.
        bool waveBusy = false; bool firstInQueue = true;
        foreach (NpcSurfer item in npcSurfers)
            if (item != n)
            {
                if (NpcRiding(item)) waveBusy = true;
                if (item.State == NpcSurfState.Wait && item.WaitAt < n.WaitAt) firstInQueue = false;
            }
        if (n.State == NpcSurfState.Wait)
        {
            // After 45 s of waiting, WaitAt is reset to now. That sends the surfer to the back of
            // the queue and restarts the wait time passed to MayTakeoff.
            if (now - n.WaitAt > 45000) n.WaitAt = now;
            // npcWaveAfter is shared by all surfers, so it spaces takeoffs across the whole group.
            if (now >= npcWaveAfter && NpcSurfRules.MayTakeoff(waveSupported && NpcCatchSize(n), NpcPriority(n, player), waveBusy || NpcLaneBusy(n, n.Position, player), firstInQueue, now - n.WaitAt))
            {
                // Skill 0 lets 35% of allowed waves go and other skills 12%. Passing restarts this
                // surfer's wait and holds everyone back for 3.5 s. Committing angles the heading
                // by Side, for example skill 1 with Side -1 gives the shore heading minus 20
                // degrees, and blocks the next wave for 8 s.
                if (npcRandom.NextDouble() < (n.Skill == 0 ? 0.35 : 0.12)) { n.WaitAt = now; npcWaveAfter = now + 3500; }
                else { n.WaveAt = now; n.Heading = npcShore + n.Side * (8 + 12 * n.Skill); NpcSetState(n, NpcSurfState.Takeoff, now); npcWaveAfter = now + 8000; }
            }
        }
        else if (n.State == NpcSurfState.Takeoff)
        {
            // Takeoff falls back to Wait on a conflict. After 1.2 s it pops up only if the wave
            // supported the surfer within the last second.
            if (NpcPriority(n, player) || NpcLaneBusy(n, n.Position, player)) NpcSetState(n, NpcSurfState.Wait, now);
            else if (now - n.StateAt > 1200)
            {
                if (now - n.WaveAt > 1000) NpcSetState(n, NpcSurfState.Wait, now);
                else NpcSetState(n, NpcSurfState.Pop, now);
            }
        }
        else if (n.State == NpcSurfState.Pop)
        {
            // The pop-up lasts PopMs(skill). The first carve change comes 1.5 s into the ride.
            if (now - n.StateAt >= NpcSurfRules.PopMs(n.Skill)) { n.TurnAt = now + 1500; NpcSetState(n, NpcSurfState.Ride, now); }
        }
        else if (n.State == NpcSurfState.Ride)
        {
            // The carve is rerolled every 1.8 to 3.8 s, within ±6 degrees at skill 0, ±20 at skill
            // 1 and ±38 at any other skill.
            if (now >= n.TurnAt) { n.Carve = (float)(npcRandom.NextDouble() * 2 - 1) * (n.Skill == 0 ? 6 : n.Skill == 1 ? 20 : 38); n.TurnAt = now + 1800 + npcRandom.Next(2000); }
            // A ride ends when the water is shallower than 1.15 m, the wave has been lost for
            // longer than WaveGrace, or the ride has run 18 s. After 2.5 s a wipeout can also
            // happen, with a chance scaled by dt so the rate per second stays the same.
            if (!DeepEnough(n.Position, water, 1.15f) || now - n.WaveAt > NpcSurfRules.WaveGrace(n.Skill) || now - n.StateAt > 18000) NpcSetState(n, NpcSurfState.Return, now);
            else if (now - n.StateAt > 2500 && npcRandom.NextDouble() < dt * (n.Skill==0 ? 0.05 : n.Skill==1 ? 0.012 : 0.003)) NpcSetState(n, NpcSurfState.Recover, now);
        }
        else if (n.State == NpcSurfState.Recover && now - n.StateAt > n.RecoverMs) NpcSetState(n, NpcSurfState.Return, now);
        // Wait and Recover keep facing the shore heading.
        float desired = npcShore;
        if (n.State==NpcSurfState.HeadIn || n.State==NpcSurfState.PaddleOut)
        {
            var goal = (n.State==NpcSurfState.HeadIn ? n.Entry : n.Home) - n.Position;
            // Turns the goal vector into a heading in degrees, with 0 along +Y and 90 along -X.
            desired = (float)(Math.Atan2(-goal.X, goal.Y)*180.0/Math.PI);
            // Paddling out ends within 3 m of Home.
            if (n.State==NpcSurfState.PaddleOut && goal.Length()<3f) { NpcSetState(n,NpcSurfState.Wait,now); desired=npcShore; }
        }
        else if (n.State == NpcSurfState.Ride) desired = npcShore + n.Side * (n.Skill==0 ? 10f : 30f) + n.Carve;
        else if (n.State == NpcSurfState.Takeoff || n.State == NpcSurfState.Pop) desired = npcShore + n.Side * (8f + 12f * n.Skill);
        else if (n.State == NpcSurfState.Return) {
            // The return has two legs. The first goes to a point 20 m to one Side across the shore
            // heading, the second goes Home. While AvoidUntil is pending, the Detour point
            // replaces both.
            var goalPoint = n.Home + SurfForward(npcShore + 90f) * n.Side * 20f;
            if (n.ReturnLeg == 0 && n.Position.DistanceTo(goalPoint) < 5f) n.ReturnLeg = 1; if (n.ReturnLeg == 1) goalPoint = n.Home; if (now<n.AvoidUntil) goalPoint = n.Detour;
            var goal = goalPoint - n.Position; desired = (float)(Math.Atan2(-goal.X,goal.Y)*180.0/Math.PI);
            // The surfer only settles into Wait on the second leg, with no detour active.
            if (n.ReturnLeg == 1 && now >= n.AvoidUntil && goal.Length()<3f) { NpcSetState(n,NpcSurfState.Wait,now); desired=npcShore; }
        }
        // The heading turns toward the desired value by at most Turn(skill)*dt degrees per step.
        // For example, a turn rate of 90 with dt 0.05 gives 4.5 degrees.
        float delta = AngleDifference(desired,n.Heading), turn = NpcSurfRules.Turn(n.Skill);
        n.Heading += Math.Max(-turn*dt,Math.Min(turn*dt,delta));
        // Target speed is 0 for Wait and Recover and the paddle speed for the paddling states.
        // Takeoff and Pop use 2.5 plus 0.3 per skill level. Ride ignores this value and uses the
        // dynamics below.
        float targetSpeed = (n.State == NpcSurfState.Wait || n.State == NpcSurfState.Recover) ? 0f : (n.State == NpcSurfState.Return || n.State == NpcSurfState.HeadIn || n.State == NpcSurfState.PaddleOut) ? NpcSurfRules.Paddle(n.Skill) : (2.5f + n.Skill*0.3f);
        if (n.State == NpcSurfState.Ride)
        {
            // Riding speed comes from the surface slope, the carve and the turn still needed.
            // Other states ease toward the target at dt*2, capped at 1.
            n.Speed = SurfDynamics.Step(n.Speed, dt, surfaceSlope, n.Carve*0.30f, Math.Abs(delta), n.Spec.Speed, waveSupported ? 1 : 0,
                0f, BoardHandling.TurnLoss(n.Spec), 2.8f, BoardHandling.WaveDrag(n.Spec));
        }
        else n.Speed += (targetSpeed-n.Speed)*Math.Min(1,dt*2);
        var next = n.Position + SurfForward(n.Heading)*n.Speed*dt;
        // A blocked move stops the surfer in place and sends a rider to Return. A returning surfer
        // gets a detour point 12 m to its Side for 7 s, and a new detour is set only after the
        // previous window has ended.
        if (NpcLaneBusy(n,next,player)) { n.Speed=0f; next=n.Position; if (NpcRiding(n)) NpcSetState(n,NpcSurfState.Return,now); if (n.State==NpcSurfState.Return && now>=n.AvoidUntil) { n.Detour=n.Position+SurfForward(n.Heading+90*n.Side)*12f; n.AvoidUntil=now+7000; } }
        float w;
        // Paddling states need 0.45 m of depth and the others 0.9 m. The board is kept 3.5
        // cm above the water.
        if (WaterAt(next,out w) && DeepEnough(next,w,n.State==NpcSurfState.HeadIn||n.State==NpcSurfState.PaddleOut?0.45f:0.9f)) { n.Position=next; n.Position.Z=w+0.035f; }
        else { n.Speed=0; if (n.State!=NpcSurfState.Return && n.State!=NpcSurfState.HeadIn && n.State!=NpcSurfState.PaddleOut) NpcSetState(n,NpcSurfState.Return,now); }
        // Pitch eases toward the surface slope clamped to ±18 degrees, at rate dt*5.
        n.Pitch += (Math.Max(-18,Math.Min(18,surfaceSlope))-n.Pitch)*Math.Min(1,dt*5);
        // While riding, the board rolls opposite the carve by a quarter of its angle.
        n.Board.Position=n.Position; n.Board.Rotation=new Vector3(n.Pitch,n.State==NpcSurfState.Ride?-n.Carve*0.25f:0,n.Heading);
        NpcPose(n,now);
    }
    /// <summary>
    /// Picks the clip from the state and the ride carve direction (beyond ±10 degrees). It
    /// reattaches the ped to the board each call, with an offset that puts the chosen bone point at
    /// a fixed height above the board origin.
    /// </summary>
    private void NpcPose(NpcSurfer n, int now)
    {
        string clip = n.State==NpcSurfState.Wait ? "surf_sit" : n.State==NpcSurfState.Pop ? "surf_popup" : n.State==NpcSurfState.Recover ? "surf_wipeout_left" : n.State==NpcSurfState.Ride ? SurfAnimations.Ride(n.Spec.Style,n.Carve>10?1:n.Carve<-10?-1:0) : "surf_paddle";
        // The clip is replayed when it changed, or at a throttled check when the ped is no longer
        // playing it. Pop and Recover use flag 2 and other states 1, each combined with 8.
        if (clip!=n.Clip || (now>=n.AnimAt && !Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM,n.Ped.Handle,SurfDict,clip,3)))
        { n.Clip=clip; Function.Call(Hash.TASK_PLAY_ANIM,n.Ped.Handle,SurfDict,clip,4f,-4f,-1,(n.State==NpcSurfState.Pop || n.State==NpcSurfState.Recover?2:1)|8,1f,true,true,false); }
        // AnimAt limits the playing check to once every 700 ms.
        if (now>=n.AnimAt) n.AnimAt=now+700;
        Vector3 offset=Vector3.Zero;
        if (n.State!=NpcSurfState.Pop && n.State!=NpcSurfState.Recover)
        {
            // Ride uses the midpoint of two bones and other states one bone. The point is taken
            // into the ped's local frame and cancelled out, leaving a height of 0.11 for Ride,
            // 0.17 for Wait and 0.10 otherwise. Local readings of 2.5 m or more are ignored and
            // the offset stays zero.
            int bone=n.State==NpcSurfState.Ride ? 14201 : 11816; Vector3 want=Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS,n.Ped.Handle,bone,0f,0f,0f);
            if (n.State==NpcSurfState.Ride) want=(want+Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS,n.Ped.Handle,52301,0f,0f,0f))*0.5f;
            Vector3 local=Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS,n.Ped.Handle,want.X,want.Y,want.Z);
            if (local.Length()<2.5f) offset=new Vector3(0,0,n.State==NpcSurfState.Ride ? 0.11f : n.State==NpcSurfState.Wait ? 0.17f : 0.10f)-local;
        }
        // Every state is lifted 4 cm. Pop also adds PopupLift for its progress from 0 to 1.
        offset.Z+=0.04f; if (n.State==NpcSurfState.Pop) offset.Z+=SurfPosePlacement.PopupLift(Math.Min(1,(now-n.StateAt)/(float)NpcSurfRules.PopMs(n.Skill)));
        Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY,n.Ped.Handle,n.Board.Handle,-1,offset.X,offset.Y,offset.Z,0f,0f,0f,false,false,false,true,2,true);
        // During Pop the animation is frozen and scrubbed to the progress, so the pop-up follows
        // PopMs rather than the clip's own length.
        if (n.State==NpcSurfState.Pop)
        {
            Function.Call(Hash.SET_ENTITY_ANIM_SPEED,n.Ped.Handle,SurfDict,clip,0f);
            Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME,n.Ped.Handle,SurfDict,clip,Math.Min(1,(now-n.StateAt)/(float)NpcSurfRules.PopMs(n.Skill)));
        }
    }
    /// <summary>
    /// Accepts water whose surface height is within 5 of zero where either no ground is found or
    /// the ground is more than 15 cm below the surface.
    /// </summary>
    private static bool OceanSurface(Vector3 p, out float water)
    {
        if (!WaterAt(p,out water) || Math.Abs(water)>5f) return false;
        float ground; return !NpcGround(p,out ground) || ground < water - 0.15f;
    }
    /// <summary>
    /// Also resets the gains, the probe timers and the underwater mix, so the next audible frame
    /// starts fresh.
    /// </summary>
    private void DisposeOceanAmbience()
    {
        if (oceanWash != null) oceanWash.Dispose(); if (oceanWashNext != null) oceanWashNext.Dispose();
        oceanWash=oceanWashNext=null; oceanGain=oceanTarget=oceanWaveHold=0f; oceanProbeAt=oceanLastAt=0; underwaterMix=1f;
    }
    /// <summary>
    /// Uses the player's own spot first. Otherwise it searches rings of 20 to 150 m at 12 bearings
    /// 30 degrees apart and takes the first hit within 30 m vertically, so the distance is the ring
    /// radius.
    /// </summary>
    private void ProbeOcean(Ped player, int now)
    {
        float waterDistance = 151f;
        Vector3 ocean = player.Position; float water;
        if (OceanSurface(player.Position,out water)) { waterDistance=0f; ocean.Z=water; }
        else
        {
            foreach (float radius in new[]{20f,45f,80f,120f,150f})
            {
                for (int angle=0; angle<12; angle++)
                {
                    Vector3 probe=player.Position + SurfForward(angle*30)*radius;
                    if (OceanSurface(probe,out water) && Math.Abs(player.Position.Z-water)<30f)
                    { waterDistance=radius; ocean=probe; ocean.Z=water; break; }
                }
                if (waterDistance<151f) break;
            }
        }
        // With no ocean found, the target is silenced and the wave memory cleared.
        if (waterDistance>150f || Math.Abs(player.Position.Z-ocean.Z)>30f) { oceanTarget=0f; oceanWaveHold=0f; return; }
        float low=ocean.Z, high=ocean.Z;
        // Eight points 45 degrees apart at 16 m measure how far the surface height spreads.
        for (int i = 0; i < 8; i++)
        {
            if (OceanSurface(ocean + SurfForward(i*45) * 16f, out water)) { low=Math.Min(low,water); high=Math.Max(high,water); }
        }
        // The remembered spread decays by 9% per probe, once every 1.5 s, unless a larger spread
        // replaces it.
        oceanWaveHold=Math.Max(high-low,oceanWaveHold*0.91f);
        // Maps a spread of 0.10..0.65 m onto 0..1, so 0.375 m gives 0.5.
        float waviness=Math.Max(0,Math.Min(1,(oceanWaveHold-0.10f)/0.55f));
        float seaProximity=Math.Max(0,1-waterDistance/150f);
        float shoreDepth=0f;
        bool inSea=waterDistance==0f;
        if (inSea)
        {
            float playerGround;
            shoreDepth = NpcGround(player.Position,out playerGround) ? Math.Max(0f, ocean.Z - playerGround) : 8f;
        }
        // In the sea, depths of 0.4..5 m map to 0..1. When no ground is found the depth counts as
        // 8, which gives full weight.
        float shoreProximity=Math.Max(0,Math.Min(1,(shoreDepth-0.4f)/4.6f));
        // In the sea, volume runs from 0.07 to 0.30 times waviness. On land it falls off with the
        // square of proximity: at 75 m, 0.045*0.25 ≈ 0.011 times waviness.
        oceanTarget=waviness*(inSea ? 0.07f+0.23f*shoreProximity : 0.045f*seaProximity*seaProximity);
    }
    /// <summary>
    /// Called every frame. It probes every 1.5 s, eases the gain, and crossfades copies of the same
    /// wash clip to keep it looping.
    /// </summary>
    private void UpdateOceanAmbience()
    {
        try
        {
            int now=Game.GameTime; Ped player=Game.Player.Character;
            if (!IsLiving(player)) { DisposeOceanAmbience(); return; }
            // The first frame uses 0 s. Later frames are capped at 0.1 s, so the gain eases at
            // 0.65 per second.
            float seconds=oceanLastAt==0?0f:Math.Min(0.1f,Math.Max(0f,(now-oceanLastAt)/1000f)); oceanLastAt=now;
            if (!Game.IsPaused && now>=oceanProbeAt) { ProbeOcean(player,now); oceanProbeAt=now+1500; }
            oceanGain+=(oceanTarget-oceanGain)*Math.Min(1f,seconds*0.65f);
            // Once the ambience has faded out fully, the voices are released. A new clip starts
            // the next time it becomes audible.
            if (oceanGain<0.001f && oceanTarget==0f)
            {
                if (oceanWash!=null) oceanWash.Dispose(); if (oceanWashNext!=null) oceanWashNext.Dispose(); oceanWash=oceanWashNext=null; return;
            }
            if (oceanWash==null) { oceanWash=SurfSound("ride_wash"); oceanAt=now; }
            if (oceanWash==null) return; int age=now-oceanAt;
            // A second copy starts 600 ms before the first ends. The cos/sin gains give an
            // equal-power crossfade over those 600 ms, and the second copy is promoted when the
            // first finishes.
            if (age>=oceanWash.DurationMs-600 && oceanWashNext==null) { oceanWashNext=SurfSound("ride_wash"); oceanNextAt=now; }
            float fade=oceanWashNext==null ? 0f : Math.Min(1f,(now-oceanNextAt)/600f);
            bool underwater = surfMode==SurfMode.DuckDive || surfMode==SurfMode.TurtleRoll || Function.Call<bool>(Hash.IS_PED_SWIMMING_UNDER_WATER,player.Handle);
            // Underwater, the mix eases toward 0.08 at 8 per second, and back to 1 at the surface.
            underwaterMix += ((underwater ? 0.08f : 1f) - underwaterMix) * Math.Min(1f, seconds * 8f);
            float first=oceanGain*underwaterMix*(float)Math.Cos(fade*Math.PI*0.5),second=oceanGain*underwaterMix*(float)Math.Sin(fade*Math.PI*0.5);
            oceanWash.SetPaused(Game.IsPaused); oceanWash.SetGain(first,first);
            if (oceanWashNext!=null) { oceanWashNext.SetPaused(Game.IsPaused); oceanWashNext.SetGain(second,second); }
            if (age>=oceanWash.DurationMs) { oceanWash.Dispose(); oceanWash=oceanWashNext; oceanAt=oceanNextAt; oceanWashNext=null; }
        }
        catch (Exception) { DisposeOceanAmbience(); }
    }
    /// <summary>
    /// Detects the phase passing a stroke point between two samples, allowing for wraparound. For
    /// example, 0.9 to 0.3 with a stroke at 0.2 counts, because after &gt;= 0.2.
    /// </summary>
    private static bool CrossedStroke(float before,float after,float stroke)
    { return after>=before ? before<stroke && after>=stroke : before<stroke || after>=stroke; }
    /// <summary>
    /// Plays a stroke sound when the paddle animation phase crosses 0.2 or 0.7, the W key is held
    /// and the chosen hand bone is over water. Sounds are at least 180 ms apart.
    /// </summary>
    private void UpdatePaddleAudio()
    {
        try
        {
            if (Game.IsPaused) { if (strokeVoice!=null) strokeVoice.SetPaused(true); return; }
            // Any unmet condition resets the stored phase, so the first sample after resuming
            // cannot trigger a stroke.
            if (surfMode!=SurfMode.Paddle || !IsLiving(surfPed) || !Game.IsKeyPressed(Keys.W) || string.IsNullOrEmpty(surfClip) || !Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM,surfPed.Handle,SurfDict,surfClip,3))
            { previousStrokePhase=-1f; strokeClip=null; StopPaddleSound(); return; }
            // A different clip restarts phase tracking, because its timeline is unrelated.
            if (strokeClip!=surfClip) { previousStrokePhase=-1f; strokeClip=surfClip; }
            float phase=Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME,surfPed.Handle,SurfDict,surfClip);
            bool leftStroke=previousStrokePhase>=0 && CrossedStroke(previousStrokePhase,phase,0.2f);
            bool rightStroke=previousStrokePhase>=0 && CrossedStroke(previousStrokePhase,phase,0.7f);
            previousStrokePhase=phase;
            if ((leftStroke || rightStroke) && Game.GameTime>=nextStrokeSound)
            {
                float handWater;
                Vector3 hand=Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS,surfPed.Handle,leftStroke ? 18905 : 57005,0f,0f,0f);
                // A new stroke cuts off the previous stroke sound.
                if (WaterAt(hand,out handWater)) { StopPaddleSound(); strokeVoice=SurfSound("paddle_stroke"); strokeStarted=Game.GameTime; nextStrokeSound=Game.GameTime+180; }
            }
            if (strokeVoice!=null)
            {
                // The voice is released once its duration has elapsed.
                if (Game.GameTime-strokeStarted>=strokeVoice.DurationMs) { StopPaddleSound(); return; }
                strokeVoice.SetPaused(false); strokeVoice.SetGain(0.34f,0.34f);
            }
        }
        catch (Exception) { DisposePaddleAudio(); }
    }
    private void StopPaddleSound() { if (strokeVoice!=null) strokeVoice.Dispose(); strokeVoice=null; }
    private void DisposePaddleAudio() { StopPaddleSound(); previousStrokePhase=-1f; strokeClip=null; nextStrokeSound=0; }
    /// <summary>
    /// Speech that arrives while a line is playing goes into a single queue slot, so a later
    /// request replaces an earlier queued one. The line is loaded from an embedded WAV named after
    /// it, and the face dictionaries are requested for lip movement. The subtitle is chosen by
    /// name, with a fallback text for any other name.
    /// </summary>
    private void RentalSpeech(string name, Ped speaker = null)
    {
        Ped actor = speaker != null ? speaker : courier;
        if (Game.GameTime < rentalVoiceUntil) { queuedRentalVoice = name; queuedVoiceActor = actor; return; }
        try
        {
            StopVoice(); voiceActor = actor;
            Stream voice=typeof(LongboardSurf).Assembly.GetManifestResourceStream("Surflie.Voice."+name+".wav");
            // A missing resource throws, and the catch stops the voice.
            if (voice == null) throw new FileNotFoundException(name);
            rentalVoice = new SpatialVoice(voice); voiceStarted = Game.GameTime;
            rentalVoiceUntil = voiceStarted + rentalVoice.DurationMs;
            Function.Call(Hash.REQUEST_ANIM_DICT,"mp_facial");
            Function.Call(Hash.REQUEST_ANIM_DICT,"facials@gen_male@variations@normal");
            UpdateVoiceSpatial();
            GTA.UI.Screen.ShowSubtitle(name=="collection_hello"?"Hey, man. Ready to call it?":name=="arrival"?"Your board’s here. Try surfing it before you turn it into evidence.":name=="collection"?"There’s my board. You survived—terrible news for the sharks.":"Board's yours. Try not to make the lifeguard learn your name today.",rentalVoice.DurationMs);
        }
        catch(Exception) { StopVoice(); }
    }
    /// <summary>
    /// Pans by projecting the camera-to-speaker direction onto the camera heading's axis, giving a
    /// side value in -1..1 that VoiceSpatial turns into channel gains. Gains are zero while the
    /// game is paused.
    /// </summary>
    private void UpdateVoiceSpatial()
    {
        if (rentalVoice == null) return;
        if (!IsLiving(voiceActor)) { StopVoice(); return; }
        Vector3 from=voiceActor.Position-GameplayCamera.Position;
        float distance=from.Length();
        float heading=GameplayCamera.Rotation.Z*(float)Math.PI/180f;
        float side=distance<0.001f ? 0f : (from.X*(float)Math.Cos(heading)+from.Y*(float)Math.Sin(heading))/distance;
        float left,right; VoiceSpatial.Gains(distance,side,out left,out right);
        rentalVoice.SetPaused(Game.IsPaused); rentalVoice.SetGain(Game.IsPaused?0f:left,Game.IsPaused?0f:right);
        // Every 100 ms the mouth follows the voice level, talking above 0.018. mouthTalking
        // changes only once the dictionary is loaded, so a check that fails is retried.
        if (Game.GameTime>=nextMouthCheck)
        {
            nextMouthCheck=Game.GameTime+100;
            bool talk=!Game.IsPaused && rentalVoice.Level(Game.GameTime-voiceStarted)>0.018f;
            if (talk!=mouthTalking)
            {
                string facialDict=talk?"mp_facial":"facials@gen_male@variations@normal";
                if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED,facialDict))
                {
                    Function.Call(Hash.PLAY_FACIAL_ANIM,voiceActor.Handle,talk?"mic_chatter":"mood_normal_1",facialDict);
                    mouthTalking=talk;
                }
            }
        }
    }
    /// <summary>
    /// Resets the face if it was talking and clears rentalVoiceUntil, so a queued line can start
    /// right away.
    /// </summary>
    private void StopVoice()
    {
        if (IsLiving(voiceActor) && mouthTalking) Function.Call(Hash.PLAY_FACIAL_ANIM,voiceActor.Handle,"mood_normal_1","facials@gen_male@variations@normal");
        mouthTalking=false; voiceActor=null;
        if (rentalVoice != null) { rentalVoice.Dispose(); rentalVoice=null; } rentalVoiceUntil=0;
    }
    /// <summary>
    /// Walks the RIFF chunks, each padded to an even size. A format code other than 1 is rejected.
    /// The result is the data size divided by the byte rate, rounded up: 88200 bytes at 44100 bytes
    /// per second gives 2000 ms. A data chunk met before fmt is skipped, and the method then throws
    /// at the end.
    /// </summary>
    private static int WavDurationMs(BinaryReader reader)
    {
        if (new string(reader.ReadChars(4))!="RIFF") throw new InvalidDataException();
        reader.ReadUInt32(); if (new string(reader.ReadChars(4))!="WAVE") throw new InvalidDataException();
        uint bytesPerSecond=0;
        while (reader.BaseStream.Position+8<=reader.BaseStream.Length)
        {
            string id=new string(reader.ReadChars(4)); uint size=reader.ReadUInt32();
            long next=reader.BaseStream.Position+size+(size&1);
            if (next>reader.BaseStream.Length) throw new InvalidDataException();
            if (id=="fmt " && size>=16)
            {
                if (reader.ReadUInt16()!=1) throw new InvalidDataException();
                reader.ReadUInt16(); reader.ReadUInt32(); bytesPerSecond=reader.ReadUInt32();
            }
            if (id=="data" && bytesPerSecond>0 && size>0) return (int)Math.Ceiling(size*1000.0/bytesPerSecond);
            reader.BaseStream.Position=next;
        }
        throw new InvalidDataException();
    }
    /// <summary>
    /// Called every frame. It ends the current line at its end time, otherwise updates the panning,
    /// then starts any queued line.
    /// </summary>
    private void UpdateRentalVoice()
    {
        if (!IsLiving(Game.Player.Character)) { DisposeRentalVoice(); return; }
        try
        {
            if (rentalVoice != null)
            {
                if (Game.GameTime>=rentalVoiceUntil) StopVoice();
                else UpdateVoiceSpatial();
            }
            if (queuedRentalVoice!=null && Game.GameTime>=rentalVoiceUntil)
            {
                string next=queuedRentalVoice; Ped nextActor=queuedVoiceActor;
                queuedRentalVoice=null; queuedVoiceActor=null; RentalSpeech(next,nextActor);
            }
        }
        catch (Exception) { DisposeRentalVoice(); }
    }
    /// <summary>
    /// Clears the queue first, so StopVoice cannot be followed by a queued line.
    /// </summary>
    private void DisposeRentalVoice()
    {
        queuedRentalVoice=null; queuedVoiceActor=null;
        StopVoice();
    }
}
