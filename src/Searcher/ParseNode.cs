using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;

namespace Searcher
{
	/// <summary>
	/// Класс с опциями узла.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	internal class RelationOptions : ICloneable
	{
		internal int MinOccurs = 1;
		internal int MaxOccurs = 1;
		internal int OwnConds = 0;
		internal int OwnReprs = 0;
		internal int DescConds = 0;
		internal int DescReprs = 0;
		internal int NegConds = 0;

		internal RelationOptions()
		{}

		/// <summary>
		/// A memberwise copy is a full copy here because every field is an int.
		/// </summary>
		public object Clone()
		{
			return this.MemberwiseClone();
		}

		/// <summary>
		/// MinOccurs and MaxOccurs are kept; only the counters are reset.
		/// </summary>
		public void CleanUp()
		{
			OwnConds = 0;
			OwnReprs = 0;
			DescConds = 0;
			DescReprs = 0;
			NegConds = 0;
		}
	}

	/// <summary>
	/// Узел дерева разбора.
	/// </summary>
	[ComVisible(false)]
	public abstract class ParseNode
	{
		protected NodeType _nodeType = NodeType.Undefine;
		[Copy(false)]
		protected ParseNode _parent;
		[Copy(false)]
		protected ArrayList _children = new ArrayList(10);
		[Copy(false)]
		protected int _id = 0;
		protected object _tag = null;
		internal static int _nextId = 0;

		static ParseNode()
		{
			_nextId = 0;
		}

		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="t">Тип узла.</param>
		protected ParseNode(NodeType t)
		{
			// Interlocked.Increment returns the new value, so subtracting one makes ids start at
			// zero. The counter is shared by every node on every thread, so a node's id depends on
			// how many nodes were built before it.
			_id = System.Threading.Interlocked.Increment(ref _nextId) - 1;
			_nodeType = t;
		}

		/// <summary>
		/// Уникальный идентификатор.
		/// </summary>		
		public int Id
		{
			[DebuggerStepThrough]
			get
			{
				return _id;
			}
			[DebuggerStepThrough]
			set
			{
				_id = value;
			}
		}
		/// <summary>
		/// Тип узла.
		/// </summary>		
		public NodeType NodeType
		{
			[DebuggerStepThrough]
			get
			{
				return _nodeType;
			}
			[DebuggerStepThrough]
			set
			{
				_nodeType = value;
			}
		}
		/// <summary>
		/// Возвращает потомков данного узла разбора.
		/// </summary>
		public ArrayList Children
		{
			[DebuggerStepThrough]
			get
			{
				return _children;
			}
		}

		/// <summary>
		/// Возвращает родителя узла разбора.
		/// </summary>
		public ParseNode Parent
		{
			[DebuggerStepThrough]
			get
			{
				return _parent;
			}
			[DebuggerStepThrough]
			set
			{
				_parent = value;
			}
		}

		public object Tag
		{
			[DebuggerStepThrough]
			get
			{
				return _tag;
			}
		}

		[DebuggerStepThrough]
		public bool IsLeaf()
		{
			return _children.Count == 0;
		}

		[DebuggerStepThrough]
		public bool IsRoot()
		{
			return _parent == null;
		}

		/// <summary>
		/// Возвращает N-оо потомка узла разбора.
		/// </summary>
		/// <param name="index">Индекс потомка.</param>
		/// <returns>Узел разбора с запрошенным индексом.</returns>
		public ParseNode this[int index]
		{
			[DebuggerStepThrough]
			get
			{
				return _children[index] as ParseNode;
			}
		}
			
		/// <summary>
		/// Добавляет нового потомка в коллекцию.
		/// </summary>
		/// <param name="child">Добавляемый потомок.</param>
		/// <returns></returns>
		public virtual ParseNode AddChild(ParseNode child)
		{
			child.Parent = this;
			_children.Add(child);
			return child;
		}

		public virtual ParseNode HasChild(object tag, ParseNode node)
		{
			// A child matches only if Equals holds and its tag equals the given one. object.Equals
			// accepts null tags on either side.
			foreach(ParseNode pn in _children)
				if(pn.Equals(node) && object.Equals(pn.Tag, tag))
					return pn;
			return null;
		}

		/// <summary>
		/// Производит глубокое копирование (вместе с потомками).
		/// </summary>
		public virtual ParseNode Copy(object tag)
		{
			return Copy(tag, null, true);
		}
		public virtual ParseNode Copy(object tag, ParseNode parent)
		{
			return Copy(tag, parent, true);
		}

		/// <summary>
		/// Производит копирование. Значения атрибутов вместе с глубоким копированием.
		/// </summary>
		/// <param name="tag">Новый тэг.</param>
		/// <param name="parent">Новый родитель. 
		/// <para>Если параметром передается <see langword="null" />, то родитель не будет задан.</para></param>
		/// <param name="bDeepCopy">Признак того, надо ли делать глубокое копирование.
		/// <para>В случаае истины будут копироваться потомки данного узла разбора</para>
		/// </param>
		/// <returns></returns>
		public virtual ParseNode Copy(object tag, ParseNode parent, bool bDeepCopy)
		{
			// Passing true lets this reach non-public parameterless constructors. A subclass
			// without a parameterless constructor makes this call throw.
			ParseNode newNode = Activator.CreateInstance(GetType(), true) as ParseNode;

			// копируем значения атрибутов
			FieldInfo [] fields = GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
			if(fields != null)
				foreach(FieldInfo f in fields)
				{
					// Only the first CopyAttribute's Copy flag is read, and a field with no
					// attribute is copied. Fields marked Copy(false) keep what the new instance's
					// constructor gave them, so a copy gets a fresh id and an empty child list.
					CopyAttribute [] attrs = (CopyAttribute [])f.GetCustomAttributes(typeof(CopyAttribute), true);
					if((attrs == null || attrs.Length == 0) || attrs[0].Copy)
					{
						object obj = f.GetValue(this);
						// ICloneable values are cloned so the copy does not share them, for
						// example a memberwise copy of RelationOptions. Every other reference
						// value is shared between the original and the copy.
						if(obj is ICloneable)
							f.SetValue(newNode, (obj as ICloneable).Clone());
						else
							f.SetValue(newNode, obj);
					}
				}
			
			// The tag is set after the field loop, which would otherwise have carried the source
			// node's tag over.
			newNode._tag = tag;

			newNode.Parent = parent;
			if(bDeepCopy)
			{
				// Each child is copied with the same tag through the two-argument overload, which
				// always copies deeply. AddChild then re-parents the copy to the new node.
				foreach(ParseNode pn in _children)
					newNode.AddChild(pn.Copy(tag));
			}

			return newNode;
		}

		public abstract string Decorate(IDecorator decorator);
	}
}
