/*
 * Declares the shared vocabulary of the searcher. It holds enums for parse-tree node kinds, SQL
 * operators, functions, target database and range kinds, plus the pre-parsing callback type. It
 * also holds the interfaces that expose the dictionary model and criterion sets. The COM
 * interfaces are dual with fixed GUIDs, so COM clients can call them by dispatch or vtable, while
 * the internal enums, the callback and IDecorator are hidden from COM.
 */
using System;
using System.Collections;

using System.Runtime.InteropServices;

namespace Searcher
{
	/// <summary>
	/// *****************************************
	/// Enums
	/// *****************************************
	/// </summary>
	
	[System.Runtime.InteropServices.ComVisible(false)]
				public enum NodeType
	{
		Undefine = 0,
		Query,
		Select,
		From,
		Entity,
		Column,
		Where,
		OrderBy,
		Operator,
		Operand
	};

	[System.Runtime.InteropServices.ComVisible(false)]
				public enum OperatorType
	{
		Undefine = 0,
		And, Or, Equal, NoEqual, Like, NotLike,
		Less, LessEqual, Great, GreatEqual, Between, NotBetween, Range,
		List, NotList, InSubQuery, NotInSubQuery, Exists, NotExists, IsNull, IsNotNull
	};

	[System.Runtime.InteropServices.ComVisible(false)]
				public enum OperandType
	{
		Value = 0, Column, SubQuery, Expression
	};

	[System.Runtime.InteropServices.ComVisible(false)]
				public enum FunctionType
	{
		None = 0, Upper, Lower, Convert, Decode, Day, Month, Year, Now,
		/// <summary>
		/// Aggregates are numbered above this mask, from Count at 0x101 to Max at 0x105. So each
		/// aggregate has the 0x100 bit set, while the scalar functions, 0 to 8, do not.
		/// </summary>
		AggrMask = 0x100,
		Count = AggrMask + 1,
		Sum = AggrMask + 2,
		Avg = AggrMask + 3,
		Min = AggrMask + 4,
		Max = AggrMask + 5
	};

	[GuidAttribute("5BFCFF90-F1D2-48c4-90FD-6A9943B6BC1D")]
	public enum DbmsType
	{
		/// <summary>
		/// Explicit values fix the numbers COM clients pass to ICriterySet.GetSql.
		/// </summary>
		Oracle = 1, MSSql = 2
	};

	[System.Runtime.InteropServices.ComVisible(false)]
	enum RangeKind
	{
		/// <summary>
		/// Range uses rkZero for IsNull and rkWide when neither end is given. It uses rkBelow and
		/// rkAbove for one open end, and rkRange when both ends are given.
		/// </summary>
		rkRange = 0, rkZero, rkWide, rkBelow, rkAbove
	}

	/// <summary>
	/// Range calls this once per stored bound, with uprBound true for the upper end. Whatever it
	/// returns becomes the bound value, and Range's default passes the value through unchanged.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	delegate object PreParsingObjValue(ref object value, bool uprBound);

	/// <summary>
	/// *****************************************
	/// Interfaces
	/// *****************************************
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
		public interface IDecorator
	{
		/// <summary>
		/// SqlDecorator implements these members to render literals, column names, function calls
		/// and operator keywords as SQL text.
		/// </summary>
		string DecoreValue(object value);
		string DecoreColumn(object column);
		string DecoreFunction(FunctionNode func);
		string GetKeyword( OperatorType op );
	}

	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[System.Runtime.InteropServices.GuidAttribute("EF9107EC-9EF6-4250-B6B5-6165276B9B61")]
		public interface IList
	{
		/// <summary>
		/// DispId 0 makes the indexer the default member, so COM clients can write list(i).
		/// </summary>
		[DispId(0)]
		object this[int i]
		{
			get;
		}
		
		int Count
		{
			get;
		}

		/// <summary>
		/// DispId -4 is the standard enumerator slot that lets COM clients use For Each.
		/// FRestricted hides it from type-library browsers.
		/// </summary>
		[TypeLibFunc(TypeLibFuncFlags.FRestricted), DispId(-4)]
		System.Collections.IEnumerator _NewEnum();
	}

	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[System.Runtime.InteropServices.GuidAttribute("7BB906E2-C0EE-4099-A657-9FE32F1CBF39")]
		public interface IDManager
	{
		[DispId(0)]
			  Searcher.Dictionary this[string name]
		{
			get;
		}

		[DispId(1)]
		IDictionary LoadDictionary( string name, string fileName );
		
		[DispId(2)]
		string PrepareStringCriterion( string val );
	}

	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[System.Runtime.InteropServices.GuidAttribute("F8BE4A2F-F7F4-40fe-86A6-F3485505FA1B")]
		public interface ICritery
	{
		Dictionary Dictionary
		{
			get;
		}

		string Name
		{
			get;
		}

		IEntityColumn Column
		{
			get;
		}

		string Type
		{
			get;
		}

		string Mask
		{
			get;
		}
	}

	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[System.Runtime.InteropServices.GuidAttribute("1CFD74C0-371B-4944-A4A6-6A39485A93A8")]
		public interface IEntity
	{
		string Name
		{
			get;
		}

		IDictionary Dictionary
		{
			get;
		}

		IEntityColumn PrimaryKey
		{
			get;
		}

		IList Columns
		{
			get;
		}
	}

	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[System.Runtime.InteropServices.GuidAttribute("2FC1A62D-FC35-4083-A356-5278193FC0DB")]
		public interface IEntityColumn
	{
		string Name
		{
			get;
		}

		IEntity Entity
		{
			get;
		}

		IList Relations
		{
			get;
		}
	}

	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[System.Runtime.InteropServices.GuidAttribute("EE0E0DB3-7662-4e8a-B762-4A085330157C")]
		public interface IRelation
	{
		IEntity Entity
		{
			get;
		}

		IEntityColumn ParentColumn
		{
			get;
		}

		IEntityColumn ChildColumn
		{
			get;
		}

		string Name
		{
			get;
		}

		IRelation Reverse();
	}

	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[System.Runtime.InteropServices.GuidAttribute("EDA89DB6-45CA-4160-BADB-4C3374535C32")]
		public interface IDictionary
	{
		IList Entities
		{
			get;
		}

		IList Criteries
		{
			get;
		}
	}

	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[System.Runtime.InteropServices.GuidAttribute("31974068-2B78-435e-A262-4DEE194396D9")]
		public interface ICriterySet
	{
		Dictionary Dictionary
		{
			set;
			get;
		}

		void SetValue(string argName, string value);
		string GetValue(string argName);
		void Clear();
		string GetSql(DbmsType dbms);
	}
}
