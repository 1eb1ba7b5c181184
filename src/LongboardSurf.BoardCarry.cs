/*
 * Handles the player's longboard outside active surfing. Each tick UpdateCompanion reads the H
 * key, gives stored-board, courier and collection flows first claim, and otherwise lets the player
 * take a loose beach surfboard, carry it, set it down or return it. TakeBoard builds the board
 * from two props: an invisible longboard root in beachBoard and a visible copy of the beach board
 * in beachSkin. FitBeachSkin derives the skin's offset, half-dimensions and deck and carry angles
 * from its model bounds. Carrying and grounding move beachSkin between the ped and the root, and
 * ConfirmAttachment checks each attach over a few frames, while FindGarageRackWall spends a fixed
 * budget of ray probes looking for a covered wall spot with a clear approach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using Keys = System.Windows.Forms.Keys;

public sealed partial class LongboardSurf : Script
{
	private void UpdateCompanion()
	{
		// While ChopOwnsBoardMotion is set, only pickupHeld follows the live H state and nothing
		// else runs, so no pickup, prompt or put-away happens this tick.
		if (ChopOwnsBoardMotion)
		{
			pickupHeld = Game.IsKeyPressed(Keys.H);
			return;
		}

		bool pickup = Edge(Keys.H, ref pickupHeld);
		// HandleStoredBoard sees the press first and, when it returns true, takes the whole tick.
		if (HandleStoredBoard(pickup))
		{
			return;
		}

		// With no active board and no press, only the beach-board prompt is shown; a press falls
		// through so TakeBoard can run below.
		if (owner == null && !pickup)
		{
			ShowBeachBoardPickup(Game.Player.Character);
			return;
		}

		Ped player = Game.Player.Character;
		// An active board is put away when the player dies, enters a vehicle, is not the owner
		// ped, or either board prop is gone; with no owner these conditions just end the tick.
		if (!IsLiving(player) ||
			player.IsInVehicle() ||
			(owner != null &&
			 (player.Handle != owner.Handle ||
			  !HasLooseBoard ||
			  beachSkin == null || !beachSkin.Exists())))
		{
			if (owner != null)
			{
				PutAway();
			}
			return;
		}

		// Another board in use wins over the longboard: an active longboard is put away and a
		// press only gets a notice.
		if (OtherBoardInUse(player))
		{
			if (owner != null)
			{
				PutAway();
			}
			if (pickup)
			{
				BoardNotice("Put away your current board before taking the longboard.");
			}
			return;
		}

		// Collection and then delivery couriers take the tick in that order, before any normal
		// carry or surf handling.
		if (collectionCourier != null)
		{
			UpdateBoardCollection(player, pickup);
			return;
		}

		if (courier != null)
		{
			UpdateDelivery(player, pickup);
			return;
		}

		if (boardCarried &&
			surfMode == SurfMode.None &&
			!player.IsInWater &&
			!IsOwnedActive(player) &&
			NearbyRoofCar(player) == null)
		{
			SetInstructions("H", "Return board");
		}
		if (CanParkGroundBoard(player))
		{
			ShowBeachBoardPickup(player);
		}

		// A press with an owned board that cannot be parked asks for its return; otherwise
		// TakeBoard runs, which parks a grounded owned board first.
		if (pickup)
		{
			if (owner != null && !CanParkGroundBoard(player))
			{
				RequestBoardReturn(player);
			}
			else
			{
				TakeBoard(player);
			}
			return;
		}

		// Once per second while carrying, the carry clip is restarted if it stopped, and the skin
		// is re-attached at the current bone position.
		if (boardCarried && Game.GameTime >= nextCarryCheck)
		{
			nextCarryCheck = Game.GameTime + 1000;
			if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM,
				player.Handle, CarryDict, CarryClip, 3))
			{
				PlayCarry(player);
			}
			AlignCarry(player);
		}

		UpdateSurf(player);
	}

	/// <summary>
	/// Checked again after every wait in this code, because frames pass and the player may die,
	/// change, enter a vehicle or take another board meanwhile.
	/// </summary>
	private bool Available(Ped p)
	{
		return IsLiving(p) && Game.Player.Character.Handle == p.Handle &&
			   !p.IsInVehicle() && !OtherBoardInUse(p);
	}

	private void TakeBoard(Ped p)
	{
		Model skinModel;
		// FindBeachBoard also returns the model of the board it found, which becomes the model of
		// the visible skin.
		Prop source = FindBeachBoard(p, out skinModel);
		if (source == null) { BoardNotice("Stand beside a loose beach surfboard and press H."); return; }
		// Same rule as in UpdateCompanion: with an owned board that cannot be parked, the press
		// belongs to the return request.
		if (owner != null && !CanParkGroundBoard(p)) return;
		Model longboardModel = new Model("dlb_longboard");
		Prop newBoard = null;
		bool ownershipClaimed = false;
		try
		{
			if (!longboardModel.IsInCdImage ||
				!longboardModel.Request(2500) ||
				!skinModel.Request(2500))
			{
				BoardNotice("Your board is unavailable right now.");
				return;
			}
			Function.Call(Hash.REQUEST_ANIM_DICT, CarryDict);
			Function.Call(Hash.REQUEST_ANIM_DICT, SurfDict);
			// Both dictionaries share one three-second wall-clock limit, with one frame yielded
			// per pass.
			DateTime animLimit = DateTime.UtcNow.AddSeconds(3);
			while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, CarryDict) ||
				   !Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, SurfDict))
			{
				if (DateTime.UtcNow >= animLimit)
				{
					BoardNotice("Your board is not ready. Try again shortly.");
					return;
				}
				Script.Wait(0);
			}
			// The waits above let frames pass, so the player and source are checked again: source
			// still visible, within 2 m reach and not held by any ped.
			if (!Available(p) || !source.Exists() || !source.IsVisible ||
				BoardReachDistance(p, source) > 2f ||
				Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ANY_PED, source.Handle))
			{
				return;
			}
			newBoard = World.CreatePropNoOffset(longboardModel, p.Position, false);
			if (newBoard == null || !newBoard.Exists())
			{
				BoardNotice("Could not create the longboard.");
				return;
			}
			// An owned board on the ground is parked before the new one is claimed; if parking
			// fails, only the new root is deleted.
			if (owner != null && !ParkGroundBoard(p))
			{
				newBoard.Delete();
				newBoard = null;
				return;
			}
			beachBoard = newBoard;
			// From here the props belong to owner, so later failures go through PutAway instead of
			// deleting the root alone.
			ownershipClaimed = true;
			owner = p;
			beachBoard.IsPersistent = true;
			beachBoard.IsVisible = false;
			beachSkin = World.CreatePropNoOffset(skinModel, source.Position, false);
			if (beachSkin == null || !beachSkin.Exists()) { PutAway(); return; }
			beachSkin.IsPersistent = true;
			// FitBeachSkin must run before CarryBoard, because the carry offset and angles use the
			// half-dimensions, skinCenter and carryAngles it sets.
			OutputArgument lo = new OutputArgument();
			OutputArgument hi = new OutputArgument();
			Function.Call(Hash.GET_MODEL_DIMENSIONS, skinModel.Hash, lo, hi);
			FitBeachSkin(lo.GetResult<Vector3>(), hi.GetResult<Vector3>());
			if (!CarryBoard(p)) { PutAway(); BoardNotice("Could not attach the longboard."); return; }
			// The source is checked again because CarryBoard may yield frames.
			if (!source.Exists() || !source.IsVisible || BoardReachDistance(p, source) > 2f)
			{
				PutAway();
				return;
			}
			// The source's model and position are kept before hiding it; a source that stays
			// visible undoes the whole pickup.
			borrowedSource = source;
			sourceHash = source.Model.Hash;
			sourcePosition = source.Position;
			source.IsVisible = false;
			if (source.IsVisible)
			{
				PutAway();
				BoardNotice("Could not pick up this beach board.");
				return;
			}
			// Zero clears any pending automatic launch.
			autoLaunchAfter = 0;
			BoardNotice("Longboard ready. Face out to sea and walk into the water. H puts it away.");
		}
		catch (Exception)
		{
			// Failures after ownership was claimed go through PutAway; earlier ones only delete
			// the new root.
			if (ownershipClaimed)
			{
				PutAway();
			}
			else if (newBoard != null && newBoard.Exists())
			{
				newBoard.Delete();
			}
			BoardNotice("Could not pick up that board. Your other boards are unchanged.");
		}
		finally
		{
			// Model references are released whether the pickup succeeded or not.
			longboardModel.MarkAsNoLongerNeeded();
			skinModel.MarkAsNoLongerNeeded();
		}
	}

	private static bool CheckCarryClip()
	{
		// A carry clip of 0.2 s or less counts as unavailable.
		if (Function.Call<float>(Hash.GET_ANIM_DURATION,
				CarryDict, CarryClip) > 0.2f) return true;
		BoardNotice("You cannot pick up this board right now.");
		return false;
	}
	private void PlayCarry(Ped p)
	{
		Function.Call(Hash.TASK_PLAY_ANIM, p.Handle, CarryDict, CarryClip,
			8f, -8f, -1, 49, 0f, false, false, false);
	}
	private bool CarryBoard(Ped p)
	{
		// Requires both props and an available ped; the dictionary gets up to 1500 ms of game
		// time, one frame per pass.
		if (!HasLooseBoard || !Available(p)) return false;
		Function.Call(Hash.REQUEST_ANIM_DICT, CarryDict);
		int limit = Game.GameTime + 1500;
		while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, CarryDict) &&
			   Game.GameTime < limit) Script.Wait(0);
		if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, CarryDict) ||
			!CheckCarryClip()) return false;
		// The root is frozen without collision while the skin moves from it onto the ped.
		Function.Call(Hash.FREEZE_ENTITY_POSITION, beachBoard.Handle, true);
		Function.Call(Hash.SET_ENTITY_COLLISION, beachBoard.Handle, false, false);
		beachSkin.Detach();
		AlignCarry(p);
		boardCarried = ConfirmAttachment(p, p);
		if (boardCarried)
		{
			PlayCarry(p);
			// The first carry check in UpdateCompanion then comes after 200 ms instead of a full
			// second.
			nextCarryCheck = Game.GameTime + 200;
		}
		else if (HasLooseBoard && beachSkin.Exists())
		{
			// Do not leave a half-applied carry grip or a detached/hidden deck
			// if the native attachment call or acknowledgement fails.
			beachSkin.Detach();
			Attach(beachSkin, beachBoard, skinCenter, deckAngles);
		}
		return boardCarried;
	}
	private bool ConfirmAttachment(Ped rider, Entity parent)
	{
		// Up to five checks with a frame between them, four waits in all; losing the rider or the
		// skin returns false early.
		for (int i = 0; i < 5; i++)
		{
			if (!Available(rider) || !HasLooseBoard ||
				beachSkin == null || !beachSkin.Exists()) return false;
			if (Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ENTITY,
				beachSkin.Handle, parent.Handle)) return true;
			if (i < 4) Script.Wait(0);
		}
		return false;
	}
	private void AlignCarry(Ped p)
	{
		// The bone's world position is turned into the ped's local space, since Attach takes an
		// offset relative to its parent.
		Vector3 upper = Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, p.Handle, 40269, 0f, 0f, 0f);
		Vector3 breast = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS,
			p.Handle, upper.X, upper.Y, upper.Z);
		// The offsets scale with half thickness and half width using the same 0.208 and 0.978
		// factors as OnEdge, so they follow the board turned onto its edge.
		Vector3 at = breast + new Vector3(
			0.035f + 0.35f * halfThickness - 0.208f * halfWidth,
			0.09f, 0.978f * halfWidth - 0.56f);
		Attach(beachSkin, p, at + OnEdge(skinCenter), carryAngles);
	}
	/// <summary>
	/// Rotates a vector about the Y axis, with -0.208 and 0.978 as the cosine and sine of roughly
	/// 102 degrees: (1,0,0) becomes (-0.208, 0, 0.978) and Y is unchanged.
	/// </summary>
	private static Vector3 OnEdge(Vector3 v)
	{
		return new Vector3(-0.208f * v.X - 0.978f * v.Z, v.Y,
						   0.978f * v.X - 0.208f * v.Z);
	}
	/// <summary>
	/// Turns three axis vectors into Euler angles in degrees, the first from asin(y.Z). When |y.Z|
	/// exceeds 0.99999, the second is fixed at 0 and the third taken from x to avoid a degenerate
	/// atan2. Identity axes give (0,0,0).
	/// </summary>
	private static Vector3 Angles(Vector3 x, Vector3 y, Vector3 z)
	{
		bool singular = Math.Abs(y.Z) > 0.99999f;
		float deg = 180f / (float)Math.PI;
		return new Vector3(
			(float)Math.Asin(y.Z),
			singular ? 0f : (float)Math.Atan2(-x.Z, z.Z),
			(float)(singular ? Math.Atan2(x.Y, x.X) : Math.Atan2(-y.X, y.Y))) * deg;
	}
	private static void Attach(Prop prop, Entity parent, Vector3 at, Vector3 rot)
	{
		Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, prop.Handle, parent.Handle,
			-1, at.X, at.Y, at.Z, rot.X, rot.Y, rot.Z, false, false, false, true, 2, true);
	}
	private void FitBeachSkin(Vector3 lo, Vector3 hi)
	{
		Vector3 ext = hi - lo;
		// For activePriretoBoard, the model's X and Y extents are taken as width and length, with
		// a fixed 0.04 m half thickness and offset and no deck rotation, and carryAngles is just
		// the OnEdge turn.
		if (activePriretoBoard != null)
		{
			halfWidth = ext.X * 0.5f;
			halfLength = ext.Y * 0.5f;
			halfThickness = 0.04f;
			skinCenter = new Vector3(0f, 0f, -0.04f);
			deckAngles = Vector3.Zero;
			carryAngles = Angles(OnEdge(new Vector3(1f, 0f, 0f)),
								 OnEdge(new Vector3(0f, 1f, 0f)),
								 OnEdge(new Vector3(0f, 0f, 1f)));
			// noseScale is (halfLength - 0.3) / 1.18 clamped to 0.35..1.25: a 2.66 m board gives
			// about 0.87, and a 1 m board clamps to 0.35.
			noseScale = Math.Max(0.35f, Math.Min(1.25f, ((ext.Y * 0.5f) - 0.3f) / 1.18f));
			Function.Call(Hash.SET_ENTITY_COLLISION, beachSkin.Handle, false, false);
			return;
		}
		// Example: extents (0.6, 2.7, 0.1) sort to (0.1, 0.6, 2.7) with axes Z, X, Y, giving half
		// width 0.3, half length 1.35 and half thickness 0.05.
		Vector3[] axes = { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) };
		float[] sizes = { ext.X, ext.Y, ext.Z };
		// Smallest axis is thickness; middle and largest are width and length.
		Array.Sort(sizes, axes);
		halfWidth = sizes[1] * 0.5f;
		halfLength = sizes[2] * 0.5f;
		Vector3 lengthAxis = axes[2];
		// Thickness runs along the negative short axis and width is length × thickness, so the
		// three axes form a right-handed set.
		Vector3 thicknessAxis = -axes[0];
		Vector3 widthAxis = Vector3.Cross(lengthAxis, thicknessAxis);
		// X, Y and Z hold the x, y and z components of the width, length and thickness axes.
		Vector3 X = new Vector3(widthAxis.X, lengthAxis.X, thicknessAxis.X);
		Vector3 Y = new Vector3(widthAxis.Y, lengthAxis.Y, thicknessAxis.Y);
		Vector3 Z = new Vector3(widthAxis.Z, lengthAxis.Z, thicknessAxis.Z);
		Vector3 mid = (lo + hi) * 0.5f;
		// The box midpoint is expressed in those axes and negated, so the skin is offset by minus
		// its own bounding-box centre.
		skinCenter = -(X * mid.X + Y * mid.Y + Z * mid.Z);
		halfThickness = sizes[0] * 0.5f;
		deckAngles = Angles(X, Y, Z);
		carryAngles = Angles(OnEdge(X), OnEdge(Y), OnEdge(Z));
		Function.Call(Hash.SET_ENTITY_COLLISION, beachSkin.Handle, false, false);
		noseScale = Math.Max(0.35f, Math.Min(1.25f, ((sizes[2] * 0.5f) - 0.3f) / 1.18f));
	}

	private static bool CheckPoseClip(string clip)
	{
		// Same 0.2 s duration rule as CheckCarryClip, for a clip in SurfDict.
		if (Function.Call<float>(Hash.GET_ANIM_DURATION, SurfDict, clip) > 0.2f)
		{
			return true;
		}
		BoardNotice("That move is unavailable right now.");
		return false;
	}

	private bool RackRay(Vector3 a, Vector3 b, out Vector3 point, out Vector3 normal)
	{
		point = b;
		normal = Vector3.Zero;
		// Each search gets at most 800 probes; past that, every call reports a miss without
		// casting.
		if (rackSearchRays >= 800) return false;
		// The count before increment triggers a one-frame wait on the 24th, 48th and later probes,
		// spreading a long search over frames.
		if ((rackSearchRays++ % 24) == 23) Script.Wait(0);
		int ray = Function.Call<int>(Hash.START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE,
			a.X, a.Y, a.Z, b.X, b.Y, b.Z, 1, 0, 7);
		OutputArgument hit = new OutputArgument(),
					   impact = new OutputArgument(),
					   surface = new OutputArgument(),
					   material = new OutputArgument();
		// A hit needs result status 2 and a nonzero hit flag; otherwise point stays b and normal
		// zero.
		bool ok = Function.Call<int>(Hash.GET_SHAPE_TEST_RESULT, ray,
			hit, impact, surface, material) == 2 &&
				  hit.GetResult<int>() != 0;
		point = ok ? impact.GetResult<Vector3>() : b;
		normal = ok ? surface.GetResult<Vector3>() : Vector3.Zero;
		return ok;
	}

	private bool RackFloor(Vector3 at, out Vector3 floor)
	{
		Vector3 n;
		// Probes from 1 m above to 3 m below, accepting only surfaces whose normal has |Z| above
		// 0.7, at most about 45 degrees from level.
		return RackRay(at + new Vector3(0, 0, 1), at - new Vector3(0, 0, 3),
					  out floor, out n) && Math.Abs(n.Z) > 0.7f;
	}

	private bool FindGarageRackWall(Vector3 anchor, out Vector3 position, out float heading)
	{
		// Resets the probe budget that RackRay counts.
		rackSearchRays = 0;
		position = anchor;
		heading = 0f;
		Vector3 groundHit;
		if (!RackFloor(anchor, out groundHit)) return false;
		Vector3 start = groundHit + new Vector3(0, 0, 1.2f), hit, normal;
		bool found = false;
		float bestRank = float.MinValue;
		// r = 0 tests the anchor; r = 1..96 cover 16 headings 22.5 degrees apart on rings of 2 to
		// 12 m. For example, r = 20 gives (19 % 16) × 22.5 = 67.5 degrees at 2 + (19 / 16) × 2 = 4
		// m.
		for (int r = 0; r < 97 && rackSearchRays < 800; r++)
		{
			Vector3 testStart = start;
			if (r > 0)
			{
				testStart += SurfForward(((r - 1) % 16) * 22.5f) *
					(2f + (((r - 1) / 16) * 2f));
			}
			Vector3 probeFloor;
			if (!RackFloor(testStart - new Vector3(0, 0, 0.5f), out probeFloor)) continue;
			testStart = probeFloor + new Vector3(0, 0, 1.2f);
			// A candidate must be covered: an upward probe within 7 m must hit at least 2.2 m
			// above its floor.
			if (!RackRay(testStart, testStart + new Vector3(0, 0, 7f), out hit, out normal)) continue;
			if (hit.Z - probeFloor.Z < 2.2f) continue;
			for (int i = 0; i < 16 && rackSearchRays < 800; i++)
			{
				Vector3 direction = SurfForward(i * 22.5f);
				Vector3 wall, wallNormal;
				// Walls are searched within 5 m in 16 directions, and only near-vertical faces
				// with normal |Z| up to 0.15 count.
				if (!RackRay(testStart, testStart + direction * 5f, out wall, out wallNormal) ||
					Math.Abs(wallNormal.Z) > 0.15f) continue;
				wallNormal.Z = 0f;
				wallNormal.Normalize();
				// The flattened normal is turned to face the probe start, pointing out of the
				// wall.
				if (Vector3.Dot(wallNormal, testStart - wall) < 0f)
				{
					wallNormal = -wallNormal;
				}
				Vector3 rackCentre = wall + wallNormal * 0.65f;
				Vector3 stable;
				if (!RackFloor(rackCentre, out stable)) continue;
				Vector3 side = new Vector3(-wallNormal.Y, wallNormal.X, 0f);
				bool clear = true;
				// Each of three supports 0.9 m apart must hit a parallel face (|dot| at least 0.9)
				// within 1.15 m of the first wall hit, have floor within 0.08 m of the rack floor
				// 0.25 m out, and be empty from 0.15 to 1.7 m above it.
				for (int support = -1; support <= 1; support++)
				{
					Vector3 through = stable + side * (support * 0.9f) +
						new Vector3(0, 0, 1.25f);
					Vector3 supportHit, supportNormal;
					if (!RackRay(through, through - wallNormal * 0.8f,
								 out supportHit, out supportNormal) ||
						Math.Abs(Vector3.Dot(supportNormal, wallNormal)) < 0.9f ||
						Math.Abs((supportHit - wall).Length()) > 1.15f)
					{
						clear = false;
						break;
					}
					Vector3 supportFloor;
					if (!RackFloor(stable + side * (support * 0.9f) +
									wallNormal * 0.25f, out supportFloor) ||
						Math.Abs(supportFloor.Z - stable.Z) > 0.08f)
					{
						clear = false;
						break;
					}
					if (RackRay(stable + side * (support * 0.9f) + wallNormal * 0.25f +
							new Vector3(0, 0, 0.15f),
						stable + side * (support * 0.9f) + wallNormal * 0.25f +
							new Vector3(0, 0, 1.7f), out supportHit, out supportNormal))
					{
						clear = false;
						break;
					}
				}
				if (!clear) { continue; }
				float travel = stable.DistanceTo(groundHit);
				// The rack spot must be within 8 m of the start and within 0.5 m of its height.
				if (travel > 8f || Math.Abs(stable.Z - groundHit.Z) > 0.5f)
				{
					continue;
				}
				// A tip 1.2 m out must be level within 0.12 m, have a ceiling between 1.8 and 5.5
				// m, and be empty from 0.2 to 1.7 m.
				Vector3 tip = stable + wallNormal * 1.2f, tipFloor, tipHit, tipNormal;
				if (!RackFloor(tip, out tipFloor) ||
					Math.Abs(tipFloor.Z - stable.Z) > 0.12f) continue;
				if (!RackRay(tipFloor + new Vector3(0, 0, 1.8f),
						tipFloor + new Vector3(0, 0, 5.5f),
						out tipHit, out tipNormal) ||
					RackRay(tipFloor + new Vector3(0, 0, 0.2f),
						tipFloor + new Vector3(0, 0, 1.7f), out tipHit, out tipNormal)) continue;
				bool pathClear = true;
				float headroom = 0f;
				Vector3 previousFloor = groundHit;
				// The approach from the start to the tip is walked in steps of at most 0.5 m; a
				// 3.2 m run gives 7 steps.
				int steps = Math.Max(1, (int)Math.Ceiling(groundHit.DistanceTo(tipFloor) / 0.5f));
				for (int k = 1; k <= steps; k++)
				{
					Vector3 sample = groundHit +
						(tipFloor - groundHit) * ((float)k / steps);
					Vector3 sampleFloor;
					// A floor step over 0.2 m or a blocker at 0.65 or 1.4 m fails the path.
					if (!RackFloor(sample, out sampleFloor) ||
						Math.Abs(sampleFloor.Z - previousFloor.Z) > 0.2f)
					{
						pathClear = false;
						break;
					}
					foreach (float probeHeight in new[] { 0.65f, 1.4f })
					{
						Vector3 blockHit, blockNormal;
						if (RackRay(previousFloor + new Vector3(0, 0, probeHeight),
							sampleFloor + new Vector3(0, 0, probeHeight),
							out blockHit, out blockNormal))
						{
							pathClear = false;
							break;
						}
					}
					if (!pathClear) break;
					Vector3 blocker, blockerNormal;
					// headroom adds covered distance but resets on any open sample, so it measures
					// only the last covered stretch before the tip.
					if (RackRay(sampleFloor + new Vector3(0, 0, 1.8f),
						sampleFloor + new Vector3(0, 0, 5.5f),
						out blocker, out blockerNormal))
					{
						headroom += sampleFloor.DistanceTo(previousFloor);
					}
					else
					{
						headroom = 0f;
					}
					previousFloor = sampleFloor;
				}
				if (!GarageRackRules.Accept(travel, stable.Z - groundHit.Z,
					headroom, pathClear)) continue;
				float rank = GarageRackRules.Score(headroom, travel);
				// The highest Score wins, and ties keep the earlier candidate.
				if (rank <= bestRank) continue;
				bestRank = rank;
				found = true;
				position = stable;
				// Heading comes from the wall normal: (0, -1) gives 0 degrees and (1, 0) gives 90.
				heading = (float)(Math.Atan2(wallNormal.X, -wallNormal.Y) * 180.0 / Math.PI);
				// A candidate with at least 4 m of cover within 7 m ends the search at once.
				if (headroom >= 4f && travel <= 7f) return true;
			}
		}
		return found;
	}

	private bool BoardGround(Vector3 point, float maximumWaterDepth, out float ground)
	{
		ground = 0f;
		OutputArgument z = new OutputArgument();
		// Ground is searched from 3 m above the point and must be finite and within 2 m of it;
		// where WaterAt reports water, its depth over the ground may not exceed maximumWaterDepth.
		if (!Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD,
			point.X, point.Y, point.Z + 3f, z, false, false)) return false;
		ground = z.GetResult<float>();
		float waterZ;
		return !float.IsNaN(ground) && !float.IsInfinity(ground) &&
			   Math.Abs(ground - point.Z) < 2f &&
			   (!WaterAt(point, out waterZ) ||
				waterZ - ground <= maximumWaterDepth);
	}
	private bool SetBoardOnGround(Ped player)
	{
		Vector3 fwd = SurfForward(player.Heading);
		Vector3 right = SurfForward(player.Heading + 90f);
		// The board goes to the player's right, 0.9 m beyond half its width.
		Vector3 center = player.Position + right * (halfWidth + 0.9f);
		float bestFloor;
		if (!BoardGround(center, 0f, out bestFloor)) return false;
		float lowestFloor = bestFloor;
		float highestFloor = bestFloor;
		// Corners at 90% of half length and full half width are sampled; any failure cancels, and
		// the highest floor sets the board height so no corner sinks.
		foreach (float nose in new[] { -1f, 1f })
		{
			foreach (float side in new[] { -1f, 1f })
			{
				float floor;
				if (!BoardGround(center + fwd * (halfLength * 0.9f * nose) +
								 right * (halfWidth * side), 0f,
								 out floor)) return false;
				if (floor > bestFloor) bestFloor = floor;
				lowestFloor = Math.Min(lowestFloor, floor);
				highestFloor = Math.Max(highestFloor, floor);
			}
		}
		// More than 0.3 m between the lowest and highest samples counts as too uneven.
		if (highestFloor - lowestFloor > 0.3f) return false;
		// activePriretoBoard skins add no half thickness; every board gets 0.025 m of clearance.
		center.Z = bestFloor + (activePriretoBoard == null ? halfThickness : 0f) + 0.025f;
		StopCarryPose();
		beachSkin.Detach();
		beachBoard.Detach();
		beachBoard.Position = center;
		beachBoard.Rotation = new Vector3(0f, 180f, player.Heading);
		Attach(beachSkin, beachBoard, skinCenter, deckAngles);
		// If the skin does not confirm on the root, it goes back onto the player with the carry
		// clip and the board stays carried.
		if (!ConfirmAttachment(player, beachBoard))
		{
			AlignCarry(player);
			PlayCarry(player);
			return false;
		}
		Function.Call(Hash.FREEZE_ENTITY_POSITION, beachBoard.Handle, true);
		Function.Call(Hash.SET_ENTITY_COLLISION, beachBoard.Handle, false, false);
		// From here the board counts as grounded and recoverable, and automatic launch waits 1.5
		// s.
		boardPlacedOnLand = true;
		boardCarried = false;
		swimRequested = false;
		recoveryBoard = beachBoard;
		recoveryPed = player.Handle;
		recoveryReady = Game.GameTime;
		autoLaunchAfter = Game.GameTime + 1500;
		return true;
	}
	private void GroundBoardHint(string key, string label)
	{
		// instructionKeys is a flat array of key and label pairs; matching pairs are removed
		// walking backwards, so RemoveRange shifts no pair not yet visited, then the new pair is
		// appended.
		List<string> instructions = new List<string>(instructionKeys ?? new string[0]);
		for (int i = instructions.Count - 2; i >= 0; i -= 2)
		{
			if (instructions[i] == key) instructions.RemoveRange(i, 2);
		}
		instructions.Add(key);
		instructions.Add(label);
		instructionKeys = instructions.ToArray();
	}
	private bool HandleGroundBoard(Ped player)
	{
		// The key edge is read before any early return, so the held state follows the key on every
		// call.
		bool press = Edge(ChopAboard ? Keys.F : Keys.E, ref groundBoardHeld);
		if (surfMode != SurfMode.None || !HasLooseBoard || beachSkin == null ||
			!beachSkin.Exists() || !IsLiving(player) || player.IsInVehicle()) return false;
		bool inWater = Function.Call<bool>(Hash.IS_ENTITY_IN_WATER, player.Handle);
		float floor;
		if (boardCarried)
		{
			// While carrying on dry ground with no water, the put-down hint shows and a press
			// tries SetBoardOnGround.
			if (inWater || !BoardGround(player.Position, 0f, out floor)) return false;
			GroundBoardHint("E", "Put down board");
			if (press && !SetBoardOnGround(player))
				BoardNotice("Find a clear, flatter patch of dry ground for the board.");
			return true;
		}
		// Pickup needs the player within 2.5 m, compared squared, and the board on ground under at
		// most 0.65 m of water.
		if (player.Position.DistanceToSquared(beachBoard.Position) > 2.5f * 2.5f ||
			!BoardGround(beachBoard.Position, 0.65f, out floor)) return false;
		if (inWater)
		{
			// Pick up from waist-deep surf, but not from chest-deep water.
			if (!HeadAboveWater(player) || !BoardGround(player.Position, 1f, out floor)) return false;
		}
		GroundBoardHint(ChopAboard ? "F" : "E", "Pick up board");
		if (press)
		{
			// With ChopAboard, F is the key and LandSurfChop(true) runs before the carry.
			if (ChopAboard)
			{
				LandSurfChop(true);
			}
			if (CarryBoard(player))
			{
				// A successful pickup clears grounded and recovery state and delays automatic
				// launch by 2 s.
				boardPlacedOnLand = false; recoveryBoard = null; swimRequested = false;
				surfacedSince = -1;
				autoLaunchAfter = Game.GameTime + 2000;
			}
		}
		return true;
	}
	/// <summary>
	/// True only for the owner's board lying on land, not carried or surfing, with both props
	/// present and no courier or collection running.
	/// </summary>
	private bool CanParkGroundBoard(Ped player)
	{
		return owner != null && owner.Handle == player.Handle &&
			   boardPlacedOnLand && !boardCarried && surfMode == SurfMode.None &&
			   HasLooseBoard && beachSkin != null && beachSkin.Exists() &&
			   courier == null && collectionCourier == null;
	}
	private bool OwnedOnGround(string id)
	{
		// Counts only entries for the current character's model that are owned, carry the given
		// board id, and still have both root and skin.
		foreach (GroundStoredBoard stored in groundBoards)
		{
			if (stored.Character == Game.Player.Character.Model.Hash && stored.Owned &&
				stored.Board != null && stored.Board.Id == id &&
				stored.Root.Exists() && stored.Skin.Exists()) return true;
		}
		return false;
	}
}
