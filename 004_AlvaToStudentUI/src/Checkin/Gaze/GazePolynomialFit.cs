/*
 * Fits and evaluates a second-order polynomial mapping from an iris position to one screen
 * coordinate. Fit builds the 6×6 normal equations from each sample's design row, adds a small
 * ridge to the diagonal, and solves them with Solve6x6. Callers fit X and Y separately and later
 * pass each coefficient array to Predict, which must use the same term order as DesignRow.
 */
namespace AlvaTo.Student.UI.Checkin.Gaze
{
    public static class GazePolynomialFit
    {
        /// <summary>
        /// Target is the single screen coordinate (X or Y) this fit is trying to predict.
        /// </summary>
        public readonly record struct Sample(double IrisX, double IrisY, double Target);

        public static double[]? Fit(IReadOnlyList<Sample> samples) {
            ArgumentNullException.ThrowIfNull(samples);
            if (samples.Count < GazeCalibrationConstants.MinimumFitSamples) {
                return null;
            }

            // 원소점이 공선일 때 발산하지 않도록 작은 ridge를 더한다.
            var normal = new double[36];
            var rhs = new double[6];
            foreach (Sample sample in samples) {
                // Accumulates AᵀA into normal (row-major, entry i*6+j) and Aᵀt into rhs, so memory
                // stays fixed at 36 + 6 values however many samples there are.
                double[] row = DesignRow(sample.IrisX, sample.IrisY);
                for (int i = 0; i < 6; i++) {
                    rhs[i] += row[i] * sample.Target;
                    for (int j = 0; j < 6; j++) {
                        normal[i * 6 + j] += row[i] * row[j];
                    }
                }
            }
            for (int i = 0; i < 6; i++) {
                normal[i * 6 + i] += GazeCalibrationConstants.RegularizationLambda;
            }

            return Solve6x6(normal, rhs);
        }

        /// <summary>
        /// Coefficients beyond the first six are ignored.
        /// </summary>
        public static double Predict(IReadOnlyList<double> coefficients, double irisX, double irisY) {
            ArgumentNullException.ThrowIfNull(coefficients);
            if (coefficients.Count < 6) {
                throw new ArgumentException("계수는 6개여야 한다.", nameof(coefficients));
            }

            double[] row = DesignRow(irisX, irisY);
            double value = 0;
            for (int i = 0; i < 6; i++) {
                value += coefficients[i] * row[i];
            }

            return value;
        }

        /// <summary>
        /// Terms are 1, x, y, xy, x², y²; iris (0.5, 0.2) gives the row [1, 0.5, 0.2, 0.1, 0.25,
        /// 0.04].
        /// </summary>
        private static double[] DesignRow(double ix, double iy) =>
            new[] { 1, ix, iy, ix * iy, ix * ix, iy * iy };

        /// <summary>
        /// Gaussian elimination with partial pivoting followed by back substitution, working on
        /// clones so the caller's arrays are not altered.
        /// </summary>
        private static double[]? Solve6x6(double[] a, double[] b) {
            var matrix = (double[])a.Clone();
            var vector = (double[])b.Clone();

            for (int column = 0; column < 6; column++) {
                int pivot = column;
                // The row with the largest absolute value in this column becomes the pivot, which
                // keeps the elimination factors at most 1 in magnitude.
                double best = Math.Abs(matrix[column * 6 + column]);
                for (int row = column + 1; row < 6; row++) {
                    double value = Math.Abs(matrix[row * 6 + column]);
                    if (value > best) {
                        best = value;
                        pivot = row;
                    }
                }

                // A pivot this small means the system is effectively singular, so no coefficients
                // are returned.
                if (best < 1e-12) {
                    return null;
                }

                if (pivot != column) {
                    for (int k = 0; k < 6; k++) {
                        (matrix[column * 6 + k], matrix[pivot * 6 + k]) = (matrix[pivot * 6 + k], matrix[column * 6 + k]);
                    }

                    (vector[column], vector[pivot]) = (vector[pivot], vector[column]);
                }

                double pivotValue = matrix[column * 6 + column];
                for (int row = column + 1; row < 6; row++) {
                    double factor = matrix[row * 6 + column] / pivotValue;
                    if (factor == 0) {
                        continue;
                    }

                    for (int k = column; k < 6; k++) {
                        matrix[row * 6 + k] -= factor * matrix[column * 6 + k];
                    }

                    vector[row] -= factor * vector[column];
                }
            }

            var result = new double[6];
            // Solves the upper-triangular system from the last unknown upward, using the
            // coefficients already found below each row.
            for (int row = 5; row >= 0; row--) {
                double value = vector[row];
                for (int column = row + 1; column < 6; column++) {
                    value -= matrix[row * 6 + column] * result[column];
                }

                result[row] = value / matrix[row * 6 + row];
            }

            // Any NaN or infinite coefficient is reported as a failed fit rather than returned.
            foreach (double value in result) {
                if (double.IsNaN(value) || double.IsInfinity(value)) {
                    return null;
                }
            }

            return result;
        }
    }
}
