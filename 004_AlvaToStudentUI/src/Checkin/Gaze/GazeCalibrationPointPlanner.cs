/*
 * Builds a set of on-screen calibration targets in normalized 0–1 coordinates. It always places
 * the four margin corners first, then adds random interior points by rejection sampling so that no
 * two points sit closer than the minimum distance. If the attempt budget runs out, it fills the
 * remaining slots with unconstrained random points, so the caller always gets exactly count
 * points.
 */
namespace AlvaTo.Student.UI.Checkin.Gaze
{
    public static class GazeCalibrationPointPlanner
    {
        public const int MaxAttempts = 2000;

        public static IReadOnlyList<GazePoint> Generate(int count, Random random) {
            ArgumentNullException.ThrowIfNull(random);
            ArgumentOutOfRangeException.ThrowIfLessThan(count, 4);

            // The four corners come first, which is why count must be at least 4; with a 0.08
            // margin they are (0.08,0.08), (0.92,0.08), (0.08,0.92) and (0.92,0.92).
            var points = new List<GazePoint>(count)
            {
                new(GazeCalibrationConstants.PointMargin, GazeCalibrationConstants.PointMargin),
                new(1 - GazeCalibrationConstants.PointMargin, GazeCalibrationConstants.PointMargin),
                new(GazeCalibrationConstants.PointMargin, 1 - GazeCalibrationConstants.PointMargin),
                new(1 - GazeCalibrationConstants.PointMargin, 1 - GazeCalibrationConstants.PointMargin),
            };
            double size = 1 - GazeCalibrationConstants.PointMargin * 2;

            // Each attempt draws a candidate in [0.08, 0.92) on both axes and keeps it only if it
            // is at least MinPointDistance from every point already placed.
            for (int attempt = 0; points.Count < count && attempt < MaxAttempts; attempt++) {
                var candidate = new GazePoint(
                    GazeCalibrationConstants.PointMargin + random.NextDouble() * size,
                    GazeCalibrationConstants.PointMargin + random.NextDouble() * size);
                if (!IsTooClose(points, candidate)) {
                    points.Add(candidate);
                }
            }

            // 간격 조건을 만족하는 배치가 시도 한도 안에 나오지 않을 때도 보정은 계속되어야 한다.
            while (points.Count < count) {
                points.Add(new GazePoint(
                    GazeCalibrationConstants.PointMargin + random.NextDouble() * size,
                    GazeCalibrationConstants.PointMargin + random.NextDouble() * size));
            }

            return points;
        }

        /// <summary>
        /// Uses Euclidean distance; a point exactly MinPointDistance away counts as far enough.
        /// </summary>
        private static bool IsTooClose(List<GazePoint> existing, GazePoint candidate) {
            foreach (GazePoint point in existing) {
                double dx = point.X - candidate.X;
                double dy = point.Y - candidate.Y;
                if (Math.Sqrt(dx * dx + dy * dy) < GazeCalibrationConstants.MinPointDistance) {
                    return true;
                }
            }

            return false;
        }
    }
}
