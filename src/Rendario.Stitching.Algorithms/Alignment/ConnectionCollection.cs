/*
 * ConnectionCollection is a list of connections that refuses a second entry for the same pair of
 * points in either direction. Lookups return the stored connection or, for a reversed match, a
 * freshly inverted copy. Filtered views and counts are built from each connection's IsValid flag
 * and are recomputed on every access.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Rendario.Stitching.Types;
using System.Linq;

namespace Rendario.Stitching.Algorithms.Alignment
{
	public class ConnectionCollection : IEnumerable<Connection>
	{
		private readonly List < Connection > collection = new List < Connection > ( );

		public int Count
		{
			get
			{
				return collection.Count;
			}
		}

		public int CountValid
		{
			get
			{
				// Each read of this property scans the whole list. CountInvalid relies on it, so
				// reading CountInvalid costs a second scan.
				return collection.Count ( ( connection ) => connection.IsValid == true );
			}
		}

		public int CountInvalid
		{
			get
			{
				 return Count - CountValid;
			}
		}

		public Connection this [ int index ]
		{
			get
			{
				return collection [ index ];
			}
		}

		public void Add(Connection registration)
		{
			// Connection does not override equality, so this check only catches the very same
			// instance being added twice.
			if (collection.Contains(registration))
				throw new ArgumentException("Registration already in collection");

			// This check also rejects a connection whose points are the reverse of a stored one,
			// so at most one connection exists per unordered pair of points.
			if ( ContainsRegistration(registration.ReferencePoint, registration.UnregisteredPoint) )
				throw new ArgumentException("Same registration (or inverted) already in collection");

			collection.Add ( registration );
		}

		public bool ContainsRegistration(ControlPoint referencePoint, ControlPoint unregisteredPoint)
		{
			return (GetRegistration(referencePoint, unregisteredPoint) != null);
		}

		public Connection GetRegistration(ControlPoint referencePoint, ControlPoint unregisteredPoint)
		{
			Connection match = null;

			// An exact match stops the loop at once. A reversed match keeps scanning, so a later
			// exact match still takes precedence over it.
			foreach (Connection registration in collection)
			{
				if ( registration.IsSameRegistration (referencePoint, unregisteredPoint) )
				{
					match = registration;
					break;
				}

				if ( registration.IsInverseRegistrationOf(referencePoint, unregisteredPoint) )
				{
					// GetInverse creates a new object, so a caller that changes IsValid or
					// ErrorFromAvg on the result does not affect the connection stored in the
					// list.
					match = registration.GetInverse();
				}
			}

			return match;
		}

		public void Clear()
		{
			collection.Clear ( );
		}

		public IEnumerable < PointF > Shifts
		{
			get
			{
				return collection.Select ( ( connection ) => connection.Shift );
			}
		}

		public IEnumerable < PointF > ValidShifts
		{
			get
			{
				return ValidConnections.Select((connection) => connection.Shift);
			}
		}

		public IEnumerable < Connection > ValidConnections
		{
			get
			{
				return GetValidEnumerator();
			}
		}

		/// <summary>
		/// This is an iterator that reads each flag lazily during enumeration. Connections can
		/// therefore be invalidated while the sequence is being walked without breaking the loop,
		/// since the list itself is not changed.
		/// </summary>
		private IEnumerable<Connection> GetValidEnumerator()
		{
			foreach (Connection registrationPair in collection)
			{
				if (registrationPair.IsValid == true)
				{
					yield return registrationPair;
				}
			}
		}

		public IEnumerable<Connection> InvalidConnections
		{
			get
			{
				return GetInvalidEnumerator();
			}
		}

		private IEnumerable<Connection> GetInvalidEnumerator()
		{
			foreach (Connection registrationPair in collection)
			{
				if (registrationPair.IsValid == false)
				{
					yield return registrationPair;
				}
			}
		}

		/// <summary>
		/// This returns the live internal list itself, so adding through it skips the duplicate
		/// checks that Add performs.
		/// </summary>
		[TypeConverter(typeof(ArrayConverter))]
		public List < Connection > InnerCollection
		{
			get
			{
				return collection;
			}
		}

		public IEnumerator <Connection> GetEnumerator ()
		{
			return collection.GetEnumerator ( );
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return collection.GetEnumerator ( );
		}
	}
}
