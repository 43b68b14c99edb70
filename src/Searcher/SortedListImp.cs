/*
 * Adapts the framework SortedList to the COM IList interface. Both position indexing and
 * enumeration return values, not keys, in sorted key order.
 */
using System.Collections;

using System.Runtime.InteropServices;

	namespace Searcher
	{
		[System.Runtime.InteropServices.ComVisible(false)]
				public class SortedListImp : SortedList, IList
		{
			#region Constructors
			public SortedListImp() : base() { }
			public SortedListImp(IComparer cmp) : base(cmp) { }
			public SortedListImp(System.Collections.IDictionary dict) : base(dict) { }
			public SortedListImp(int capacity) : base(capacity) { }
			public SortedListImp(IComparer cmp, int capacity) : base(cmp, capacity) { }
			public SortedListImp(System.Collections.IDictionary dict, IComparer cmp) : base(dict, cmp) { }
			#endregion

			#region IList Members
			object IList.this[int i]
			{
				// Position i counts in sorted key order, so index 0 is the value of the smallest
				// key.
				get {return GetByIndex(i); }
			}

			int IList.Count
			{
				get { return Count; }
			}

			IEnumerator IList._NewEnum() { return GetValueList().GetEnumerator(); }
			#endregion

			#region Static Members
			public static SortedListImp CreateInstance(bool caseInsensitive)
			{
				// CaseInsensitiveComparer ignores case only when both keys are strings. Other keys
				// fall back to the default comparer.
				if (caseInsensitive)
				{
					return new SortedListImp(CaseInsensitiveComparer.Default);
				}
				return new SortedListImp(Comparer.Default);
			}
			#endregion

		}

	}
