/*
 * Serves stope boxes generated in memory, regenerating them when the cached copy is older than
 * five seconds. MarkInitialized must be called first, or GetStopeBounds, GetStopes and
 * FindStopesNear throw. The generator reseeds with the same value on each refresh, so every
 * regeneration yields the same stopes. ComputeSummary aggregates the current cache without
 * checking its age or the initialization flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;

namespace Haulage
{
    public class StopeCache
    {
        private bool _isInitialized;
        private List<StopeData> _cachedStopes = new List<StopeData>();
        /// <summary>
        /// Starting at DateTime.MinValue makes the first read older than the cache duration, so it
        /// triggers a refresh.
        /// </summary>
        private DateTime _lastCacheTime = DateTime.MinValue;
        private readonly TimeSpan _cacheDuration = TimeSpan.FromSeconds(5);

        public void MarkInitialized()
        {
            _isInitialized = true;
        }

        public IEnumerable<BoundingBox> GetStopeBounds()
        {
            EnsureInitialized();

            if (DateTime.Now - _lastCacheTime > _cacheDuration)
            {
                RefreshCache();
            }

            // The projection is lazy but bound to the list held now; a later refresh assigns a new
            // list and leaves this one unchanged.
            return _cachedStopes.Select(s => new BoundingBox
            {
                Min = new Vector3(s.MinX, s.MinY, s.MinZ),
                Max = new Vector3(s.MaxX, s.MaxY, s.MaxZ)
            });
        }

        public IEnumerable<StopeData> GetStopes()
        {
            EnsureInitialized();

            if (DateTime.Now - _lastCacheTime > _cacheDuration)
            {
                RefreshCache();
            }

            // Returns the cached list itself, not a copy.
            return _cachedStopes;
        }

        public IEnumerable<StopeData> FindStopesNear(double x, double y, double z, double radius)
        {
            EnsureInitialized();

            var stopes = GetStopes().ToList();
            var result = new List<StopeData>();

            foreach (var stope in stopes)
            {
                // Distance is measured from each box's centre, e.g. a box from (0,0,10) to
                // (20,20,30) has centre (10,10,20).
                double centerX = (stope.MinX + stope.MaxX) / 2;
                double centerY = (stope.MinY + stope.MaxY) / 2;
                double centerZ = (stope.MinZ + stope.MaxZ) / 2;

                double distance = Math.Sqrt(
                    Math.Pow(centerX - x, 2) +
                    Math.Pow(centerY - y, 2) +
                    Math.Pow(centerZ - z, 2));

                // The bound is inclusive, so a radius of 0 still matches a stope centred exactly
                // on the query point.
                if (distance <= radius)
                {
                    result.Add(stope);
                }
            }

            return result;
        }

        public void RefreshCache()
        {
            _cachedStopes = GenerateStopes();
            _lastCacheTime = DateTime.Now;
        }

        private List<StopeData> GenerateStopes()
        {
            // A fixed seed makes every call produce the same count and boxes; Next's upper bound
            // is exclusive, so count runs from 3 to 7.
            var random = new Random(42);
            var stopes = new List<StopeData>();
            int count = random.Next(3, 8);

            for (int i = 0; i < count; i++)
            {
                int centerX = random.Next(-200, 200);
                int centerY = random.Next(-200, 200);
                int elevation = random.Next(10, 100);
                int width = random.Next(20, 60);
                int length = random.Next(20, 60);
                int height = random.Next(15, 40);

                // Integer division halves the sizes, e.g. width 25 at centre 0 gives MinX -12 and
                // MaxX 12; the layer suffix is the elevation divided by ten, so 57 gives 5.
                stopes.Add(new StopeData
                {
                    Id = EncodedStringTable.GetCachedString67() + (i + 1).ToString(EncodedStringTable.GetCachedString68()),
                    Name = EncodedStringTable.GetCachedString69() + (i + 1).ToString(),
                    Layer = EncodedStringTable.GetCachedString70() + (elevation / 10).ToString(),
                    MinX = centerX - width / 2,
                    MinY = centerY - length / 2,
                    MinZ = elevation,
                    MaxX = centerX + width / 2,
                    MaxY = centerY + length / 2,
                    MaxZ = elevation + height,
                    Volume = width * length * height,
                    Status = EncodedStringTable.GetCachedString10()
                });
            }

            return stopes;
        }

        public object ComputeSummary()
        {
            var stopes = _cachedStopes;

            // Average throws on an empty sequence, hence the 0.0 fallback when nothing has been
            // cached yet.
            return new
            {
                TotalStopes = stopes.Count,
                TotalVolume = stopes.Sum(s => s.Volume),
                AverageVolume = stopes.Count > 0 ? stopes.Average(s => s.Volume) : 0.0,
                ByStatus = stopes.GroupBy(s => s.Status).ToDictionary(g => g.Key, g => g.Count()),
                ByLayer = stopes.GroupBy(s => s.Layer).ToDictionary(g => g.Key, g => g.Count())
            };
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException(EncodedStringTable.GetCachedString71());
            }
        }
    }
}
