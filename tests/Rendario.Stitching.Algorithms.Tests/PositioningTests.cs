/*
 * Tests for turning tile registrations into tile positions. Grid builds a small grid of 64-pixel
 * tiles with known true places and registers each tile to its top and left neighbours with exact
 * offsets. It then runs the initial calculator, so tiles start at their nominal places. The tests
 * run the simple or multi-pass calculators, the island finders, or the fallback and recalculation
 * paths, and compare positions with True. True puts tile [0,0] at the origin, so the expected
 * position of a tile reached through registrations is its true place.
 */
using System.Drawing;
using System.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using Rendario.Stitching.Algorithms.Positioning;
using Rendario.Stitching.Algorithms.Positioning.Factories;
using Rendario.Stitching.Types;
using Xunit;

namespace Rendario.Stitching.Algorithms.Tests
{
    public class PositioningTests
    {
        /// <summary>
        ///   A grid of 64 px tiles with 25 % overlap whose tiles truly lie at the nominal place plus a per-tile offset
        ///   (tile [r,c] is offset by (r + 2c, c - r)), registered to their top and left neighbours with those true positions,
        ///   with nominal positions set; tiles at the missing places are left out.
        /// </summary>
        private static TileSet Grid(int rows, int columns, out TileRegistrationCollection registrations, params (int Row, int Column)[] missing)
        {
            // With 64-pixel tiles and 25 % overlap the nominal step is 64 * 0.75 = 48 pixels, the
            // same step True uses.
            var tileSet = new TileSet(rows, columns, new Size(64, 64), 0.25, 0.25);
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                    if (!missing.Contains((row, column)))
                        tileSet.Tiles.Add(new Tile(row, column, new Size(64, 64)));
            // Each registration holds the tile's true place minus the neighbour's, with confidence
            // 0.9 and marked valid. Tiles in the top row or left column, or next to a missing
            // tile, get fewer registrations.
            registrations = new TileRegistrationCollection();
            foreach (Tile tile in tileSet.Tiles)
                foreach (var side in new[] { AdjacentPosition.Top, AdjacentPosition.Left })
                    if (tileSet.TryGetNeighbor(tile, side) is Tile neighbor)
                        registrations.Replace(new TileRegistration(neighbor, tile, PointF.Subtract(True(tile), new SizeF(True(neighbor))), 0.9, true));
            // The initial calculator puts every tile at its nominal grid place before any test
            // runs its own calculator.
            new InitialPositionCalculatorFactory(NullLogger<InitialPositionCalculator>.Instance).Create(tileSet).CalculateAllPositions();
            return tileSet;
        }

        /// <summary>
        /// Tile [r,c] lies at (50c + r, 48r + c - r). For example, [1,1] is at (51, 48), [1,2] at
        /// (101, 49) and [0,2] at (100, 2).
        /// </summary>
        private static PointF True(Tile tile) => new PointF(48 * tile.Column + tile.Row + 2 * tile.Column, 48 * tile.Row + tile.Column - tile.Row);

        private static Tile At(TileSet tileSet, int row, int column) => tileSet.Tiles.First(t => t.Row == row && t.Column == column);

        /// <summary>
        /// Creates a multi-pass calculator through its factory and sets the fallback strategy it
        /// uses for a tile with no valid registration.
        /// </summary>
        private static MultiPassPositionCalculator MultiPass(TileSet tileSet, TileRegistrationCollection registrations, FallbackStrategy strategy = FallbackStrategy.Balanced)
        {
            MultiPassPositionCalculator calculator = new MultiPassPositionCalculatorFactory(NullLogger<MultiPassPositionCalculator>.Instance).Create(tileSet, registrations);
            calculator.FallbackStrategy = strategy;
            return calculator;
        }

        [Fact]
        public void Initial_positions_are_the_nominal_grid_from_tile_size_and_overlap()
        {
            TileSet tileSet = Grid(2, 3, out _);

            // Tile [1,2] sits two 48-pixel steps right and one step down.
            Assert.Equal(new PointF(96, 48), At(tileSet, 1, 2).Position);
            Assert.All(tileSet.Tiles, tile => Assert.True(tile.PositioningDetails.IsValidPosition));
        }

        [Fact]
        public void Position_calculators_place_tiles_by_their_registrations_from_the_first_tile()
        {
            TileSet tileSet = Grid(2, 3, out TileRegistrationCollection registrations);
            var simple = new SimplePositionCalculator(tileSet, registrations, NullLogger<SimplePositionCalculator>.Instance);

            // Both calculators run in turn on the same tile set, and each must reproduce the true
            // places.
            foreach (BasePositionCalculator calculator in new BasePositionCalculator[] { simple, MultiPass(tileSet, registrations) })
            {
                TileSetWorkerResults results = calculator.CalculateAllPositions();

                Assert.Equal(TileSetWorkerResults.OperationResult.Success, results.ExecutionResult);
                // Subtracting True of [0,0], which is (0, 0), shows that positions are measured
                // from the first tile.
                Assert.All(tileSet.Tiles, tile => Assert.Equal(PointF.Subtract(True(tile), new SizeF(True(At(tileSet, 0, 0)))), tile.Position));
                Assert.All(tileSet.Tiles, tile => Assert.True(tile.PositioningDetails.IsValidPosition));
            }
        }

        /// <summary>
        /// The tile's true place is (101, 49), which FavorLocalAlignment reproduces. Balanced
        /// expects (99.5, 49), the mean of the top neighbour (100, 2) moved one step down to (100,
        /// 50) and the left neighbour (51, 48) moved one step right to (99, 48).
        /// </summary>
        [Theory]
        [InlineData(FallbackStrategy.Balanced, 99.5f, 49)]
        [InlineData(FallbackStrategy.FavorLocalAlignment, 101, 49)]
        public void Tile_with_only_invalid_registrations_gets_the_fallback_position(FallbackStrategy strategy, float x, float y)
        {
            TileSet tileSet = Grid(2, 3, out TileRegistrationCollection registrations);
            Tile tile = At(tileSet, 1, 2);
            // With every registration to its neighbours invalid, this tile can only get the
            // fallback position.
            foreach (TileRegistration registration in registrations.GetRegistrationsToNeighbors(tile).Values)
                registration.IsValid = false;

            MultiPass(tileSet, registrations, strategy).CalculateAllPositions();

            Assert.Equal(new PointF(x, y), tile.Position);
            // A fallback position is marked invalid and flagged for manual correction.
            Assert.False(tile.PositioningDetails.IsValidPosition);
            Assert.True(tile.PositioningDetails.RequiresManualCorrection);
        }

        [Fact]
        public void Sparse_set_is_placed_per_island_from_each_island_s_first_tile()
        {
            // Leaving out column 1 splits the grid into column 0 and column 2.
            TileSet tileSet = Grid(2, 3, out TileRegistrationCollection registrations, (0, 1), (1, 1));
            var islands = new SparseIslandFinder(tileSet);
            islands.FindIslands();

            MultiPass(tileSet, registrations).CalculateAllPositions();

            Assert.Equal(2, islands.Islands.Count);
            // Column 0 starts from [0,0] at the origin, so [1,0] gets its true place (1, 47).
            // Column 2 starts from [0,2] at its nominal place (96, 0) rather than its true (100,
            // 2), and [1,2] is placed relative to it at (96 + 1, 0 + 47).
            Assert.Equal(new PointF(1, 47), At(tileSet, 1, 0).Position);
            Assert.Equal(new PointF(96, 0), At(tileSet, 0, 2).Position);
            Assert.Equal(new PointF(97, 47), At(tileSet, 1, 2).Position);
        }

        [Fact]
        public void Single_column_missing_its_middle_tile_is_two_islands()
        {
            // Removing [1,0] from a 3 by 1 column leaves [0,0] and [2,0] without a shared
            // neighbour.
            var islands = new SparseIslandFinder(Grid(3, 1, out _, (1, 0)));

            islands.FindIslands();

            Assert.Equal(2, islands.Islands.Count);
        }

        [Fact]
        public void Registration_islands_split_where_no_valid_registration_joins_tiles()
        {
            TileSet tileSet = Grid(2, 3, out TileRegistrationCollection registrations);
            // These invalidated registrations lie in both rows between columns 0 and 1, which must
            // cut column 0 off. Column 0 stays joined by its vertical registration, and columns 1
            // and 2 stay joined by theirs.
            ValidatorTests.Between(registrations, 0, 0, 0, 1).IsValid = false;
            ValidatorTests.Between(registrations, 1, 0, 1, 1).IsValid = false;
            var finder = new RegistrationIslandFinder(tileSet, registrations);

            finder.FindIslands();

            Assert.Equal(2, finder.Islands.Count);
            Assert.Same(finder.GetIslandForTile(At(tileSet, 1, 2)), finder.GetIslandForTile(At(tileSet, 0, 1)));
            Assert.NotSame(finder.GetIslandForTile(At(tileSet, 1, 0)), finder.GetIslandForTile(At(tileSet, 0, 1)));
        }

        [Fact]
        public void Invalid_positions_alone_are_recalculated_and_a_single_tile_on_request()
        {
            TileSet tileSet = Grid(2, 3, out TileRegistrationCollection registrations);
            MultiPassPositionCalculator calculator = MultiPass(tileSet, registrations);
            calculator.CalculateAllPositions();
            Tile moved = At(tileSet, 1, 1), kept = At(tileSet, 0, 2);
            // After a full run, [1,1] gets an invalid position and [0,2] a valid but wrong one.
            moved.PositioningDetails.SetToCalculated(new PointF(0, 0), false);
            kept.PositioningDetails.SetToCalculated(new PointF(5, 5), true);

            // Only the invalid [1,1] moves, back to its true place (51, 48), while the valid [0,2]
            // stays at (5, 5).
            calculator.RecalculateInvalidPositions();
            Assert.Equal(new PointF(51, 48), moved.Position);
            Assert.True(moved.PositioningDetails.IsValidPosition);
            Assert.Equal(new PointF(5, 5), kept.Position);

            // Asking for [0,2] by name recalculates it despite its valid flag and gives its true
            // place (100, 2).
            calculator.CalculateTilePosition(kept);
            Assert.Equal(new PointF(100, 2), kept.Position);
        }
    }
}
