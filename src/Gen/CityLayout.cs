/*
 * Holds the tuning values for a generation pass (GenSettings) and the result of one (CityLayout):
 * pieces, route edges, bounds, key points, plans and stats. Both classes are plain data.
 * CityLayout's only behaviour is Edge, which appends one route segment.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LostCity.Gen
{
    public sealed class GenSettings
    {
        public float FloodBelowStart = 51f, WaterDepth = 5.5f;
        public float CampfireSetback = 12f;
        public float MaxClimb = 26f, ShortcutBudget = 34f;
        public float WallLipOverhang = 3.5f;
        /// <summary>
        /// The wall default of 1.8 equals Graph.WallMult's starting value, which Graph's ClimbMult
        /// applies only to the building with Id -3.
        /// </summary>
        public float WallStaminaMultiplier = 1.8f, FacadeStaminaMultiplier = 1f;
        public Vector3 StatueSize = new Vector3(12.6f, 10.6f, 11.7f);
        public float VendingChance = 0.33f, FireplaceChance = 0.05f;
    }

    public sealed class CityLayout
    {
        /// <summary>
        /// These collections are readonly, so each list reference stays fixed for the layout's
        /// lifetime while its contents can still be added to or cleared.
        /// </summary>
        public readonly List<Piece> Pieces = new List<Piece>();
        public readonly List<RouteEdge> Route = new List<RouteEdge>();

        public float XMin, XMax;
        public StatuePlan Statue;
        public WaterSpec Water;
        public WaterHazard Hazard;
        public Vector3 StartPoint, DockPoint, EndPoint;
        public float PlateauTop, ZStart, WallZ, HalfWidth;
        public int MainTowers, FillerTowers;

        public readonly List<BridgePlan> Bridges = new List<BridgePlan>();
        public readonly List<VinePlan> Vines = new List<VinePlan>();
        public readonly List<Vector3> RouteNodes = new List<Vector3>();
        public readonly List<(string name, Vector3 at)> Probes = new List<(string, Vector3)>();
        public readonly List<(Vector3 target, Vector3 look)> InteriorViews = new List<(Vector3, Vector3)>();
        public readonly List<(string Name, Vector3 Eye, Vector3 At)> Views =
            new List<(string, Vector3, Vector3)>();
        public readonly List<DecorSpot> Decor = new List<DecorSpot>();
        public readonly List<VendingPlan> Vending = new List<VendingPlan>();
        public readonly List<FireplacePlan> Fireplaces = new List<FireplacePlan>();
        /// <summary>
        /// Being a SortedDictionary, Stats enumerates its entries in key order, not insertion
        /// order.
        /// </summary>
        public readonly SortedDictionary<string, double> Stats = new SortedDictionary<string, double>();

        public readonly List<Boulder> Boulders = new List<Boulder>();
        public readonly List<IvyPlan> Ivy = new List<IvyPlan>();
        public readonly List<ShelterBox> Shelters = new List<ShelterBox>();
        public readonly List<Vector3> ShelterSpots = new List<Vector3>();
        public readonly List<Vector3> Beacons = new List<Vector3>();
        public readonly List<Vector3> Hives = new List<Vector3>();
        public readonly List<string> Notes = new List<string>();

        public void Edge(Vector3 a, Vector3 b, RouteKind kind)
        {
            // Appends as given, with no check for a duplicate edge or for a zero-length segment
            // where a equals b.
            Route.Add(new RouteEdge { From = a, To = b, Kind = kind });
        }
    }
}
