/*
 * Marks registrations valid or invalid by comparing their score with separate horizontal and
 * vertical thresholds, and can derive those thresholds from the scores themselves. A private
 * running average per direction collects scores, and a threshold is computed from its average,
 * maximum or both, then scaled, rounded and clamped at MinimumValidScore. ValidateAll estimates
 * both thresholds once from all registrations and then validates with them held fixed. Validate on
 * a single tile instead lets each evaluated registration feed the running average and move the
 * threshold as it goes, and the overrideDynamicUpdate flag set by these two entry points separates
 * the two modes.
 */
using System;
using Rendario.Stitching.Types;
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Alignment
{
    public class ScoreAutoThresholdValidator : BaseRegistrationValidator
    {
        #region RunningAverage Class

        /// <summary>
        /// Keeps count, sum and sum of squares, so mean and population standard deviation update in
        /// constant time per value. The seed passed to the constructor or Reset counts as one
        /// sample. Example: seed 0.5 then Update(0.9) gives Count 2, Average 0.7, Sigma sqrt(1.06/2
        /// - 0.49) = 0.2, Min 0.5 and Max 0.9.
        /// </summary>
        private class RunningAverage
        {
            public int Count { get; private set; }
            public double Average { get; private set; }
            public double Sigma { get; private set; }
            public double Max { get; private set; }
            public double Min { get; private set; }
            private double Sum { get; set; }
            private double SumSquares { get; set; }

            // very simple "outlier rejection"
            public bool ExcludeOutliersBelowAverage { get; set; }
            public bool ExcludeOutliersAboveAverage { get; set; }

            /// <summary>
            /// Outlier skipping only starts once Count reaches this value, so the earlier samples,
            /// seed included, are always accepted.
            /// </summary>
            public int MinimumNumberForOutlierEvaluation = 8;
            public double OutlierCriterionInSigmas = 1.0d;

            public RunningAverage(double initialAverage)
            {
                this.Reset(initialAverage);
                this.ExcludeOutliersBelowAverage = false;
                this.ExcludeOutliersAboveAverage = false;
            }

            public void Reset(double initialAverage)
            {
                this.Count = 1;
                this.Average = initialAverage;
                this.Max = initialAverage;
                this.Min = initialAverage;
                this.Sigma = 0.0d;
                this.Sum = initialAverage;
                this.SumSquares = initialAverage * initialAverage;
            }

            public void Update(double newData)
            {
                // A skipped value changes nothing, not even Count, Min or Max.
                if (this.ShouldSkip(newData)) { return; }

                this.Count++;
                Sum += newData;
                Average = Sum / Count;
                SumSquares += newData * newData;
                Sigma = CalcSigma(Count, Average, SumSquares);
                if (newData < Min) { Min = newData; }
                if (newData > Max) { Max = newData; }
            }

            private bool ShouldSkip(double newData)
            {
                // With a criterion of 1 sigma, average 0.6 and sigma 0.1, a value under 0.5 is
                // dropped when ExcludeOutliersBelowAverage is on.
                if (ExcludeOutliersBelowAverage && Count >= MinimumNumberForOutlierEvaluation)
                {
                    if (newData < (Average - OutlierCriterionInSigmas * Sigma))
                    {
                        return true;
                    }
                }
                if (ExcludeOutliersAboveAverage && Count >= MinimumNumberForOutlierEvaluation)
                {
                    if (newData > (Average + OutlierCriterionInSigmas * Sigma))
                    {
                        return true;
                    }
                }
                return false;
            }

            private static double CalcSigma(int n, double average, double sumSquares)
            {
                // Uses mean of squares minus squared mean, the population variance, from the
                // accumulated sums.
                return Math.Sqrt((sumSquares / n) - (average * average));
            }
        }

        #endregion

        /// <summary>
        /// Chooses the statistic that GetThresholdFromAverage turns into a threshold.
        /// </summary>
        public enum ThresholdingBasis
        {
            Average,
            Maximum,
            AverageAndMaximum,
        }

        public enum ThresholdingModeType
        {
            Fixed,
            Adaptive,
        }

        #region Default Parameters

        public const double DefaultScoreThreshold = 0.5;
        public const double DefaultMinimumValidScore = 0.1;
        public const double DefaultThresholdFractionAverage = 0.95;
        public const double DefaultThresholdFractionMaxAndAverage = 1.0;
        
        #endregion

        #region Configuration
        private bool autoThresholdEnabled = true;
        /// <summary>
        /// True while ValidateAll runs, so per-registration checks do not move the thresholds;
        /// Validate sets it back to false. It stays true after ValidateAll until the next Validate
        /// call.
        /// </summary>
        private bool overrideDynamicUpdate = false;

        #endregion

        #region Internal variables
        private RunningAverage horizontalRunningAverage;
        private RunningAverage verticalRunningAverage;
        private double horizontalThreshold;
        private double verticalThreshold; 

        #endregion


        public override string DisplayName
        {
            get { return "Score Validator"; }
        }



        /// <summary>
        /// Setting this, even to the same value, reseeds both running averages with the current
        /// thresholds.
        /// </summary>
        public bool AutoThresholdEnabled
        {
            get { return this.autoThresholdEnabled; }
            set 
            { 
                this.autoThresholdEnabled = value;
                this.ResetRunningAverages();
            }
        }
        
        public ThresholdingBasis AutoThresholdLeadingIndicator { get; set; }

        public double AutoThresholdLeadingIndicatorScaler { get; set; }


        public bool AutoThresholdExcludeInvalidRegistrations { get; set; }

        public double MinimumValidScore { get; set; }

        /// <summary>
        /// Setting a threshold also reseeds that direction's running average with the new value, so
        /// later dynamic updates start from it as a single sample.
        /// </summary>
        public double ThresholdHorizontal { get { return this.horizontalThreshold; }
            set { this.horizontalThreshold = value; horizontalRunningAverage.Reset(value); }
        }

        public double ThresholdVertical
        {
            get { return this.verticalThreshold; }
            set { this.verticalThreshold = value; verticalRunningAverage.Reset(value); }
        }

        public ScoreAutoThresholdValidator(ILogger<ScoreAutoThresholdValidator> logger) : this(null, null, logger)
        {

        }

        /// <summary>
        /// InitDefaults must run first: it writes the threshold fields directly, and
        /// ResetRunningAverages then seeds the averages from them. Going through the
        /// ThresholdHorizontal setter at this point would touch a running average that does not
        /// exist yet.
        /// </summary>
        public ScoreAutoThresholdValidator(TileSet tileSet, TileRegistrationCollection registrations, ILogger<ScoreAutoThresholdValidator> logger) : base(tileSet, registrations, logger)
        {
            this.InitDefaults();
            this.ResetRunningAverages();
        }

        private void InitDefaults()
        {
            this.CanValidate = true;
            this.CanInvalidate = true;
            this.MinimumValidScore = DefaultMinimumValidScore;
            
            this.AutoThresholdExcludeInvalidRegistrations = true;
            this.AutoThresholdLeadingIndicator = ThresholdingBasis.AverageAndMaximum;
            this.AutoThresholdLeadingIndicatorScaler = 1d;

            this.horizontalThreshold = DefaultScoreThreshold;
            this.verticalThreshold = DefaultScoreThreshold;
        }

        private void ResetRunningAverages()
        {
            this.horizontalRunningAverage = new RunningAverage(this.horizontalThreshold);
            this.verticalRunningAverage = new RunningAverage(this.verticalThreshold);
        }

        #region Overrides

        /// <summary>
        /// Single-tile validation: each registration checked here may update the running averages
        /// and thresholds.
        /// </summary>
        public override void Validate(Tile tileToAnalyze, NeighborRegistrationCollection registrations)
        {
            this.overrideDynamicUpdate = false;
            base.Validate(tileToAnalyze, registrations);
        }

        /// <summary>
        /// With auto thresholding on and the validator enabled, thresholds are estimated once from
        /// the whole registration set before base validation, and the flag keeps them fixed during
        /// that pass.
        /// </summary>
        public override TileSetWorkerResults ValidateAll()
        {
            this.overrideDynamicUpdate = true;
            if (this.AutoThresholdEnabled && this.Enabled)
            {
                this.EstimateThresholds(this.AutoThresholdExcludeInvalidRegistrations);
            }
            
            return base.ValidateAll();
        }

        /// <summary>
        /// Reseeds from the current thresholds, not from DefaultScoreThreshold; OnNewTileSet below
        /// does the same.
        /// </summary>
        protected override void ResetInternals()
        {
            this.ResetRunningAverages();
            base.ResetInternals();
        }

        protected override void OnNewTileSet()
        {
            this.ResetRunningAverages();
            base.OnNewTileSet();
        }

        protected override bool ShouldEvaluateRegistration(TileRegistration registration)
        {
            // Registrations that are neither horizontal nor vertical have no threshold here and
            // are left out.
            if (!registration.IsVertical && !registration.IsHorizontal)
            {
                return false;
            }
            return base.ShouldEvaluateRegistration(registration);
        }

        protected override bool IsRegistrationValid(TileRegistration registration)
        {
            // MinimumValidScore is a hard floor checked before the directional thresholds.
            // Horizontal is tested first, so a registration flagged both ways is compared only
            // with ThresholdHorizontal. Example: a score of 0.4 with floor 0.1 and horizontal
            // threshold 0.5 is invalid.
            bool isValid = true;
            if (registration.Score < MinimumValidScore)
            {
                isValid = false;
            }
            else if (registration.IsHorizontal)
            {
                if (registration.Score < ThresholdHorizontal) { isValid = false; }
            }
            else if (registration.IsVertical)
            {
                if (registration.Score < ThresholdVertical) { isValid = false; }
            }

            // Runs after the verdict, so the current registration is judged by the threshold as it
            // stood before its own score was added.
            this.UpdateThresholdsIfNeeded(registration, isValid);

            return isValid;
        }

        private void UpdateThresholdsIfNeeded(TileRegistration registration, bool isValid)
        {
            if (this.overrideDynamicUpdate)
            {
                return;
            }

            bool isAutoThresholdEnabled = this.AutoThresholdEnabled;
            // When invalid registrations are excluded, a score that just failed cannot pull the
            // threshold down.
            if (this.AutoThresholdExcludeInvalidRegistrations && !isValid)
            {
                isAutoThresholdEnabled = false;
            }
            if (isAutoThresholdEnabled)
            {
                this.UpdateThresholdDynamically(registration);
            }
        }
        
        #endregion

        public void RestartDynamicThresholding()
        {
            this.ResetRunningAverages();
        }

        public void UpdateThresholdDynamically(TileRegistration registration)
        {
            // Can also be called directly. It checks the registration's stored IsValid flag, which
            // is separate from the verdict IsRegistrationValid just computed, and it ignores
            // scores under the floor.
            if (AutoThresholdExcludeInvalidRegistrations && !registration.IsValid)
            {
                return;
            }
            
            if (registration.Score < MinimumValidScore)
            {
                return;
            }

            // Unlike IsRegistrationValid, a registration flagged both horizontal and vertical
            // updates both averages.
            if (registration.IsHorizontal)
            {
                horizontalThreshold = UpdateAverageAndGetThreshold(registration, horizontalRunningAverage);
            }

            if (registration.IsVertical)
            {
                verticalThreshold = UpdateAverageAndGetThreshold(registration, verticalRunningAverage);
            }
        }

        private double UpdateAverageAndGetThreshold(TileRegistration registration, RunningAverage runningAverage)
        {
            runningAverage.Update(registration.Score);
            return GetThresholdFromAverage(runningAverage);
        }

        /// <summary>
        /// Starts both averages from DefaultScoreThreshold rather than the current thresholds, so
        /// earlier dynamic updates do not carry over.
        /// </summary>
        public void EstimateThresholds(bool excludeInvalidRegistrations)
        {
            horizontalRunningAverage = new RunningAverage(DefaultScoreThreshold);
            verticalRunningAverage = new RunningAverage(DefaultScoreThreshold);
           
            GetAverages(ref horizontalRunningAverage, ref verticalRunningAverage, excludeInvalidRegistrations);
            
            horizontalThreshold = GetThresholdFromAverage(horizontalRunningAverage);
            verticalThreshold = GetThresholdFromAverage(verticalRunningAverage);
        }

        /// <summary>
        /// Example with AverageAndMaximum and scaler 1: average 0.7 and max 0.9 give round(0.5 ×
        /// 1.6, 2) = 0.8. Math.Round uses banker's rounding at midpoints. A result below
        /// MinimumValidScore is raised to it, so the threshold never falls under the floor.
        /// </summary>
        private double GetThresholdFromAverage(RunningAverage runningAverage)
        {
            var computedThreshold  = 0.0d;

            switch (AutoThresholdLeadingIndicator)
            {
                case ThresholdingBasis.Average:
                    computedThreshold = Math.Round(runningAverage.Average * AutoThresholdLeadingIndicatorScaler,2);
                    break;
                case ThresholdingBasis.Maximum:
                    computedThreshold = Math.Round(runningAverage.Max*AutoThresholdLeadingIndicatorScaler, 2);
                    break;
                case ThresholdingBasis.AverageAndMaximum:
                    computedThreshold = Math.Round(AutoThresholdLeadingIndicatorScaler*0.5*(runningAverage.Average + runningAverage.Max),2);
                    break;
                default:
                    throw new NotSupportedException("Unsupported leading indicator");
            }

            if (computedThreshold < MinimumValidScore)
            {
                computedThreshold = MinimumValidScore;
            }

            return computedThreshold;
        }

        /// <summary>
        /// The first usable score of each direction replaces the DefaultScoreThreshold seed through
        /// Reset. The default therefore only survives for a direction with no usable registrations,
        /// where it yields a 0.5 average and max and, with default settings, a 0.5 threshold.
        /// </summary>
        private void GetAverages(ref RunningAverage horizontalAvg, ref RunningAverage verticalAvg, bool excludeInvalids)
        {
            horizontalAvg.Reset(DefaultScoreThreshold);
            verticalAvg.Reset(DefaultScoreThreshold);
            var horiCount = true;
            var vertCount = true;
            foreach (var tileReg in TileRegistrations)
            {
                if (excludeInvalids && !tileReg.IsValid)
                {
                    continue;
                }

                if (tileReg.IsHorizontal)
                {
                    if (horiCount)
                    {
                        horizontalAvg.Reset(tileReg.Score);
                        horiCount = false;
                        continue;
                    }
                    horizontalAvg.Update(tileReg.Score);
                }

                if (tileReg.IsVertical)
                {
                    if (vertCount)
                    {
                        verticalAvg.Reset(tileReg.Score);
                        vertCount = false;
                    }
                    else
                    {
                        verticalAvg.Update(tileReg.Score);
                    }
                }
            }
        }
    }
}
