/*
 * Builds an in-memory data dictionary of entities, their typed columns, the relations between
 * columns and named criteries, either by reading an XML description through Load or by calling
 * AddEntity and AddCritery directly. Load passes each element to StartElement, which tracks the
 * most recently opened entity and column, so column elements attach to the current entity and
 * relation elements attach to the current column. A relation whose target entity or column is not
 * known yet is queued and resolved after the whole document has been read, and only then is every
 * critery parsed.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Xml;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Searcher
{
	/// <summary>
	/// Класс для реализации словаря данных.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class Dictionary : IDictionary
	{
		/// <summary>
		/// Конструктор
		/// </summary>
		internal Dictionary()
		{}

		/// <summary>
		/// Resolves a relation through its Name, which holds the target entity name. It sets Entity
		/// and ChildColumn from this dictionary and returns false when the entity or the column
		/// does not exist, leaving the relation partly filled.
		/// </summary>
		internal bool ParseRelation(Relation r, string columnName)
		{
			if(!_entities.Contains(r.Name))
				return false;
			Entity entity = _entities[r.Name] as Entity;
			r.Entity = entity;

			if(!entity.Columns.Contains(columnName))
				return false;
			r.ChildColumn = entity.Columns[columnName] as EntityColumn;
			r.Reverse();
			return true;
		}

		/// <summary>
		/// Drains the relations deferred during reading. Each queued element is a two-item array
		/// holding the relation and its target column name, and any relation that still cannot be
		/// resolved stops loading with an exception.
		/// </summary>
		private void ResolveRelations(Queue q)
		{
			while(q.Count != 0)
			{
				object []data = (object[])q.Dequeue();
				Relation r = data[0] as Relation;
				string columnName = (string)data[1];
				if(!ParseRelation(r, columnName))
					throw SE.CreateException("SEUnsoledRelation", r.Name, columnName);			
			}
		}

		private void StartElement(string name, StringDictionary attrs, XmlTextReader xmlReader, 
			ref Entity entity, ref EntityColumn column, Queue q)
		{
			if(String.Compare(name, "entity", true) == 0)
			{
				if(!attrs.ContainsKey("name"))
					throw SE.CreateException("SEMissingAttribute", "name", "entity",
						xmlReader.LineNumber, xmlReader.LinePosition);

				// Starting an entity clears the current column, so a relation element placed
				// before this entity's first column finds no current column.
				column = null;
				entity = new Entity(this);
				entity.Name = attrs["name"];
				_entities.Add(entity.Name, entity);
			}
			else if(String.Compare(name, "column", true) == 0)
			{
				if(!attrs.ContainsKey("name"))
					throw SE.CreateException("SEMissingAttribute", "name", "column",
						xmlReader.LineNumber, xmlReader.LinePosition);

				column = new EntityColumn(entity);
				column.Name = attrs["name"];
				entity.Columns.Add(column.Name, column);

				// Only the exact value "1" marks the primary key, and a later column marked the
				// same way replaces the earlier one.
				if(attrs.ContainsKey("primary_key") && attrs["primary_key"] == "1")
					entity.PrimaryKey = column;
				
				if(!attrs.ContainsKey("type"))
					throw SE.CreateException("SEMissingAttribute", "type", "column", 
						xmlReader.LineNumber, xmlReader.LinePosition);
				
				// UseParseType starts equal to DataType and changes only when use_type is given.
				// Type.GetType returns null for a name it cannot find, so an unknown type name
				// leaves the type null instead of failing here.
				column.DataType = column.UseParseType = Type.GetType(attrs["type"]);

				if(attrs.ContainsKey("use_type"))
					column.UseParseType = Type.GetType(attrs["use_type"]);
			}
			else if(String.Compare(name, "relation", true) == 0)
			{
				if(!attrs.ContainsKey("entity"))
					throw SE.CreateException("SEMissingAttribute", "entity", "relation",
						xmlReader.LineNumber, xmlReader.LinePosition);
				if(!attrs.ContainsKey("column"))
					throw SE.CreateException("SEMissingAttribute", "column", "relation",
						xmlReader.LineNumber, xmlReader.LinePosition);
			
				Relation relation = new Relation();
				relation.ParentColumn = column;
				relation.Name = attrs["entity"];

				// Resolution succeeds at once when the target entity and column appeared earlier
				// in the document; otherwise the relation is queued for ResolveRelations. In both
				// cases the relation is registered on the column, keyed by the target entity name.
				if(!ParseRelation(relation, attrs["column"]))
					q.Enqueue(new object[2]{relation, attrs["column"] });

				column.Relations.Add(relation.Name, relation);

				if(attrs.ContainsKey("cardinality"))
				{
					string cardinality = attrs["cardinality"];
					// Cardinality is two parts separated by "..": the lower bound is "0" or "1"
					// and the upper is "1" or "*". For example, "0..*" becomes SetCardinality(0,
					// int.MaxValue - 1) and "1..1" becomes SetCardinality(1, 1).
					ArrayList range = new ArrayList(cardinality.Split(new string[] { ".." }, StringSplitOptions.None));

					if(range.Count != 2 || (range[0].ToString() != "0" && range[0].ToString() != "1") ||
						(range[1].ToString() != "1" && range[1].ToString() != "*"))
						throw SE.CreateException("SEWrongAttributeValue", "cardinality", "relation", xmlReader.LineNumber, xmlReader.LinePosition);
					
					relation.SetCardinality(int.Parse(range[0].ToString()), range[1].ToString() == "*" ? int.MaxValue - 1 : 1);
				}
			}
			else if(string.Compare(name, "critery", true) == 0)
			{
				if(!attrs.ContainsKey("name"))
					throw SE.CreateException("SEMissingAttribute", "name", "critery",
						xmlReader.LineNumber, xmlReader.LinePosition);
				if(!attrs.ContainsKey("mask"))
					throw SE.CreateException("SEMissingAttribute", "mask", "critery",
						xmlReader.LineNumber, xmlReader.LinePosition);

				Critery critery = new Critery(this);
				critery.Name = attrs["name"];
				critery.Mask = attrs["mask"];

				if(attrs.ContainsKey("value"))
					critery.Value = attrs["value"];

				if(attrs.ContainsKey("column"))
					critery.Route = attrs["column"];
				Criteries.Add(critery.Name, critery);
			}
		}


		private void EndElement(string name, XmlTextReader xmlReader)
		{
		}

		/// <summary>
		/// Clears the existing entities and criteries first, so a load replaces the content instead
		/// of merging into it.
		/// </summary>
		public void Load(XmlTextReader xmlReader)
		{
			Entity entity = null;
			EntityColumn column = null;
			Queue q = new Queue(15);
			
			Entities.Clear();
			Criteries.Clear();

			while(xmlReader.Read())
			{
				string name = "";
				switch(xmlReader.NodeType)
				{
					case XmlNodeType.Element:
					{
						StringDictionary attrs = new StringDictionary();
						name = xmlReader.Name;

						// Attributes go into a StringDictionary, whose keys are case-insensitive,
						// so attribute names match regardless of case, as element names do in
						// StartElement.
						while(xmlReader.MoveToNextAttribute())
							attrs.Add(xmlReader.Name, xmlReader.Value);

						StartElement(name, attrs, xmlReader, ref entity, ref column, q);
					}
						break;

					case XmlNodeType.EndElement:
						name = xmlReader.Name;
						EndElement(name, xmlReader);
						break;
				}
			}

			// Parse runs only after the last element has been read and every queued relation
			// resolved.
			ResolveRelations(q);
			
			foreach(Critery c in Criteries.Values)
				c.Parse();
		}

		/// <summary>
		/// <seealso cref="IDictionary"/>
		/// </summary>
		private SortedListImp _entities = SortedListImp.CreateInstance(true);
		public SortedList Entities
		{
			[DebuggerStepThrough]
			get
			{
				return _entities;
			}
		}
		private SortedListImp _criteries = SortedListImp.CreateInstance(true);
		public SortedList Criteries
		{
			[DebuggerStepThrough]
			get
			{
				return _criteries;
			}
		}

		/// <summary>
		/// Throws ApplicationException when an entity with this name already exists.
		/// </summary>
		public Entity AddEntity(string entityName)
		{
			if(_entities.ContainsKey(entityName))
				throw new ApplicationException("entityName");

			Entity entity = new Entity(this);
			entity.Name = entityName;
			_entities.Add(entityName, entity);
			return entity;
		}

		/// <summary>
		/// For a name already present, returns the existing critery unchanged and ignores
		/// criteryMask. A new critery is registered here without being parsed.
		/// </summary>
		public Critery AddCritery(string criteryName, string criteryMask)
		{
			if(_criteries.ContainsKey(criteryName))
				return (_criteries[criteryName] as Critery);

			Critery critery = new Critery(this);
			critery.Name = criteryName;
			critery.Mask = criteryMask;
			_criteries.Add(criteryName, critery);
			return critery;
		}

		IList IDictionary.Entities
		{
			[DebuggerStepThrough]
			get
			{
				return _entities;
			}
		}

		IList IDictionary.Criteries
		{
			[DebuggerStepThrough]
			get
			{
				return _criteries;
			}
		}
	}
}
