/*
 * Serves fixed routing sample data: two dump sites, a route plan between two named nodes, two road
 * segments and four node ids. Initialize must be called first: it sets _isInitialized, and every
 * public method checks it through EnsureInitialized, which throws InvalidOperationException
 * otherwise. Each call builds new objects from literal numbers and EncodedStringTable entries,
 * some of them shared with CadService.
 */
using App.Resources;
using System;
using System.Collections.Generic;

namespace Haulage
{
    public class RoutingService
    {
        private bool _isInitialized;

        public void Initialize()
        {
            _isInitialized = true;
        }

        /// <summary>
        /// Fill levels are fixed: 450000 of 1000000 (45%) and 320000 of 500000 (64%). DumpType
        /// reuses the entries CadService uses for MaterialType.
        /// </summary>
        public IEnumerable<DumpSite> GetDumpSites()
        {
            EnsureInitialized();
            return new List<DumpSite>
            {
                new DumpSite
                {
                    Id = EncodedStringTable.GetCachedString32(),
                    Name = EncodedStringTable.GetCachedString33(),
                    Easting = 1500,
                    Northing = 3000,
                    Elevation = 80,
                    DumpType = EncodedStringTable.GetCachedString13(),
                    Capacity = 1000000,
                    CurrentVolume = 450000,
                    Status = EncodedStringTable.GetCachedString18()
                },
                new DumpSite
                {
                    Id = EncodedStringTable.GetCachedString34(),
                    Name = EncodedStringTable.GetCachedString35(),
                    Easting = 1200,
                    Northing = 1800,
                    Elevation = 65,
                    DumpType = EncodedStringTable.GetCachedString9(),
                    Capacity = 500000,
                    CurrentVolume = 320000,
                    Status = EncodedStringTable.GetCachedString18()
                }
            };
        }

        /// <summary>
        /// Only RouteId depends on the inputs; distance 2500, time 15.5 and the three-point path
        /// are the same for any pair. With fromNode "A" and toNode "B", RouteId is
        /// GetCachedString37 + "A" + GetCachedString38 + "B".
        /// </summary>
        public RoutePlanResult PlanRoute(string fromNode, string toNode)
        {
            EnsureInitialized();

            // Rejects a null or empty end with Success false and a message, leaving RouteId,
            // TotalDistance and EstimatedTime null. Whitespace-only names pass this check.
            if (string.IsNullOrEmpty(fromNode) || string.IsNullOrEmpty(toNode))
            {
                return new RoutePlanResult
                {
                    Success = false,
                    Message = EncodedStringTable.GetCachedString36()
                };
            }

            return new RoutePlanResult
            {
                Success = true,
                RouteId = EncodedStringTable.GetCachedString37() + fromNode + EncodedStringTable.GetCachedString38() + toNode,
                TotalDistance = 2500,
                EstimatedTime = 15.5,
                Message = EncodedStringTable.GetCachedString39(),
                Path = new List<Waypoint>
                {
                    new Waypoint
                    {
                        Order = 1,
                        Easting = 1000,
                        Northing = 2000,
                        Elevation = 100,
                        NodeType = EncodedStringTable.GetCachedString19()
                    },
                    new Waypoint
                    {
                        Order = 2,
                        Easting = 1100,
                        Northing = 2200,
                        Elevation = 95,
                        NodeType = EncodedStringTable.GetCachedString20()
                    },
                    new Waypoint
                    {
                        Order = 3,
                        Easting = 1200,
                        Northing = 2500,
                        Elevation = 85,
                        NodeType = EncodedStringTable.GetCachedString21()
                    }
                }
            };
        }

        /// <summary>
        /// The two segments chain together: the first segment's ToNode and the second's FromNode
        /// come from the same entry, GetCachedString42.
        /// </summary>
        public IEnumerable<RoadSegment> GetRoadSegments()
        {
            EnsureInitialized();
            return new List<RoadSegment>
            {
                new RoadSegment
                {
                    EdgeId = EncodedStringTable.GetCachedString40(),
                    FromNode = EncodedStringTable.GetCachedString41(),
                    ToNode = EncodedStringTable.GetCachedString42(),
                    SpeedLimit = 40,
                    CurrentTravelTime = 3.5,
                    Status = EncodedStringTable.GetCachedString18()
                },
                new RoadSegment
                {
                    EdgeId = EncodedStringTable.GetCachedString43(),
                    FromNode = EncodedStringTable.GetCachedString42(),
                    ToNode = EncodedStringTable.GetCachedString44(),
                    SpeedLimit = 30,
                    CurrentTravelTime = 2.8,
                    Status = EncodedStringTable.GetCachedString18()
                }
            };
        }

        /// <summary>
        /// Builds a new list on each call, so callers may modify it without affecting later calls.
        /// </summary>
        public IEnumerable<string> GetNodeIds()
        {
            EnsureInitialized();
            return new List<string>
            {
                EncodedStringTable.GetCachedString45(),
                EncodedStringTable.GetCachedString46(),
                EncodedStringTable.GetCachedString47(),
                EncodedStringTable.GetCachedString48()
            };
        }

        /// <summary>
        /// Works like CadService's guard but with its own message entry. The two services are
        /// initialized separately.
        /// </summary>
        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException(EncodedStringTable.GetCachedString49());
            }
        }
    }
}
