using System.Collections.Generic;
using UnityEngine;

namespace LostCity.Gen
{
    public enum SpotKind { Terrace, Floor, Roof, Plateau, Ledge, Water, Peak, Rim, Niche, Stone, Balcony }
    public enum EdgeKind { Walk, Drop, Skip, Climb, Vine, Jump, Bridge, Shaft, Hole }

    public sealed class PlanEdge
    {
        public int From;
        public int To;
        public EdgeKind Kind;
        public float Cost;   // stamina
    }

    // A wall face that a climber might grapple. Coordinates run along the face: X for
    // N/S walls, Z for E/W walls.
    public struct Anchor
    {
        public int Building;
        public int Face;      // 0 = -Z, 1 = +X, 2 = +Z, 3 = -X
        public float A0, A1;
    }

    // Graph of where a climber can be and what it costs to get there, in the climber's own
    // stamina. Walking between spots that already exist is free; this graph exists for the
    // transitions between heights that the terrain does not connect.
    public sealed class Graph
    {
        public const float MaxJump = 2.8f;    // between the feet of two standing spots
        public const float MaxDrop = 9f;      // a clean fall
        public const float DownCost = 0.4f;   // descending is cheap, but not free

        public readonly List<PlanEdge>[] Out;
        private readonly CityPlan _plan;
        private readonly Dictionary<int, Building> _byId = new Dictionary<int, Building>();
        public static float WallMult = 1.8f;

        public Graph(CityPlan plan, float budget, IList<Building> pseudo)
        {
            _plan = plan;
            foreach (var b in plan.Buildings) _byId[b.Id] = b;
            foreach (var p in pseudo) _byId[p.Id] = p;

            int n = plan.Spots.Count;
            Out = new List<PlanEdge>[n];
            for (int i = 0; i < n; i++) Out[i] = new List<PlanEdge>();
            foreach (var e in plan.Edges)
                if (e.Kind != EdgeKind.Vine || e.Cost <= budget) Out[e.From].Add(e);

            // All the surfaces a climber could be standing on, and the faces they could
            // grab. Every surface measured from every anchor on its own building.
            var baseAnchors = new List<Anchor>[n];
            var rects = new List<Rect>[n];
            for (int i = 0; i < n; i++)
            {
                baseAnchors[i] = BaseAnchors(plan.Spots[i]);
                rects[i] = StandRects(plan.Spots[i]);
                AddAdjacencyAnchors(plan.Spots[i], rects[i], baseAnchors[i]);
            }

            var byBuilding = new Dictionary<int, List<(int spot, Anchor a)>>();
            for (int s = 0; s < n; s++)
                foreach (var a in baseAnchors[s])
                {
                    if (!byBuilding.TryGetValue(a.Building, out var list))
                        byBuilding[a.Building] = list = new List<(int, Anchor)>();
                    list.Add((s, a));
                }

            // Faces on the same building are reachable to each other: go up, around the
            // corner, come down.
            var adj = new Dictionary<long, float>();
            foreach (var kv in byBuilding)
            {
                var b = _byId[kv.Key];
                float mult = ClimbMult(b);
                var list = kv.Value;
                for (int i = 0; i < list.Count; i++)
                    for (int j = 0; j < list.Count; j++)
                    {
                        int from = list[i].spot, to = list[j].spot;
                        if (from == to) continue;
                        float rise = plan.Spots[to].Y - plan.Spots[from].Y;
                        float climb = rise > 0 ? rise : -rise * DownCost;
                        if (climb * mult > budget) continue;
                        float lateral = Lateral(b, list[i].a, list[j].a);
                        float cost = (climb + lateral) * mult;
                        if (cost > budget) continue;
                        long key = (long)from << 32 | (uint)to;
                        if (!adj.TryGetValue(key, out float prev) || prev > cost) adj[key] = cost;
                    }
            }
            foreach (var kv in adj)
                Out[kv.Key >> 32].Add(new PlanEdge
                {
                    From = (int)(kv.Key >> 32), To = (int)(kv.Key & 0xffffffffL),
                    Kind = EdgeKind.Climb, Cost = kv.Value
                });

            // Jumps and drops between nearby surfaces, with more reach the further down they land.
            var bounds = new Rect[n];
            for (int i = 0; i < n; i++)
            {
                if (rects[i].Count == 0) continue;
                Rect r = rects[i][0];
                foreach (var rr in rects[i])
                    r = Rect.MinMaxRect(Mathf.Min(r.xMin, rr.xMin), Mathf.Min(r.yMin, rr.yMin),
                        Mathf.Max(r.xMax, rr.xMax), Mathf.Max(r.yMax, rr.yMax));
                bounds[i] = r;
            }
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    if (i == j || rects[i].Count == 0 || rects[j].Count == 0) continue;
                    var a = plan.Spots[i]; var b = plan.Spots[j];
                    if (a.Building == b.Building && a.Building >= 0) continue;   // roof of own span
                    float drop = b.Y - a.Y;
                    if (drop > 0.6f || drop < -MaxDrop) continue;
                    if (RectGap(bounds[i], bounds[j]) > MaxJump + Mathf.Max(0, -drop) * 0.25f) continue;
                    float best = float.MaxValue;
                    foreach (var ra in rects[i]) foreach (var rb in rects[j])
                            best = Mathf.Min(best, RectGap(ra, rb));
                    if (best > MaxJump + Mathf.Max(0, -drop) * 0.25f) continue;
                    Out[i].Add(new PlanEdge { From = i, To = j,
                        Kind = drop < -2f ? EdgeKind.Drop : EdgeKind.Skip, Cost = 0 });
                }
        }

        // One pseudo-building costs more stamina to climb than an ordinary facade.
        private static float ClimbMult(Building b) => b.Id == -3 ? WallMult : 1f;

        // What a climber pays to roam along the surface between two handholds on the same
        // building: how far it travels in each direction, going around whichever way is
        // shorter. Charging the straight-line distance instead is what lets a rising
        // graph invent a shortcut through one wall.
        private static float Lateral(Building b, Anchor p, Anchor q)
        {
            if (p.Face == q.Face)
                return Mathf.Max(0, Mathf.Max(p.A0, q.A0) - Mathf.Min(p.A1, q.A1));
            float best = float.MaxValue;
            for (int dir = 1; dir >= -1; dir -= 2)
            {
                float d = 0;
                int face = p.Face;
                float at = dir == 1 ? EndTowards(b, face, true) : EndTowards(b, face, false);
                d += DistToCoord(p, at);
                bool found = false;
                for (int step = 0; step < 4; step++, face = (face + dir + 4) % 4)
                {
                    int nf = (face + dir + 4) % 4;
                    float corner = CornerCoord(b, face, nf);
                    if (nf == q.Face) { d += DistToCoord(q, corner); found = true; break; }
                    d += b.FaceLength(nf);   // the whole of the next face
                }
                if (!found) d = float.MaxValue;
                best = Mathf.Min(best, d);
            }
            return best;
        }

        private static float DistToCoord(Anchor a, float c)
        {
            if (c < a.A0) return a.A0 - c;
            if (c > a.A1) return c - a.A1;
            return 0;
        }

        // The coordinate (X or Z) of the corner a climber steps onto when it leaves face
        // `from` and turns toward face `nf`.
        private static float CornerCoord(Building b, int from, int nf)
        {
            switch (nf)
            {
                case 0: return from == 1 ? b.X1 : b.X0;
                case 2: return from == 1 ? b.X1 : b.X0;
                case 1: return from == 0 ? b.Z0 : b.Z1;
                default: return from == 0 ? b.Z0 : b.Z1;
            }
        }

        private static float EndTowards(Building b, int f, bool clockwise)
        {
            switch (f)
            {
                case 0: return clockwise ? b.X1 : b.X0;
                case 1: return clockwise ? b.Z1 : b.Z0;
                case 2: return clockwise ? b.X0 : b.X1;
                default: return clockwise ? b.Z0 : b.Z1;
            }
        }

        public static float RectGap(Rect a, Rect b)
        {
            float dx = Mathf.Max(0, Mathf.Max(a.xMin - b.xMax, b.xMin - a.xMax));
            float dy = Mathf.Max(0, Mathf.Max(a.yMin - b.yMax, b.yMin - a.yMax));
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        private List<Rect> StandRects(Spot s)
        {
            var r = new List<Rect>();
            switch (s.Kind)
            {
                case SpotKind.Roof:
                    var roofB = _byId[s.Building];
                    r.Add(roofB.Footprint);
                    break;
                case SpotKind.Floor:
                    // The bay strips it opened up, which is what a jump has to land on.
                    var fb = _byId[s.Building];
                    foreach (var o in fb.Openings)
                        if (o.z == s.Floor)
                        {
                            float c = fb.BayCenter(o.x, o.y), h = fb.BayWidth(o.x) * 0.5f;
                            var inset = fb.FacePoint(o.x, c, 0, -0.6f);
                            r.Add(o.x % 2 == 0
                                ? Rect.MinMaxRect(c - h, inset.z - .6f, c + h, inset.z + .6f)
                                : Rect.MinMaxRect(inset.x - .6f, c - h, inset.x + .6f, c + h));
                        }
                    break;
                case SpotKind.Water: break;
                default: r.Add(SpotRect(s)); break;
            }
            return r;
        }

        public static Rect SpotRect(Spot s) => s.Rect;

        private List<Anchor> BaseAnchors(Spot s)
        {
            var r = new List<Anchor>(s.Anchors);
            switch (s.Kind)
            {
                case SpotKind.Floor:
                    var fb = _byId[s.Building];
                    foreach (var o in fb.Openings)
                        if (o.z == s.Floor)
                        {
                            float c = fb.BayCenter(o.x, o.y), h = fb.BayWidth(o.x) * 0.5f;
                            r.Add(new Anchor { Building = fb.Id, Face = o.x, A0 = c - h, A1 = c + h });
                        }
                    break;
                case SpotKind.Roof:
                {
                    var b = _byId[s.Building];
                    for (int f = 0; f < 4; f++) r.Add(FullFace(b, f));
                    break;
                }
                case SpotKind.Water:
                    foreach (var b in _byId.Values)
                    {
                        if (b.Id == -3) r.Add(FullFace(b, 0));
                        else if (b.Id == -2) r.Add(FullFace(b, 2));
                        else if (b.FirstFloor <= 0)
                            for (int f = 0; f < 4; f++) r.Add(FullFace(b, f));
                    }
                    break;
            }
            return r;
        }

        // A spot within a metre and a half of a building counts as having adjacency if its
        // edge lies against the wall, between the building's first floor and its top. A
        // rooftop can grab every face of the span standing on it.
        private void AddAdjacencyAnchors(Spot s, List<Rect> rects, List<Anchor> anchors)
        {
            if (s.Kind == SpotKind.Water) return;
            foreach (var b in _byId.Values)
            {
                if (b.Id == s.Building) continue;
                if (s.Kind == SpotKind.Roof && b.Below != null && b.Below.Id == s.Building)
                {
                    for (int f = 0; f < 4; f++) anchors.Add(FullFace(b, f));
                    continue;
                }
                if (s.Y < b.FloorY(b.FirstFloor) - 0.5f || s.Y > b.TopY + 0.5f)
                {
                    continue;
                }
                foreach (var rect in rects)
                {
                    if (rect.yMax > b.Z0 - 1.5f && rect.yMax < b.Z0 + 0.2f &&
                        Overlap(rect.xMin, rect.xMax, b.X0, b.X1, out float p0, out float p1))
                        anchors.Add(new Anchor { Building = b.Id, Face = 0, A0 = p0, A1 = p1 });
                    if (rect.yMin < b.Z1 + 1.5f && rect.yMin > b.Z1 - 0.2f &&
                        Overlap(rect.xMin, rect.xMax, b.X0, b.X1, out p0, out p1))
                        anchors.Add(new Anchor { Building = b.Id, Face = 2, A0 = p0, A1 = p1 });
                    if (rect.xMin < b.X1 + 1.5f && rect.xMin > b.X1 - 0.2f &&
                        Overlap(rect.yMin, rect.yMax, b.Z0, b.Z1, out p0, out p1))
                        anchors.Add(new Anchor { Building = b.Id, Face = 1, A0 = p0, A1 = p1 });
                    if (rect.xMax > b.X0 - 1.5f && rect.xMax < b.X0 + 0.2f &&
                        Overlap(rect.yMin, rect.yMax, b.Z0, b.Z1, out p0, out p1))
                        anchors.Add(new Anchor { Building = b.Id, Face = 3, A0 = p0, A1 = p1 });
                }
            }
        }

        public static Anchor FullFace(Building b, int f)
        {
            return new Anchor
            {
                Building = b.Id, Face = f,
                A0 = f % 2 == 0 ? b.X0 : b.Z0, A1 = f % 2 == 0 ? b.X1 : b.Z1
            };
        }

        private static bool Overlap(float a0, float a1, float b0, float b1,
            out float o0, out float o1)
        {
            o0 = Mathf.Max(a0, b0); o1 = Mathf.Min(a1, b1);
            return o1 - o0 > 0.6f;
        }

        // Breadth-first reachability from a spot, optionally never leaving one spot once it
        // has been reached.
        public bool[] Reachable(int start, int stopAt = -1)
        {
            var seen = new bool[Out.Length];
            var q = new Queue<int>();
            seen[start] = true; q.Enqueue(start);
            while (q.Count > 0)
            {
                int cur = q.Dequeue();
                if (cur == stopAt && cur != start) continue;
                foreach (var e in Out[cur])
                    if (!seen[e.To]) { seen[e.To] = true; q.Enqueue(e.To); }
            }
            return seen;
        }

        private int Root(int spot)
        {
            int id = _plan.Spots[spot].Building;
            if (id < 0) return id;
            var b = _byId[id];
            while (b.Below != null) b = b.Below;
            return b.Id;
        }

        // Minimum number of building changes between two spots; moving within one stack of
        // spans costs nothing.
        public int MinTransfers(int start, int end)
        {
            const int INF = int.MaxValue;
            int n = Out.Length;
            var dist = new int[n];
            for (int i = 0; i < n; i++) dist[i] = INF;
            var q = new LinkedList<int>();
            dist[start] = 0; q.AddFirst(start);
            while (q.Count > 0)
            {
                int cur = q.First.Value; q.RemoveFirst();
                foreach (var e in Out[cur])
                {
                    int root = Root(e.From);
                    bool same = root == Root(e.To) && (root >= 0 || root == -4);
                    int cost = same ? 0 : 1;
                    if (dist[cur] + cost < dist[e.To])
                    {
                        dist[e.To] = dist[cur] + cost;
                        if (cost == 0) q.AddFirst(e.To); else q.AddLast(e.To);
                    }
                }
            }
            return dist[end] < INF ? dist[end] : -1;
        }

        // Dijkstra from start to end under this graph's costs. Returns the node path, or an
        // empty list if nothing connects them.
        public List<int> Route(int start, int end)
        {
            int n = Out.Length;
            var dist = new float[n]; var prev = new int[n];
            for (int i = 0; i < n; i++) { dist[i] = float.MaxValue; prev[i] = -1; }
            dist[start] = 0;
            var q = new SortedSet<(float, int)> { (0f, start) };
            while (q.Count > 0)
            {
                var (d, cur) = q.Min; q.Remove(q.Min);
                if (d > dist[cur]) continue;
                if (cur == end) break;
                foreach (var e in Out[cur])
                {
                    float nd = d + e.Cost + 1;   // each hop has a little overhead
                    if (nd < dist[e.To])
                    {
                        if (dist[e.To] != float.MaxValue) q.Remove((dist[e.To], e.To));
                        dist[e.To] = nd; prev[e.To] = cur;
                        q.Add((nd, e.To));
                    }
                }
            }
            var path = new List<int>();
            if (dist[end] == float.MaxValue) return path;
            for (int c = end; c != -1; c = prev[c]) path.Add(c);
            path.Reverse();
            return path;
        }
    }
}
