/*
 * Runs one gaze calibration pass as a step-by-step state machine. The constructor shuffles ten
 * planned targets and splits them into seven fit targets followed by three validation targets.
 * Each Submit call reduces the samples for the current target to a median iris point and advances
 * _index. Fit targets feed the two polynomial fits, one per screen axis, and validation targets
 * are held out. After the last target, Complete fits both axes and scores the held-out pairs into
 * Result.
 */
namespace AlvaTo.Student.UI.Checkin.Gaze
{
    public sealed record GazeCalibrationResult(
        IReadOnlyList<double> CoefficientsX,
        IReadOnlyList<double> CoefficientsY,
        double Rmse);

    public sealed class GazeCalibrationSession
    {
        private readonly List<GazePolynomialFit.Sample> _fitSamplesX = new();
        private readonly List<GazePolynomialFit.Sample> _fitSamplesY = new();
        private readonly List<(GazePoint Target, GazePoint Iris)> _validationPairs = new();
        private int _index;
        private bool _retriedCurrent;

        public GazeCalibrationSession(Random random) {
            ArgumentNullException.ThrowIfNull(random);
            // Generate returns the corners first, so without the shuffle the four corners would
            // always land among the fit targets; shuffling lets any point fall into either group.
            List<GazePoint> order = Shuffle(GazeCalibrationPointPlanner.Generate(10, random), random);
            FitTargets = [.. order.Take(GazeCalibrationConstants.FitPointCount)];
            ValidationTargets = [.. order.Skip(GazeCalibrationConstants.FitPointCount)];
        }

        /// <summary>
        /// In-place Fisher–Yates shuffle on a copy, so the planner's list is left untouched.
        /// </summary>
        private static List<GazePoint> Shuffle(IReadOnlyList<GazePoint> points, Random random) {
            var values = new List<GazePoint>(points);
            for (int i = values.Count - 1; i > 0; i--) {
                int j = random.Next(i + 1);
                (values[i], values[j]) = (values[j], values[i]);
            }

            return values;
        }

        public IReadOnlyList<GazePoint> FitTargets { get; }
        public IReadOnlyList<GazePoint> ValidationTargets { get; }
        public int TotalCount => FitTargets.Count + ValidationTargets.Count;
        /// <summary>
        /// Equals the number of accepted targets, from 0 up to TotalCount; a retry request does not
        /// count.
        /// </summary>
        public int CompletedCount => _index;

        // 완료 시점에는 현재 타깃이 없으므로 진행 타입은 여기서만 판단한다.
        public GazePhase Phase =>
            _index < FitTargets.Count
                ? GazePhase.Fitting
                : _index < TotalCount ? GazePhase.Validating : GazePhase.Complete;

        public GazePoint? CurrentTarget => Phase switch {
            GazePhase.Fitting => FitTargets[_index],
            GazePhase.Validating => ValidationTargets[_index - FitTargets.Count],
            _ => null,
        };

        public bool AwaitingRetry => _retriedCurrent;
        public GazeCalibrationResult? Result { get; private set; }

        public GazePointOutcome Submit(
            IReadOnlyList<GazePoint> irisSamples,
            IReadOnlyList<double> yawSamples,
            IReadOnlyList<double> pitchSamples) {

            ArgumentNullException.ThrowIfNull(irisSamples);
            ArgumentNullException.ThrowIfNull(yawSamples);
            ArgumentNullException.ThrowIfNull(pitchSamples);

            // Once the phase is Complete there is no target, and further submissions return
            // Accepted without changing any state.
            GazePoint? target = CurrentTarget;
            if (target is null) {
                return GazePointOutcome.Accepted;
            }

            // NoSamples leaves both the index and the retry flag unchanged, so the same target is
            // asked again.
            GazePoint? iris = GazeSampleStatistics.MedianPoint(irisSamples);
            if (iris is null) {
                return GazePointOutcome.NoSamples;
            }

            // 첫 시도에서 머리가 흔들리면 같은 점을 한 번 더 받고, 두 번째는 시도를 소모한 채 진행한다.
            if (!_retriedCurrent && !GazeSampleStatistics.IsHeadStable(yawSamples, pitchSamples)) {
                _retriedCurrent = true;
                return GazePointOutcome.RetryHeadMoved;
            }

            // The target is recorded under the current _index before it is incremented, so Record
            // can still tell whether it belongs to the fit or the validation group.
            Record(target.Value, iris.Value);
            _retriedCurrent = false;
            _index++;
            if (Phase == GazePhase.Complete) {
                Complete();
            }

            return GazePointOutcome.Accepted;
        }

        /// <summary>
        /// A fit target yields one sample per axis with the same iris input and the target's X or Y
        /// as output, for example iris (0.4,0.6) at target (0.92,0.08) gives X-target 0.92 and
        /// Y-target 0.08.
        /// </summary>
        private void Record(GazePoint target, GazePoint iris) {
            if (_index < FitTargets.Count) {
                _fitSamplesX.Add(new GazePolynomialFit.Sample(iris.X, iris.Y, target.X));
                _fitSamplesY.Add(new GazePolynomialFit.Sample(iris.X, iris.Y, target.Y));
            } else {
                _validationPairs.Add((target, iris));
            }
        }

        private void Complete() {
            double[]? coefficientsX = GazePolynomialFit.Fit(_fitSamplesX);
            double[]? coefficientsY = GazePolynomialFit.Fit(_fitSamplesY);
            // If either axis fit fails, Result stays null even though Phase reports Complete.
            if (coefficientsX is null || coefficientsY is null) {
                return;
            }

            var held = _validationPairs
                .Select(pair => (IrisX: pair.Iris.X, IrisY: pair.Iris.Y, Target: pair.Target))
                .ToList();
            Result = new GazeCalibrationResult(
                coefficientsX,
                coefficientsY,
                GazeSampleStatistics.Rmse(coefficientsX, coefficientsY, held));
        }
    }
}
