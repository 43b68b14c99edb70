/*
 * Describes one entity of a data dictionary: its name, the Dictionary that owns it, its columns
 * keyed by name and an optional primary key column. Columns come from the XML loader or from
 * AddColumn. FindPaths searches the relations held by columns on both sides to find direct links
 * between two entities.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Searcher
{
	/// <summary>
	/// <seealso cref="IEntity"/>
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class Entity : IEntity
	{
		internal Entity(Dictionary dict)
		{
			_dictionary = dict;
		}

		internal Entity()
			: this(null)
		{}

		public override string ToString()
		{
			// <summary> представление сущности в виде строки
			return string.Format("(Entity: [{0}] has {1} columns)", Name, Columns.Count);
		}

		/// <summary>
		/// <seealso cref="IEntity" />
		/// </summary>
		private Dictionary _dictionary;
		public Dictionary Dictionary
		{
			[DebuggerStepThrough]
			get
			{
				return _dictionary;
			}
			[DebuggerStepThrough]
			set
			{
				_dictionary = value;
			}
		}
		private string _name;
		public string Name
		{
			[DebuggerStepThrough]
			get
			{
				return _name;
			}
			[DebuggerStepThrough]
			set
			{
				_name = value;
			}
		}
		private EntityColumn _pkey;
		public EntityColumn PrimaryKey
		{
			[DebuggerStepThrough]
			get
			{
				return _pkey;
			}
			[DebuggerStepThrough]
			set
			{
				_pkey = value;
			}
		}
		private SortedListImp _columns = SortedListImp.CreateInstance(true);
		public SortedList Columns
		{
			[DebuggerStepThrough]
			get
			{
				return _columns;
			}
		}

		/// <summary>
		/// Throws ApplicationException for a duplicate column name. The new column gets dataType as
		/// both DataType and UseParseType, and isPrimaryKey replaces any earlier primary key.
		/// </summary>
		public EntityColumn AddColumn(string name, Type dataType, bool isPrimaryKey)
		{
			if(_columns.ContainsKey(name))
				throw new ApplicationException("columnName");

			EntityColumn column = new EntityColumn(this);
			column.Name = name;
			column.DataType = column.UseParseType = dataType;
			if(isPrimaryKey)
				_pkey = column;
			_columns.Add(name, column);
			return column;
		}

		/// <summary>
		/// Returns pairs of direct relations to goal, where First leads from this entity to goal
		/// and Second leads back. This entity's own columns are searched first. Only when none of
		/// them links to goal are goal's columns searched for relations to this entity, and each
		/// one found is reversed so the pair keeps the same orientation. An empty list means there
		/// is no direct link.
		/// </summary>
		internal ArrayList FindPaths(Entity goal)
		{
			ArrayList result = new ArrayList();
			
			foreach(EntityColumn cc in Columns.Values)
				if(cc.Relations.Contains(goal.Name))
					result.Add(new Pair(cc.Relations[goal.Name], (cc.Relations[goal.Name] as Relation).Reverse()));
			if(result.Count == 0)
				foreach(EntityColumn cc in goal.Columns.Values)
					if(cc.Relations.Contains(Name))
						result.Add(new Pair((cc.Relations[Name] as Relation).Reverse(), cc.Relations[Name]));

			return result;
		}

		string IEntity.Name
		{
			[DebuggerStepThrough]
			get
			{
				return _name;
			}
		}
		IDictionary IEntity.Dictionary
		{
			[DebuggerStepThrough]
			get
			{
				return _dictionary;
			}
		}
		IEntityColumn IEntity.PrimaryKey
		{
			[DebuggerStepThrough]
			get
			{
				return _pkey;
			}
		}
		IList IEntity.Columns
		{
			[DebuggerStepThrough]
			get
			{
				return _columns;
			}
		}

		/// <summary>
		/// Holds two untyped values; FindPaths stores a relation and its reverse in it.
		/// </summary>
		[ComVisible(false)]
		internal struct Pair
		{
			internal object First;
			internal object Second;

			internal Pair(object first, object second)
			{
				First = first;
				Second = second;
			}

		}
	}
}
