/*
 * Holds one stope as an axis-aligned box given by its minimum and maximum coordinates, plus its
 * volume, status and text labels; StopeCache fills every property.
 */
namespace Haulage
{
    public class StopeData
    {
        public double MinX { get; set; }

        public double MinY { get; set; }

        public double MinZ { get; set; }

        public double MaxX { get; set; }

        public double MaxY { get; set; }

        public double MaxZ { get; set; }

        public double Volume { get; set; }

        public string? Status { get; set; }

        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Layer { get; set; } = string.Empty;
    }
}
