/*
 * Models one parsed criterion value as an interval between two Bound objects, and orders both
 * bounds and intervals. A Bound holds a value and a shift. A nonzero shift marks an open end:
 * -1000 sits below everything and 1000 above, so comparisons test shifts before values. The Range
 * constructor picks the kind from which arguments are null, stores the smaller argument on the
 * left and passes each end through the PreParsingObjValue callback. Scaner then sets Op and
 * Negative on the result.
 */
using System;

using System.Runtime.InteropServices;

namespace Searcher
{
	[System.Runtime.InteropServices.ComVisible(false)]
				class Bound : System.IComparable
	{
		protected internal object _value = null;
		protected internal int _shift = 0;

		#region ctor
		internal Bound() { }

		internal Bound(object value)
		{
			_value = value;
		}
		#endregion

		#region properties
		public object Value
		{
			get { return _value; }
			set { _value = value; }
		}

		public int Shift
		{
			get { return _shift; }
			set { _shift = value; }
		}
		#endregion

		#region IComparable Members
		public static bool operator ==(Bound x, Bound y)
		{
			return x.CompareTo(y) == 0;
		}

		public static bool operator !=(Bound x, Bound y)
		{
			return x.CompareTo(y) != 0;
		}

		public static bool operator <(Bound x, Bound y) { return x.CompareTo(y) < 0; }
		public static bool operator >(Bound x, Bound y) { return x.CompareTo(y) > 0; }
		public static bool operator >=(Bound x, Bound y) { return x.CompareTo(y) >= 0; }
		public static bool operator <=(Bound x, Bound y) { return x.CompareTo(y) <= 0; }

		public override bool Equals(object obj) { return CompareTo(obj) == 0;}
		/// <summary>
		/// Matches CompareTo: bounds with equal nonzero shifts compare equal and hash to that
		/// shift, while finite bounds hash by their value.
		/// </summary>
		public override int GetHashCode() { return (_shift != 0 || _value == null) ? _shift : _value.GetHashCode(); }

		/// <summary>
		/// The shift decides first, so -1000 &lt; any finite bound &lt; 1000. Values are compared
		/// only when both shifts are zero, and a null value sorts below any non-null one. Example:
		/// shift -1000 against shift 0 with value 5 gives -1.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj == null) return 1;
			Bound tmp = obj as Bound;
			int cmp = this._shift.CompareTo(tmp._shift);
			if ((cmp == 0) && (this._shift == 0) && (tmp._shift == 0))
					cmp = (this._value == null) ? ((tmp._value == null) ? 0 : -1) : (this._value as IComparable).CompareTo(tmp._value);
			return cmp;
		}
		#endregion
	}

	[System.Runtime.InteropServices.ComVisible(false)]
				class Range : IComparable
	{
		private RangeKind _kind = RangeKind.rkZero;
		private Bound _left = new Bound();
		private Bound _right = new Bound();
		private PreParsingObjValue _pfnPPOV = null;
		private OperatorType _opType = OperatorType.Undefine;
		private bool _isNeg = false;

		#region ctor
		internal Range()
		{
			_pfnPPOV = new PreParsingObjValue(FakePreParsing);
		}

		internal Range(object left, object right) : this(left, right, null) { }

		internal Range(object left, object right,
			PreParsingObjValue pfn)
			: this()
		{
			if (pfn != null) _pfnPPOV = pfn;

			// when left==null and right==null;
			if ((left == null) && (right == null))
			{
				_kind = RangeKind.rkWide;
				return;
			}

			// analize rigth bound
			if (right == null)
			{
				_kind = RangeKind.rkAbove;
				_right._shift = 1000;
				_left._value = _pfnPPOV(ref left, false);
			}
			else
			{
				// analize left bound
				if (left == null)
				{
					Kind = RangeKind.rkBelow;
					_left._shift = -1000;
					_right._value = _pfnPPOV(ref right, true);
				}
				else
				{
					// The raw arguments are ordered before the callback runs. So (10, 5) stores 5
					// as the lower end and 10 as the upper, and the callback gets uprBound false
					// for 5 and true for 10.
					Kind = RangeKind.rkRange;
					// swap bounds
					if ((left as IComparable).CompareTo(right) > 0)
					{
						// lower bound
						_left._value = _pfnPPOV(ref right, false);
						// upper bound
						_right._value = _pfnPPOV(ref left, true);
					}
					else
					{
						_left._value = _pfnPPOV(ref left, false);
						_right._value = _pfnPPOV(ref right, true);
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// Only the parameterless constructor leaves the kind at rkZero, and Scaner uses that
		/// constructor for the IsNull operator.
		/// </summary>
		internal bool IsNull() { return _kind == RangeKind.rkZero; }
		internal bool IsNotNull() { return _kind == RangeKind.rkWide; }
		internal bool IsEqualBounds() { return ((_kind == RangeKind.rkRange) && (_left.CompareTo(_right) == 0)); }

		public object FakePreParsing(ref object value, bool uprBound) { return value; }

		#region properties
		public RangeKind Kind
		{
			get { return _kind; }
			set { _kind = value; }
		}

		public Bound Left
		{
			get { return _left; }
			set { _left = value; }
		}

		public Bound Right
		{
			get { return _right; }
			set { _right = value; }
		}

		public OperatorType Op
		{
			get { return _opType; }
			set { _opType = value; }
		}

		public bool Negative
		{
			get { return _isNeg; }
			set { _isNeg = value; }
		}

		protected internal PreParsingObjValue PPOV
		{
			get { return _pfnPPOV; }
			set { _pfnPPOV = value; }
		}
		#endregion

		public override string ToString()
		{
			if (IsNull()) return "IsNull";
			if (IsNotNull()) return "IsNotNull";

			return string.Format("{0}({1}:{2})", _kind, _left._value, _right._value);
		}

		#region IComparable Members
		/// <summary>
		/// Non-negated ranges sort before negated ones. When both have the same sign, the left
		/// bounds decide, then the right bounds.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj == null) return 1;
			Range tmp = obj as Range;
			int cmp = 0;
			if (Negative == tmp.Negative)
			{
				cmp = Left.CompareTo(tmp.Left);
				if (cmp == 0)
				{
					cmp = Right.CompareTo(tmp.Right);
				}
			}
			else
				cmp = Negative ? 1 : -1;
			return cmp;
		}
		#endregion

	}
}
