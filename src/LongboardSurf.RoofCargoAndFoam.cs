/*
 * Manages surfboards stowed on vehicles and the foam a moving board leaves on water. A carried
 * board can be put on a car roof or pickup bed, held in the shared roofBoards records, and later
 * picked back into the carry state through an H-hold selection. A service board can also be fitted
 * onto a truck's cargo floor, found by downward ray probes. Courier blips get periodic heading
 * updates, and wipeout voice lines are timed in two steps. Foam marks are spaced along the board's
 * heel path into the capped surfFoam list, then each frame expired marks are pruned and the rest
 * drawn as textured quads on the water surface.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public sealed partial class LongboardSurf : Script
{
    /// <summary>
    /// Puts the carried skin on the car in a free lateral slot, records it in roofBoards and ends
    /// the carry; at most two boards share one car.
    /// </summary>
    private void LoadBoardOnCar(Ped player, Vehicle car){
        if(!boardCarried||activePriretoBoard==null||surfMode!=SurfMode.None||player.IsInWater||beachSkin==null||!beachSkin.Exists()) return;
        List<RoofBoard> existing=Cargo(car);
        if(existing.Count>=2){BoardNotice("Both board spaces are occupied. Unload a board first.");return;}
        OutputArgument outMin=new OutputArgument(), outMax=new OutputArgument();
        Function.Call(Hash.GET_MODEL_DIMENSIONS,car.Model.Hash,outMin,outMax);
        Vector3 carMin=outMin.GetResult<Vector3>(), carMax=outMax.GetResult<Vector3>();
        // Widths come from model bounds along X, the vehicle's and board's lateral axis.
        float carWidth=carMax.X-carMin.X;
        Function.Call(Hash.GET_MODEL_DIMENSIONS,beachSkin.Model.Hash,outMin,outMax);
        Vector3 skinMin=outMin.GetResult<Vector3>(), skinMax=outMax.GetResult<Vector3>();
        float skinWidth=skinMax.X-skinMin.X;
        bool pickupBed=TruckCargo.IsPickup(car.Model.Hash);
        // Lengthwise attach position: pickups use 65% of the rear bound so the board sits in the
        // bed, other cars a fixed -0.45.
        float plane=pickupBed?carMin.Y*0.65f:-0.45f;
        float selectedX=0f, selectedZ=0f;
        bool placed=false;
        // Slots are tried in order centre, left, right, at min(0.34, 17% of car width); for a 1.8
        // m car that is ±0.306.
        foreach(float candidate in new float[]{0f,-Math.Min(0.34f,carWidth*0.17f),Math.Min(0.34f,carWidth*0.17f)})
        {
            // Rejects a slot whose outer edge passes 48% of the car width; a 0.6 m skin at 0.306
            // reaches 0.606, within 0.864 on a 1.8 m car.
            if(Math.Abs(candidate)+skinWidth*0.5f>carWidth*0.48f) continue;
            bool clear=true;
            // The slot must be separate from every board already on this car.
            foreach(RoofBoard item in existing) if(!RoofPacking.Separate(candidate,skinWidth,item.X,item.Width)) clear=false;
            float height;
            // The first slot that is clear and where RoofHeight finds a surface wins.
            if(clear&&RoofHeight(car,player,candidate,carMax.Z,plane,out height)){selectedX=candidate;selectedZ=height;placed=true;break;}
        }
        // With one board already aboard and no slot free, the existing board is moved left and the
        // new one goes at the mirrored right position. Two 0.6 m boards give candidate 0.325,
        // centres 0.65 apart with a 0.05 m gap.
        if(!placed&&existing.Count==1)
        {
            RoofBoard first=existing[0];
            float candidate=(skinWidth+first.Width)*0.25f+0.025f;
            float leftZ;
            // Both mirrored positions need a roof height, and the wider board must still fit
            // inside 48% of the width.
            if(candidate+Math.Max(skinWidth,first.Width)*0.5f<=carWidth*0.48f&&RoofHeight(car,player,candidate,carMax.Z,plane,out selectedZ)&&RoofHeight(car,player,-candidate,carMax.Z,plane,out leftZ))
            {
                // Offset.X moves by the same delta as X, so any bounds-centre correction already
                // in the offset is kept.
                first.Offset.X+=-candidate-first.X;first.X=-candidate;
                Function.Call(Hash.GET_MODEL_DIMENSIONS,first.Skin.Model.Hash,outMin,outMax);
                // The moved board's height is rebuilt from the left-side surface and its own model
                // top.
                first.Offset.Z=RoofPacking.Height(leftZ,outMax.GetResult<Vector3>().Z);
                Attach(first.Skin,first.Car,first.Offset,new Vector3(0f,180f,0f));
                selectedX=candidate;placed=true;
            }
        }
        if(!placed){BoardNotice("No clear cargo space fits this board. You still have it.");return;}
        // The skin's bounds may not be centred on its origin; with the 180° turn about Y, X is
        // flipped, so the X centre is added and the Y centre subtracted.
        Vector3 localCenter=(skinMin+skinMax)*0.5f;
        Vector3 rotation=new Vector3(0f,180f,0f), newOffset=new Vector3(selectedX+localCenter.X,plane-localCenter.Y,RoofPacking.Height(selectedZ,skinMax.Z));
        // The skin is detached from the player before being attached to the car.
        beachSkin.Detach();
        Attach(beachSkin,car,newOffset,rotation);
        // The attach is checked; on failure the board goes back to the carry pose and nothing is
        // recorded.
        bool loaded=Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ENTITY,beachSkin.Handle,car.Handle);
        if(!loaded){AlignCarry(player);BoardNotice("Could not load the board. You still have it.");return;}
        RoofBoard record=new RoofBoard{Skin=beachSkin,Car=car,Board=activePriretoBoard,Owned=activeBoardOwned,X=selectedX,Width=skinWidth,Offset=newOffset};
        // beachSkin is cleared before PutAway, so the skin now belongs to the roof record alone.
        roofBoards.Add(record);beachSkin=null;PutAway();
        BoardNotice(record.Board.Name+(pickupBed?" loaded in the truck bed.":" loaded on the roof.")+" Hold H beside the parked car, choose with Left/Right, then release H to take a board.");
    }
    /// <summary>
    /// Returns true when it used this frame's input. With no selection active it offers the prompt
    /// and starts selecting on a press; while selecting it previews boards and unloads on release
    /// of H.
    /// </summary>
    private bool HandleRoofSelection(Ped player, bool pressed){
        bool held=Game.IsKeyPressed(Keys.H);
        if(selectingRoof!=null){
            Vehicle selecting=selectingRoof;
            // Selection is cancelled if the car moves faster than 0.3, the player is more than 5 m
            // away (25 is 5 squared), enters a vehicle or water, or a courier is active.
            if((owner!=null&&!CanParkGroundBoard(player))||courier!=null||!selecting.Exists()||selecting.Speed>0.3f||player.IsInVehicle()||player.IsInWater||player.Position.DistanceToSquared(selecting.Position)>25f){RestoreCargoPreview();selectingRoof=null;return true;}
            var entries=Cargo(selecting);
            if(entries.Count==0){RestoreCargoPreview();selectingRoof=null;return true;}
            // Re-wrapping each frame keeps the index valid if boards were removed meanwhile.
            roofSelection=RoofPacking.Wrap(roofSelection,entries.Count);
            if(Edge(Keys.Left,ref roofLeftHeld))roofSelection=RoofPacking.Wrap(roofSelection-1,entries.Count);
            if(Edge(Keys.Right,ref roofRightHeld))roofSelection=RoofPacking.Wrap(roofSelection+1,entries.Count);
            foreach(int control in new int[]{30,31,37}) Function.Call(Hash.DISABLE_CONTROL_ACTION,0,control,true);
            for(int i=0;i<entries.Count;i++){
                RoofBoard item=entries[i];
                if(!item.Skin.Exists()) continue;
                bool selected=i==roofSelection;
                // The selected board is drawn at alpha 153 and lifted 0.18 m; every other board is
                // re-attached at its stored offset, undoing an earlier lift.
                Function.Call(Hash.SET_ENTITY_ALPHA,item.Skin.Handle,selected?153:255,false);
                Attach(item.Skin,item.Car,item.Offset+(selected?new Vector3(0f,0f,0.18f):Vector3.Zero),new Vector3(0f,180f,0f));
            }
            SetInstructions(new string[]{"Left/Right","Choose board","H","Release: take","Esc","Cancel"});
            if(Game.IsKeyPressed(Keys.Escape)){RestoreCargoPreview();selectingRoof=null;return true;}
            // Releasing H confirms; the preview is restored first so the chosen board is back at
            // its stored offset if unloading fails.
            if(!held){RestoreCargoPreview();selectingRoof=null;UnloadRoofBoard(player,entries[roofSelection]);}
            return true;
        }
        if((owner!=null&&!CanParkGroundBoard(player))||courier!=null||player.IsInVehicle()||player.IsInWater) return false;
        Vehicle candidate=NearbyRoofCar(player);
        if(candidate==null||Cargo(candidate).Count==0) return false;
        SetInstructions(new string[]{"H","Hold: choose roof board"});
        if(!pressed) return false;
        // A new selection starts at index 0 with both arrow held flags cleared.
        selectingRoof=candidate;roofSelection=0;roofSelectStarted=Game.GameTime;roofLeftHeld=roofRightHeld=false;
        return true;
    }
    /// <summary>
    /// Swaps a roof board back into the carry state. Model and anim dictionary loads are waited for
    /// with time limits, so every condition is checked again afterwards.
    /// </summary>
    private void UnloadRoofBoard(Ped player, RoofBoard item){
        if((owner!=null&&!CanParkGroundBoard(player))||!Available(player)||!item.Car.Exists()||item.Car.Speed>0.3f||!item.Skin.Exists()) return;
        Model model=new Model("dlb_longboard");
        Prop placeholder=null;
        bool entityChanged=false, ownershipTransferred=false;
        try{
            if(!model.Request(1500))return;
            Function.Call(Hash.REQUEST_ANIM_DICT,CarryDict);int carryLoad=Game.GameTime+2000;
            while(!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED,CarryDict)&&Game.GameTime<carryLoad) Script.Wait(0);
            // roofBoards.Contains stops a board from being unloaded twice when the record left the
            // list during the waits.
            if(!Available(player)||player.IsInWater||!item.Car.Exists()||item.Car.Speed>0.3f||!item.Skin.Exists()||player.Position.DistanceToSquared(item.Car.Position)>25f||!roofBoards.Contains(item)||!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED,CarryDict))return;
            // An invisible, collisionless placeholder prop becomes beachBoard while the roof skin
            // becomes the carried skin.
            placeholder=World.CreatePropNoOffset(model,player.Position,false);
            if(placeholder==null||!placeholder.Exists())return;
            if(owner!=null&&!ParkGroundBoard(player)){placeholder.Delete();return;}
            // From here entityChanged keeps the finally block from deleting the placeholder, since
            // beachBoard now holds it.
            beachBoard=placeholder;entityChanged=true;
            beachBoard.IsPersistent=true;beachBoard.IsVisible=false;Function.Call(Hash.SET_ENTITY_COLLISION,beachBoard.Handle,false,false);
            owner=player;activePriretoBoard=item.Board;activeBoardOwned=item.Owned;beachSkin=item.Skin;
            OutputArgument outMin=new OutputArgument(), outMax=new OutputArgument();Function.Call(Hash.GET_MODEL_DIMENSIONS,item.Skin.Model.Hash,outMin,outMax);FitBeachSkin(outMin.GetResult<Vector3>(),outMax.GetResult<Vector3>());
            // If carrying fails, the skin is put back at its stored offset and carry state is
            // cleared; the record stays in roofBoards.
            if(!CarryBoard(player)){Attach(item.Skin,item.Car,item.Offset,new Vector3(0f,180f,0f));beachSkin=null;PutAway();BoardNotice("Could not unload. The board remains on the car.");return;}
            // The record is removed only after a successful carry.
            roofBoards.Remove(item);ownershipTransferred=true;autoLaunchAfter=Game.GameTime+2000;BoardNotice(item.Board.Name+" unloaded.");
        }catch(Exception){
            // On an exception after the swap, the skin is returned to the car when still valid,
            // and the inner finally clears carry state even if that attach throws.
            if(entityChanged&&!ownershipTransferred){
                try{if(beachSkin==item.Skin&&item.Skin.Exists()&&item.Car.Exists())Attach(item.Skin,item.Car,item.Offset,new Vector3(0f,180f,0f));}
                finally{beachSkin=null;PutAway();}
            }
            BoardNotice("Could not unload the board. Try again beside the parked car.");
        }finally{
            // The placeholder is deleted only if it never became beachBoard.
            if(!entityChanged&&placeholder!=null&&placeholder.Exists())placeholder.Delete();
            model.MarkAsNoLongerNeeded();
        }
    }
    /// <summary>
    /// Rotates a point by Euler angles in degrees, applying Y, then X, then Z.
    /// </summary>
    private static Vector3 RotateCargoPoint(Vector3 p, Vector3 degrees){
        double x=degrees.X*Math.PI/180.0,y=degrees.Y*Math.PI/180.0,z=degrees.Z*Math.PI/180.0;
        double x1=p.X*Math.Cos(y)+p.Z*Math.Sin(y),z1=-p.X*Math.Sin(y)+p.Z*Math.Cos(y);
        double y2=p.Y*Math.Cos(x)-z1*Math.Sin(x),z2=p.Y*Math.Sin(x)+z1*Math.Cos(x);
        return new Vector3((float)(x1*Math.Cos(z)-y2*Math.Sin(z)),(float)(x1*Math.Sin(z)+y2*Math.Cos(z)),(float)z2);
    }
    /// <summary>
    /// Probes straight down through a truck-local point, from 1.35 above to 0.80 below, ignoring
    /// the player. It succeeds only when the truck itself is hit.
    /// </summary>
    private bool CargoFloor(Vehicle truck, float x, float y, out float height){
        height=0f;
        Vector3 high=truck.GetOffsetPosition(new Vector3(x,y,1.35f)), low=truck.GetOffsetPosition(new Vector3(x,y,-0.80f));
        OutputArgument outHit=new OutputArgument(), outPoint=new OutputArgument(), outNormal=new OutputArgument(), outEntity=new OutputArgument();
        int ray=Function.Call<int>(Hash.START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE,high.X,high.Y,high.Z,low.X,low.Y,low.Z,2,Game.Player.Character.Handle,4);
        int result=Function.Call<int>(Hash.GET_SHAPE_TEST_RESULT,ray,outHit,outPoint,outNormal,outEntity);
        if(result!=2||outHit.GetResult<int>()==0||outEntity.GetResult<int>()!=truck.Handle) return false;
        height=truck.GetPositionOffset(outPoint.GetResult<Vector3>()).Z;
        // Accepts only near-flat hits (normal Z above 0.8) with a local height between -0.6 and
        // 0.85.
        return outNormal.GetResult<Vector3>().Z>0.8f&&!float.IsNaN(height)&&height>-0.6f&&height<0.85f;
    }
    /// <summary>
    /// Finds the rotated board's axis-aligned bounds by rotating all eight model corners, then
    /// checks the truck bed can hold it.
    /// </summary>
    private bool ServiceBoardPlacement(Prop board, Vehicle truck, Vector3 rotation, out Vector3 offset)
    {
        offset=Vector3.Zero;
        OutputArgument outMin=new OutputArgument(), outMax=new OutputArgument();
        Function.Call(Hash.GET_MODEL_DIMENSIONS,board.Model.Hash,outMin,outMax);
        Vector3 localMin=outMin.GetResult<Vector3>(), localMax=outMax.GetResult<Vector3>();
        Vector3 rotatedMin=new Vector3(float.MaxValue,float.MaxValue,float.MaxValue), rotatedMax=-rotatedMin;
        foreach(float sx in new float[]{localMin.X,localMax.X})
        foreach(float sy in new float[]{localMin.Y,localMax.Y})
        foreach(float sz in new float[]{localMin.Z,localMax.Z})
        {
            Vector3 p=RotateCargoPoint(new Vector3(sx,sy,sz),rotation);
            rotatedMin=new Vector3(Math.Min(rotatedMin.X,p.X),Math.Min(rotatedMin.Y,p.Y),Math.Min(rotatedMin.Z,p.Z));
            rotatedMax=new Vector3(Math.Max(rotatedMax.X,p.X),Math.Max(rotatedMax.Y,p.Y),Math.Max(rotatedMax.Z,p.Z));
        }
        Function.Call(Hash.GET_MODEL_DIMENSIONS,truck.Model.Hash,outMin,outMax);
        Vector3 truckMin=outMin.GetResult<Vector3>(), truckMax=outMax.GetResult<Vector3>();
        // Rejects boards under 0.05 m wide or 0.5 m long after rotation, or wider than the truck
        // less 0.2 m.
        if(rotatedMax.X-rotatedMin.X<=0.05f||rotatedMax.Y-rotatedMin.Y<0.5f) return false;
        if(rotatedMax.X-rotatedMin.X>truckMax.X-truckMin.X-0.2f) return false;
        // x centres the rotated bounds on the truck centreline.
        float x=-((rotatedMin.X+rotatedMax.X)*0.5f);
        // y puts the board's largest Y at -0.75 in truck space. Probes run from just inside the
        // board's other end, kept 0.3 inside the truck bound, to -0.85. That span must be at least
        // 0.45 m long.
        float y=-0.75f-rotatedMax.Y, front=Math.Max(truckMin.Y+0.3f,y+rotatedMin.Y+0.1f), rear=-0.85f;
        // Example: bounds Y from -1 to 1 give y = -1.75 and a board end at -2.65; with truckMin.Y
        // = -3 front is -2.65 and the span is 1.8.
        if(rear-front<0.45f) return false;
        float minFloor=float.MaxValue, maxFloor=float.MinValue;
        // A 3 by 3 probe grid spreads sideways by min(0.25, 30% of the board width).
        float collisionWidth=Math.Min(0.25f,(rotatedMax.X-rotatedMin.X)*0.3f);
        foreach(float probeX in new float[]{-collisionWidth,0f,collisionWidth})
        foreach(float probeY in new float[]{front,(front+rear)*0.5f,rear})
        {
            float floor;
            if(!CargoFloor(truck,probeX,probeY,out floor)) return false;
            maxFloor=Math.Max(maxFloor,floor);minFloor=Math.Min(minFloor,floor);
        }
        // A floor varying by more than 0.18 m across the probes is rejected.
        if(maxFloor-minFloor>0.18f) return false;
        // The board rests on the highest sample plus 0.035 m, so its lowest rotated point clears
        // every probed spot.
        offset=new Vector3(x,y,maxFloor-rotatedMin.Z+0.035f);
        return true;
    }
    /// <summary>
    /// Attaches the board, then checks over up to three frames that it is attached, visible and
    /// within 0.15 m of the target offset.
    /// </summary>
    private bool TryLoadServiceBoard(Prop board, Vehicle truck, Vector3 rotation)
    {
        if(board==null||!board.Exists()||truck==null||!truck.Exists()) return false;
        Vector3 offset;
        if(!ServiceBoardPlacement(board,truck,rotation,out offset)) return false;
        board.IsVisible=true;board.Detach();
        Attach(board,truck,offset,rotation);
        for(int i=0;i<3;i++)
        {
            if(!board.Exists()||!truck.Exists()) return false;
            if(Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ENTITY,board.Handle,truck.Handle)&&board.IsVisible)
            {
                float drift=board.Position.DistanceToSquared(truck.GetOffsetPosition(offset));
                if(drift<0.15f*0.15f) return true;
            }
            // Waits only between checks, not after the last one.
            if(i<2) Script.Wait(0);
        }
        return false;
    }
    private void HeadingBlip(Blip marker, Ped ped)
    {
        // Gives a living ped's blip sprite 1, colour 66 and a heading indicator.
        if(marker==null||!marker.Exists()||!IsLiving(ped)) return;
        Function.Call(Hash.SET_BLIP_SPRITE,marker.Handle,1);
        marker.Color=(BlipColor)66;marker.IsShortRange=false;
        Function.Call(Hash.SHOW_HEADING_INDICATOR_ON_BLIP,marker.Handle,true);
    }
    private void UpdateCourierHeading()
    {
        // Throttled to one refresh every 250 ms of game time.
        if(Game.GameTime<courierHeadingAt) return;
        courierHeadingAt=Game.GameTime+250;
        HeadingBlip(courierMarker,courier);
        HeadingBlip(collectionBlip,collectionCourier);
    }
    /// <summary>
    /// Starts a wipeout reaction at most once per VoiceReady window: one time in three a curse with
    /// a follow-up at 300 ms, otherwise a pain sound with a follow-up at 850 ms.
    /// </summary>
    private void BeginWipeoutVoice(Ped ped)
    {
        int now=Game.GameTime;
        if(!IsLiving(ped)||!SurfPresentationRules.VoiceReady(now,lastWipeoutVoice)) return;
        lastWipeoutVoice=now;gruntPed=ped;wipeoutCurse=npcRandom.Next(3)==0;
        gruntAt=now+(wipeoutCurse?300:850);
        if(wipeoutCurse) Function.Call(Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE,ped.Handle,"GENERIC_CURSE_HIGH","SPEECH_PARAMS_FORCE_NORMAL",0);
        else Function.Call(Hash.PLAY_PAIN,ped.Handle,1,0f,false);
    }
    private void UpdateWipeoutVoice()
    {
        // The follow-up fires once: gruntPed is cleared before the checks.
        if(gruntPed==null||Game.GameTime<gruntAt) return;
        Ped ped=gruntPed;gruntPed=null;
        // It is dropped if the ped is no longer the player, is swimming underwater, or the call
        // comes over 1800 ms late.
        if(!IsLiving(ped)||Game.Player.Character.Handle!=ped.Handle||Game.GameTime-gruntAt>1800||Function.Call<bool>(Hash.IS_PED_SWIMMING_UNDER_WATER,ped.Handle)) return;
        if(!Function.Call<bool>(Hash.IS_ANY_SPEECH_PLAYING,ped.Handle)) Function.Call(Hash.PLAY_PAIN,ped.Handle,wipeoutCurse?1:13,0f,false);
    }
    /// <summary>
    /// Uniform value from low up to high, using the shared foam random source.
    /// </summary>
    private float FoamRandom(float low,float high){return low+(high-low)*(float)foamPatternRandom.NextDouble();}
    private void AddFoamMark(Vector3 position,Vector3 side,float speed,bool stroke)
    {
        // The list is capped at 160 marks by dropping the oldest. Stroke marks use the splash
        // texture and a fixed 1.2 s life; clumps use one of four textures. Tone is grey 175 to 219
        // a quarter of the time, else 240 to 255.
        if(surfFoam.Count>=160) surfFoam.RemoveAt(0);
        surfFoam.Add(new FoamMark{
            Position=position,Side=side,Drift=Vector3.Zero,Born=Game.GameTime,
            Stroke=stroke,Texture=stroke?"splash":"clump"+foamPatternRandom.Next(4).ToString(),
            Radius=stroke?FoamRandom(0.09f,0.17f):FoamRandom(0.15f,0.29f),
            Aspect=FoamRandom(0.5f,2.0f),Rotation=FoamRandom(0f,(float)(Math.PI*2.0)),
            Spin=FoamRandom(-0.4f,0.4f),Life=stroke?1.2f:FoamRandom(1.6f,3.0f),
            Opacity=FoamRandom(0.5f,1.0f),Growth=FoamRandom(0.06f,0.16f),
            Tone=foamPatternRandom.NextDouble()<0.25?foamPatternRandom.Next(175,220):foamPatternRandom.Next(240,256)
        });
    }
    /// <summary>
    /// Emits foam at the tail centre and at the left and right rails.
    /// </summary>
    private void EmitBoardFoam(Vector3 tail,Vector3 side,float speed,float length,float railHalfWidth)
    {
        // forward is side turned a quarter-turn clockwise.
        Vector3 forward=new Vector3(side.Y,-side.X,0f);
        foreach(int rail in new int[]{0,-1,1})
        {
            Vector3 origin=tail;
            // Rail marks sit length*1.25 ahead of the tail and just outside each rail.
            if(rail!=0) origin+=forward*(length*1.25f)+side*(rail*(railHalfWidth+0.025f));
            // Each spot gets two marks one time in five, otherwise one.
            int count=foamPatternRandom.NextDouble()<0.2?2:1;
            for(int i=0;i<count;i++)
            {
                Vector3 pos=origin+side*FoamRandom(-0.035f,0.035f)+forward*FoamRandom(-0.055f,0.055f);
                AddFoamMark(pos,side,speed,false);
                // Drift is set on the mark just added: rail marks move outward by the rail's sign,
                // plus a small random sideways and backward spread.
                surfFoam[surfFoam.Count-1].Drift=side*(rail*FoamRandom(0.06f,0.16f)+FoamRandom(-0.04f,0.04f))+forward*FoamRandom(-0.06f,0.02f);
            }
        }
    }
    /// <summary>
    /// Lays foam along the board's heel path at random spacings of 0.14 to 0.23 m, keeping the last
    /// point and next spacing per board handle.
    /// </summary>
    private void LeaveBoardFoam(Prop board,float speed,float length,float railHalfWidth)
    {
        if(board==null||!board.Exists()) return;
        // Below speed 0.65 the per-board state is dropped, so the next wake starts fresh.
        if(speed<0.65f){foamLastPosition.Remove(board.Handle);foamNextSpacing.Remove(board.Handle);return;}
        // The heel lies length minus 0.2 behind the board position, at least 0.55 m.
        Vector3 side=SurfForward(board.Heading+90f),heel=board.Position-SurfForward(board.Heading)*Math.Max(0.55f,length-0.2f);
        Vector3 last;
        // The first sample, or a jump of over 6 m, resets the path and emits a single set.
        if(!foamLastPosition.TryGetValue(board.Handle,out last)||heel.DistanceTo(last)>6.0f)
        {
            foamLastPosition[board.Handle]=heel;foamNextSpacing[board.Handle]=FoamRandom(0.14f,0.23f);
            EmitBoardFoam(heel,side,Math.Abs(speed),length,railHalfWidth);
            return;
        }
        float distance=heel.DistanceTo(last),spacing;
        if(!foamNextSpacing.TryGetValue(board.Handle,out spacing)) spacing=0.18f;
        if(distance<spacing) return;
        Vector3 direction=(heel-last)*(1.0f/distance);
        // Emits at most 12 sets per call, drawing a new spacing after each. For 0.5 m travelled
        // and spacing 0.18, marks land at 0.18, then 0.18 plus the next spacing, until the
        // remainder is shorter than the next spacing.
        for(int i=0;distance>=spacing&&i<12;i++,spacing=FoamRandom(0.14f,0.23f))
        {
            last+=direction*spacing;distance-=spacing;
            EmitBoardFoam(last,side,Math.Abs(speed),length,railHalfWidth);
        }
        // last is the final emitted point, so leftover distance carries into the next call.
        foamLastPosition[board.Handle]=last;foamNextSpacing[board.Handle]=spacing;
    }
    private static float WakeRailHalfWidth(string model)
    {
        switch(model)
        {
            case "mz_noserider": return 0.295f;
            case "mz_egg": return 0.275f;
            case "mz_fish": return 0.28238f;
            case "mz_twin": return 0.25653f;
            case "mz_thruster": return 0.245f;
            case "mz_stepup": return 0.22256f;
            default: return 0.29f;
        }
    }
    /// <summary>
    /// Moves the point to 0.025 m above the water; returns false where WaterAt finds none.
    /// </summary>
    private bool FoamSurface(ref Vector3 p)
    {
        float water;
        if(!WaterAt(p,out water)) return false;
        p.Z=water+0.025f;
        return true;
    }
    private void FoamTri(Vector3 a,Vector3 b,Vector3 c,int alpha,int tone,string texture,float u1,float v1,float u2,float v2,float u3,float v3)
    {
        Function.Call(Hash.DRAW_TEXTURED_POLY,
            a.X,a.Y,a.Z,b.X,b.Y,b.Z,c.X,c.Y,c.Z,
            tone,tone,tone,alpha,FoamDictionary,texture,u1,v1,1f,u2,v2,1f,u3,v3,1f);
    }
    /// <summary>
    /// Fades alpha as 250·Opacity·(1 − age/Life)^1.3; at half life that is about 0.41 of full. The
    /// mark also drifts, spins and grows with age.
    /// </summary>
    private void DrawFoamCluster(FoamMark m)
    {
        float age=(Game.GameTime-m.Born)/1000f;
        float brightness=Math.Max(0,1f-age/m.Life);
        int alpha=(int)(250f*m.Opacity*Math.Pow(brightness,1.3));
        Vector3 center=m.Position+m.Drift*age;
        float angle=m.Rotation+m.Spin*age;
        float r=m.Radius+m.Growth*age;
        Vector3 x=new Vector3((float)Math.Cos(angle),(float)Math.Sin(angle),0f)*r;
        Vector3 y=new Vector3(-(float)Math.Sin(angle),(float)Math.Cos(angle),0f)*(r*m.Aspect);
        Vector3 p=center-x-y,q=center+x-y,s=center-x+y,t=center+x+y;
        // A mark is skipped whole if any corner is off the water.
        if(!FoamSurface(ref p)||!FoamSurface(ref q)||!FoamSurface(ref s)||!FoamSurface(ref t)) return;
        // Each quad is drawn in both windings so it shows from either side.
        FoamTri(p,q,t,alpha,m.Tone,m.Texture,0,0,1,0,1,1);
        FoamTri(p,t,s,alpha,m.Tone,m.Texture,0,0,1,1,0,1);
        FoamTri(t,q,p,alpha,m.Tone,m.Texture,1,1,1,0,0,0);
        FoamTri(s,t,p,alpha,m.Tone,m.Texture,0,1,1,1,0,0);
    }
    private void DrawSurfFoam()
    {
        if(Game.IsPaused) return;
        // Runs backwards so RemoveAt does not shift entries still to be visited; marks past their
        // life or over 70 m from the player are dropped.
        for(int i=surfFoam.Count-1;i>=0;i--)
        {
            FoamMark m=surfFoam[i];
            if(Game.GameTime-m.Born>m.Life*1000f||m.Position.DistanceTo(Game.Player.Character.Position)>70f) surfFoam.RemoveAt(i);
        }
        if(surfFoam.Count==0) return;
        // The texture dictionary is requested on each frame with marks, and nothing is drawn until
        // it has loaded.
        Function.Call(Hash.REQUEST_STREAMED_TEXTURE_DICT,FoamDictionary,false);foamTextureRequested=true;
        if(!Function.Call<bool>(Hash.HAS_STREAMED_TEXTURE_DICT_LOADED,FoamDictionary)) return;
        foreach(FoamMark m in surfFoam) DrawFoamCluster(m);
    }
}
