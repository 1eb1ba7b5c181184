/*
 * Moves a companion dog ped onto the nose of a loose longboard, keeps him posed and attached while
 * he rides, and puts him back on land or releases him. TryBoardChop brings him within two metres
 * of the seat and starts a jump, then UpdateChopBoarding moves him each tick until he lands, is
 * marked aboard, posed and attached. While he is aboard, AttachSurfChop calibrates the seat height
 * from finger bones and re-anchors him, and RecoverSurfChop limits how often he can be revived.
 * Shared flags and cached pose and attachment fields carry state between calls, and LandSurfChop
 * and ClearSurfChop reset them.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

public sealed partial class LongboardSurf : Script
{
    /// <summary>
    /// Allows at most one attempt per second and returns false when throttled or when
    /// ReviveSurfChop fails. Recoveries are counted in a 10 s window, so recoveries at 20000, 21000
    /// and 22000 ms give counts 1, 2 and 3, and the third lands him and holds off following for 10
    /// s.
    /// </summary>
    bool RecoverSurfChop(int now)
    {
        if(now<chopRecoveryNext)return false;
        // The next allowed time is set before the revive, so a failed revive also waits a second.
        chopRecoveryNext=now+1000;
        if(!ReviveSurfChop())return false;
        if(now-chopRecoveryWindow>10000){chopRecoveryWindow=now;chopRecoveryCount=0;}
        chopRecoveryCount++;
        if(chopRecoveryCount>2)
        {
            LandSurfChop();
            chopNextFollow=now+10000;
            BoardNotice(chopLandPending?"Chop needs a break. Head back to shore.":"Chop needs a break. He's back on shore.");
            return false;
        }
        // If he was aboard or mid-jump and the board is still loose and not carried, he is put
        // straight back on the seat instead of being landed.
        if((chopAboard||chopBoardingAt>=0)&&HasLooseBoard&&!boardCarried)
        {
            CancelChopPush();
            chopRiding=false;
            chopSpeed=0;
            chopBoardingAt=-1;
            chopJumpStarted=-1;
            chopAboard=true;
            chopStandingPose=false;
            ResetChopContact();
            chopOffsetZ=InitialChopHeight();
            // Clearing the cached clip makes ChopPose reissue the sit animation even though the
            // pose flag has not changed.
            chopPoseDict=chopPoseClip=null;
            ChopPose(false);
            AnchorChopToBoard();
        }
        else LandSurfChop();
        return true;
    }
    [System.Diagnostics.Conditional("DEBUG")]
    void ChopTraceState(string stage)
    {
    }
    /// <summary>
    /// Makes him invincible and turns off water death and ragdoll on every call; full proofs are
    /// set only when saved proofs exist to restore later.
    /// </summary>
    void ProtectSurfChop()
    {
        if(surfChop==null||!surfChop.Exists())return;
        surfChop.IsInvincible=true;
        if(chopSavedProofs!=null)
        {
            Function.Call(Hash.SET_ENTITY_PROOFS,surfChop.Handle,true,true,true,true,true,true,true,true);
        }
        Function.Call(Hash.SET_PED_DIES_IN_WATER,surfChop.Handle,false);
        Function.Call(Hash.SET_PED_DIES_INSTANTLY_IN_WATER,surfChop.Handle,false);
        Function.Call(Hash.SET_PED_CAN_RAGDOLL,surfChop.Handle,false);
    }
    /// <summary>
    /// Zeroing chopAttachedBoard stops AnchorChopToBoard's cached check from skipping the next
    /// attach.
    /// </summary>
    void RestoreChopPhysics()
    {
        if(surfChop==null||!surfChop.Exists())return;
        surfChop.Detach();chopAttachedBoard=0;
        Function.Call(Hash.FREEZE_ENTITY_POSITION,surfChop.Handle,false);
        Function.Call(Hash.SET_ENTITY_HAS_GRAVITY,surfChop.Handle,true);
        Function.Call(Hash.SET_ENTITY_COLLISION,surfChop.Handle,true,true);
        WakeChopPhysics();
    }
    /// <summary>
    /// Does not check for null, so callers must make sure surfChop exists.
    /// </summary>
    void WakeChopPhysics()
    {
        if(Function.Call<bool>(Hash.IS_ENTITY_STATIC,surfChop.Handle)) Function.Call(Hash.ACTIVATE_PHYSICS,surfChop.Handle);
        Function.Call(Hash.SET_ENTITY_DYNAMIC,surfChop.Handle,true);
    }
    /// <summary>
    /// Unless safeRelease is set, an existing dog is sent to BeginChopExit and nothing else is
    /// reset here. A full release restores his saved invincibility and persistence and re-enables
    /// ragdoll, but water death stays off.
    /// </summary>
    void ClearSurfChop(bool safeRelease=false)
    {
        if(!safeRelease&&surfChop!=null&&surfChop.Exists()){BeginChopExit();return;}
        chopEnding=chopExitPlaced=false;chopDrySince=-1;
        // Any active ride is finished first, while the ride flags are still set.
        if(chopRiding)FinishChopRide(null);
        ReviveSurfChop();
        chopShorePlaying=false;CancelChopPush();chopLandPending=false;chopSwimming=false;chopSwimTick=0;chopBoardingAt=-1;chopAboard=chopRiding=false;
        if(surfChop!=null&&surfChop.Exists()){surfChop.Detach();RestoreChopPhysics();surfChop.Task.ClearAll();RestoreChopProofs(true);surfChop.IsInvincible=chopWasInvincible;surfChop.BlockPermanentEvents=false;
            Function.Call(Hash.SET_PED_CAN_RAGDOLL,surfChop.Handle,true);
            Function.Call(Hash.SET_PED_DIES_IN_WATER,surfChop.Handle,false);
            Function.Call(Hash.SET_PED_DIES_INSTANTLY_IN_WATER,surfChop.Handle,false);
            surfChop.IsPersistent=chopWasPersistent;}
        if(chopBlip!=null&&chopBlip.Exists())chopBlip.Delete();
        surfChop=null;chopBlip=null;chopPoseDict=chopPoseClip=null;
    }
    /// <summary>
    /// Does nothing during an exit and starts an exit if the player can no longer control him.
    /// Otherwise it detaches him and looks for a spot near the board or a delivery spot near the
    /// player. If no spot is found or the player is not alive, chopLandPending is set instead.
    /// </summary>
    void LandSurfChop(bool nearBoard=false)
    {
        if(surfChop==null||!surfChop.Exists()||chopEnding)return;
        if(!CanControlSurfChop(Game.Player.Character)){BeginChopExit();return;}
        CancelChopPush();chopSwimming=false;chopSwimTick=0;chopBoardingAt=-1;chopRiding=false;chopAboard=false;chopSpeed=0;
        surfChop.Detach();surfChop.Task.ClearAllImmediately();RestoreChopPhysics();chopShoreRoute=false;chopLandNearBoard=nearBoard;
        var player=Game.Player.Character;
        if(IsLiving(player))
        {
            Vector3 spot;
            if(nearBoard?FindChopShoreSpot(out spot):FindDeliverySpot(player,true,out spot))
            {
                chopShore=spot;surfChop.Position=spot;chopLandPending=false;chopShorePlaying=true;chopNextRoam=0;chopNextBark=Game.GameTime+500;
                // Follows the player at offset (-1.2, -1, 0) in the player's frame.
                Function.Call(Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY,surfChop.Handle,player.Handle,-1.2f,-1f,0f,2f,-1,1f,true);
            }
            else chopLandPending=true;
        }
        else chopLandPending=true;
        chopPoseDict=chopPoseClip=null;chopNextFollow=Game.GameTime+1000;
    }
    /// <summary>
    /// Returns false while the wanted dictionary is not loaded or the clip has no duration, and
    /// true once the clip is playing or has been reissued. Standing up saves the seated height and
    /// lifts the offset 0.12 above the initial height. Sitting down restores the saved height and
    /// delays idles by 4.5 s. Either switch restarts contact calibration.
    /// </summary>
    bool ChopPose(bool standing)
    {
        int now=Game.GameTime;
        string wanted=standing?ChopStand:ChopSit;
        string clip=standing?"idle":"base";
        if(standing!=chopStandingPose)
        {
            if(standing)
            {
                chopSeatedHeight=chopOffsetZ;
                chopOffsetZ=InitialChopHeight()+.12f;
                chopPushBarkNext=now;
            }
            else
            {
                chopOffsetZ=chopSeatedHeight;chopIdleNext=now+4500;
            }
            ResetChopContact();chopStandingPose=standing;chopIdleClip=null;chopIdleUntil=0;
        }
        if(standing)
        {
            // Barks at most once every 3.2 s while standing.
            if(now>=chopPushBarkNext){Function.Call(Hash.PLAY_ANIMAL_VOCALIZATION,surfChop.Handle,3,"bark");
                chopPushBarkNext=now+3200;}
        }
        else
        {
            if(chopIdleNext==0)chopIdleNext=now+4500; // never animate before he's on board
            if(chopIdleClip!=null&&now>=chopIdleUntil){chopIdleClip=null;chopIdleNext=now+4500;}
            if(chopIdleClip==null&&ChopAboard&&now>=chopIdleNext)
            {
                Function.Call(Hash.REQUEST_ANIM_DICT,ChopSitIdle);
                if(Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED,ChopSitIdle))
                {
                    var names=new[]{"idle_a","idle_b","idle_c"};
                    // The variants cycle in order, so chopIdleVariant 4 picks idle_b. The counter
                    // only advances when the clip has a positive length.
                    string pick=names[chopIdleVariant%3];
                    float len=Function.Call<float>(Hash.GET_ANIM_DURATION,ChopSitIdle,pick);
                    // An idle runs for the clip's own length, so a 2.5 s clip ends 2500 ms later,
                    // and then base resumes for another 4.5 s.
                    if(len>0){chopIdleVariant++;chopIdleClip=pick;chopIdleUntil=now+(int)(len*1000);}
                    else chopIdleNext=now+4500; // unplayable clip: retry later, never freeze him
                }
            }
            if(chopIdleClip!=null){wanted=ChopSitIdle;clip=chopIdleClip;}
        }
        Function.Call(Hash.REQUEST_ANIM_DICT,wanted);
        if(!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED,wanted))return false;
        if(Function.Call<float>(Hash.GET_ANIM_DURATION,wanted,clip)<=0)return false;
        // The task is reissued when the dictionary or clip changes, or at most every 800 ms if the
        // clip is found not to be playing.
        if(wanted!=chopPoseDict||clip!=chopPoseClip||(now>=chopPoseCheck&&!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM,surfChop.Handle,wanted,clip,3)))
        {
            // The looping flag 1 is set for the sit and stand clips but not for the one-shot idle
            // clips, so an idle ends by itself.
            Function.Call(Hash.TASK_PLAY_ANIM,surfChop.Handle,wanted,clip,4f,-3f,-1,(wanted!=ChopSitIdle?1:0)|8|512|1024|2048,1f,false,false,false);
            chopPoseDict=wanted;chopPoseClip=clip;chopNextPose=now+800;chopPoseCheck=now+800;
        }
        return true;
    }
    [System.Diagnostics.Conditional("DEBUG")]
    void ChopTrace(string stage)
    {
    }
    /// <summary>
    /// The deck offset is zero while activePriretoBoard is set, and halfThickness otherwise.
    /// </summary>
    float ChopDeck=>activePriretoBoard!=null?0f:halfThickness;
    /// <summary>
    /// Gives the world point at the nose seat along the board's length, at height z in the board's
    /// frame.
    /// </summary>
    Vector3 ChopSeatPoint(float z)=>Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS,beachBoard.Handle,0f,ChopSurfRules.NoseSeat(halfLength),z);
    /// <summary>
    /// Uses the same target as the contact gap in AttachSurfChop, which is deck plus seat lift plus
    /// 1.5 cm.
    /// </summary>
    float InitialChopHeight()=>ChopDeck+ChopSeatLift+.015f;
    /// <summary>
    /// Skips the attach when he is already on this board with Y and Z within 1 mm of the last
    /// attachment. Otherwise it turns off gravity and collision before attaching.
    /// </summary>
    void AnchorChopToBoard()
    {
        if(!ChopAboard||!HasLooseBoard)return;
        float seat=ChopSurfRules.NoseSeat(halfLength);
        if(Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ENTITY,surfChop.Handle,beachBoard.Handle)&&
            chopAttachedBoard==beachBoard.Handle&&Math.Abs(seat-chopAttachedY)<.001f&&Math.Abs(chopOffsetZ-chopAttachedZ)<.001f)return;
        Function.Call(Hash.SET_ENTITY_HAS_GRAVITY,surfChop.Handle,false);
        Function.Call(Hash.SET_ENTITY_COLLISION,surfChop.Handle,false,false);
        Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY,surfChop.Handle,beachBoard.Handle,-1,0f,seat,chopOffsetZ,0f,0f,0f,false,false,false,true,2,true);
        chopAttachedBoard=beachBoard.Handle;chopAttachedY=seat;chopAttachedZ=chopOffsetZ;
    }
    /// <summary>
    /// Places him freely for the swim and jump motion. Clearing chopAttachedBoard makes the next
    /// anchor attach again.
    /// </summary>
    void PositionChop(Vector3 position,Vector3 rotation)
    {
        chopAttachedBoard=0;
        if(Function.Call<bool>(Hash.IS_ENTITY_ATTACHED,surfChop.Handle))surfChop.Detach();
        Function.Call(Hash.SET_ENTITY_HAS_GRAVITY,surfChop.Handle,false);
        Function.Call(Hash.SET_ENTITY_COLLISION,surfChop.Handle,false,false);
        Function.Call(Hash.SET_ENTITY_VELOCITY,surfChop.Handle,0f,0f,0f);
        Function.Call(Hash.SET_ENTITY_ROTATION,surfChop.Handle,rotation.X,rotation.Y,rotation.Z,2,true);
        Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET,surfChop.Handle,position.X,position.Y,position.Z,true,true,false);
    }
    /// <summary>
    /// Runs each tick while he is aboard, and first attaches him if he is not attached to the
    /// board.
    /// </summary>
    void AttachSurfChop()
    {
        if(!ChopAboard||!HasLooseBoard)return;
        ProtectSurfChop();
        if(!Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ENTITY,surfChop.Handle,beachBoard.Handle))
        {
            AnchorChopToBoard();
            chopNextPose=Game.GameTime+800;
            return;
        }
        // Calibration runs only until contact locks, only on the sit or stand clip and not an
        // idle, at most every 100 ms.
        if(!chopContactLocked&&Game.GameTime>=chopNextPose&&chopPoseDict!=ChopSitIdle)
        {
            if(Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM,surfChop.Handle,chopStandingPose?ChopStand:ChopSit,chopStandingPose?"idle":"base",3))
            {
                float lowest=float.MaxValue;int count=0;
                foreach(string bone in new[]{"SKEL_L_Finger01","SKEL_R_Finger01"})
                {
                    int index=Function.Call<int>(Hash.GET_ENTITY_BONE_INDEX_BY_NAME,surfChop.Handle,bone);
                    if(index<0)continue;
                    var world=Function.Call<Vector3>(Hash.GET_WORLD_POSITION_OF_ENTITY_BONE,surfChop.Handle,index);
                    var local=Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS,beachBoard.Handle,world.X,world.Y,world.Z);
                    // Finger offsets that are not finite or lie more than 1.5 m from the board
                    // plane are ignored.
                    if(!float.IsNaN(local.Z)&&!float.IsInfinity(local.Z)&&Math.Abs(local.Z)<=1.5f){lowest=Math.Min(lowest,local.Z);count++;}
                }
                // Both fingers must be sampled. With a target of 0.20 and a lowest finger at 0.19
                // the gap is 0.01, which counts. A sample at 0.16 gives 0.04 and resets the
                // streak. Three samples in a row lock contact.
                if(count==2)
                {
                    float gap=ChopDeck+ChopSeatLift+.015f-lowest;
                    chopContactSamples=Math.Abs(gap)<.025f?chopContactSamples+1:0;
                    // ChopSurfRules.SeatHeight works out the new offset from the current offset,
                    // the lowest finger and the seat target.
                    chopOffsetZ=ChopSurfRules.SeatHeight(chopOffsetZ,lowest,ChopDeck+ChopSeatLift,false);
                    if(chopContactSamples>=3)
                    {
                        chopContactLocked=true;
                        // A lock while standing leaves the saved seated height unchanged for when
                        // he sits again.
                        if(!chopStandingPose)chopSeatedHeight=chopOffsetZ;
                    }
                }
                chopNextPose=Game.GameTime+100;
            }
        }
        chopOffsetY=ChopSurfRules.NoseSeat(halfLength);
        AnchorChopToBoard();
    }
    /// <summary>
    /// Works only for a loose, uncarried longboard in sit or paddle mode. Beyond 2 m of horizontal
    /// distance (squared gap over 4) he swims or walks toward the seat instead of jumping.
    /// </summary>
    void TryBoardChop(Ped player,int now)
    {
        if(!HasLooseBoard||boardCarried||BoardStyle!=SurfStyle.Longboard||(surfMode!=SurfMode.Sit&&surfMode!=SurfMode.Paddle))return;
        var target=ChopSeatPoint(ChopDeck);
 var pos=surfChop.Position;
        var to=target-pos;
        float gap=to.X*to.X+to.Y*to.Y;
        if(gap>4f)
        {
            if((chopSwimming||Function.Call<bool>(Hash.IS_ENTITY_IN_WATER,surfChop.Handle))&&WaterAt(pos,out var water))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT,ChopSwimDict);
                if(!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED,ChopSwimDict)){chopSwimTick=now;return;}
                if(!chopSwimming){surfChop.Task.ClearAll();chopSwimming=true;chopSwimTick=now;Function.Call(Hash.TASK_PLAY_ANIM,surfChop.Handle,ChopSwimDict,"swim",4f,-4f,-1,9,1f,true,true,true);}
                // He swims at 3 m/s with the frame time capped at 0.05 s, so one step is at most
                // 0.15 m. A 20 ms frame moves him 0.06 m.
                float delta=Math.Max(0,Math.Min(.05f,(now-chopSwimTick)/1000f));
                chopSwimTick=now;
                float distance=(float)Math.Sqrt(gap);
                float step=Math.Min(distance,3f*delta);
                var next=new Vector3(pos.X+to.X/distance*step,pos.Y+to.Y/distance*step,pos.Z);
                if(WaterAt(next,out water))
                {
                    next.Z=water; // bind the swim gait to the water surface
                    // A target straight along +Y gives yaw 0, and one along +X gives atan2(-1,0) =
                    // -90, which wraps to 270.
                    float yaw=((float)(Math.Atan2(-to.X,to.Y)*180/Math.PI)+360f)%360f;
                    PositionChop(next,new Vector3(0,0,yaw));
                }
            }
            else if(now>=chopNextFollow)
            {
                // On land he walks toward the seat, and the task is reissued every 2 s.
                if(chopSwimming){RestoreChopPhysics();chopSwimming=false;}
                Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD,surfChop.Handle,target.X,target.Y,target.Z,2f,2200,beachBoard.Heading,.6f);
                chopNextFollow=now+2000;chopSwimTick=now;
            }
            if(now>=chopBoardingNotice){BoardNotice("Wait near Chop so he can reach the board.");chopBoardingNotice=now+12000;}
            return;
        }
        // Within range he still waits for the follow timer before jumping.
        if(now<chopNextFollow)return;
        // The jump flies for 850 ms from the position recorded here.
        chopShorePlaying=false;chopSwimming=false;chopSwimTick=0;chopBoardingMs=850;chopBoardingStart=surfChop.Position;chopStandingPose=false;chopIdleClip=null;chopIdleUntil=0;
        ResetChopContact();chopOffsetZ=InitialChopHeight();
        surfChop.Task.ClearAll();RestoreChopPhysics();
        surfChop.Heading=beachBoard.Heading;
        Function.Call(Hash.TASK_JUMP,surfChop.Handle,true,false,false);
        chopJumpStarted=-1;chopBoardingAt=now;
        chopBoardingLastRequest=now;chopBoardingRetries=0;
        chopPoseDict=chopPoseClip=null;
    }
    /// <summary>
    /// Runs each tick while chopBoardingAt is set. It lands him if the board or mode is no longer
    /// valid or the boarding has run longer than 5 s.
    /// </summary>
    void UpdateChopBoarding(int now)
    {
        if(!HasLooseBoard||boardCarried||BoardStyle!=SurfStyle.Longboard||surfMode==SurfMode.None)
        {
            LandSurfChop();return;
        }
        if(now-chopBoardingAt>5000)
        {
            LandSurfChop();
            chopNextFollow=now+5000;return;
        }
        if(chopJumpStarted<0)
        {
            if(Function.Call<bool>(Hash.IS_PED_JUMPING,surfChop.Handle))
            {
                chopJumpStarted=now;chopBoardingStart=surfChop.Position;
            }
            else
            {
                // Not jumping yet: ask again, a bounded number of times.
                if(now-chopBoardingLastRequest<1000)return;
                // After two retries he gives up, and TryBoardChop tries again once the 1.5 s
                // follow delay has passed.
                if(chopBoardingRetries>=2){chopBoardingAt=-1;RestoreChopPhysics();chopNextFollow=now+1500;return;}
                chopBoardingRetries++;chopBoardingLastRequest=now;
                Function.Call(Hash.TASK_JUMP,surfChop.Handle,true,false,false);
                return;
            }
        }
        var target=ChopSeatPoint(chopOffsetZ);
        // t is the fraction of the 850 ms flight, and smoothstep eases the horizontal path. The
        // arc adds sin(πt)×0.35, which is a 0.35 m peak at t=0.5 and zero at the start and end.
        float t=Math.Max(0,Math.Min(1,(float)(now-chopJumpStarted)/chopBoardingMs));
        float inout=SmoothStep(0,1,t);
        var position=chopBoardingStart+(target-chopBoardingStart)*inout;
        position.Z+=(float)Math.Sin(t*Math.PI)*.35f;
        PositionChop(position,beachBoard.Rotation);
        // On arrival he is protected, marked aboard, given the sit pose and attached, and all
        // boarding state is cleared.
        if(t>=1)
        {
            ProtectSurfChop();
            surfChop.Task.ClearAllImmediately();chopPoseDict=chopPoseClip=null;chopIdleClip=null;chopIdleUntil=0;chopIdleNext=now+4500;chopBoardingAt=-1;chopJumpStarted=-1;chopAboard=true;
            ResetChopContact();ChopPose(false);AnchorChopToBoard();BoardNotice("Chop's aboard. Paddle to catch a wave; Space pops up. E sends him on his own wave.");
        }
    }
    /// <summary>
    /// Works only while he is aboard and not riding. A player sitting or paddling is taken off the
    /// board and placed 0.7 m past its left edge, 0.25 m below the water surface, with the recovery
    /// fields armed for one second.
    /// </summary>
    void RequestChopPush(Ped player)
    {
        if(!ChopAboard||!HasLooseBoard||chopRiding)return;
        if(surfMode!=SurfMode.None)
        {
            if(surfMode!=SurfMode.Sit&&surfMode!=SurfMode.Paddle){BoardNotice("Sit or paddle before sending Chop into a wave.");return;}
            ExitSurf(false);
            player.Task.ClearAll();
            Vector3 step=Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS,beachBoard.Handle,-halfWidth-.7f,-.25f,0f);
            if(WaterAt(step,out float waterZ))step.Z=waterZ-.25f;
            Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET,player.Handle,step.X,step.Y,step.Z,false,false,false);
            recoveryBoard=beachBoard;recoveryPed=player.Handle;recoveryReady=Game.GameTime+1000;
            chopExitReady=Game.GameTime+1000;
        }
        else if(!Function.Call<bool>(Hash.IS_ENTITY_IN_WATER,player.Handle)){BoardNotice("Get in the water beside Chop's board first.");return;}
        // 900 is 30 squared, so the player must be within 30 m of the board.
        if(beachBoard.Position.DistanceToSquared(player.Position)>900f){BoardNotice("Get within 30 metres of Chop's board first.");return;}
        recoverKeyHeld=Game.IsKeyPressed(System.Windows.Forms.Keys.E);
        var playerPos=player.Position;
        var playerLocal=Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS,beachBoard.Handle,playerPos.X,playerPos.Y,playerPos.Z);
        // The tail route starts from the player's position in the board's own frame, and the
        // approach has 30 s to finish.
        chopTailRoute.Begin(playerLocal.X,playerLocal.Y,halfLength);chopAtTail=false;
        chopApproachUntil=Game.GameTime+30000;
        chopApproachTask=0;
        swimRequested=false;
        ChopPose(true);
    }
}
