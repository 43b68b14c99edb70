/*
 * Describes one column of an entity: its name, its owning entity, its declared DataType and its
 * outgoing relations. It also holds a second type, UseParseType, which Dictionary.Load and
 * Entity.AddColumn set equal to DataType unless use_type overrides it.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Searcher
{
	/// <summary>
	/// <seealso cref="IEntityColumn" />
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class EntityColumn : IEntityColumn
	{
		private string _name;
		private Entity _entity;

		internal EntityColumn(Entity entity)
		{
			_entity = entity;
		}

		internal EntityColumn(): this(null)
		{}

		public override string ToString()
		{
			// <summary> представление колонки в виде строки
			return string.Format("(Column: [{0}] has {1} links)", Name, Relations.Count);
		}

		public Entity Entity
		{
			[DebuggerStepThrough]
			get
			{
				return _entity;
			}
			[DebuggerStepThrough]
			set
			{
				_entity = value;
			}
		}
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
		/// <summary>
		/// Keyed by the relation Name, which is the target entity name, so each target entity has
		/// one entry.
		/// </summary>
		private SortedListImp _relations = SortedListImp.CreateInstance(true);
		public SortedList Relations
		{
			[DebuggerStepThrough]
			get
			{
				return _relations;
			}
		}

		/// <summary>
		/// Builds a relation with this column as its parent and resolves it immediately through the
		/// owning entity's Dictionary. The target entity and column must therefore exist already,
		/// since nothing is deferred as in Dictionary.Load. The column must have been created with
		/// an entity that belongs to a dictionary.
		/// </summary>
		public Relation AddRelation(string entityName, string columnName)
		{
			Relation relation = new Relation();
			relation.ParentColumn = this;
			relation.Name = entityName;

			if(!_entity.Dictionary.ParseRelation(relation, columnName))
				throw new ApplicationException("Cannot resolve relation!");

			_relations.Add(relation.Name, relation);
			return relation;
		}
		private Type _type;
		public Type DataType
		{
			[DebuggerStepThrough]
			get
			{
				return _type;
			}
			[DebuggerStepThrough]
			set
			{
				_type = value;
			}
		}
		private Type _useParseType;
		public Type UseParseType
		{
			[DebuggerStepThrough]
			get
			{
				return _useParseType;
			}
			[DebuggerStepThrough]
			set
			{
				_useParseType = value;
			}
		}

		string IEntityColumn.Name
		{
			[DebuggerStepThrough]
			get
			{
				return _name;
			}
		}
		IEntity IEntityColumn.Entity
		{
			[DebuggerStepThrough]
			get
			{
				return _entity;
			}
		}
		IList IEntityColumn.Relations
		{
			[DebuggerStepThrough]
			get
			{
				return _relations;
			}
		}
	}
}
