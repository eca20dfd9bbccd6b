/*
 * Serves fixed sample records (two material loads, one route with three waypoints, one stockpile)
 * and label objects, built fresh on every call from literal numbers and EncodedStringTable
 * entries. Initialize must run first: it sets the only state, _isInitialized, and every public
 * getter calls EnsureInitialized, which throws InvalidOperationException until then. MaterialLoad
 * and DumpSite are plain property bags; this class fills MaterialLoad and RoutingService fills
 * DumpSite.
 */
using App.Resources;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text.Json;

namespace Haulage
{
    public class CadService
    {
        /// <summary>
        /// Set once by Initialize and never cleared, since nothing else in the class writes it.
        /// </summary>
        private bool _isInitialized;

        public void Initialize()
        {
            _isInitialized = true;
        }

        /// <summary>
        /// Builds a new two-item list on each call, so callers may change it without affecting
        /// later calls. In both items Tonnage is 2.5 × Volume (5000 → 12500, 7500 → 18750).
        /// </summary>
        public IEnumerable<MaterialLoad> GetLoads()
        {
            EnsureInitialized();
            return new List<MaterialLoad>
            {
                new MaterialLoad
                {
                    // The first load's Id comes from the same entry as the route's EndPoint in
                    // GetRoutes. Its coordinates (1000, 2000, 100) equal that route's last
                    // waypoint.
                    Id = EncodedStringTable.GetCachedString7(),
                    Name = EncodedStringTable.GetCachedString8(),
                    Volume = 5000,
                    Tonnage = 12500,
                    MaterialType = EncodedStringTable.GetCachedString9(),
                    Easting = 1000,
                    Northing = 2000,
                    Elevation = 100,
                    Status = EncodedStringTable.GetCachedString10()
                },
                new MaterialLoad
                {
                    Id = EncodedStringTable.GetCachedString11(),
                    Name = EncodedStringTable.GetCachedString12(),
                    Volume = 7500,
                    Tonnage = 18750,
                    MaterialType = EncodedStringTable.GetCachedString13(),
                    Easting = 1100,
                    Northing = 2100,
                    Elevation = 95,
                    Status = EncodedStringTable.GetCachedString14()
                }
            };
        }

        /// <summary>
        /// Builds one route with Distance 2500. Its NodeType entries, GetCachedString19 to 21, are
        /// reused in the same order by RoutingService.PlanRoute's path.
        /// </summary>
        public IEnumerable<Route> GetRoutes()
        {
            EnsureInitialized();
            return new List<Route>
            {
                new Route
                {
                    Id = EncodedStringTable.GetCachedString15(),
                    Name = EncodedStringTable.GetCachedString16(),
                    StartPoint = EncodedStringTable.GetCachedString17(),
                    EndPoint = EncodedStringTable.GetCachedString7(),
                    Distance = 2500,
                    Status = EncodedStringTable.GetCachedString18(),
                    Waypoints = new List<Waypoint>
                    {
                        new Waypoint
                        {
                            // Order values match list position starting at 1. Nothing here sorts
                            // by them, so callers receive the waypoints already in order.
                            Order = 1,
                            Easting = 500,
                            Northing = 500,
                            Elevation = 50,
                            NodeType = EncodedStringTable.GetCachedString19()
                        },
                        new Waypoint
                        {
                            Order = 2,
                            Easting = 750,
                            Northing = 1250,
                            Elevation = 75,
                            NodeType = EncodedStringTable.GetCachedString20()
                        },
                        new Waypoint
                        {
                            Order = 3,
                            Easting = 1000,
                            Northing = 2000,
                            Elevation = 100,
                            NodeType = EncodedStringTable.GetCachedString21()
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Builds a single stockpile with Capacity 5000 at (800, 1500, 60), as a new list on each
        /// call like the other getters.
        /// </summary>
        public IEnumerable<Stockpile> GetStockpiles()
        {
            EnsureInitialized();
            return new List<Stockpile>
            {
                new Stockpile
                {
                    Id = EncodedStringTable.GetCachedString22(),
                    Name = EncodedStringTable.GetCachedString23(),
                    Easting = 800,
                    Northing = 1500,
                    Elevation = 60,
                    Capacity = 5000
                }
            };
        }

        /// <summary>
        /// Every public getter runs this guard. The message comes from one fixed entry, so it does
        /// not say which getter failed.
        /// </summary>
        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException(EncodedStringTable.GetCachedString24());
            }
        }

        /// <summary>
        /// Returns the pair typed as object, so callers must cast to LabelPair&lt;string,
        /// string&gt; to read its parts.
        /// </summary>
        public object GetLabelPair()
        {
            EnsureInitialized();
            return new LabelPair<string, string>(
                EncodedStringTable.GetCachedString25(),
                EncodedStringTable.GetCachedString26());
        }

        /// <summary>
        /// Both labels receive the same third argument: the given layer, or GetCachedString29 when
        /// layer is null. An empty string is passed through unchanged, because ?? replaces only
        /// null.
        /// </summary>
        public IEnumerable<object> GetLayerLabels(string layer = null)
        {
            EnsureInitialized();

            var labels = new List<object>
            {
                new LayerLabel<string, string, string>(
                    EncodedStringTable.GetCachedString27(),
                    EncodedStringTable.GetCachedString28(),
                    layer ?? EncodedStringTable.GetCachedString29()),
                new LayerLabel<string, string, string>(
                    EncodedStringTable.GetCachedString30(),
                    EncodedStringTable.GetCachedString31(),
                    layer ?? EncodedStringTable.GetCachedString29())
            };

            return labels;
        }
    }

    /// <summary>
    /// Id and Name start as empty strings. Every other member stays null until set, so an unset
    /// Volume can be told apart from a Volume of zero.
    /// </summary>
    public class MaterialLoad
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public double? Volume { get; set; }
        public double? Tonnage { get; set; }
        public string MaterialType { get; set; }
        public double? Easting { get; set; }
        public double? Northing { get; set; }
        public double? Elevation { get; set; }
        public string Status { get; set; }
    }

    /// <summary>
    /// Unlike in MaterialLoad, the coordinates are non-nullable and default to 0, while Capacity
    /// and CurrentVolume stay nullable.
    /// </summary>
    public class DumpSite
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public double Easting { get; set; }
        public double Northing { get; set; }
        public double Elevation { get; set; }
        public string DumpType { get; set; }
        public double? Capacity { get; set; }
        public double? CurrentVolume { get; set; }
        public string Status { get; set; }
    }
}
