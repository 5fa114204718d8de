/*
 * Tests the registration validators on a hand-built 2 x 3 grid whose 7 registrations start valid,
 * at the exact nominal shifts and with a high score. Each test spoils chosen registrations by
 * score or relative position and runs one validator or the combined BorderOverlapAlignerValidator.
 * It then compares the invalid registrations, written as reference->tile strings, with the
 * expected set. A last test checks TileRegistrationStatistics neighbour counts and mean shifts on
 * the same grid.
 */
using System.Drawing;
using System.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using Rendario.Stitching.Algorithms.Alignment;
using Rendario.Stitching.Algorithms.Alignment.Factories;
using Rendario.Stitching.Types;
using Xunit;

namespace Rendario.Stitching.Algorithms.Tests
{
    public class ValidatorTests
    {
        /// <summary>A 2 x 3 set of 64 px tiles with 25 % overlap, each registered to its top and left neighbour at the nominal place.</summary>
        private static TileSet GridWithRegistrations(out TileRegistrationCollection registrations)
        {
            // Tiles are built from a size alone, without image data.
            var tileSet = new TileSet(2, 3, new Size(64, 64), 0.25, 0.25);
            for (int row = 0; row < 2; row++)
                for (int column = 0; column < 3; column++)
                    tileSet.Tiles.Add(new Tile(row, column, new Size(64, 64)));
            registrations = new TileRegistrationCollection();
            foreach (Tile tile in tileSet.Tiles)
            {
                if (tileSet.HasNeighbor(tile, AdjacentPosition.Left))
                    registrations.Replace(new TileRegistration(tileSet.GetNeighbor(tile, AdjacentPosition.Left), tile, new PointF(48, 0), 0.9, true));
                if (tileSet.HasNeighbor(tile, AdjacentPosition.Top))
                    registrations.Replace(new TileRegistration(tileSet.GetNeighbor(tile, AdjacentPosition.Top), tile, new PointF(0, 48), 0.9, true));
            }
            return tileSet;
        }

        internal static TileRegistration Between(TileRegistrationCollection registrations, int fromRow, int fromColumn, int toRow, int toColumn)
        {
            // Asserting the lookup makes a test fail at once if the grid lacks the pair, rather
            // than carrying on with an unset registration.
            Assert.True(registrations.TryGetRegistration(new TileKey(fromRow, fromColumn), new TileKey(toRow, toColumn), out TileRegistration registration));
            return registration;
        }

        /// <summary>
        /// Relies on tiles printing as [row,column], the form the expected strings use.
        /// </summary>
        private static string[] Invalid(TileRegistrationCollection registrations) =>
            registrations.Where(r => !r.IsValid).Select(r => $"{r.ReferenceTile}->{r.Tile}").ToArray();

        [Fact]
        public void Score_validators_invalidate_a_low_score_and_keep_the_rest()
        {
            TileSet tileSet = GridWithRegistrations(out TileRegistrationCollection registrations);
            // A score of 0.2 sits far below the 0.9 of the others, and the fixed-threshold
            // validator is expected to invalidate only this registration.
            Between(registrations, 0, 1, 1, 1).Score = 0.2;
            var fixedThreshold = new ScoreThresholdValidator(tileSet, registrations, NullLogger<ScoreThresholdValidator>.Instance);
            ScoreAutoThresholdValidator autoThreshold = new ScoreAutoThresholdValidatorFactory(NullLogger<ScoreAutoThresholdValidator>.Instance).Create(0.75, 0.75);
            autoThreshold.TileSet = tileSet;
            autoThreshold.TileRegistrations = registrations;

            fixedThreshold.ValidateAll();
            Assert.Equal(new[] { "[0,1]->[1,1]" }, Invalid(registrations));

            // The auto-threshold pass is expected to leave [0,1]->[1,1] valid once its score is
            // restored. Its result therefore replaces the earlier invalid mark.
            Between(registrations, 0, 1, 1, 1).Score = 0.9;
            Between(registrations, 1, 1, 1, 2).Score = 0.6;
            autoThreshold.ValidateAll();
            Assert.Equal(new[] { "[1,1]->[1,2]" }, Invalid(registrations));
        }

        [Fact]
        public void Shift_sanity_validator_invalidates_a_shift_beyond_the_overlap()
        {
            TileSet tileSet = GridWithRegistrations(out TileRegistrationCollection registrations);
            // The overlap is 16 px, a quarter of 64. This pair is moved 14 px along x and 3 px
            // along y and stays valid, while the next is moved 20 px and is invalidated.
            Between(registrations, 0, 0, 0, 1).RelativePosition = new PointF(48 + 14, 3);
            Between(registrations, 1, 0, 1, 1).RelativePosition = new PointF(48 + 20, 0);
            ShiftSanityValidator validator = new ShiftSanityValidatorFactory(NullLogger<ShiftSanityValidator>.Instance).Create(0.8);
            validator.TileSet = tileSet;
            validator.TileRegistrations = registrations;

            validator.ValidateAll();

            Assert.Equal(new[] { "[1,0]->[1,1]" }, Invalid(registrations));
        }

        [Fact]
        public void Loop_conflict_validator_validates_only_registrations_of_consistent_loops()
        {
            TileSet tileSet = GridWithRegistrations(out TileRegistrationCollection registrations);
            Between(registrations, 0, 2, 1, 2).RelativePosition = new PointF(6, 48);
            // All registrations start invalid, so whatever ends valid was validated by the loop
            // check itself.
            foreach (TileRegistration registration in registrations)
                registration.IsValid = false;
            LocalRegistrationConflictValidator validator = new LocalRegistrationConflictValidatorFactory(NullLogger<LocalRegistrationConflictValidator>.Instance).Create();
            validator.TileSet = tileSet;
            validator.TileRegistrations = registrations;

            validator.ValidateAll();

            // The grid has two square loops. The left loop is consistent, so its four
            // registrations, including the shared [0,1]->[1,1], become valid. The right loop is 6
            // px off after the change, so its other three registrations stay invalid.
            Assert.Equal(new[] { "[0,1]->[0,2]", "[0,2]->[1,2]", "[1,1]->[1,2]" }, Invalid(registrations).OrderBy(s => s).ToArray());
        }

        [Fact]
        public void Border_overlap_validator_combines_score_loop_and_shift_checks()
        {
            TileSet tileSet = GridWithRegistrations(out TileRegistrationCollection registrations);
            Between(registrations, 0, 1, 0, 2).Score = 0.3;
            Between(registrations, 0, 2, 1, 2).RelativePosition = new PointF(6, 48);
            // The right loop now has three faults: a low score on [0,1]->[0,2], a 6 px loop error
            // through [0,2]->[1,2] and a 20 px shift on [1,1]->[1,2]. Only the score and shift
            // faults are expected to end invalid.
            Between(registrations, 1, 1, 1, 2).RelativePosition = new PointF(48 + 20, 0);
            BorderOverlapAlignerValidator validator = Wiring.ValidatorFactory().Create();
            validator.TileSet = tileSet;
            validator.TileRegistrations = registrations;

            TileSetWorkerResults results = validator.ValidateAll();

            Assert.Equal(TileSetWorkerResults.OperationResult.Success, results.ExecutionResult);
            Assert.Equal(new[] { "[0,1]->[0,2]", "[1,1]->[1,2]" }, Invalid(registrations).OrderBy(s => s).ToArray());
        }

        [Fact]
        public void Registration_statistics_count_valid_registrations_and_average_relative_positions()
        {
            TileSet tileSet = GridWithRegistrations(out TileRegistrationCollection registrations);
            Between(registrations, 0, 0, 0, 1).RelativePosition = new PointF(50, 2);
            Between(registrations, 0, 1, 1, 1).IsValid = false;
            var statistics = new TileRegistrationStatistics(tileSet, registrations);
            // Tile [0,1] touches five tiles when diagonals are counted: [0,0], [0,2], [1,0], [1,1]
            // and [1,2]. Three registrations involve it, and one of them is made invalid.
            Tile middle = tileSet.Tiles.First(t => t.Row == 0 && t.Column == 1);

            Assert.Equal(5, statistics.NumberOfExistingNeighborTiles(middle));
            Assert.Equal(3, statistics.NumberOfExistingNeighborRegistrations(middle));
            Assert.Equal(2, statistics.NumberOfValidNeighborRegistrations(middle));
            Assert.Equal(1.0, statistics.RatioValidRegistrationToExistingRegistrations(middle, AdjacentPosition.Left, AdjacentPosition.Right));
            // The four horizontal shifts are (50,2) and three times (48,0), so the mean is (194/4,
            // 2/4) = (48.5, 0.5). The Right direction gives the same mean negated.
            Assert.Equal(new PointF(48.5f, 0.5f), statistics.MeanRelativePosition(AdjacentPosition.Left, true));
            Assert.Equal(new PointF(-48.5f, -0.5f), statistics.MeanRelativePosition(AdjacentPosition.Right, true));
        }
    }
}
