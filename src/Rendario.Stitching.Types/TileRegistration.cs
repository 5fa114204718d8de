using System.Drawing;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// How a registration was made: measured or set by the user.
    /// </summary>
    public enum TileRegistrationMethod
    {
        DEFAULT,
        ManualRegistration
    }

    /// <summary>
    /// The measured position of a tile relative to one neighbour (its reference tile), with a score and a validity.
    /// </summary>
    public class TileRegistration
    {
        /// <summary>
        /// The measurement is shared between a registration and its Inverse. A change made through
        /// either one is seen by both.
        /// </summary>
        private class Measurement
        {
            public PointF RelativePosition;
            public double Score;
            public bool IsValid;
            /// <summary>
            /// Starts empty, so readers never get null unless it is set to null.
            /// </summary>
            public string ValidationMessage = string.Empty;
            public TileRegistrationMethod RegistrationMethod;
        }

        private readonly Measurement measurement;
        /// <summary>
        /// This is 1 for registrations made through the public constructor and -1 for an Inverse.
        /// The stored position always keeps the frame of the original registration.
        /// </summary>
        private readonly int direction;

        /// <summary>
        /// Registration of a tile to its reference tile.
        /// </summary>
        /// <param name="fromTile">The reference tile.</param>
        /// <param name="toTile">The registered tile.</param>
        /// <param name="shiftInTileFrameRefCenter">Position of <paramref name="toTile"/> relative to <paramref name="fromTile"/>.</param>
        /// <param name="confidenceScore">The score of the shift measurement.</param>
        /// <param name="registrationSucceeded">Whether the registration is valid.</param>
        public TileRegistration(Tile fromTile, Tile toTile, PointF shiftInTileFrameRefCenter, double confidenceScore, bool registrationSucceeded)
            : this(fromTile.TileKey, toTile.TileKey, new Measurement { RelativePosition = shiftInTileFrameRefCenter, Score = confidenceScore, IsValid = registrationSucceeded }, 1)
        {
        }

        private TileRegistration(TileKey fromTile, TileKey toTile, Measurement measurement, int direction)
        {
            ReferenceTile = fromTile;
            Tile = toTile;
            this.measurement = measurement;
            this.direction = direction;
        }

        public TileKey ReferenceTile { get; }

        public TileKey Tile { get; }

        /// <summary>
        /// Position of <see cref="Tile"/> minus position of <see cref="ReferenceTile"/>.
        /// </summary>
        public PointF RelativePosition
        {
            // For example, if the stored value is (10, -4), the inverse reads (-10, 4). Setting
            // (3, 1) on the inverse stores (-3, -1).
            get { return new PointF(direction * measurement.RelativePosition.X, direction * measurement.RelativePosition.Y); }
            set { measurement.RelativePosition = new PointF(direction * value.X, direction * value.Y); }
        }

        public double Score
        {
            get { return measurement.Score; }
            set { measurement.Score = value; }
        }

        public bool IsValid
        {
            get { return measurement.IsValid; }
            set { measurement.IsValid = value; }
        }

        public string ValidationMessage
        {
            get { return measurement.ValidationMessage; }
            set { measurement.ValidationMessage = value; }
        }

        public TileRegistrationMethod RegistrationMethod
        {
            get { return measurement.RegistrationMethod; }
            set { measurement.RegistrationMethod = value; }
        }

        public bool IsHorizontal
        {
            // Diagonal neighbours are neither horizontal nor vertical. A registration of a tile to
            // itself would be both.
            get { return Tile.Row == ReferenceTile.Row; }
        }

        public bool IsVertical
        {
            get { return Tile.Column == ReferenceTile.Column; }
        }

        /// <summary>
        /// The same registration seen from the other tile; it shares score, validity and position with this one.
        /// </summary>
        public TileRegistration Inverse
        {
            // Each call creates a new object, so compare inverses by tile keys, not by reference.
            // The inverse of an inverse has direction 1 again.
            get { return new TileRegistration(Tile, ReferenceTile, measurement, -direction); }
        }

        public override string ToString()
        {
            return $"{ReferenceTile}->{Tile} {RelativePosition} score {Score:0.###} {(IsValid ? "valid" : "invalid")}";
        }
    }
}
