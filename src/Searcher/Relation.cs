/*
 * Represents a link from a parent column to a child column of a target entity, and also a
 * parse-tree node, so relations nest through Parent and Children. Each relation carries its
 * critery items, an optional aggregate, its cardinality and counters that SetSignature and
 * AddCItem fill and that IsOdd, IsNegative and CanSetNegative read.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Searcher
{
	/// <summary>
	/// <seealso cref="IRelation" />
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class Relation : ParseNode, IRelation
	{
		/// <summary>
		/// Excluded from Copy, so a copied relation starts with an empty item list.
		/// </summary>
		[Copy(false)]
		private ArrayList _items = new ArrayList();
		private EntityColumn _parentColumn;
		private EntityColumn _childColumn;
		private Entity _entity;
		private string _name; // имя сущности
		private CriteryItem _aggItem;
		private FunctionType _aggType = FunctionType.None;
		private RelationOptions _options = new RelationOptions();
		private bool _joinRevert = false;


		internal Relation()
			: base(NodeType.Undefine)
		{}

		/// <summary>
		/// Builds the opposite direction: Entity becomes the parent column's entity, the two
		/// columns swap, and Name follows the new child column's entity. Cardinality is not carried
		/// over, so the reverse is always 1..1, while JoinRevert is kept. Requires ParentColumn to
		/// be set.
		/// </summary>
		public Relation Reverse()
		{
			/*<get name="Reverse" type="method" help="По имеющемуся описаниию связи создает обратное описание">
			По имеющемуся описаниию связи создает обратное описание
			</get>*/

			Relation newRelation = new Relation();
			newRelation.Entity = _parentColumn.Entity;
			newRelation._childColumn = _parentColumn;
			newRelation._parentColumn = _childColumn;
			newRelation.Name = newRelation._childColumn.Entity.Name;
			newRelation._options.MinOccurs = 1;
			newRelation._options.MaxOccurs = 1;
			newRelation._joinRevert = _joinRevert;

			return newRelation;
		}

		/// <summary>
		/// Walks each item's parse tree breadth-first and clears Negative on every OperatorNode in
		/// it. The queue is empty after each tree, so it is reused for the next one.
		/// </summary>
		public void CleanUpNegative()
		{
			Queue q = new Queue(1000);
			foreach(CriteryItem ci in CItems)
			{
				q.Enqueue(ci.ParsedNode);
				do
				{
					ParseNode node = q.Dequeue() as ParseNode;
					if(node is OperatorNode)
						(node as OperatorNode).Negative = false;
					foreach(ParseNode n in node.Children)
						q.Enqueue(n);
				}
				while(q.Count != 0);			
			}
		}

		public void SetSignature(char options)
		{
			SetSignature(options, true);
		}

		/// <summary>
		/// Устанавливает параметры оптимизации вверх по цепочке отношений
		/// </summary>
		/// <param name="options">Опции: "R" - отношение содержит только выборку; "W" - отношение содержит условия</param>
		/// <param name="self">True - текущией параметр. false - параметр предков</param>
		public void SetSignature(char options, bool self)
		{
			// Walks from this node up to, but not including, the root. The first node counts the
			// mark as its own, and each ancestor counts it as a descendant's. For a chain root, A,
			// B, calling B.SetSignature('W') sets B.OwnConds to 1 and A.DescConds to 1 and leaves
			// the root unchanged. Characters other than 'R' and 'W' change nothing.
			Relation rel = this;
			while(!rel.IsRoot())
			{
				switch(options)
				{
					case 'R':
						if(self)
							rel._options.OwnReprs++;
						else
							rel._options.DescReprs++;
						break;
					case 'W':
						if(self)
							rel._options.OwnConds++;
						else
							rel._options.DescConds++;
						break;
				}
				rel = rel.Parent as Relation;
				self = false;
			}
		}

		/// <summary>
		/// Устанавливает кардинальность связи
		/// </summary>
		/// <param name="minOccurs">Минимальная кардинальность</param>
		/// <param name="maxOccurs">Максимальная кардинальность</param>
		public void SetCardinality(int minOccurs, int maxOccurs)
		{
			_options.MinOccurs = minOccurs;
			_options.MaxOccurs = maxOccurs;
		}

		public override string ToString()
		{
			return string.Format("(Relation: {0}, {1}, {2}, {3})",
				this.Alias, _parentColumn == null ? "*" : _parentColumn.Entity.Name + "." + _parentColumn.Name,
				_entity.Name, _childColumn == null ? "*" : _childColumn.Entity.Name + "." + _childColumn.Name);
		}


		/// <summary>
		/// Relations are equal when they share the same parent column, child column and entity
		/// objects. GetHashCode uses only the entity, which equal relations always share. HasChild
		/// depends on this equality.
		/// </summary>
		public override bool Equals(object obj)
		{
			Relation relation = obj as Relation;
			if(relation == null)
				return false;
			return Equals(_parentColumn, relation._parentColumn) && Equals(_childColumn, relation._childColumn) && Equals(_entity, relation._entity);
		}

		public override int GetHashCode()
		{
			return _entity == null ? 0 : _entity.GetHashCode();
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

		internal RelationOptions Options
		{
			[DebuggerStepThrough]
			get
			{
				return _options;
			}
		}

		public ArrayList CItems
		{
			[DebuggerStepThrough]
			get
			{
				return _items;
			}
		}

		public EntityColumn ParentColumn
		{
			[DebuggerStepThrough]
			get
			{
				return _parentColumn;
			}
			[DebuggerStepThrough]
			set
			{
				_parentColumn = value;
			}
		}

		public EntityColumn ChildColumn
		{
			[DebuggerStepThrough]
			get
			{
				return _childColumn;
			}
			[DebuggerStepThrough]
			set
			{
				_childColumn = value;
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
		/// Built from the node Id in hexadecimal; for example, Id 26 gives "t1a".
		/// </summary>
		public string Alias
		{
			[DebuggerStepThrough]
			get
			{
				// Алиас определяется через идентификатор узла - должен быть уникальным для используемых столбцами связей
				return string.Format("t{0:x}", this._id);
			}
		}

		/// <summary>
		/// True for a to-many relation (MaxOccurs above 1, as "*" cardinality gives) when no 'R'
		/// mark was counted on it or on any descendant.
		/// </summary>
		public bool IsOdd()
		{
			return _options.MaxOccurs > 1 && _options.OwnReprs == 0 && _options.DescReprs == 0;
		}

		/// <summary>
		/// True when there is no aggregate and every item was counted as negative by AddCItem. For
		/// example, with two negative items NegConds is 2 and matches the item count.
		/// </summary>
		public bool IsNegative()
		{
			return _aggType == FunctionType.None && _options.NegConds != 0 && _options.NegConds == CItems.Count;
		}

		/// <summary>
		/// Together the two comparisons require NegConds to be zero and CItems to be empty, so the
		/// result is true only for a relation with no items and no aggregate.
		/// </summary>
		public bool CanSetNegative()
		{
			return _aggType == FunctionType.None && _options.NegConds == 0 && _options.NegConds == CItems.Count;
		}

		public bool JoinRevert
		{
			[System.Diagnostics.DebuggerStepThrough]
			get
			{
				return _joinRevert;
			}
			[System.Diagnostics.DebuggerStepThrough]
			set
			{
				_joinRevert = value;
			}
		}
		
		public FunctionType AggregateType
		{
			[System.Diagnostics.DebuggerStepThrough]
			get
			{
				return _aggType;
			}
			[System.Diagnostics.DebuggerStepThrough]
			set
			{
				_aggType = value;
			}
		}
		public CriteryItem AggregateItem
		{
			[System.Diagnostics.DebuggerStepThrough]
			get
			{
				return _aggItem;
			}
			[System.Diagnostics.DebuggerStepThrough]
			set
			{
				_aggItem = value;
			}
		}

		/// <summary>
		/// Keeps NegConds in step with CItems; IsNegative depends on the two counts matching.
		/// </summary>
		internal void AddCItem(CriteryItem ci)
		{
			CItems.Add(ci);
			if(ci.IsNegative())
				this.Options.NegConds++;
		}

		/// <summary>
		/// The base copy clones RelationOptions because it is ICloneable, so cardinality survives
		/// while CleanUp zeroes the counters. The copy also gets a new Id from the constructor, and
		/// therefore a new Alias.
		/// </summary>
		public override ParseNode Copy(object tag, ParseNode parent, bool deepCopy)
		{
			Relation newNode = base.Copy(tag, parent, deepCopy) as Relation;
			newNode.Options.CleanUp();
			return newNode;
		}

		public override string Decorate(IDecorator decorator)
		{
			return null;
		}

		IEntity IRelation.Entity
		{
			[DebuggerStepThrough]
			get
			{
				return this.Entity;
			}
		}
		IEntityColumn IRelation.ParentColumn
		{
			[DebuggerStepThrough]
			get
			{
				return this.ParentColumn;
			}
		}
		IEntityColumn IRelation.ChildColumn
		{
			[DebuggerStepThrough]
			get
			{
				return ChildColumn;
			}
		}
		string IRelation.Name
		{
			[DebuggerStepThrough]
			get
			{
				return this.Name;
			}
		}

		IRelation IRelation.Reverse()
		{
			return this.Reverse();
		}
	}
}
