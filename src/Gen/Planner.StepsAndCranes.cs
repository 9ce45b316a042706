/*
 * Lays out each climb step, then adds set pieces. For a step it finds the storey that carries the
 * entry floor, opens the entry and the previous step's exit, and links them in the route graph by
 * a bridge or jump edge. It then climbs floor by floor toward the out floor, using a shaft, a
 * one-storey hole or a wall climb to an opening, niche or roof, and adds every ledge reached to
 * SolutionSpots. Storeys form chains through Below, which TierAt walks upward. Cranes and a sunken
 * tower are each added after a Snapshot and undone with Restore when they cut the graph's minimum
 * transfers from terrace to plateau below the allowed count.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LostCity.Core;

namespace LostCity.Gen
{
	public sealed partial class Planner
	{
		/// <summary>At y, the storey of this chain that sits there.</summary>
		Building TierAt(Building b, float y)
		{
			var t = b;
			// Each pass scans all buildings for the one resting on t. The 0.01 slack lets a y
			// equal to a storey's top count as that storey, and a y above every storey gets the
			// topmost one.
			while (true)
			{
				if (y <= t.TopY + 0.01f) return t;
				var next = _p.Buildings.FirstOrDefault(x => x.Below == t);
				if (next == null) return t;
				t = next;
			}
		}

		/// <summary>Make sure this chain is as tall as the climb needs. This only ever adds storeys.</summary>
		void RaiseTo(Building b, float top)
		{
			var t = TopTier(b);
			// Storeys are 5.51 units tall, counted from the top tier's base: round up to cover
			// top, but round down under MaxTop. With base 0, top 20 and MaxTop 30 this gives
			// min(4, 5) = 4, and Floors only grows.
			var floors = Mathf.Min(Mathf.CeilToInt((top - t.BaseY) / 5.51f),
				Mathf.FloorToInt((MaxTop - t.BaseY) / 5.51f));   // up to a tower's crowning deck, no higher
			if (floors > t.Floors) t.Floors = floors;
		}

		/// <summary>Drop the storeys that rest directly on this one.</summary>
		void RemoveTiersAbove(Building b) => _p.Buildings.RemoveAll(x => x.Below == b);

		/// <summary>Open this step's entry (and the previous step's exit), join the two by a bridge or
		/// a jump, then lay the climb from the entry floor up to the out floor. Returns the spot the
		/// climber now stands on.</summary>
		int LayStep(Step st, Step prev, Step next, int prevSpot, Rng rng)
		{
			// the step is laid on the storey that carries its entry floor
			var b0 = st.B;
			// Looking the tier up by the entry floor's height means b can be an upper storey of
			// st.B's chain.
			var b = TierAt(b0, b0.FloorY(st.In));

			Vector3 End(Building cm, int face, float fs, int floor) => floor < cm.Floors
				? cm.FacePoint(face, fs, cm.FloorY(floor))                 // the storey's opening, just inside the facade
				: cm.FacePoint(face, fs, cm.TopY, -0.8f);                 // roof exit: out on the parapet

			float c;
			int bay, spot;
			// First step: the entry bay is the one under the building's centre on the entry face,
			// with Cx used for even faces and Cz for odd ones, and terrace and water are seeded
			// into the solution ahead of it.
			if (prev == null)
			{
				c = b.BayCenter(st.InFace, b.BayAt(st.InFace, st.InFace % 2 == 0 ? b.Cx : b.Cz));
				var entryBay = b.BayAt(st.InFace, c);
				b.Open(st.InFace, entryBay, st.In);
				_entryOpening = new Vector3Int(st.InFace, entryBay, st.In);
				b.Doors.Add(_entryOpening);
				spot = FloorSpot(b, st.In);
				_p.SolutionSpots.Add(_p.TerraceSpot);
				_p.SolutionSpots.Add(_p.WaterSpot);
				_p.SolutionSpots.Add(spot);
			}
			else
			{
				var pb = TierAt(prev.B, prev.B.FloorY(prev.Out));

				// the entry: an opening on the entry floor facing the previous building, or its roof
				if (st.In > b.Floors) st.In = b.Floors;   // no entry above the roof
				// Snapping the coordinate to its bay centre keeps the opening and the bridge end
				// on the same bay.
				c = FaceCoordToward(b, st.InFace, pb.Footprint, 2.5f);
				bay = b.BayAt(st.InFace, c);
				c = b.BayCenter(st.InFace, bay);
				if (st.In >= b.Floors) spot = RoofSpot(b);
				else
				{
					b.Open(st.InFace, bay, st.In);
					b.Doors.Add(new Vector3Int(st.InFace, bay, st.In));
					spot = FloorSpot(b, st.In);
				}
				// the exit of the previous step: a roof gap, or an opening on its out floor
				var pc = FaceCoordToward(pb, prev.OutFace, b.Footprint, 2.5f);
				var pbay = pb.BayAt(prev.OutFace, pc);
				pc = pb.BayCenter(prev.OutFace, pbay);
				// A roof exit needs no opening, so prevSpot keeps the value passed in. Otherwise
				// it is moved to the out floor's spot so the link starts from that floor.
				if (prev.Out >= pb.Floors) pb.RoofGaps.Add(new Vector2Int(prev.OutFace, pbay));
				else
				{
					pb.Open(prev.OutFace, pbay, prev.Out);
					pb.Doors.Add(new Vector3Int(prev.OutFace, pbay, prev.Out));
					prevSpot = FloorSpot(pb, prev.Out);
				}

				if (st.BridgeIn)
				{
					var from = End(pb, prev.OutFace, pc, prev.Out);
					var to = End(b, st.InFace, c, st.In);
					// When blocked, exit bays shifted by 1, -1, 2, -2 are paired with entry bays
					// shifted by 0, 1, -1, 2, -2 in that order; the first clear pair is opened in
					// addition and replaces the bridge ends. With pbay 3 and bay 2 the first try
					// is (4, 2), then (4, 3).
					if (!BridgeClear(from, to, pb, b, true))                 // a neighbour in the way: nearby bays
					{
						bool freed = false;
						foreach (var db in new[] { 1, -1, 2, -2 })
							foreach (var di in new[] { 0, 1, -1, 2, -2 })
							{
								if (freed) break;
								var bb = pbay + db;
								var ii = bay + di;
								if (bb < 0 || bb >= pb.Bays(prev.OutFace) || ii < 0 || ii >= b.Bays(st.InFace)) continue;
								var f2 = End(pb, prev.OutFace, pb.BayCenter(prev.OutFace, bb), prev.Out);
								var t2 = End(b, st.InFace, b.BayCenter(st.InFace, ii), st.In);
								if (BridgeClear(f2, t2, pb, b, true)) { freed = true; from = f2; to = t2; pbay = bb; bay = ii;
									if (prev.Out < pb.Floors) { pb.Open(prev.OutFace, bb, prev.Out); pb.Doors.Add(new Vector3Int(prev.OutFace, bb, prev.Out)); }
									if (st.In < b.Floors) { b.Open(st.InFace, ii, st.In); b.Doors.Add(new Vector3Int(st.InFace, ii, st.In)); } }
							}
						// With no clear pair the bridge still goes on the first bays and only a
						// note records it.
						if (!freed) _p.Notes.Add($"bridge {pb.Name} -> {b.Name} clips a neighbour (no clear bays)");
					}
					_p.Bridges.Add(new BridgePlan { From = from, To = to, SpotA = prevSpot, SpotB = spot, Chain = true });
					Edge(prevSpot, spot, EdgeKind.Bridge, 0f, true);
					if (prev.Out >= pb.Floors) pb.RoofGaps.Add(new Vector2Int(prev.OutFace, pbay));
					if (st.In >= b.Floors) b.RoofGaps.Add(new Vector2Int(st.InFace, bay));
				}
				else
					Edge(prevSpot, spot, EdgeKind.Jump, 0f, false);

				_p.SolutionSpots.Add(spot);
			}

			int fl = st.In;
			var face = st.InFace;
			var aTarget = c;
			int host = spot;
			var tier = b;
			bool padded = false;
			// Most storeys one climb may cover: Budget less 3, in storeys, at least 1. With Budget
			// 20 that is floor(17 / 5.51) = 3.
			var maxPit = Mathf.Max(1, Mathf.FloorToInt((Budget - 3f) / 5.51f));

			for (int guard = 0; fl < st.Out; guard++)
			{
				// The guard ends the step after 65 passes and leaves it short of st.Out.
				if (guard > 64) { _p.Notes.Add($"climb layout gave up in {b0.Name} at floor {fl} (target {st.Out})"); break; }
				var left = st.Out - fl;
				// Sampling 0.5 units above floor fl picks the storey that carries the next climb.
				var above = TierAt(b0, b0.FloorY(fl) + 0.5f);
				// A new tier is entered only once fl has reached the current tier's top. The pass
				// advances no floor: the climber stands on the lower tier's roof spot and aims
				// anew.
				if (above != tier && fl >= tier.Floors)
				{
					// the storey above rests on this tier's roof: the climb goes on from that roof,
					// towards a random bay of a random face
					var surface = RoofSpot(tier);
					tier = above;
					_p.SolutionSpots.Add(surface);
					host = surface;
					padded = false;
					face = rng.Range(0, 4);
					aTarget = tier.BayCenter(face, rng.Range(0, tier.Bays(face)));
					continue;
				}
				tier = above;
				// The climb spans a random number of storeys, capped first by what is left to
				// st.Out and then by the tier's top.
				var take = Mathf.Min(left, rng.Range(2, maxPit + 1));
				if (fl + take > tier.Floors) take = tier.Floors - fl;
				if (take <= 0)
				{
					// no storey carries this height: the layout ends here, short of its target
					if (TierAt(b0, b0.FloorY(fl) + 0.5f) == tier) // fl sits at tier's own top
					{
						Trace?.Invoke($"    {b0.Name}: top reached at floor {fl} (tier {tier.Name} floors {tier.Floors}, first {tier.FirstFloor}) before target {st.Out}; tiers: " +
							string.Join(",", _p.Buildings.Where(x => x.Below == b0).Select(x => $"{x.Name}:{x.FirstFloor}-{x.Floors}")));
						break;
					}
					fl = tier.Floors;     // the climb reaches tier's top and continues on the next tier
					continue;
				}
				var toFloor = fl + take;
				var height = take * 5.51f;
				var roll = rng.Value();
				// Shafts and holes need the climber on a real floor above the tier's first floor,
				// not in a niche.
				bool canMove = !padded && fl > tier.FirstFloor;
				// The empty-Shafts test allows at most one shaft per tier, and only on tiers at
				// least 28 by 28.
				bool wideEnough = canMove && tier.W >= 28 && tier.D >= 28 && tier.Shafts.Count == 0;

				// One roll serves both branches. A roll under 0.30 that fails the shaft test can
				// still produce a hole when take is 1.
				if (wideEnough && toFloor < tier.Floors && take >= 3 && take <= 5 && roll < 0.30f)
				{
					// a shaft up through the middle of a wide tier, never to its top storey
					var sh = MakeShaft(tier, fl, toFloor, rng);
					tier.Shafts.Add(sh);
					var callFloor = FloorSpot(tier, toFloor);
					// If the climber stands elsewhere, for instance on a roof or entry spot, it is
					// first moved onto floor fl's spot so the edge starts there.
					if (host != FloorSpot(tier, fl)) EnsureFloorEntry(tier, fl, ref host);
					Edge(host, callFloor, EdgeKind.Shaft, height, true);
					host = callFloor;
				}
				else if (canMove && take == 1 && roll < 0.45f && toFloor < tier.Floors)
				{
					// a one-storey hole
					tier.Holes.Add(new Vector2Int(fl, rng.Range(0, 4)));
					var callFloor = FloorSpot(tier, toFloor);
					if (host != FloorSpot(tier, fl)) EnsureFloorEntry(tier, fl, ref host);
					Edge(host, callFloor, EdgeKind.Hole, height, true);
					host = callFloor;
				}
				else
				{
					int cf = face;
					// open the approach bay on this floor, unless the climber stands on the roof or in a niche
					if (host != _roofSpot.GetValueOrDefault(tier.Id, -1) && !padded)
					{
						var pitBay = tier.BayAt(cf, aTarget);
						if (fl > tier.FirstFloor && fl < tier.Floors) tier.Open(cf, pitBay, fl);
					}
					// Sideways allowance is what the budget leaves after 2 units and the climb
					// height. With Budget 20 and two storeys: 20 - 2 - 11.02 = 6.98.
					var keep = Mathf.Max(0f, Budget - 2f - height);   // yard floor to climb trigger at most
					var lateral = cf;
					// LonelyLedge serves here as a probability, and elsewhere as a cost factor for
					// downward edges.
					if (rng.Chance(LonelyLedge) && keep > 6f)
					{
						// the climb may go on round the corner, on a neighbouring wall
						var perp = (cf + (rng.Chance(0.5f) ? 1 : 3)) % 4;
						// lat is the distance from the aim point to the corner. What is left of
						// keep decides whether the climb turns, and under 1 unit it stays on the
						// same face.
						var lat = Mathf.Abs(aTarget - EndCoord(tier, cf, perp));
						var along = keep - lat;
						if (along < 1f) { lateral = cf; c = OffsetAlong(tier, cf, aTarget, keep, rng); }
						else { lateral = perp; c = InsetFromCorner(tier, cf, perp, rng.Range(1f, Mathf.Min(along, 10f))); }
					}
					else
						c = OffsetAlong(tier, cf, aTarget, keep, rng);
					int nb = tier.BayAt(lateral, c);
					padded = false;
					if (toFloor >= tier.Floors)
					{
						host = RoofSpot(tier);            // the climb ends on the roof
					}
					else
					{
						// below the out floor the ledge is sometimes a niche
						int niche = toFloor < st.Out && rng.Chance(0.45f) ? TryNiche(tier, lateral, nb, rng.Chance(RopeAboveRoof) ? nb + 1 : nb, toFloor, rng) : -1;
						// padded stops the next pass from opening an approach bay or starting a
						// shaft or hole from the niche.
						if (niche >= 0) { host = niche; padded = true; }
						else
						{
							// otherwise an opening on the exit floor
							tier.Open(lateral, nb, toFloor);
							host = FloorSpot(tier, toFloor);
						}
					}
					// The next climb aims from the bay just reached on the face just used.
					face = lateral; aTarget = tier.BayCenter(lateral, nb);
				}
				_p.SolutionSpots.Add(host);               // every climb ledge is an option
				fl = toFloor;
			}

			return host;
		}

		/// <summary>Move the climber onto this floor's spot.</summary>
		void EnsureFloorEntry(Building b, int k, ref int cur)
		{
			cur = FloorSpot(b, k);
		}

		/// <summary>Coordinate of a footprint edge along the wall you walk to leave from a face toward another.</summary>
		static float EndCoord(Building b, int face, int toward)
		{
			// right holds when toward is the next face in index order. For example face 0 toward 1
			// gives X1, and face 0 toward 3 gives X0.
			bool right = (face + 1) % 4 == toward;
			switch (face)
			{
				case 0: return right ? b.X1 : b.X0;
				case 1: return right ? b.Z1 : b.Z0;
				case 2: return right ? b.X0 : b.X1;
				default: return right ? b.Z0 : b.Z1;
			}
		}

		/// <summary>Coordinate of the wall point <paramref name="inset"/> units from the corner where the
		/// climber comes round from the face it is leaving.</summary>
		static float InsetFromCorner(Building b, int from, int face, float inset)
		{
			// The same right test as EndCoord picks which end of face the inset is measured from.
			// For example from 0 onto face 1 gives Z0 + inset.
			bool right = (from + 1) % 4 == face;
			switch (face)
			{
				case 0: return right ? b.X0 + inset : b.X1 - inset;
				case 1: return right ? b.Z0 + inset : b.Z1 - inset;
				case 2: return right ? b.X1 - inset : b.X0 + inset;
				default: return right ? b.Z1 - inset : b.Z0 + inset;
			}
		}

		/// <summary>A coordinate about a bay to one side of <paramref name="a"/> (never further than
		/// <paramref name="maxLateral"/>), kept 1.5 units inside the face.</summary>
		static float OffsetAlong(Building b, int face, float a, float maxLateral, Rng rng)
		{
			// Even faces run along x and odd faces along z, and the result stays 1.5 units inside
			// either end.
			var mn = (face % 2 == 0 ? b.X0 : b.Z0) + 1.5f;
			var mx = (face % 2 == 0 ? b.X1 : b.Z1) - 1.5f;
			// The draw lies between the bay width and maxLateral, whichever is smaller first, and
			// is then capped at maxLateral. With bay 6 and max 4 it is always 4.
			var d = rng.Range(Mathf.Min(b.BayWidth(face), maxLateral), Mathf.Max(b.BayWidth(face), maxLateral));
			d = Mathf.Min(d, maxLateral);
			var c = rng.Chance(0.5f) ? a + d : a - d;
			// If the chosen side falls outside the face, the offset is taken to the other side,
			// then clamped.
			if (c < mn || c > mx) c = a + (c < mn ? d : -d);
			return Mathf.Clamp(c, mn, mx);
		}

		static Shaft MakeShaft(Building b, int from, int to, Rng rng)
		{
			const float size = 3.4800003f;
			const float depth = 3.4800003f;
			// The shaft centre is jittered up to 15% of the building's width and depth off its
			// centre, and the opening face is random.
			var cx = b.Cx + rng.Range(-0.15f, 0.15f) * b.W;
			var cz = b.Cz + rng.Range(-0.15f, 0.15f) * b.D;
			return new Shaft { X0 = cx - size * 0.5f, X1 = cx + size * 0.5f, Z0 = cz - depth * 0.5f, Z1 = cz + depth * 0.5f, From = from, To = to, DoorFace = rng.Range(0, 4) };
		}

		void AddSetPieces()
		{
			var rng = Rng.For(_seed, "setpieces", 0);
			// At least 4, otherwise 60% of _chainTransfers rounded; 10 transfers give 6.
			var threshold = Mathf.Max(4, Mathf.RoundToInt(_chainTransfers * 0.6f));
			// Several crane attempts run in turn, and each places at most one crane.
			for (int i = rng.Range(2, 5), k = 0; k < i; k++) TryCrane(rng, threshold);
			TrySunkenTower(rng, threshold);
		}

		static Vector3 Normal(int f) => Building.FaceNormal(f);

		/// <summary>Gap between a building's facade and a rectangle, measured along that axis.</summary>
		static float AxisGap(Building b, int f, Rect r) => f switch
		{
			0 => b.Z0 - r.yMax, 1 => r.xMin - b.X1, 2 => r.yMin - b.Z1, _ => b.X0 - r.xMax,
		};

		/// <summary>A thin rectangle from base to tip, widened by <paramref name="halfWidth"/> each side.</summary>
		static Rect StripRect(Vector3 a, Vector3 b, float halfWidth)
			=> Rect.MinMaxRect(Mathf.Min(a.x, b.x) - halfWidth, Mathf.Min(a.z, b.z) - halfWidth,
				Mathf.Max(a.x, b.x) + halfWidth, Mathf.Max(a.z, b.z) + halfWidth);

		bool TryCrane(Rng rng, int threshold)
		{
			// Candidates are unbroken buildings with nothing resting on them whose roofs stand
			// more than 20 units over the flood.
			var roofs = _p.Buildings.Where(b => !b.Broken && TopTier(b) == b && b.TopY > _flood + 20f).ToList();
			var cand = new List<(Building mast, Building target, float score)>();
			foreach (var a in roofs)
			{
				// A mast needs an 18 by 18 roof and no crane on or aimed at it, and a target must
				// not carry a crane.
				if (a.W < 18 || a.D < 18) continue;
				if (_p.Cranes.Any(c => c.Building == a.Id || c.Target == a.Id)) continue;
				foreach (var t in roofs)
				{
					if (t == a) continue;
					if (_p.Cranes.Any(c => c.Building == t.Id)) continue;
					var gap = Graph.RectGap(a.Footprint, t.Footprint);
					var dn = t.TopY - a.TopY;
					// Pairs need a gap of 8 to 38 units and a target roof between 20 below and 2
					// above the mast roof. The score is random minus 0.02 per unit from 18, so a
					// gap of 28 costs 0.2.
					if (gap < 8 || gap > 38 || dn < -20f || dn > 2f) continue;
					cand.Add((a, t, rng.Value() - Mathf.Abs(gap - 18f) * 0.02f));
				}
			}

			var baseMt = MakeGraph(_s.ShortcutBudget).MinTransfers(_p.TerraceSpot, _p.PlateauSpot);
			// With no route yet, the threshold applies. Otherwise a crane must not lower the
			// current minimum, or the threshold if that is smaller.
			var want = baseMt < 0 ? threshold : Mathf.Min(threshold, baseMt);
			// Only the 16 best pairs are tried, and the first that passes every test is kept.
			foreach (var (mast, target, _) in cand.OrderByDescending(o => o.score).Take(16))
			{
				var face = FaceToward(mast, target.Footprint);
				var ns = face % 2 == 0;
				var fs = FaceCoordToward(mast, face, target.Footprint, 4f);
				var targetLo = ns ? target.X0 : target.Z0;
				var targetHi = ns ? target.X1 : target.Z1;
				// The face coordinate must sit at least 2.5 units inside the target's extent along
				// that face.
				if (fs < targetLo + 2.5f || fs > targetHi - 2.5f) continue;   // the jib must line up with the target's span

				// Reach from the mast over the gap and five units onto the target
				var gap = AxisGap(mast, face, target.Footprint);
				var targetD = ns ? target.D : target.W;
				var mastD = ns ? mast.D : mast.W;
				if (gap < 8 || targetD < 9) continue;
				// Reach is the 4.5-unit mast inset plus the gap plus 5 onto the target; a gap of
				// 20 gives 29.5.
				var len = 4.5f + gap + 5f;
				if (len > 50f) continue;

				// Raised over the mast roof and above the target roof
				var jibY = mast.TopY + rng.Range(6f, 9f);
				// Example: mast top 40, target top 38, roll 7: jib at 47, already over 40.5, so
				// craneTall is 7 and within 5 to 11.
				jibY = Mathf.Max(jibY, target.TopY + 2.5f);
				if (jibY - target.TopY <= 8.5f) jibY = Mathf.Min(jibY, target.TopY + 8.5f);
				jibY = Mathf.Min(jibY, target.TopY + 28.6f + 0.5f + RopeUnderJib);
				var craneTall = jibY - mast.TopY;
				if (craneTall < 5f || craneTall > 11f) continue;

				var n = Normal(face);
				var rootPos = mast.FacePoint(face, fs, mast.TopY, -4.5f);
				var tip = rootPos + n * len;
				var poleRect = StripRect(rootPos, tip, 0.7f);   // the spot the rider trigger searches
				var hitRect = StripRect(rootPos, tip, 2.4f);    // everything the jib and its rope can strike

				// A roof or bridge the jib would run through rules out this pair
				bool blocked = false;
				foreach (var o in _p.Buildings)
					if (o != mast && o != target && o.Footprint.Overlaps(hitRect) && o.TopY + HookW > jibY - 4f) blocked = true;
				foreach (var bp in _p.Bridges)
					for (int i = 0; i <= 10 && !blocked; i++)
					{
						// Each bridge is sampled at 11 points along its span.
						var p = Vector3.Lerp(bp.From, bp.To, i / 10f);
						if (hitRect.Contains(new Vector2(p.x, p.z)) && Mathf.Abs(p.y - jibY) < 5f) blocked = true;
					}
				if (blocked) continue;

				// The snapshot is taken before any spot or edge is added, so Restore can undo the
				// whole crane.
				var state = Snapshot();
				var crane = new Crane
				{
					Building = mast.Id, Target = target.Id, Mast = rootPos, Dir = n,
					JibY = jibY, Length = len,
					CounterLength = Mathf.Clamp(Mathf.Min(len * 0.32f, mastD - 4.5f - 3f), 0f, CraneRopeMax),
				};
				var jibSpot = AddSpot(new Spot
				{
					Kind = SpotKind.Rim, Y = jibY, Center = (rootPos + tip) * 0.5f + Vector3.up * (jibY - mast.TopY),
					Rect = poleRect, Label = $"crane jib {mast.Name}->{target.Name}",
				});
				crane.Spot = jibSpot;
				var roof = RoofSpot(mast);
				// the jib is climbed from the mast roof
				Edge(roof, jibSpot, EdgeKind.Climb, craneTall, false);
				// Going back down costs the climb height scaled by LonelyLedge.
				Edge(jibSpot, roof, EdgeKind.Climb, craneTall * LonelyLedge, false);
				_p.Cranes.Add(crane);

				// A rope hangs only when the jib is more than 7 units above the target roof.
				if (jibY - target.TopY > 7f)
				{
					// Rope hanging off the sky end, down to the far roof
					var tail = tip + n * 0.25f;
					tail.y = jibY - RopeUnderJib;
					crane.RopeTop = tail;
					// The rope must reach from the tail to RopeAboveRoof above the target roof.
					var need = tail.y - target.TopY - RopeAboveRoof;
					var far = RoofSpot(target);
					if (need <= CraneRopeMax)
					{
						// One rope reaches the roof
						crane.RopeLength = need;
						Climb(far, jibSpot, jibY - target.TopY);
					}
					else
					{
						// Too long for one rope: a hook midway and a second rope below it
						var half = (need - RopeAboveRoof - 0.5f) * 0.5f;
						crane.RopeLength = half;
						crane.HookTop = tail.y - RopeAboveRoof - half;
						crane.Rope2Top = new Vector3(tail.x, crane.HookTop - 0.5f, tail.z) + n * 1.05f;
						crane.Rope2Length = crane.Rope2Top.y - target.TopY - RopeAboveRoof;
						var hook = AddSpot(new Spot
						{
							Kind = SpotKind.Rim, Y = crane.HookTop, Center = new Vector3(tail.x, crane.HookTop, tail.z),
							Rect = Rect.MinMaxRect(tail.x - 0.8f, tail.z - 0.8f, tail.x + 0.8f, tail.z + 0.8f),
							Label = $"crane hook {mast.Name}->{target.Name}",
						});
						Climb(hook, jibSpot, jibY - crane.HookTop);
						Climb(far, hook, crane.HookTop - target.TopY);
					}
				}

				// A crane shortcut must keep the run meaningful: if it shortens the best route, drop it.
				var newMt = MakeGraph(_s.ShortcutBudget).MinTransfers(_p.TerraceSpot, _p.PlateauSpot);
				// Restore rolls back the spots and edges, and the crane is taken out of the list
				// separately.
				if (newMt >= 0 && newMt < want) { Restore(state); _p.Cranes.Remove(crane); continue; }

				_p.Notes.Add($"crane on {mast.Name} reaching over {target.Name}: jib {len:F0} long at y {jibY:F0} " +
					$"(mast {craneTall:F1} above the roof)");
				return true;
			}

			void Climb(int lo, int hi, float h)
			{
				// Vine edges cost 0.45 per unit of height, and the reverse edge is scaled by
				// LonelyLedge.
				Edge(lo, hi, EdgeKind.Vine, h * 0.45f, false);
				Edge(hi, lo, EdgeKind.Vine, h * 0.45f * LonelyLedge, false);
			}

			return false;
		}

		bool TrySunkenTower(Rng rng, int threshold)
		{
			// Gaps in the main line of building fronts
			var fronts = _p.Buildings.Where(b => b.Below == null).Select(b => new Vector2(b.Z0, b.Z1)).OrderBy(v => v.x).ToList();
			var gaps = new List<Vector2>();
			float reach = _fieldZ0;
			foreach (var f in fronts)
			{
				// reach tracks the furthest far edge, so overlapping fronts merge. A gap counts
				// when the next front starts over 11 units past it, and never before reach has
				// moved off the field's edge.
				if (f.x > reach + 11f && reach > _fieldZ0 + 1f) gaps.Add(new Vector2(reach, f.x));
				reach = Mathf.Max(reach, f.y);
			}
			if (gaps.Count == 0) return false;
			// The widest gap wins, with up to 4 units of random jitter.
			var gap = gaps.OrderByDescending(g => g.y - g.x + rng.Range(0f, 4f)).First();
			var span = gap.y - gap.x;
			// A span of 30 gives width 19 and a span of 15 gives 12.8. A span of 10 clamps to 8.5,
			// which is over span - 2 and so is rejected.
			var width = span >= 21f ? span - 11f : Mathf.Clamp(span - 2.2f, 8.5f, 16f);   // under 21 u: a 2.2 u rim
			if (width < 8.5f || width > span - 2f) return false;

			// The tower lies along the street in that gap, just above the flood
			var len = rng.Range(55f, 105f);
			var cityX0 = _xMin + 10f;
			var cityX1 = _xMax - 10f;
			// Length is capped by the city's x range less 10 units at each side.
			if (cityX1 - cityX0 < len) len = cityX1 - cityX0;
			var x0 = rng.Range(cityX0, cityX1 - len);
			var centreZ = (gap.x + gap.y) * 0.5f + rng.Range(-0.3f, RopeAboveRoof);
			var yA = _flood + rng.Range(1.3f, 2.6f);
			var yB = _flood + rng.Range(RopeAboveRoof, 1.1f);
			// The two ends stand at different heights over the flood, and the coin picks which x
			// end is A.
			var plusOnA = rng.Chance(0.5f);
			var tower = new SunkenTower
			{
				A = new Vector3(plusOnA ? x0 + len : x0, yA, centreZ),
				B = new Vector3(plusOnA ? x0 : x0 + len, yB, centreZ),
				Width = width, Roll = rng.Range(-4f, 4f),
			};

			var state = Snapshot();
			var sp = AddSpot(new Spot
			{
				Kind = SpotKind.Rim, Building = -4, Y = (yA + yB) * 0.5f, Center = (tower.A + tower.B) * 0.5f,
				Rect = Rect.MinMaxRect(x0, centreZ - width * 0.5f, x0 + len, centreZ + width * 0.5f), Label = "sunken tower",
			});
			tower.Spot = sp;
			// The water is the tower's only link, so routes reach it from the water.
			Edge(sp, _p.WaterSpot, EdgeKind.Walk, 0f, true); // walkable to and from the water
			_p.Sunken.Add(tower);

			var newMt = MakeGraph(_s.ShortcutBudget).MinTransfers(_p.TerraceSpot, _p.PlateauSpot);
			// Unlike a crane, the tower is tested against the threshold alone.
			if (newMt >= 0 && newMt < threshold) { Restore(state); _p.Sunken.Remove(tower); return false; }

			_p.Notes.Add($"sunken tower in the street at z {centreZ:F0}: {len:F0} long, {width:F1} wide");
			return true;
		}
	}
}
