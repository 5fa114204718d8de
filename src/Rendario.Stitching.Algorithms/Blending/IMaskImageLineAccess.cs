using System.Collections.Generic;

namespace Rendario.Stitching.Algorithms.Blending
{
    /// <summary>
    /// Interface for accesing mask images
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface IMaskImageLineAccess<T> where T : struct
    {
        /// <summary>
        /// Gets the width.
        /// </summary>
        /// <value>The width.</value>
        int Width { get; }
        /// <summary>
        /// Gets the height.
        /// </summary>
        /// <value>The height.</value>
        int Height { get; }

        /// <summary>
        /// Gets the horizontal line.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <returns>T[].</returns>
        T[] GetHorizontalLine(int row);
        /// <summary>
        /// Gets the vertical line.
        /// </summary>
        /// <param name="column">The column.</param>
        /// <returns>T[].</returns>
        T[] GetVerticalLine(int column);
        /// <summary>
        /// Sets the horizontal line.
        /// </summary>
        /// <param name="rowData">The row data.</param>
        /// <param name="row">The row.</param>
        void SetHorizontalLine(T[] rowData, int row);
        /// <summary>
        /// Sets the vertical line.
        /// </summary>
        /// <param name="columnData">The column data.</param>
        /// <param name="column">The column.</param>
        void SetVerticalLine(T[] columnData, int column);

        /// <summary>
        /// Gets the horizontal lines.
        /// </summary>
        /// <returns>IEnumerable&lt;T[]&gt;.</returns>
        IEnumerable<T[]> GetHorizontalLines();
        /// <summary>
        /// Gets the vertical lines.
        /// </summary>
        /// <returns>IEnumerable&lt;T[]&gt;.</returns>
        IEnumerable<T[]> GetVerticalLines();
    }
}
