/*
 * Connection records how an unregistered control point maps onto a reference point through a
 * floating-point shift. It also precomputes where the unregistered point lands after that shift,
 * and it can produce the reverse mapping. Two connections are matched only by reference identity
 * of their two points, whether in the same direction or swapped.
 */
using System.Drawing;
using Rendario.Stitching.Algorithms.Common;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Alignment
{
	public class Connection
	{
		public ControlPoint ReferencePoint { get; private set; }
		public ControlPoint UnregisteredPoint { get; private set; }
		public ControlPoint RegisteredPoint { get; private set; }
		public PointF Shift { get; private set; }
		public double? ErrorFromAvg { get; set; }
		public bool IsValid { get; set; }

		public Connection ( ControlPoint referencePoint, ControlPoint unregisteredPoint, PointF shift )
		{
			ReferencePoint = referencePoint;
			UnregisteredPoint = unregisteredPoint;
			Shift = shift;

			// UnregisteredPoint must be assigned before this call, because CalcRegisteredPoint
			// takes its size from the property rather than from the parameter.
			RegisteredPoint = CalcRegisteredPoint ( unregisteredPoint, shift );

			IsValid = true;
		}

		private ControlPoint CalcRegisteredPoint(ControlPoint unregisteredPoint, PointF shift)
		{
			// The shift is truncated toward zero before it is applied, so a shift of (2.7, -1.4)
			// moves the top-left by (2, -1). The registered point keeps the unregistered point's
			// size.
			return new ControlPoint ( PointMath.Add ( unregisteredPoint.TopLeft, Point.Truncate ( shift ) ), UnregisteredPoint.Size );
		}

		public Connection GetInverse()
		{
			// The new object has its endpoints swapped and its shift negated. It inherits the
			// current IsValid flag, while ErrorFromAvg is left unset.
			PointF inverseShift = new PointF(-Shift.X, - Shift.Y);

			Connection inverse = new Connection ( UnregisteredPoint, ReferencePoint, inverseShift ) { IsValid = IsValid };

			return inverse;
		}

		public bool IsSameRegistration( Connection registration )
		{
			return IsSameRegistration(registration.ReferencePoint, registration.UnregisteredPoint);
		}

		public bool IsSameRegistration( ControlPoint referencePoint, ControlPoint unregisteredPoint )
		{
			// ControlPoint does not overload ==, so these comparisons test object identity and not
			// equal coordinates.
			return 
				ReferencePoint == referencePoint &&
				UnregisteredPoint == unregisteredPoint; 
		}

		public bool IsInverseRegistrationOf(Connection registration)
		{
			return IsInverseRegistrationOf(registration.ReferencePoint, registration.UnregisteredPoint);
		}

		public bool IsInverseRegistrationOf( ControlPoint referencePoint, ControlPoint unregisteredPoint )
		{
			return 
				ReferencePoint == unregisteredPoint &&
				UnregisteredPoint == referencePoint;
		}
	}
}
