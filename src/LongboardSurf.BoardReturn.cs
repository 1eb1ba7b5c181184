/*
 * Hands a staff member's surfboard off to a long-lived return job and drives each job as a small
 * state machine. The job first takes over the service truck and dog from the shared service
 * fields, so the delivery logic stops touching them. Once departure begins, UpdateReturnedBoard
 * advances each job every tick. The courier walks the board to a free spot behind the truck, loads
 * it, boards and drives off; any failure falls back to walking away carrying the board, or to
 * dropping it on the ground. Jobs are released only when every entity they hold is gone or far
 * away and off screen. The remaining helpers manage boards carried on vehicle roofs and probe a
 * car's roof height.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

public sealed partial class LongboardSurf : Script
{
    /// <summary>
    /// Creates a job in the OnFoot stage and adds it to returnedBoards. If the staff member is the
    /// current service driver and the truck still exists, the truck moves into the job. If the
    /// staff member leads the delivery dog, the dog moves too. In both cases the shared service or
    /// dog fields are reset, so the job becomes the only owner of those entities.
    /// </summary>
    ReturnedBoard TrackReturnedBoard(Ped staff, Prop board, Vector3 carryOffset, Vector3 carryRotation, Vector3 deckRotation)
    {
        var job = new ReturnedBoard { Courier = staff, Board = board, CarryOffset = carryOffset, CarryRotation = carryRotation, DeckRotation = deckRotation, Stage = ReturnStage.OnFoot };
        returnedBoards.Add(job);
        if (serviceDriver == staff && serviceTruck != null && serviceTruck.Exists())
        {
            job.Truck = serviceTruck;
            serviceTruck = null; serviceDriver = null; servicePhase = 0; serviceBraking = false; serviceExitRecoveryPending = false; serviceParkAfter = 0;
        }
        if (dogLeader == staff)
        {
            job.Dog = deliveryDog;
            deliveryDog = null; dogLeader = null; dogInTruck = false; dogDeparting = false;
            dogVehicleTrip = false; dogLeadingApproach = false; dogHasFollowTask = false; departAfter = 0;
        }
        return job;
    }
    void BeginReturnedBoardDeparture(ReturnedBoard job)
    {
        // With no usable truck, the courier goes straight to the on-foot fallback instead of
        // walking to a vehicle.
        if (job.Truck == null || !job.Truck.Exists()) { ReturnOnFoot(job); return; }
        job.Stage = ReturnStage.WalkingToTruck;
        // The courier gets 30 seconds to reach the truck before UpdateReturnedBoard gives up and
        // sends him off on foot.
        job.Deadline = Game.GameTime + 30000;
        // Zeroing NextRoute lets the RouteReturnedBoard call below issue a walk task at once
        // instead of waiting out an old throttle.
        job.NextRoute = 0;
        Function.Call(Hash.SET_VEHICLE_HANDBRAKE, job.Truck.Handle, true);
        MaintainReturnedCarry(job);
        RouteReturnedBoard(job);
    }
    /// <summary>
    /// Finds a loading spot behind the truck: 0.9 m beyond the rear of its model bounds, tried at
    /// the centre and then 0.8 m to either side. For example, a rear bound of -2.6 places the point
    /// 3.5 m behind the truck origin. The first point that has ground, is not underwater and is not
    /// occupied wins.
    /// </summary>
    bool ReturnedApproach(ReturnedBoard job, out Vector3 target)
    {
        target = Vector3.Zero;
        var min = new OutputArgument(); var max = new OutputArgument();
        Function.Call(Hash.GET_MODEL_DIMENSIONS, job.Truck.Model.Hash, min, max);
        foreach (float side in new[] { 0f, -0.8f, 0.8f })
        {
            var point = job.Truck.GetOffsetPosition(new Vector3(side, min.GetResult<Vector3>().Y - 0.9f, 0f));
            var ground = new OutputArgument();
            // The ground probe starts 3 m above the truck. Ground more than 1.5 m above or below
            // the truck counts as unusable, which rejects ledges and drops.
            if (!Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, point.X, point.Y, job.Truck.Position.Z + 3f, ground, false, false) ||
                Math.Abs(ground.GetResult<float>() - job.Truck.Position.Z) > 1.5f) continue;
            // A water surface within 5 cm below the ground or anywhere above it means the spot is
            // submerged.
            if (WaterAt(point, out float sea) && sea > ground.GetResult<float>() - 0.05f) continue;
            // Checks a 0.45 m sphere at roughly torso height, ignoring the courier, so the
            // courier's own body never blocks the spot.
            if (Function.Call<bool>(Hash.IS_POSITION_OCCUPIED, point.X, point.Y, ground.GetResult<float>() + .85f, .45f, false, true, true, false, false, job.Courier.Handle, false)) continue;
            // The target is lifted 8 cm above the ground height.
            target = new Vector3(point.X, point.Y, ground.GetResult<float>() + .08f); return true;
        }
        return false;
    }
    void RouteReturnedBoard(ReturnedBoard job)
    {
        // Throttles the walk task. A failed search retries after 2 seconds, and a successful one
        // is reissued every 6.5 seconds, so the target follows the truck if it moves.
        if (Game.GameTime < job.NextRoute) return;
        if (!ReturnedApproach(job, out var target)) { job.NextRoute = Game.GameTime + 2000; return; }
        job.Approach = target;
        job.NextRoute = Game.GameTime + 6500;
        Function.Call(Hash.TASK_GO_TO_COORD_ANY_MEANS, job.Courier.Handle, target.X, target.Y, target.Z, 1f, 20000, .55f, 36, 0f);
        PlayCarry(job.Courier);
    }
    /// <summary>
    /// Returns true only while the courier lives and holds the board near the carry offset. A board
    /// that is detached or more than 15 cm off gets one reattach attempt. If it is still wrong
    /// after that, the caller grounds the board or falls back. The carry animation is checked at
    /// most once per second.
    /// </summary>
    bool MaintainReturnedCarry(ReturnedBoard job)
    {
        if (!IsLiving(job.Courier) || job.Board == null || !job.Board.Exists()) return false;
        job.Courier.IsPersistent = true; job.Board.IsPersistent = true; job.Board.IsVisible = true;
        if (!Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ENTITY, job.Board.Handle, job.Courier.Handle) ||
            job.Board.Position.DistanceToSquared(job.Courier.GetOffsetPosition(job.CarryOffset)) > .15f * .15f)
        {
            job.Board.Detach(); Attach(job.Board, job.Courier, job.CarryOffset, job.CarryRotation);
            if (!Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ENTITY, job.Board.Handle, job.Courier.Handle) ||
                job.Board.Position.DistanceToSquared(job.Courier.GetOffsetPosition(job.CarryOffset)) > .15f * .15f) return false;
        }
        if (Game.GameTime >= job.NextCarry)
        {
            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, job.Courier.Handle, CarryDict, CarryClip, 3)) PlayCarry(job.Courier);
            job.NextCarry = Game.GameTime + 1000;
        }
        return true;
    }
    /// <summary>
    /// Drops the board where it is and always freezes it. On dry ground it is set to the deck
    /// rotation and lowered so that the lowest of its eight rotated bounding-box corners sits 3.5
    /// cm above the ground. For example, ground at 10 and a lowest corner at -0.05 give a height of
    /// 10.085. The stage becomes Grounded even when the board no longer exists.
    /// </summary>
    void GroundReturnedBoard(ReturnedBoard job)
    {
        if (job.Board != null && job.Board.Exists())
        {
            var dropped = job.Board.Position;
            var collision = new OutputArgument();
            job.Board.Detach(); job.Board.IsVisible = true; job.Board.IsPersistent = true;
            if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, dropped.X, dropped.Y, dropped.Z + 2f, collision, false, false) &&
                (!WaterAt(dropped, out float water) || water <= collision.GetResult<float>() - .05f))
            {
                job.Board.Rotation = job.DeckRotation;
                var min = new OutputArgument(); var max = new OutputArgument();
                Function.Call(Hash.GET_MODEL_DIMENSIONS, job.Board.Model.Hash, min, max);
                float contact = float.MaxValue;
                Vector3 low = min.GetResult<Vector3>(), high = max.GetResult<Vector3>();
                foreach (float x in new[] { low.X, high.X }) foreach (float y in new[] { low.Y, high.Y }) foreach (float z in new[] { low.Z, high.Z })
                        contact = Math.Min(contact, RotateCargoPoint(new Vector3(x, y, z), job.DeckRotation).Z);
                job.Board.Position = new Vector3(dropped.X, dropped.Y, collision.GetResult<float>() - contact + .035f);
            }
            job.Board.IsPositionFrozen = true;
        }
        job.Stage = ReturnStage.Grounded;
    }
    void ReturnOnFoot(ReturnedBoard job)
    {
        // If the courier is already inside the truck, the job switches to Driving and keeps the
        // truck, which drives off with its handbrake released.
        if (job.Truck == null || !job.Truck.Exists() || !IsLiving(job.Courier) || !Function.Call<bool>(Hash.IS_PED_IN_VEHICLE, job.Courier.Handle, job.Truck.Handle, false))
        {
            // The dog may have been attached and frozen in the truck bed by SeatReturnedDog, so it
            // is freed and given collision again before walking.
            if (IsLiving(job.Dog)) { job.Dog.Detach(); job.Dog.IsPositionFrozen = false; Function.Call(Hash.SET_ENTITY_COLLISION, job.Dog.Handle, true, true); }
            if (MaintainReturnedCarry(job))
            {
                Function.Call(Hash.CLEAR_PED_TASKS, job.Courier.Handle);
                Function.Call(Hash.TASK_WANDER_STANDARD, job.Courier.Handle, 10f, 10);
                PlayCarry(job.Courier); job.Stage = ReturnStage.OnFoot;
            }
            else GroundReturnedBoard(job);
        }
        else
        {
            Function.Call(Hash.SET_VEHICLE_HANDBRAKE, job.Truck.Handle, false);
            Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, job.Courier.Handle, job.Truck.Handle, 12f, 786603);
            job.Stage = ReturnStage.Driving; return;
        }
        // After the on-foot branch the job stops holding the truck. The handbrake set at departure
        // is released and the game may despawn the vehicle.
        if (job.Truck != null && job.Truck.Exists()) { Function.Call(Hash.SET_VEHICLE_HANDBRAKE, job.Truck.Handle, false); job.Truck.MarkAsNoLongerNeeded(); }
        job.Truck = null;
    }
    void FollowReturnedCourier(ReturnedBoard job)
    {
        // Reissues the follow task at most every 4 seconds, and only while both the dog and the
        // courier are alive.
        if (!IsLiving(job.Dog) || !IsLiving(job.Courier) || Game.GameTime < job.NextDog) return;
        job.NextDog = Game.GameTime + 4000;
        // A dog already seated in the truck bed during boarding or driving stays there rather than
        // being told to follow.
        if ((job.Stage == ReturnStage.EnteringTruck || job.Stage == ReturnStage.Driving) && job.Truck != null && job.Truck.Exists() &&
            Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ENTITY, job.Dog.Handle, job.Truck.Handle)) return;
        // Keeps the dog about 1.8 m behind the courier.
        Function.Call(Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY, job.Dog.Handle, job.Courier.Handle, 1f, -1.8f, 0f, 1.7f, -1, 1.5f, true);
    }
    void SeatReturnedDog(ReturnedBoard job)
    {
        // Seats the dog only when CargoFloor reports a floor height at the cargo offset, and
        // attaches it at exactly that offset.
        if (!IsLiving(job.Dog) || !CargoFloor(job.Truck, .52f, -1.1f, out float floor)) return;
        Function.Call(Hash.CLEAR_PED_TASKS, job.Dog.Handle);
        Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, job.Dog.Handle, job.Truck.Handle, -1, .52f, -1.1f, floor, 0f, 0f, 0f, false, false, false, true, 2, true);
        Function.Call(Hash.REQUEST_ANIM_DICT, "creatures@retriever@amb@world_dog_sitting@base");
        // The sit animation plays only if the dictionary has already finished loading at this
        // moment.
        if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, "creatures@retriever@amb@world_dog_sitting@base"))
            Function.Call(Hash.TASK_PLAY_ANIM, job.Dog.Handle, "creatures@retriever@amb@world_dog_sitting@base", "base", 4f, -4f, -1, 1, 1f, false, false, false);
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a null or deleted entity counts as out of view on its
    /// own. A live one counts only when it is more than 120 m away and also off screen.
    /// </summary>
    static bool ReturnEntityOutOfView(Entity entity, Ped player)
    { return entity == null || !entity.Exists() || entity.Position.DistanceToSquared(player.Position) > 120f * 120f && !Function.Call<bool>(Hash.IS_ENTITY_ON_SCREEN, entity.Handle); }
    /// <summary>
    /// A dead player never releases a job. Null truck or dog slots count as out of view, so only
    /// the entities the job holds keep it alive.
    /// </summary>
    bool ReturnedJobOutOfView(ReturnedBoard job, Ped player)
    { return IsLiving(player) && ReturnEntityOutOfView(job.Board, player) && ReturnEntityOutOfView(job.Courier, player) && ReturnEntityOutOfView(job.Truck, player) && ReturnEntityOutOfView(job.Dog, player); }
    void UpdateReturnedBoard(Ped player)
    {
        // Iterates backwards so that RemoveAt does not skip the next job.
        for (int i = returnedBoards.Count - 1; i >= 0; i--)
        {
            var job = returnedBoards[i];
            if (ReturnedJobOutOfView(job, player)) { ReleaseReturnedBoard(job); returnedBoards.RemoveAt(i); continue; }
            // A vanished board leaves the job in place until its other entities are out of view.
            if (job.Board == null || !job.Board.Exists()) continue;
            // The courier can disappear while the board is being carried. Do not keep
            // waiting for a body that is gone; ground the board.
            if (!IsLiving(job.Courier))
            {
                if (job.Stage != ReturnStage.Grounded) GroundReturnedBoard(job);
                continue;
            }
            FollowReturnedCourier(job);
            if (job.Stage == ReturnStage.Grounded) continue;
            // A job in the OnFoot stage only needs its carry kept; once the carry fails, the board
            // is dropped.
            if (job.Stage == ReturnStage.OnFoot) { if (!MaintainReturnedCarry(job)) GroundReturnedBoard(job); continue; }
            if (job.Truck == null || !job.Truck.Exists()) { ReturnOnFoot(job); continue; }
            if (job.Stage == ReturnStage.WalkingToTruck)
            {
                if (!MaintainReturnedCarry(job)) { ReturnOnFoot(job); continue; }
                if (Game.GameTime > job.Deadline) { ReturnOnFoot(job); continue; }
                // Arrival needs the courier within 1.2 m of a freshly computed approach point and
                // within 1 m of it vertically. He must also be within 10 cm of the point or have
                // ClearCourierWalk accept the path.
                if (ReturnedApproach(job, out var approach) &&
                    job.Courier.Position.DistanceToSquared(approach) < 1.2f * 1.2f && Math.Abs(job.Courier.Position.Z - approach.Z) < 1f &&
                    (job.Courier.Position.DistanceToSquared(approach) < .1f * .1f || ClearCourierWalk(job.Courier, approach)))
                {
                    // Loading requires a stopped truck and a successful TryLoadServiceBoard. If
                    // either fails, the courier walks away with the board.
                    if (!DeliveryArrivalRules.Stopped(job.Truck.Speed) || !TryLoadServiceBoard(job.Board, job.Truck, job.DeckRotation)) { ReturnOnFoot(job); continue; }
                    StopOwnPose(job.Courier, CarryDict, CarryClip);
                    SeatReturnedDog(job);
                    // The enter task uses a 12-second timeout and seat -1. The stage deadline of
                    // 15 seconds sits above that timeout.
                    Function.Call(Hash.TASK_ENTER_VEHICLE, job.Courier.Handle, job.Truck.Handle, 12000, -1, 1.3f, 1, 0);
                    job.Stage = ReturnStage.EnteringTruck; job.Deadline = Game.GameTime + 15000;
                }
                else RouteReturnedBoard(job);
            }
            else if (job.Stage == ReturnStage.EnteringTruck)
            {
                // If the board came off the truck while the courier boards, ReturnOnFoot tries to
                // reattach it to him or drops it.
                if (!Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ENTITY, job.Board.Handle, job.Truck.Handle)) { ReturnOnFoot(job); continue; }
                if (Function.Call<bool>(Hash.IS_PED_IN_VEHICLE, job.Courier.Handle, job.Truck.Handle, false))
                {
                    Function.Call(Hash.SET_VEHICLE_HANDBRAKE, job.Truck.Handle, false);
                    Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, job.Courier.Handle, job.Truck.Handle, 12f, 786603);
                    job.Stage = ReturnStage.Driving;
                }
                else if (Game.GameTime > job.Deadline) ReturnOnFoot(job);
            }
            else if (job.Stage == ReturnStage.Driving && !Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ENTITY, job.Board.Handle, job.Truck.Handle))
                GroundReturnedBoard(job);
        }
    }
    /// <summary>
    /// Deletes the board and returns the courier, dog and truck to normal game control.
    /// </summary>
    void ReleaseReturnedBoard(ReturnedBoard job)
    {
        if (job.Board != null && job.Board.Exists()) job.Board.Delete();
        if (job.Courier != null && job.Courier.Exists()) { StopOwnPose(job.Courier, CarryDict, CarryClip); job.Courier.BlockPermanentEvents = false; job.Courier.MarkAsNoLongerNeeded(); }
        if (job.Dog != null && job.Dog.Exists()) { job.Dog.BlockPermanentEvents = false; job.Dog.MarkAsNoLongerNeeded(); }
        if (job.Truck != null && job.Truck.Exists()) { Function.Call(Hash.SET_VEHICLE_HANDBRAKE, job.Truck.Handle, false); job.Truck.MarkAsNoLongerNeeded(); }
    }
    /// <summary>
    /// Releases every job before clearing the list, so no entity is left persistent with nothing
    /// tracking it.
    /// </summary>
    void ClearReturnedBoard()
    {
        foreach (var job in returnedBoards) ReleaseReturnedBoard(job);
        returnedBoards.Clear();
    }
    bool OwnedOnRoof(string id)
    {
        foreach (var item in roofBoards) if (item.Owned && item.Board.Id == id) return true;
        return false;
    }
    void RestoreCargoPreview()
    {
        // Undoes any preview transparency and reattaches each skin at its offset, flipped 180
        // degrees about Y.
        foreach (var item in roofBoards) if (item.Skin != null && item.Skin.Exists())
        {
            Function.Call(Hash.RESET_ENTITY_ALPHA, item.Skin.Handle);
            if (item.Car != null && item.Car.Exists()) Attach(item.Skin, item.Car, item.Offset, new Vector3(0f, 180f, 0f));
        }
    }
    void ClearRoofCargo()
    {
        foreach (var item in roofBoards) if (item.Skin != null && item.Skin.Exists()) item.Skin.Delete();
        // selectingRoof is cleared along with the list so that no selection refers to a removed
        // entry.
        roofBoards.Clear(); selectingRoof = null;
    }
    /// <summary>
    /// Drops entries whose car is gone or dead or whose skin is gone, deleting the skin if it still
    /// exists.
    /// </summary>
    void CleanRoofCargo()
    {
        for (int i = roofBoards.Count - 1; i >= 0; i--)
        {
            var item = roofBoards[i];
            if (item.Car == null || !item.Car.Exists() || Function.Call<bool>(Hash.IS_ENTITY_DEAD, item.Car.Handle, false) || item.Skin == null || !item.Skin.Exists())
            { if (item.Skin != null && item.Skin.Exists()) item.Skin.Delete(); roofBoards.RemoveAt(i); }
        }
    }
    List<RoofBoard> Cargo(Vehicle car)
    {
        var result = new List<RoofBoard>();
        foreach (var item in roofBoards) if (item.Car != null && item.Car.Exists() && item.Car.Handle == car.Handle) result.Add(item);
        return result;
    }
    /// <summary>
    /// Casts three downward probes at y = centerY - 0.35, centerY and centerY + 0.35, from 0.75 m
    /// above top to 1 m below the car origin, ignoring the player. A hit counts only if it is this
    /// car and the surface normal faces mostly upward (Z at least 0.65). The height is the highest
    /// hit in car-local Z, and the result is true only when at least two of the three probes hit.
    /// </summary>
    bool RoofHeight(Vehicle car, Ped player, float x, float top, float centerY, out float height)
    {
        height = float.MinValue; int points = 0;
        foreach (float y in new[] { centerY - .35f, centerY, centerY + .35f })
        {
            var above = car.GetOffsetPosition(new Vector3(x, y, top + .75f));
            var bottom = car.GetOffsetPosition(new Vector3(x, y, -1f));
            int ray = Function.Call<int>(Hash.START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE, above.X, above.Y, above.Z, bottom.X, bottom.Y, bottom.Z, 2, player.Handle, 4);
            var hit = new OutputArgument(); var impact = new OutputArgument(); var normal = new OutputArgument(); var entity = new OutputArgument();
            // A result of 2 means the probe has completed. The hit flag and entity are then
            // checked.
            if (Function.Call<int>(Hash.GET_SHAPE_TEST_RESULT, ray, hit, impact, normal, entity) == 2 && hit.GetResult<int>() != 0 &&
                entity.GetResult<int>() == car.Handle && normal.GetResult<Vector3>().Z >= .65f)
            { var p = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, car.Handle, impact.GetResult<Vector3>().X, impact.GetResult<Vector3>().Y, impact.GetResult<Vector3>().Z); height = Math.Max(height, p.Z); points++; }
        }
        // When fewer than two probes hit, height may still hold float.MinValue or a single
        // reading, and the caller should not use it.
        return points >= 2;
    }
}
