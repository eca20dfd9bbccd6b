/*
 * Defines the record shapes for routing. RoutingService.PlanRoute returns a RoutePlanResult whose
 * Path starts as an empty list, so a failed plan has an empty Path rather than null.
 * GetRoadSegments returns RoadSegment values.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Haulage
{
    public class RoutePlanResult
    {
        public bool Success { get; set; }
        public string? RouteId { get; set; }
        public double? TotalDistance { get; set; }
        public double? EstimatedTime { get; set; }
        public string? Message { get; set; }
        public List<Waypoint> Path { get; set; } = new List<Waypoint>();
    }

    public class RoadSegment
    {
        public string EdgeId { get; set; } = string.Empty;
        public string? FromNode { get; set; }
        public string? ToNode { get; set; }
        public double? SpeedLimit { get; set; }
        public double? CurrentTravelTime { get; set; }
        public string? Status { get; set; }
    }
}
