/*
 * Computes summary statistics over gaze samples: the spread of a value list, a per-axis median
 * point, the error of a polynomial gaze fit on validation samples, and a head-stability check
 * built on Range.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlvaTo.Student.UI.Checkin.Gaze;

public static class GazeSampleStatistics
{
    /// <summary>
    /// Applies to yaw and pitch separately, and the comparison is inclusive.
    /// </summary>
    private const double HeadStableYawPitchRangeDegrees = 8.0;

    public static double Range(IReadOnlyList<double> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // An empty list has spread 0, so IsHeadStable treats empty samples as stable.
        if (values.Count == 0) return 0;
        var min = values[0];
        var max = values[0];
        for (var i = 1; i < values.Count; i++)
        {
            if (values[i] < min) min = values[i];
            if (values[i] > max) max = values[i];
        }

        // Example: [3, -2, 5] gives 5 - (-2) = 7.
        return max - min;
    }

    public static GazePoint? MedianPoint(IReadOnlyList<GazePoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count == 0) return null;
        var xs = new double[points.Count];
        var ys = new double[points.Count];
        for (var i = 0; i < points.Count; i++)
        {
            xs[i] = points[i].X;
            ys[i] = points[i].Y;
        }

        // X and Y are sorted independently, so the result may not match any actual sample.
        Array.Sort(xs);
        Array.Sort(ys);
        // For an even count this takes the upper middle: 4 points use index 2.
        var middle = points.Count / 2;
        return new GazePoint(xs[middle], ys[middle]);
    }

    public static double Rmse(
        IReadOnlyList<double> coefficientsX,
        IReadOnlyList<double> coefficientsY,
        IReadOnlyList<(double IrisX, double IrisY, GazePoint Actual)> validationSamples)
    {
        ArgumentNullException.ThrowIfNull(coefficientsX);
        ArgumentNullException.ThrowIfNull(coefficientsY);
        ArgumentNullException.ThrowIfNull(validationSamples);
        // Positive infinity makes any "error below threshold" comparison fail when there is no
        // validation data.
        if (validationSamples.Count == 0) return double.PositiveInfinity;

        double errorSquared = 0;
        foreach (var (irisX, irisY, actual) in validationSamples)
        {
            var predictedX = GazePolynomialFit.Predict(coefficientsX, irisX, irisY);
            var predictedY = GazePolynomialFit.Predict(coefficientsY, irisX, irisY);
            var dx = predictedX - actual.X;
            var dy = predictedY - actual.Y;
            errorSquared += dx * dx + dy * dy;
        }

        // Root of the mean squared Euclidean error: errors (3, 4) and (0, 0) give sqrt((25 + 0) /
        // 2) ≈ 3.54.
        return Math.Sqrt(errorSquared / validationSamples.Count);
    }

    public static bool IsHeadStable(
        IReadOnlyList<double> yawSamples,
        IReadOnlyList<double> pitchSamples)
    {
        ArgumentNullException.ThrowIfNull(yawSamples);
        ArgumentNullException.ThrowIfNull(pitchSamples);
        // Both spreads must be at most 8.0, so a yaw range of exactly 8.0 passes and 8.1 fails.
        return Range(yawSamples) <= HeadStableYawPitchRangeDegrees &&
               Range(pitchSamples) <= HeadStableYawPitchRangeDegrees;
    }
}
