/*
 * The plan's data: the buildings (tiers) with their facades and interiors, the spots and edges the
 * Planner lays, the set pieces (cranes, sunken towers, stones, bridges, vines), and what the
 * generator hands to the game (decor, vending and fireplace spots, route edges, the surfaces that
 * pick materials). Plain data; the only logic is the facade geometry of a Building.
 *
 * Facades: face 0 looks to -Z, 1 to +X, 2 to +Z, 3 to -X. A coordinate along a face is world x on
 * the even faces and world z on the odd ones. Each face is cut into equal bays of about BayTarget,
 * counted from the low end (X0 or Z0). Floor k stands at BaseY + k * FloorHeight.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LostCity.Gen
{
    public enum Style { GlassOffice, ConcreteOffice, Residential, Ruin, Pseudo, Warehouse }

    // The order is the order of MaterialLibrary's lists, which index by it.
    public enum Surface
    {
        Concrete, Dam, Rock, Floor, Wood, Metal, Moss, Rubble, Window, Stone, Brick, Curtain, Grime, Plaster,
        Carpet, Ceiling, Paint, SignRed, SignBlue, SignYellow, Glass, Ivy, Steel, Roof, Ladder, TrimConcrete,
        TrimStone, TrimBrick, TrimRock,
    }

    public enum StoneKind { Rock, Truck, Sign, Heap, Log, Bus, Roots, Rubble, Stone }

    public enum DecorKind { Roof, Island, Floor, Hanging, Plaza, Plateau, Face }

    public enum DecorSize { Small, Tree, Tall, Bush, Medium, Giant, Tiny }

    // One tower tier: a lot's block, or a narrower tier standing on another (Below). The pseudo
    // buildings (Style.Pseudo) are the start and back walls.
    public sealed class Building
    {
        private const float FloorHeight = 5.51f;
        private const float BayTarget = 4f;

        public int Id;
        public string Name;
        public Style Style;
        public float X0, X1, Z0, Z1;
        public float BaseY;
        // NaN: the top is the roof of the last floor.
        public float TopOverride = float.NaN;
        public int Floors;
        public int FirstFloor;
        public Building Below;
        public bool Broken;
        public bool Chain;
        public Color32 Tint;

        // x = face, y = bay, z = floor.
        public readonly List<Vector3Int> Openings = new List<Vector3Int>();
        // x = face, y = the first of the two bays, z = floor.
        public readonly List<Vector3Int> Balconies = new List<Vector3Int>();
        public readonly List<Vector3Int> Doors = new List<Vector3Int>();
        public readonly HashSet<int> OpenFloors = new HashSet<int>();
        public readonly List<Niche> Niches = new List<Niche>();
        public readonly List<Ledge> Ledges = new List<Ledge>();
        // x = the floor below the hole, y = which of the four hole places (HoleRect).
        public readonly List<Vector2Int> Holes = new List<Vector2Int>();
        // x = face, y = bay.
        public readonly List<Vector2Int> RoofGaps = new List<Vector2Int>();
        public readonly List<Stair> Stairs = new List<Stair>();
        public readonly List<Shaft> Shafts = new List<Shaft>();
        // Floor -> the room that floor is walled down to.
        public readonly Dictionary<int, Rect> Rooms = new Dictionary<int, Rect>();
        public readonly List<FireStair> FireStairs = new List<FireStair>();

        public bool IsPseudo => Style == Style.Pseudo;
        public float Cx => (X0 + X1) * 0.5f;
        public float Cz => (Z0 + Z1) * 0.5f;
        public float W => X1 - X0;
        public float D => Z1 - Z0;
        public float TopY => float.IsNaN(TopOverride) ? FloorY(Floors) : TopOverride;
        public Rect Footprint => Rect.MinMaxRect(X0, Z0, X1, Z1);

        // Window-sill height above a floor: curtain walls run almost to the floor.
        public float Sill => Style == Style.GlassOffice ? 0.2f : 0.9f;

        public float FloorY(int k) => BaseY + k * FloorHeight;

        // A point on the plane of a face; a negative outward lies inside the building.
        public Vector3 FacePoint(int face, float along, float y, float outward = 0f)
        {
            switch (face)
            {
                case 0: return new Vector3(along, y, Z0 - outward);
                case 1: return new Vector3(X1 + outward, y, along);
                case 2: return new Vector3(along, y, Z1 + outward);
                default: return new Vector3(X0 - outward, y, along);
            }
        }

        public static Vector3 FaceNormal(int face)
        {
            switch (face)
            {
                case 0: return new Vector3(0f, 0f, -1f);
                case 1: return new Vector3(1f, 0f, 0f);
                case 2: return new Vector3(0f, 0f, 1f);
                default: return new Vector3(-1f, 0f, 0f);
            }
        }

        public float FaceLength(int face) => face % 2 == 0 ? W : D;

        public int Bays(int face) => Mathf.Max(1, Mathf.RoundToInt(FaceLength(face) / BayTarget));

        public float BayWidth(int face) => FaceLength(face) / Bays(face);

        public float BayCenter(int face, int bay) => (face % 2 == 0 ? X0 : Z0) + (bay + 0.5f) * BayWidth(face);

        public int BayAt(int face, float along) =>
            Mathf.Clamp(Mathf.FloorToInt((along - (face % 2 == 0 ? X0 : Z0)) / BayWidth(face)), 0, Bays(face) - 1);

        public bool HasOpening(int face, int bay, int floor) => Openings.Contains(new Vector3Int(face, bay, floor));

        public void Open(int face, int bay, int floor)
        {
            if (!HasOpening(face, bay, floor)) Openings.Add(new Vector3Int(face, bay, floor));
        }

        // Height of an opening's head above its floor: a window's head, and a door at least 3.4 high.
        public float OpeningTop(bool door)
        {
            float window = Style == Style.GlassOffice ? 4.66f : Style == Style.Residential ? 2.3f : Style == Style.Ruin ? 2.6f : 2.4f;
            float head = Mathf.Min(4.86f, Mathf.Max(Sill + window, Sill + 3.2f));
            return door ? Mathf.Max(3.4f, head) : head;
        }

        // The walkable part of a floor: its room, or the whole footprint.
        public Rect Area(int floor) => Rooms.TryGetValue(floor, out var room) ? room : Footprint;

        // A collapse hole in the ceiling, 3.2 square, at one of four places (cells 0-3) a quarter
        // or so in from the walls; the debris ramp below it runs toward -Z.
        public Rect HoleRect(int cell)
        {
            float cx = Mathf.Lerp(X0, X1, cell % 2 == 0 ? 0.3f : 0.7f);
            float cz = Mathf.Lerp(Z0, Z1, cell < 2 ? 0.45f : 0.7f);
            return Rect.MinMaxRect(cx - 1.6f, cz - 1.6f, cx + 1.6f, cz + 1.6f);
        }
    }

    // The planner's output: the graph of spots and edges and everything laid along it.
    public sealed class CityPlan
    {
        public readonly List<Building> Buildings = new List<Building>();
        // A spot's id is its index.
        public readonly List<Spot> Spots = new List<Spot>();
        public readonly List<PlanEdge> Edges = new List<PlanEdge>();
        public readonly List<BridgePlan> Bridges = new List<BridgePlan>();
        public readonly List<VinePlan> Vines = new List<VinePlan>();
        public readonly List<Crane> Cranes = new List<Crane>();
        public readonly List<Stone> Stones = new List<Stone>();
        public readonly List<SunkenTower> Sunken = new List<SunkenTower>();
        public readonly List<Rect> Squares = new List<Rect>();
        public readonly List<string> Notes = new List<string>();
        public readonly List<int> SolutionSpots = new List<int>();
        public readonly HashSet<int> FinaleTowers = new HashSet<int>();
        public int TerraceSpot, WaterSpot, PlateauSpot;
        public int MinTransfers;
        public int Dives;
        public bool Solvable;
    }

    // A place a climber can stand. Building is -1 where no building holds it (-4: the water).
    public sealed class Spot
    {
        public int Id;
        public SpotKind Kind;
        public int Building = -1;
        public int Floor;
        public float Y;
        public Vector3 Center;
        public Rect Rect;
        public string Label;
        public readonly List<Anchor> Anchors = new List<Anchor>();
    }

    // A footing in the flooded streets.
    public sealed class Stone
    {
        public StoneKind Kind;
        public Rect Rect;
        public float Top;
        public bool AlongX;
        public bool Dive;
        public bool Spine;
        public int Spot;
    }

    // One building of the climbing chain: entered on floor In by face InFace, left from floor Out
    // by face OutFace.
    public sealed class Step
    {
        public Building B;
        public int In, Out;
        public int InFace, OutFace;
        public bool BridgeIn;
    }

    public sealed class Shaft
    {
        public float X0, X1, Z0, Z1;
        public int From, To;
        public int DoorFace;
        // The middle door's floor; at or below From when there is none.
        public int Mid;

        public IEnumerable<int> Doors()
        {
            yield return From;
            if (Mid > From && Mid < To) yield return Mid;
            yield return To;
        }
    }

    // A stair from Floor up to Floor + 1 through Well; Dir 0-3, even along x.
    public sealed class Stair
    {
        public int Floor;
        public Rect Well;
        public int Dir;
    }

    // A recess in a facade across bays Bay0..Bay1 of one floor.
    public sealed class Niche
    {
        public int Face, Floor, Bay0, Bay1;
        public float Depth, Height;

        public bool Contains(int face, int bay) => face == Face && bay >= Bay0 && bay <= Bay1;
    }

    // A ledge (or a decorative belt) along one face at the level of a floor, from A0 to A1.
    public sealed class Ledge
    {
        public int Face, Floor;
        public float A0, A1;
        public float Depth;
        public bool Belt;

        // How far below its top the ledge's bracket reaches at the wall: the 0.32 lip and a 45°
        // slope back from the outer edge.
        public static float Under(float depth) => 0.32f + depth;
    }

    // A roof crane on Building whose jib reaches over Target.
    public sealed class Crane
    {
        public int Building, Target, Spot;
        public Vector3 Mast, Dir;
        public float JibY, Length, CounterLength;
        public Vector3 RopeTop;
        public float RopeLength;
        // NaN: no hook.
        public float HookTop = float.NaN;
        public Vector3 Rope2Top;
        public float Rope2Length;
    }

    public sealed class BridgePlan
    {
        public Vector3 From, To;
        public int SpotA, SpotB;
        public bool Chain, Finale;
        // Scouts it holds before it breaks; 0 never breaks.
        public int Capacity;
    }

    public sealed class VinePlan
    {
        public Vector3 From, To;
        // The sag, negative.
        public float Hang;
        public bool Chain, Tree;
        public int SpotA, SpotB;
    }

    // A tower lying in the street, from A to B.
    public sealed class SunkenTower
    {
        public Vector3 A, B;
        public float Width, Roll;
        public int Spot;
    }

    // An outside stair up a face, from Floor over Floors storeys, between A0 and A1.
    public sealed class FireStair
    {
        public int Face, Floor, Floors;
        public float A0, A1;

        public bool Covers(int face, int floor, float a0, float a1) =>
            face == Face && floor >= Floor && floor <= Floor + Floors && a0 < A1 && a1 > A0;
    }

    // Where the game puts a plant or loot.
    public sealed class DecorSpot
    {
        public Vector3 Position, Facing;
        public float Radius, Clearance, Drop;
        public DecorKind Kind;
        public DecorSize Want;
        public bool Food, Loot, Rare, Legendary;
    }

    public sealed class FireplacePlan
    {
        public int Building, Floor;
        public Vector3 Position, Facing;
    }

    public sealed class VendingPlan
    {
        public int Building, Floor, Variant;
        public Vector3 Position, Facing;
    }

    // A box of a Piece.
    public sealed class Block
    {
        public Vector3 Center, Size;
        public Quaternion Rotation;
        public Surface Surface;
        public bool Collider, Visible;
        public Color32 Tint;
    }

    // A free quad of a Piece.
    public sealed class Panel
    {
        public Vector3 A, B, C, D;
        public Surface Surface;
        public bool Collider;
        public Color32 Tint;
    }

    public sealed class RouteEdge
    {
        public Vector3 From, To;
        public RouteKind Kind;
    }
}
