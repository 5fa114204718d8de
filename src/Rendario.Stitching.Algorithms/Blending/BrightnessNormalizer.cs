/*
 * Evens out brightness between a stitched tile and its overlapping neighbours by scaling every
 * pixel of a copy of the tile. NormalizeTile records the canvas origin, then builds one correction
 * curve per edge (Top, Right, Bottom, Left). For each edge it samples brightness along the overlap
 * band in the tile and in the neighbour, averages the two, and optionally pins the ends to
 * four-tile corner averages. It then turns this into a ratio against the tile's own curve, limits
 * outliers and blurs it. Sampled curves live in a cache keyed by row, column and edge, shared
 * across calls, and rows two above the current one are dropped when a new row starts. The four
 * curves are blended per pixel with weights that fall off with distance from each edge.
 */
using Rendario.Common.Cache;
using Rendario.Imaging;
using Rendario.Stitching.Types;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace Rendario.Stitching.Algorithms.Blending
{
    /// <summary>
    /// Holds state across calls: the curve cache and the canvas origin read by every
    /// stitch-position computation, so calls with different origins must not run at the same time.
    /// </summary>
    public class BrightnessNormalizer
    {
        private readonly ILogger<BrightnessNormalizer> logger;

        /// <summary>
        /// Upper bound in pixels on the width and height of any window averaged for a brightness
        /// sample; larger overlaps are sampled only in their central 80x80 part.
        /// </summary>
        const int maxAreaSize = 80;
        /// <summary>
        /// Smallest width and height an overlap rectangle may have and still count as reliable; an
        /// empty rectangle is always unreliable.
        /// </summary>
        const int minAreaSize = 20;

        private TileSet TileSet { get; }
        private ITileImageFactory TileImageProvider { get; }
        /// <summary>
        /// Offset added to every aligned tile position, so overlap rectangles and tile-space
        /// conversions all use the same canvas coordinates.
        /// </summary>
        private Point CanvasOrigin { get; set; }

        /// <summary>
        /// Taken only while corner values are read from cached curves, so the series of lookups for
        /// one corner runs without interleaving with other readers.
        /// </summary>
        private object curveCacheLock = new object();

        /// <summary>
        /// Brightness curves keyed by GetCacheKey. A hit returns whichever curve was stored first
        /// for that tile and edge, and the areas passed on later requests are ignored.
        /// </summary>
        private ConcurrentDictionary<int, double[]> curveCache;

        public BrightnessNormalizer(TileSet tileSet, ITileImageFactory tileImageProvider,
            ILogger<BrightnessNormalizer> logger)
        {
            this.logger = logger;

            TileSet = tileSet;
            TileImageProvider = tileImageProvider;
            curveCache = new ConcurrentDictionary<int, double[]>();
        }

        /// <summary>
        /// Sets the canvas origin before any position is computed; the result is either a corrected
        /// copy or the input image itself when no correction can be made.
        /// </summary>
        public RawImage NormalizeTile(Tile tile, RawImage tileImage, Point canvasOrigin)
        {
            CanvasOrigin = canvasOrigin;
            return NormalizeTileInternal(tile, tileImage);
        }

        /// <summary>
        /// Works on a read-write clone, so the caller's image is never modified. It returns the
        /// original on any exception, including one wrapped by Task.WaitAll from a worker.
        /// </summary>
        private RawImage NormalizeTileInternal(Tile tile, RawImage tileImage)
        {
            logger.LogInformation("{method}, Normalizing B/C, Tile [{tileRow},{tileColumn}]",
                nameof(NormalizeTileInternal), tile.Row, tile.Column);

            try
            {
                // Trimming happens before new curves are sampled, so the cache holds at most the
                // rows still needed by neighbours of the current tile.
                ClearOldEntriesInCurveCache(tile);

                var correctedImage = tileImage.Clone(RawImage.Access.READWRITE);
                var corrections = CalculateCorrections(tile, correctedImage);

                // Null means no reliable overlap set was found; the unmodified input is returned
                // and the clone is simply dropped.
                if (corrections == null)
                    return tileImage;

                List<Task> tasks = new List<Task>();
                const int taskCount = 8;
                // Splits rows into bands for parallel work. With height 1000 the block size is
                // 125, giving eight bands. With height 1003 the block size is 125 and the last
                // band covers rows 1000 to 1003, giving nine tasks.
                int blockSize = correctedImage.Descriptor.Size.Height / taskCount;
                for (int yTaskStart = 0, yTaskEnd = blockSize; yTaskStart < correctedImage.Descriptor.Size.Height; yTaskStart = yTaskEnd, yTaskEnd = Math.Min(yTaskEnd + blockSize, correctedImage.Descriptor.Size.Height))
                {
                    // Copies the loop variables so each task's lambda keeps its own band bounds
                    // rather than the values after the loop advances.
                    int start = yTaskStart, end = yTaskEnd;
                    tasks.Add(Task.Run(() => ApplyCorrection(correctedImage, start, end, corrections)));
                }

                // Bands are disjoint row ranges, so tasks write to different pixels; the clone is
                // returned only after all of them finish.
                Task.WaitAll(tasks.ToArray());

                return correctedImage;
            }
            catch (Exception ex)
            {
                // Any failure, such as a tile image that can't be loaded or an empty sampling
                // window, falls back to the uncorrected image.
                logger.LogError(ex, nameof(NormalizeTileInternal));
                return tileImage;
            }
        }

        /// <summary>
        /// Multiplies every pixel in rows [yStart, yEnd) by a blend of the four edge curves: Left
        /// and Right are indexed by row, Top and Bottom by column.
        /// </summary>
        private void ApplyCorrection(RawImage tileImage, int yStart, int yEnd, Dictionary<AdjacentPosition, double[]> corrections)
        {
            int width = tileImage.Descriptor.Size.Width;
            int height = tileImage.Descriptor.Size.Height;
            int stride = tileImage.Descriptor.StrideY;
            int strideX = tileImage.Descriptor.StrideX;
            // Base address of the pixel buffer; rows are reached by adding y * StrideY bytes and
            // pixels by stepping StrideX bytes.
            var ptr = tileImage.Descriptor.Bits == 8 ? tileImage.GetWriteAccess<byte>().Ptr(0) : tileImage.GetWriteAccess<ushort>().Ptr(0);

            unsafe
            {
                var dataPtr = (byte*)ptr.ToPointer() + yStart * stride;

                for (var y = yStart; y < yEnd; y++)
                {
                    // Recomputed per row from the base address, so row padding in the stride
                    // doesn't accumulate errors.
                    dataPtr = (byte*)ptr.ToPointer() + y * stride;
                    var left = corrections[AdjacentPosition.Left][y];
                    var right = corrections[AdjacentPosition.Right][y];
                    // Weights are 1/(d²+1) for the distance d to each edge. At y=0 dt is 1, at
                    // y=10 it is 1/101, so an edge curve dominates only within a few pixels of
                    // that edge.
                    var dt = 1.0 / (y * y + 1); // distance from top
                    var db = 1.0 / ((height - y) * (height - y) + 1); // distance from bottom

                    for (var x = 0; x < tileImage.Descriptor.Size.Width; x++)
                    {
                        var top = corrections[AdjacentPosition.Top][x];
                        var bottom = corrections[AdjacentPosition.Bottom][x];
                        var dl = 1.0 / (x * x + 1); // distance from left
                        var dr = 1.0 / ((width - x) * (width - x) + 1); // distance from right

                        // Weighted mean of the four edge factors. Far from all edges the weights
                        // are nearly equal: at the centre of a 1000x1000 tile each is about
                        // 1/250001, giving roughly the plain average of the four curves.
                        var correction = (dl * left + dt * top + dr * right + db * bottom) / (dl + dt + dr + db);

                        // A one-byte pixel step is treated as 8-bit data and any other step as
                        // 16-bit. Results are clamped to 255 or 65535 and truncated toward zero.
                        if (strideX == 1)
                        {
                            var val = *dataPtr * correction;
                            *dataPtr = val > 255 ? (byte)255 : (byte)val;
                        }
                        else
                        {
                            var val = *(ushort*)dataPtr * correction;
                            *(ushort*)dataPtr = (ushort)(val > 65535 ? 65535 : val);
                        }

                        // StrideX is in bytes, matching the byte pointer arithmetic above.
                        dataPtr += strideX;
                    }
                }
            }
        }

        /// <returns>Null is returned, when reliable overlaps between adjacent tiles couldnt be calculated</returns>
        private Dictionary<AdjacentPosition, double[]> CalculateCorrections(Tile tile, RawImage tileImage)
        {
            // Builds the four edge correction curves. An overlap set is reliable only when every
            // rectangle is non-empty and at least minAreaSize wide and high.
            bool _areReliable(Rectangle[] intersections)
            {
                foreach (var intersection in intersections)
                {
                    if (intersection.IsEmpty || intersection.Width < minAreaSize || intersection.Height < minAreaSize)
                        return false;
                }
                return true;
            }

            // Filled with exactly the four edge keys that ApplyCorrection reads.
            var corrections = new Dictionary<AdjacentPosition, double[]>(4);

            // Canvas position of this tile, used to map sample areas back to tile pixel offsets.
            var stitchPosition = GetStitchPosition(tile);

            // Any of the eight neighbours may be null at the border. GetCornerOverlapArea then
            // yields null and Intersect skips it, so a missing neighbour leaves the tile's own
            // corner area unreduced.
            var tileT = TileSet.TryGetNeighbor(tile, AdjacentPosition.Top);
            var tileTR = TileSet.TryGetNeighbor(tile, AdjacentPosition.TopRight);
            var tileR = TileSet.TryGetNeighbor(tile, AdjacentPosition.Right);
            var tileRB = TileSet.TryGetNeighbor(tile, AdjacentPosition.BottomRight);
            var tileB = TileSet.TryGetNeighbor(tile, AdjacentPosition.Bottom);
            var tileBL = TileSet.TryGetNeighbor(tile, AdjacentPosition.BottomLeft);
            var tileL = TileSet.TryGetNeighbor(tile, AdjacentPosition.Left);
            var tileLT = TileSet.TryGetNeighbor(tile, AdjacentPosition.TopLeft);

            // Each name pairs an edge with a corner, e.g. top_TL is where this tile's top-left
            // overlap corner meets the top neighbour's bottom-left one in canvas coordinates;
            // Rectangle.Intersect gives an empty rectangle when the two don't meet.
            var top_TL = Intersect(GetCornerOverlapArea(tile, AdjacentPosition.TopLeft),
                                      GetCornerOverlapArea(tileT, AdjacentPosition.BottomLeft)
                                      );
            var top_TR = Intersect(GetCornerOverlapArea(tile, AdjacentPosition.TopRight),
                                      GetCornerOverlapArea(tileT, AdjacentPosition.BottomRight)
                                      );
            var right_TR = Intersect(GetCornerOverlapArea(tile, AdjacentPosition.TopRight),
                                      GetCornerOverlapArea(tileR, AdjacentPosition.TopLeft)
                                      );
            var right_BR = Intersect(GetCornerOverlapArea(tile, AdjacentPosition.BottomRight),
                                      GetCornerOverlapArea(tileR, AdjacentPosition.BottomLeft)
                                      );
            var bottom_BL = Intersect(GetCornerOverlapArea(tile, AdjacentPosition.BottomLeft),
                                      GetCornerOverlapArea(tileB, AdjacentPosition.TopLeft)
                                      );
            var bottom_BR = Intersect(GetCornerOverlapArea(tile, AdjacentPosition.BottomRight),
                                      GetCornerOverlapArea(tileB, AdjacentPosition.TopRight)
                                      );
            var left_TL = Intersect(GetCornerOverlapArea(tile, AdjacentPosition.TopLeft),
                                      GetCornerOverlapArea(tileL, AdjacentPosition.TopRight)
                                      );
            var left_BL = Intersect(GetCornerOverlapArea(tile, AdjacentPosition.BottomLeft),
                                      GetCornerOverlapArea(tileL, AdjacentPosition.BottomRight)
                                      );

            // Corner rectangles add the diagonal neighbour, giving the region covered by all four
            // tiles around that corner.
            var cornerTL = Intersect(
                top_TL,
                left_TL,
                GetCornerOverlapArea(tileLT, AdjacentPosition.BottomRight)
                );

            var cornerTR = Intersect(
                top_TR,
                right_TR,
                GetCornerOverlapArea(tileTR, AdjacentPosition.BottomLeft)
                );

            var cornerBR = Intersect(
                right_BR,
                bottom_BR,
                GetCornerOverlapArea(tileRB, AdjacentPosition.TopLeft)
                );

            var cornerBL = Intersect(
                bottom_BL,
                left_BL,
                GetCornerOverlapArea(tileBL, AdjacentPosition.TopRight)
                );

            Rectangle topTL, topTR, rightTR, rightBR, bottomBR, bottomBL, leftBL, leftTL;
            double[] curveT = null,
                     curveNT = null,
                     curveL = null,
                     curveNL = null,
                     curveB = null,
                     curveNB = null,
                     curveR = null,
                     curveNR = null;
            bool cornersAreReliable;

            // The four-tile corners are preferred: both edges meeting at a corner then share one
            // rectangle, and corner averages can pin curve ends.
            if (_areReliable(new[] { cornerTL, cornerTR, cornerBR, cornerBL }))
            {
                cornersAreReliable = true;

                topTL = leftTL = cornerTL;
                topTR = rightTR = cornerTR;
                rightBR = bottomBR = cornerBR;
                bottomBL = leftBL = cornerBL;
            }
            else if (_areReliable(new[] { top_TL, top_TR, right_TR, right_BR, bottom_BR, bottom_BL, left_BL, left_TL }))
            {
                // Fallback to the eight pairwise rectangles, so each edge is measured between its
                // own two corner patches and no corner pinning is done.
                cornersAreReliable = false;

                topTL = top_TL;
                topTR = top_TR;
                rightTR = right_TR;
                rightBR = right_BR;
                bottomBR = bottom_BR;
                bottomBL = bottom_BL;
                leftBL = left_BL;
                leftTL = left_TL;
            }
            else
            { 
                // Returning null tells the caller to keep the original image.
                logger.LogInformation("CalculateCorrections, No reliable overlaps found. Skipping normalization.");
                return null;
            }

            // Eight independent samplings, each assigning its own captured local; neighbour curves
            // come back null for missing neighbours, and shared keys may already be cached from
            // earlier tiles.
            Task.WaitAll(new List<Task>
            {
                Task.Run(() => curveT = GetTileBrightnessCurve(tile, AdjacentPosition.Top, topTL, topTR)),
                Task.Run(() => curveNT = GetTileBrightnessCurve(tileT, AdjacentPosition.Bottom, topTL, topTR)),

                Task.Run(() => curveR = GetTileBrightnessCurve(tile, AdjacentPosition.Right, rightTR, rightBR)),
                Task.Run(() => curveNR = GetTileBrightnessCurve(tileR, AdjacentPosition.Left, rightTR, rightBR)),

                Task.Run(() => curveB = GetTileBrightnessCurve(tile, AdjacentPosition.Bottom, bottomBL, bottomBR)),
                Task.Run(() => curveNB = GetTileBrightnessCurve(tileB, AdjacentPosition.Top, bottomBL, bottomBR)),

                Task.Run(() => curveL = GetTileBrightnessCurve(tile, AdjacentPosition.Left, leftTL, leftBL)),
                Task.Run(() => curveNL = GetTileBrightnessCurve(tileL, AdjacentPosition.Right, leftTL, leftBL))
            }.ToArray());


            double? averageCornerTL = null, averageCornerTR = null, averageCornerBR = null, averageCornerBL = null;
            // Corner pinning only when all four shared corners were reliable; otherwise all
            // averages stay null and the curves keep their own ends.
            if (cornersAreReliable)
            {
                averageCornerTL = AverageEndPoints(tileLT, tileT, tileL, tile, cornerTL);
                averageCornerTR = AverageEndPoints(tileT, tileTR, tile, tileR, cornerTR);
                averageCornerBR = AverageEndPoints(tile, tileR, tileB, tileRB, cornerBR);
                averageCornerBL = AverageEndPoints(tileL, tile, tileBL, tileB, cornerBL);
            }

            // Argument order fixes curve direction: Top and Bottom run from the left corner to the
            // right one, Left and Right from the top corner to the bottom one, matching the corner
            // averages passed.
            corrections[AdjacentPosition.Top] = CalculateCorrectionCurve(tile, stitchPosition,
                curveT, curveNT, topTL, topTR,
                averageCornerTL, averageCornerTR, AdjacentPosition.Top);
            corrections[AdjacentPosition.Right] = CalculateCorrectionCurve(tile, stitchPosition,
                curveR, curveNR, rightTR, rightBR,
                averageCornerTR, averageCornerBR, AdjacentPosition.Right);
            corrections[AdjacentPosition.Bottom] = CalculateCorrectionCurve(tile, stitchPosition,
                curveB, curveNB, bottomBL, bottomBR,
                averageCornerBL, averageCornerBR, AdjacentPosition.Bottom);
            corrections[AdjacentPosition.Left] = CalculateCorrectionCurve(tile, stitchPosition,
                curveL, curveNL, leftTL, leftBL,
                averageCornerTL, averageCornerBL, AdjacentPosition.Left);

            return corrections;
        }

        /// <summary>
        /// Averages the brightness that the four tiles around one corner report for the shared
        /// rectangle: a is the upper-left tile of the 2x2 block, b upper-right, c lower-left, d
        /// lower-right.
        /// </summary>
        private double AverageEndPoints(Tile aTile, Tile bTile, Tile cTile, Tile dTile, Rectangle intersection)
        {
            int count = 0;
            double brightness = 0;

            void _addValue(double? value)
            {
                if (value != null)
                {
                    count++;
                    brightness += value.Value;
                }
            }
            // Each tile reports the corner of its own that touches the shared point, e.g. the
            // upper-left tile uses its bottom-right corner.
            _addValue(GetTileCornerBrightness(aTile, AdjacentPosition.BottomRight, intersection));
            _addValue(GetTileCornerBrightness(bTile, AdjacentPosition.BottomLeft, intersection));
            _addValue(GetTileCornerBrightness(cTile, AdjacentPosition.TopRight, intersection));
            _addValue(GetTileCornerBrightness(dTile, AdjacentPosition.TopLeft, intersection));

            // Null tiles are skipped in both sum and count. The current tile is always one of the
            // four, so the count is at least 1 in every call here.
            return brightness / count;
        }

        /// <summary>
        /// Calculates correction curve for current tile. It is based on average between tile curve and neighboring tile curve.
        /// </summary>
        private double[] CalculateCorrectionCurve(Tile tile, Point tilePosition,
            double[] tileCurve, double[] tileNeighCurve,
            Rectangle startArea, Rectangle endArea,
            double? startAverage, double? endAverage,
            AdjacentPosition position)
        {
            // The target brightness is the mean of the tile's and the neighbour's samples at the
            // same index; both were taken along the same canvas line, so indices correspond.
            var averageCurve = CalculateAverageCurve(tileCurve, tileNeighCurve);

            // With no neighbour on this edge the tile's own curve is the target, which gives
            // ratios near 1 (e.g. 200/201).
            if (averageCurve == null)
            {
                averageCurve = new double[tileCurve.Length];
                tileCurve.CopyTo(averageCurve, 0);
            }

            // Pinning needs both ends; CalculateCorrections passes either both or neither.
            if (startAverage != null && endAverage != null)
            {
                ForceCurveToFitAverages(averageCurve, startAverage.Value, endAverage.Value);
            }

            int curveLength;
            int offset;

            // Horizontal edges produce one factor per column and vertical edges one per row. The
            // offset is where the curve's first sample, the centre of the start area, falls in
            // tile pixels.
            if (position == AdjacentPosition.Top || position == AdjacentPosition.Bottom)
            {
                curveLength = tile.ImageSize.Width;
                offset = startArea.X + startArea.Width / 2 - tilePosition.X;
            }
            else
            {
                curveLength = tile.ImageSize.Height;
                offset = startArea.Y + startArea.Height / 2 - tilePosition.Y;
            }

            // Same tile curve as the denominator, so the correction is target brightness divided
            // by current brightness.
            return CalculateCorrectionCurve(tile, tileCurve, averageCurve, curveLength, offset);
        }

        /// <summary>
        /// Returns null when either curve is missing. Both inputs are expected to have the same
        /// length, since the loop indexes the second by the first's length.
        /// </summary>
        private double[] CalculateAverageCurve(double[] aBrightnessCurve, double[] bBrightnessCurve)
        {
            if (aBrightnessCurve == null || bBrightnessCurve == null)
                return null;

            int length = aBrightnessCurve.Length;
            var curve = new double[length];
            for (int i = 0; i < length; i++)
            {
                var aVal = aBrightnessCurve[i];
                var bVal = bBrightnessCurve[i];
                // Plain midpoint, e.g. samples 100 and 140 give a target of 120.
                var val = (bVal + aVal) / 2;
                curve[i] = val;
            }
            return curve;
        }

        /// <summary>
        /// It will add/subt from average brightness curve that the beginning and end match the start/end average values.
        /// </summary>
        private void ForceCurveToFitAverages(double[] curve, double leftAverageValue, double rightAverageValue)
        {
            // Offsets needed at each end to reach the corner averages, e.g. curve[0]=90 with
            // average 100 gives dL=10.
            var length = curve.Length;
            var dL = leftAverageValue - curve[0];
            var dR = rightAverageValue - curve[length - 1];

            // Linear ramp from dL toward dR. At i=0 it adds exactly dL; at the last index it adds
            // dL + (length−1)(dR−dL)/length. For length 4, dL=2, dR=6 the added values are 2, 3,
            // 4, 5.
            Func<int, double> f = (i) => i * (dR - dL) / length + dL;

            for (int i = 0; i < length; i++)
            {
                // Changes the curve in place; the caller passes its own averaged curve or a copy,
                // never a cached curve.
                curve[i] += f(i);
            }
        }

        /// <summary>
        /// Expands the sampled curve to one factor per tile pixel along the edge and conditions it
        /// for use as a multiplier.
        /// </summary>
        private double[] CalculateCorrectionCurve(Tile tile, double[] tileCurve, double[] averageCurve, int curveLength, int offset)
        {
            var correctionCurve = new double[curveLength];

            for (int i = 0; i < curveLength; i++)
            {
                // Pixels before the first sample reuse the first value and pixels past the last
                // sample reuse the last, so the whole edge is covered.
                var k = i - offset; /// its index of pixel on tile

                if (k < 0)
                    k = 0;
                else if (k > tileCurve.Length - 1)
                    k = tileCurve.Length - 1;

                // The +1 avoids division by zero on black samples. Example: target 120, tile 99
                // gives 1.2, and target 100, tile 100 gives about 0.990.
                var correction = averageCurve[k] / (tileCurve[k] + 1);
                correctionCurve[i] = correction;
            }

            // Order matters: outliers are limited before blurring so one extreme value can't
            // spread across the 101-pixel kernel.
            correctionCurve = RemovePeaks(correctionCurve);
            correctionCurve = SmoothCurve(correctionCurve);

            return correctionCurve;
        }

        private double[] GetTileBrightnessCurve(Tile tile, AdjacentPosition position,
            Rectangle startArea, Rectangle endArea)
        {
            // A missing neighbour yields null, which CalculateAverageCurve turns into the
            // tile-only case.
            if (tile == null)
                return null;

            var cacheKey = GetCacheKey(tile, position);
            // GetOrAdd may run the factory more than once under contention, but only one curve is
            // stored and returned for the key.
            return curveCache.GetOrAdd(cacheKey, (key) => GetTileBrightnessCurve(tile, startArea, endArea));
        }

        private double[] GetTileBrightnessCurve(Tile tile, Rectangle startArea, Rectangle endArea)
        {
            // The image reference is disposed as soon as the curve has been sampled; only the
            // curve outlives it.
            using (var tileImageReference = TileImageProvider.GetImage(tile))
            {
                // A missing image is an error, caught by NormalizeTileInternal, which then keeps
                // the uncorrected tile.
                if (tileImageReference == null)
                    throw new Exception($"Tile[{tile.Row},{tile.Column}] image not available.");

                var tileImage = tileImageReference.Resource;
                return GetBrightnessCurve(tile, tileImage, startArea, endArea);
            }
        }

        /// <summary>
        /// If tile is null null is returned
        /// </summary>
        /// <param name="cornerPosition">Corner position in the tile space, not in the neighbor tile space</param>
        private double? GetTileCornerBrightness(Tile tile, AdjacentPosition cornerPosition, Rectangle area)
        {
            // Null neighbours contribute nothing to the corner average.
            if (tile == null)
                return null;

            double? cachedValue = null;

            bool _tryGetCachedValue(AdjacentPosition position, bool fromEnd = false)
            {
                if (curveCache.TryGetValue(GetCacheKey(tile, position), out var curve))
                {
                    if (fromEnd)
                        cachedValue = curve[curve.Length - 1];
                    else
                        cachedValue = curve[0];

                    return true;
                }

                return false;
            }

            // Reuses the curve end that lies at the requested corner: a curve's first value for
            // the corner it starts at, its last for the one it ends at (Top runs left to right,
            // Left runs top to bottom).
            lock (curveCacheLock)
            {
                // try to get cached curve values for tile corners
                if (cornerPosition == AdjacentPosition.TopLeft && _tryGetCachedValue(AdjacentPosition.Top))
                    return cachedValue;

                // Only reached when the tile has no cached Top curve; each corner tries two edges,
                // in a fixed order.
                if (cornerPosition == AdjacentPosition.TopLeft && _tryGetCachedValue(AdjacentPosition.Left))
                    return cachedValue;

                if (cornerPosition == AdjacentPosition.TopRight && _tryGetCachedValue(AdjacentPosition.Top, fromEnd: true))
                    return cachedValue;

                if (cornerPosition == AdjacentPosition.TopRight && _tryGetCachedValue(AdjacentPosition.Right))
                    return cachedValue;

                if (cornerPosition == AdjacentPosition.BottomLeft && _tryGetCachedValue(AdjacentPosition.Left, fromEnd: true))
                    return cachedValue;

                if (cornerPosition == AdjacentPosition.BottomLeft && _tryGetCachedValue(AdjacentPosition.Bottom))
                    return cachedValue;

                if (cornerPosition == AdjacentPosition.BottomRight && _tryGetCachedValue(AdjacentPosition.Right, fromEnd: true))
                    return cachedValue;

                if (cornerPosition == AdjacentPosition.BottomRight && _tryGetCachedValue(AdjacentPosition.Bottom, fromEnd: true))
                    return cachedValue;
            }

            // Without a cached curve, the tile image is loaded and the centre of the area is
            // measured directly.
            return GetTileBrightnessByArea(tile, area);
        }

        /// <summary>
        /// Measures one window around the area's centre in the tile's own pixels, capped at
        /// maxAreaSize per side.
        /// </summary>
        private double? GetTileBrightnessByArea(Tile tile, Rectangle area)
        {
            if (tile == null)
                return null;

            using (var tileImageReference = TileImageProvider.GetImage(tile))
            {
                if (tileImageReference == null)
                    throw new Exception($"Tile[{tile.Row},{tile.Column}] image not available.");

                var tileImage = tileImageReference.Resource;
                var stitchPositionX = GetStitchPosition(tile).X;
                var stitchPositionY = GetStitchPosition(tile).Y;
                // Canvas-to-tile conversion. Area at canvas (1040, 20) sized 40x40 with tile
                // stitch position (1000, 0) gives centre (40, 40).
                var xCenter = area.X - stitchPositionX + area.Width / 2;
                var yCenter = area.Y - stitchPositionY + area.Height / 2;
                var width = Math.Min(maxAreaSize, area.Width);
                var height = Math.Min(maxAreaSize, area.Height);

                return CalculateBrightnessByArea(tile, tileImage, xCenter, yCenter, width, height);
            }
        }

        private double[] GetBrightnessCurve(Tile tile, RawImage tileImage,
            Rectangle startArea, Rectangle endArea)
        {
            // Passes straight through to the area-based sampler.
            return GetBrightnessCurveByArea(tile, tileImage, startArea, endArea);
        }

        /// <summary>
        /// Start and end area must be at least 2px apart if its below one another
        /// </summary>
        private double[] GetBrightnessCurveByArea(Tile tile, RawImage tileImage,
            Rectangle startArea, Rectangle endArea)
        {

            // move to tile space
            var tilePosX = GetStitchPosition(tile).X;
            // Both centres are converted to tile pixels with the same stitch position, so the
            // curve indexes pixels of this tile.
            var tilePosY = GetStitchPosition(tile).Y;
            // A sample line runs from the centre of the start area to the centre of the end area.
            var startX = startArea.X - tilePosX + startArea.Width / 2;
            var startY = startArea.Y - tilePosY + startArea.Height / 2;
            var endX = endArea.X - tilePosX + endArea.Width / 2;
            var endY = endArea.Y - tilePosY + endArea.Height / 2;

            // The longer axis decides the walk direction and the curve length, one sample per
            // pixel along it.
            var yDist = endY - startY;
            var xDist = endX - startX;

            // Vertical walk for Left and Right edges, horizontal for Top and Bottom.
            if (Math.Abs(yDist) > Math.Abs(xDist))
            {
                double[] brightnessArea = new double[Math.Abs(yDist)];
                // Per-row drift of the other coordinate, truncated when applied. A 5 px drift over
                // 940 rows shifts x by 1 about every 188 rows.
                double xStep = (double)xDist / yDist;
                double wStep = (double)(endArea.Width - startArea.Width) / yDist;
                double hStep = (double)(endArea.Height - startArea.Height) / yDist;

                int areaWidth, areaHeight;

                // Stops before endY, so the last sample sits one pixel short of the end centre and
                // the curve holds |yDist| values.
                for (int sy = startY, yi = 0; sy < endY; sy++, yi++)
                {
                    // Window sizes are interpolated between the two area sizes in the same way as
                    // the position.
                    var sx = startX + (int)(xStep * yi);

                    var width = startArea.Width + (int)(wStep * yi);
                    var height = startArea.Height + (int)(hStep * yi);
                    // Caps the window at 80 pixels per side to bound the cost of each sample.
                    areaWidth = Math.Min(width, maxAreaSize);
                    areaHeight = Math.Min(height, maxAreaSize);

                    brightnessArea[yi] = CalculateBrightnessByArea(tile, tileImage, sx, sy, areaWidth, areaHeight);
                }
                return brightnessArea;
            }
            else
            {
                // Same walk with the axes swapped. Example: centres (30,40) to (970,45) give 940
                // samples with y rising from 40 toward 45.
                double[] brightnessArea = new double[Math.Abs(xDist)];
                double yStep = (double)yDist / xDist;
                double wStep = (double)(endArea.Width - startArea.Width) / xDist;
                double hStep = (double)(endArea.Height - startArea.Height) / xDist;

                // Requires endX > startX; a curve with zero length can't be processed by
                // RemovePeaks.
                for (int sx = startX, xi = 0; sx < endX; sx++, xi++)
                {
                    int sy = startY + (int)(yStep * xi);

                    var width = startArea.Width + (int)(wStep * xi);
                    var height = startArea.Height + (int)(hStep * xi);
                    var areaWidth = Math.Min(width, maxAreaSize);
                    var areaHeight = Math.Min(height, maxAreaSize);

                    brightnessArea[xi] = CalculateBrightnessByArea(tile, tileImage, sx, sy, areaWidth, areaHeight);
                }
                return brightnessArea;
            }
        }

        /// <summary>
        /// Calculates average brightness in in area 
        /// </summary>
        private unsafe double CalculateBrightnessByArea(Tile tile, RawImage tileImage, int centerX, int centerY, int areaWidth, int areaHeight)
        {
            // Mean of the raw pixel values in a window centred on (centerX, centerY), clipped to
            // the image.
            double brightness = 0;
            // Both steps are byte counts, so the loops below run over byte offsets rather than
            // pixel indices.
            int stepX = tileImage.Descriptor.StrideX;
            int stepY = tileImage.Descriptor.StrideY;

            // Window is [center − h/2, center + h/2), so an odd size loses one row: 21 gives 20.
            var startY = centerY - areaHeight / 2;
            if (startY < 0)
                startY = 0;
            var endY = centerY + areaHeight / 2;
            if (endY > tileImage.Size.Height)
                endY = tileImage.Size.Height;
            var startX = centerX - areaWidth / 2;
            if (startX < 0)
                startX = 0;
            // Clipping shrinks windows near borders. Width 80 at centerX 10 covers x 0 to 50, and
            // the divisor shrinks with it.
            var endX = centerX + areaWidth / 2;
            if (endX > tileImage.Size.Width)
                endX = tileImage.Size.Width;

            var stepStartX = stepX * startX;
            var stepEndX = stepX * endX;
            var stepStartY = stepY * startY;
            var stepEndY = stepY * endY;

            // A window clipped to nothing can't be averaged and throws; NormalizeTileInternal then
            // keeps the original image.
            double count = (endY - startY) * (endX - startX);
            if (count == 0)
            {
                throw new Exception($"Unexpected empty area for brightness calculation: ({centerX}, {centerY}) {areaWidth}x{areaHeight}");
            }

            unsafe
            {
                // Same pixel-format choice as ApplyCorrection: a one-byte pixel step reads bytes,
                // otherwise 16-bit words at the same byte offsets.
                var ptr = tileImage.Descriptor.Bits == 8 ? (byte*)tileImage.GetReadAccess<byte>().Ptr(0).ToPointer() : (byte*)tileImage.GetReadAccess<ushort>().Ptr(0).ToPointer();
                for (int y = stepStartY; y < stepEndY; y += stepY)
                {
                    for (int x = stepStartX; x < stepEndX; x += stepX)
                    {
                        if (stepX == 1)
                            brightness += ptr[x + y];
                        else
                            brightness += *(ushort*)(ptr + x + y);
                    }
                }

                return brightness / count;
            }
        }

        /// <summary>
        /// Removes brightness curve peeks that are caused by scratches on glass.
        /// </summary>
        private double[] RemovePeaks(double[] curve)
        {
            // First pass clamps every factor to [1/3, 3], so no edge can more than triple or cut
            // to a third the brightness.
            const double max = 3;
            const double min = 1.0 / 3.0;

            // Works on a copy; the input curve is left unchanged.
            var data = (double[])curve.Clone();

            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] > max)
                    data[i] = max;
                if (data[i] < min)
                    data[i] = min;
            }

            // Linear trend from first to last value, removed before the mean is taken so a real
            // gradient isn't treated as a peak.
            double tilt = (data[data.Length - 1] - data[0]) / data.Length;
            double brightnessAvg = 0;

            for (int i = 0; i < curve.Length; i++)
            {
                data[i] = data[i] - i * tilt;
                brightnessAvg += data[i];
            }

            brightnessAvg = brightnessAvg / curve.Length;

            // Band of ±1% around the detrended mean. Values outside keep only 1% of their excess:
            // with mean 1.0, a value of 1.21 becomes 1.01 + 0.20 × 0.01 = 1.012.
            var max2 = brightnessAvg * 1.01;
            var min2 = brightnessAvg * (1 / 1.01);

            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] > max2)
                    data[i] = max2 + (data[i] - max2) * (1.01 - 1);
                if (data[i] < min2)
                    data[i] = min2 - (min2 - data[i]) * (1.01 - 1);
            }

            // Adds the trend back, so the result keeps the original slope with narrow spikes
            // flattened.
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = data[i] + i * tilt;
            }

            return data;
        }

        /// <summary>
        /// Simulates gausian blur of curve.
        /// Blur width is 101px and its fixed.
        /// </summary>
        private double[] SmoothCurve(double[] curve)
        {
            // Kernel of 101 taps with sigma 64, normalised to sum 1. With sigma larger than the
            // half width it is flat: the end taps weigh about exp(−2500/8192) ≈ 0.74 of the
            // centre.
            double[] blurMask = GaussianBlurOneDim(101, 64);
            double[] smoothed = new double[curve.Length];
            int position;
            // Half of the 101-tap mask; it must match the length passed above.
            int halfMask = 50;
            for (int i = 0; i < curve.Length; i++)
            {
                double sum = 0;
                for (int j = -halfMask; j <= halfMask; j++)
                {
                    position = i + j;

                    // Edge values are repeated past both ends, so a constant curve stays constant
                    // after smoothing.
                    if (position < 0)
                        position = 0;
                    if (position > curve.Length - 1)
                        position = curve.Length - 1;

                    sum += curve[position] * blurMask[j + halfMask];
                }

                smoothed[i] = sum;
            }

            return smoothed;

        }

        /// <summary>
        /// Creates single line gausian blur mask.
        /// </summary>
        private double[] GaussianBlurOneDim(int length, double weight)
        {
            // Builds a sampled Gaussian of odd length centred at index half.
            double[] kernel = new double[length];
            double sum = 0;
            var half = (length - 1) / 2;
            double expVal = 0.0;
            // The leading factor cancels out in the normalisation below; only the exponent shapes
            // the kernel.
            var sigSQRtwo = 1.0 / (2.0 * Math.PI * weight * weight);

            for (int x = -half; x <= half; x++)
            {
                expVal = (x * x) / (2.0 * weight * weight);
                kernel[x + half] = sigSQRtwo * Math.Exp(-expVal);
                sum += kernel[x + half];
            }

            // Normalisation makes the taps sum to 1, so smoothing keeps the mean level of the
            // curve.
            for (int x = 0; x < length; x++)
            {
                kernel[x] = (kernel[x]) * 1.0 / sum;
            }

            return kernel;
        }

        private int GetCacheKey(Tile tile, AdjacentPosition position)
            => GetCacheKey(tile.Row, tile.Column, position);

        /// <summary>
        /// Packs row, column and edge into one int. Row 2, column 5 gives 2005000 plus the edge
        /// value; keys stay distinct while column and edge values stay below 1000.
        /// </summary>
        private int GetCacheKey(int row, int column, AdjacentPosition position)
            => row * 1000000 + column * 1000 + (int)position;

        /// <summary>
        /// Merge concurrent tile curves uses intensive memory, so some of the curves are not needed anymore.
        /// </summary>
        private void ClearOldEntriesInCurveCache(Tile tile)
        {
            // Runs once per row, at its first tile, and only from row 2 on.
            if (tile.Column != 0 || (tile.Column == 0 && tile.Row <= 1))
                return;

            // At tile (5,0) the four edge curves of every tile in row 3 are removed; rows 4 and 5
            // are kept, since tiles of row 4 still neighbour row 5.
            var rowToSanitize = tile.Row - 2;
            for (int i = 0; i < TileSet.Columns; i++)
            {
                curveCache.TryRemove(GetCacheKey(rowToSanitize, i, AdjacentPosition.Top), out _);
                curveCache.TryRemove(GetCacheKey(rowToSanitize, i, AdjacentPosition.Right), out _);
                curveCache.TryRemove(GetCacheKey(rowToSanitize, i, AdjacentPosition.Bottom), out _);
                curveCache.TryRemove(GetCacheKey(rowToSanitize, i, AdjacentPosition.Left), out _);
            }
        }

        private Point GetStitchPosition(Tile tile)
        {
            // Aligned canvas position of the tile before the origin shift.
            var position = tile.PositioningDetails.AlignedPosition;
            // Skipping the shift for the origin (0,0) gives the same result as adding it.
            if (CanvasOrigin != Point.Empty)
                position += new SizeF(CanvasOrigin);
            // Truncates toward zero. Aligned (1023.7, 512.2) with origin (−1000, −500) gives (23,
            // 12).
            return new Point((int)position.X, (int)position.Y);
        }

        /// <summary>
        /// Gets area that is overlaped by two tiles at the corner
        /// </summary>
        /// <param name="position">Position at the corner of a tile</param>
        private Rectangle? GetCornerOverlapArea(Tile tile, AdjacentPosition position)
        {
            // Null for a missing neighbour, which Intersect ignores.
            if (tile == null)
                return null;

            var stitchPosition = GetStitchPosition(tile);
            // Overlap size is a fraction of the tile size, e.g. 0.1 × 1000 px gives a 100 px band.
            var overlapWidth = (int)(TileSet.OverlapX * tile.ImageSize.Width);
            var overlapHeight = (int)(TileSet.OverlapY * tile.ImageSize.Height);
            // Each case places an overlap-sized rectangle flush with the named corner of the tile
            // in canvas coordinates.
            switch (position)
            {
                case AdjacentPosition.TopLeft:
                    return new Rectangle(
                        stitchPosition.X,
                        stitchPosition.Y,
                        overlapWidth,
                        overlapHeight);
                case AdjacentPosition.TopRight:
                    return new Rectangle(
                        stitchPosition.X + tile.ImageSize.Width - overlapWidth,
                        stitchPosition.Y,
                        overlapWidth,
                        overlapHeight);
                case AdjacentPosition.BottomLeft:
                    return new Rectangle(
                        stitchPosition.X,
                        stitchPosition.Y + tile.ImageSize.Height - overlapHeight,
                        overlapWidth,
                        overlapHeight);
                case AdjacentPosition.BottomRight:
                    return new Rectangle(
                        stitchPosition.X + tile.ImageSize.Width - overlapWidth,
                        stitchPosition.Y + tile.ImageSize.Height - overlapHeight,
                        overlapWidth,
                        overlapHeight);
                default:
                    throw new ArgumentException("Invalid position of tile");
            }
        }

        /// <summary>
        /// Intersection of all non-null rectangles; a single non-null input is returned unchanged.
        /// </summary>
        private Rectangle Intersect(params Rectangle?[] rectangles)
        {
            Rectangle? rect = null;
            foreach (var rectangle in rectangles)
            {
                // Null inputs come from missing neighbours and are skipped, not treated as empty.
                if (rectangle != null)
                {
                    if (rect == null)
                    {
                        rect = rectangle;
                        continue;
                    }

                    // Once two rectangles don't meet the result becomes empty and stays empty for
                    // the remaining inputs.
                    rect = Rectangle.Intersect((Rectangle)rect, (Rectangle)rectangle);
                }
            }

            // At least one input must be non-null; every call here passes a rectangle built from
            // the current tile or from an earlier intersection.
            return rect.Value;
        }
    }
}
