/*
 * Turns search criteria into SQL text for Oracle. Critery splits its value into named switches and
 * its route into a chain of Relation copies that ends in a column. Maker walks a Relation tree
 * recursively and adds join conditions, EXISTS or IN subqueries, or grouped aggregate subqueries
 * to a SqlNode tree. Each node class renders itself through an IDecorator; OraDecorator supplies
 * Oracle keywords, literal formats and function syntax, and Utils gives the opposite operator for
 * nodes marked Negative. SE builds exceptions from a resource message plus the caller's source
 * location.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Data;
using System.Runtime.InteropServices;
using System.Xml.Schema;

[assembly: CLSCompliant(true)]
namespace Searcher
{
    #region Critery class
    /// <summary>
    /// Класс, описывающий критерий для {FRM_FAST_SEARCH}
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class Critery : ICritery
    {
        /// <summary>
        /// Source of entity definitions for ParseRoute; it must be set, through the constructor or
        /// the Dictionary property, before Parse runs on a non-empty route.
        /// </summary>
        Dictionary _dictionary = null;
        string _name = null;
        EntityColumn _column = null;
        string _mask = null;
        string _value = null;
        string _route = null;
        /// <summary>
        /// Filled by ParseRoute with the head entity's relation first, then one copied relation for
        /// each intermediate segment of the route.
        /// </summary>
        ArrayList _path = new ArrayList();
        /// <summary>
        /// Holds the key/value pairs produced by ParseSwitch from Value.
        /// </summary>
        SortedListImp _switches = SortedListImp.CreateInstance(true);

        internal Critery(Dictionary dict)
        {
            _dictionary = dict;
        }

        /// <summary>
        /// Leaves the dictionary null, so Dictionary has to be assigned before a route can be
        /// parsed.
        /// </summary>
        internal Critery() : this(null)
        {
        }

        /// <summary>
        /// Разбор значения и пути к колонке, который должен быть выполнен
        /// </summary>
        public void Parse()
        {
            // Разобрать возможные переключатели
            if (_value != null && _value.Length != 0)
                ParseSwitch();

            // Разобрать путь к колонке
            if (_route != null && _route.Length != 0)
                ParseRoute();
        }

        // Разобрать выражение с переключателями
        private void ParseSwitch()
        {
            // Cleared first so that a repeated Parse starts from an empty list and does not keep
            // pairs from an earlier Value.
            Switches.Clear();
            // Each comma-separated piece is one switch; for example, Value "a:1, b" gives the
            // pieces "a:1" and " b".
            String[] switchDefs = Value.Split(new Char[] { ',' });
            if (switchDefs.Length == 0)
                throw SE.CreateException("SEWrongValue", Value, Name);
            foreach (String switchDef in switchDefs)
            {
                // A colon separates a key from its value; anything after a second colon is
                // ignored, so "a:1:2" yields key "a" with value "1".
                String[] keyValue = switchDef.Split(new Char[] { ':' });
                // Both parts are trimmed, and a piece with no colon uses its key as its value as
                // well: "a:1, b" gives a→1 and b→b.
                Switches.Add(keyValue[0].Trim(), (keyValue.Length == 1) ? keyValue[0].Trim() : keyValue[1].Trim());
            }
        }

        // Разобрать путь к колонке
        private void ParseRoute()
        {
            // head is the entity reached so far, link is the column being followed out of it, and
            // rel is the relation last added to Path.
            Entity head = null;
            EntityColumn link = null;
            Relation rel = null;

            // Сбросить путь
            Path.Clear();

            // Разбить путь
            RegexOptions options = RegexOptions.CultureInvariant | RegexOptions.IgnorePatternWhitespace | RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.IgnoreCase;
            // Each match is one route segment, either "name" or "name as other", followed by
            // optional slashes; left takes the first name and right takes the name after "as". For
            // example, "Person/Address as Home/City" gives the three segments Person, Address as
            // Home, and City.
            Regex regex = new Regex(@"((?<left>\w+)[ \t]+(?<sep>[a|A][s|S])[ \t]+(?<right>\w+)|(?<left>\w+))[\/]*", options);
            MatchCollection matches = regex.Matches(Route);
            // A route with no word characters produces no matches and is reported as a bad path.
            if (matches.Count == 0) throw SE.CreateException("SEBadPath", Route, Name);

            // The first segment names an entity, the last names the column, and any middle segment
            // is a hop through a column's relation. With a single segment only the entity branch
            // runs, so Column keeps whatever value it had before.
            for (int i = 0; i != matches.Count; i++)
            {
                string left = matches[i].Groups["left"].Value;
                string right = matches[i].Groups["right"].Value;
                if (i == 0)
                {
                    // На повехности лежит левый компонент
                    if (!Dictionary.Entities.Contains(left)) throw SE.CreateException("SEWrongColumnDefinition2", Route, Name, String.Format("Отсутствует определение {0}", left));
                    // The starting entity comes straight from the dictionary; only this first
                    // segment is looked up at dictionary level.
                    head = Dictionary.Entities[left] as Entity;
                    // A fresh Relation wraps the head entity so that Path always begins with the
                    // starting table.
                    rel = new Relation();
                    rel.Entity = head;
                    Path.Add(rel);
                }
                else if (i == matches.Count - 1)
                {
                    // Имя последний колонки
                    if (!head.Columns.Contains(left)) throw SE.CreateException("SEWrongColumnDefinition2", Route, Name, String.Format("Отсутствует определение {0}", left));
                    Column = head.Columns[left] as EntityColumn;
                }
                else
                {
                    // Первый левый компонент
                    if (!head.Columns.Contains(left)) throw SE.CreateException("SEWrongColumnDefinition2", Route, Name, String.Format("Отсутствует определение {0}", left));
                    // A middle segment's left part must be a column of the current head; its
                    // relations lead to the next entity.
                    link = head.Columns[left] as EntityColumn;

                    // Разобать права часть пути
                    Relation rightRelation = null;
                    // When the segment carries "as other", the relation named other is picked from
                    // the column's relations.
                    if (right.Length != 0)
                    {
                        if (!link.Relations.Contains(right)) throw SE.CreateException("SEWrongColumnDefinition2", Route, Name, String.Format("Отсутствует определение {0}", right));
                        rightRelation = link.Relations[right] as Relation;
                    }
                    else
                    {
                        // Without a name the column must have at least one relation, otherwise the
                        // route cannot continue.
                        if (link.Relations.Count == 0) throw SE.CreateException("SEWrongColumnDefinition2", Route, Name, String.Format("Отсутствуют связи. Entity={0}, Column={1}", link.Entity.Name, link.Name));
                        // The first relation in the order of link.Relations.Values is used when no
                        // name is given.
                        rightRelation = new ArrayList(link.Relations.Values)[0] as Relation;
                    }
                    // Path stores the result of Copy rather than the relation held by the column,
                    // and the copy's Entity becomes the head for the next segment.
                    rel = rightRelation.Copy(0, null) as Relation;
                    head = rel.Entity;
                    Path.Add(rel);
                }
            }
        }

        /// <summary>
        /// Ссылка на настройки словаря
        /// </summary>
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

        /// <summary>
        /// Псевдоним (алиас) поля
        /// </summary>
        public String Name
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
        /// Путь к колонке
        /// </summary>
        public ArrayList Path
        {
            // Returns the list object itself, so a caller's changes are seen by later code, and
            // the next ParseRoute clears it.
            [DebuggerStepThrough]
            get
            {
                return _path;
            }
        }

        /// <summary>
        /// Искомое значение
        /// </summary>
        public String Value
        {
            [DebuggerStepThrough]
            get
            {
                return _value;
            }
            [DebuggerStepThrough]
            set
            {
                _value = value;
            }
        }

        /// <summary>
        /// Путь к колонке
        /// </summary>
        public String Route
        {
            [DebuggerStepThrough]
            get
            {
                return _route;
            }
            [DebuggerStepThrough]
            set
            {
                _route = value;
            }
        }

        /// <summary>
        /// Колонка в пути
        /// </summary>
        public EntityColumn Column
        {
            // Set by ParseRoute from the last route segment, or directly through this setter.
            [DebuggerStepThrough]
            get
            {
                return _column;
            }
            [DebuggerStepThrough]
            set
            {
                _column = value;
            }
        }


        /// <summary>
        /// Маска для отображения
        /// </summary>
        public String Mask
        {
            [DebuggerStepThrough]
            get
            {
                return _mask;
            }
            [DebuggerStepThrough]
            set
            {
                _mask = value;
            }
        }

        /// <summary>
        /// Переключатели 
        /// </summary>
        public SortedList Switches
        {
            [DebuggerStepThrough]
            get
            {
                // Returns the SortedListImp instance typed as SortedList, so callers can read and
                // change the switches that ParseSwitch filled.
                return _switches;
            }
        }

        // ICritery interface

        #region ICritery interface

        Dictionary ICritery.Dictionary
        {
            [DebuggerStepThrough]
            get
            {
                return Dictionary;
            }
        }

        string ICritery.Name
        {
            [DebuggerStepThrough]
            get
            {
                return Name;
            }
        }

        IEntityColumn ICritery.Column
        {
            [DebuggerStepThrough]
            get
            {
                return Column;
            }
        }

        string ICritery.Type
        {
            [DebuggerStepThrough]
            get
            {
                // Reads Column.DataType, so Column must have been set, either by parsing a route
                // of at least two segments or by assignment, before the type is asked for.
                return Column.DataType.Name;
            }
        }

        string ICritery.Mask
        {
            [DebuggerStepThrough]
            get
            {
                return Mask;
            }
        }

        #endregion ICritery interface

        ////////////////////////////////////////////////////////////
        // Overriden methods
        ////////////////////////////////////////////////////////////
        /// <summary>
        /// Строковое описание объекта
        /// </summary>
        public override String ToString()
        {
            // Reads Column.DataType as well, so it needs Column to be set first.
            return String.Format("(Critery: {0}, type={1}, mask={2}, column={3}", Name, Column.DataType.ToString(), Mask, Column);
        }
    }
    #endregion Critery class

    #region SE class
    /// <summary>
    /// Класс для подготовки всех сообщений об ошибках
    /// </summary>
    public class SE
    {
        /// <summary>
        /// Подготовить исключение для передачи
        /// </summary>
        /// <param name="name">Имя ошибки</param>
        /// <param name="args">Аргументы для формирования ошибки</param>
        /// <returns>Класс исключения</returns>
        public static Exception CreateException(String name, params Object[] args)
        {
            // Without a resource instance the message text is skipped and only the source location
            // is kept.
            Res res = Res.Instance;
            StringBuilder err = new StringBuilder(1000);
            if (res != null)
                err.Append(res.GetString(name, args));
            err.Append("\n\n");

            // Frame 1 is the method that called CreateException; the true argument asks for file
            // and line information, which exists only when debug symbols are present.
            StackFrame sf = new StackFrame(1, true);
            if (sf != null && sf.GetFileName() != null)
            {
                // The path is split on backslashes to decide whether to shorten it.
                String[] path = sf.GetFileName().Split(new Char[] { '\\' });
                // Paths of up to five parts are printed in full. Longer ones keep the first two
                // and last two parts, so "C:\src\proj\lib\Searcher\SearcherUTF.cs" becomes
                // "C:\src\...\Searcher\SearcherUTF.cs" followed by the line number and method
                // name.
                if (path.Length <= 5)
                    err.AppendFormat("{0}:{1} {2}", sf.GetFileName(), sf.GetFileLineNumber(), sf.GetMethod().Name);
                else
                    err.AppendFormat("{0}\\{1}\\...\\{2}\\{3}:{4} {5}", path[0], path[1], path[path.Length - 2], path[path.Length - 1], sf.GetFileLineNumber(), sf.GetMethod().Name);
            }
            // The resource message, a blank line, and the location are returned together as one
            // ApplicationException for the caller to throw.
            return new ApplicationException(err.ToString());
        }
    }
    #endregion SE class

    #region Maker class
    /// <summary>
    /// Класс для преобразования кластера в запрос
    /// </summary>
    [ComVisible(false)]
    class Maker
    {
        /// <summary>
        /// Short prefixes for the column aliases of aggregate functions; GetFuncColumnAlias reads
        /// them when a grouped subquery is built.
        /// </summary>
        internal static SortedListImp Aliases = null;
        static Maker()
        {
            Aliases = SortedListImp.CreateInstance(true);
            Aliases.Add(FunctionType.Avg, "avg");
            Aliases.Add(FunctionType.Count, "cnt");
            Aliases.Add(FunctionType.Max, "max");
            Aliases.Add(FunctionType.Min, "min");
            Aliases.Add(FunctionType.Sum, "sum");
        }
        /// <summary>
        /// Метод формирует запрос по заданному кластеру запроса
        /// </summary>
        /// <param name="head">Вершина кластера</param>
        /// <param name="goal">Запрос, к которому прибавляются узлы кластера</param>
        /// <returns>Сформированный запрос</returns>
        public static SqlNode MakeQuery(Relation head, SqlNode goal)
        {
            // Starts the recursion at level 0, with the goal's From node as the parent and EXISTS
            // as the way odd relations are linked.
            return MakeQuery(head, goal, goal.From, MakeMethod.Exists, 0);
        }


        /// <summary>
        /// Chooses whether an odd relation is tied to its parent with "parent column in (subquery)"
        /// or with "exists(subquery with equality)".
        /// </summary>
        public enum MakeMethod
        {
            In,
            Exists
        }


        /// <summary>
        /// Метод формирует запрос по заданному кластеру запроса
        /// </summary>
        /// <param name="head">Вершина кластера</param>
        /// <param name="goal">Запрос, к которому прибавляются узлы кластера</param>
        /// <param name="parent">Родительский узел, который выступает в роли предка для добавляемых результатов</param>
        /// <returns>Сформированный запрос</returns>
        public static SqlNode MakeQuery(Relation head, SqlNode goal, ParseNode parent, MakeMethod mth, int level)
        {
            // resNode is the query that receives this relation's conditions and its children. It
            // starts as goal but is replaced by a new subquery for odd or aggregate relations, and
            // the children then recurse into that subquery.
            SqlNode resNode = goal;
            OperatorNode op = null;
            OperatorNode op1 = null;

            // Only the top-level call projects the head entity's primary key; recursive calls run
            // with level above zero.
            if (level == 0 && head.Entity.PrimaryKey != null)
            {
                resNode.ProjList.AddChild(new ProjNode(new OperandNode(OperandType.Column, String.Format("{0}.{1}", head.Alias, head.Entity.PrimaryKey.Name))));
            }

            // Формируем связи на род. таблицами
            if (!head.IsRoot())
            {
                // An odd relation cannot be joined inside the current query, so its table goes
                // into a new subquery whose From becomes the parent for the copy made below.
                if (head.IsOdd())
                {
                    // Формируем новый запрос, т.к. не удалось вставить условия в прежний запрос
                    resNode = new SqlNode();
                    parent = resNode.From;
                    switch (mth)
                    {
                        case MakeMethod.In:
                            // IN form, "parent.column in (select child.column ...)"; JoinRevert
                            // becomes the Negative flag, so it can render as "not in".
                            op = new OperatorNode(OperatorType.InSubQuery, head.JoinRevert);
                            op.AddChild(new OperandNode(OperandType.Column, String.Format("{0}.{1}", (head.Parent as Relation).Alias, head.ParentColumn.Name)));
                            op.AddChild(resNode);
                            resNode.ProjList.AddChild(new ProjNode(new OperandNode(OperandType.Column, String.Format("{0}.{1}", head.Alias, head.ChildColumn.Name))));
                            break;
                        case MakeMethod.Exists:
                            // EXISTS form, "exists(select 1 ... where child.column =
                            // parent.column)"; the correlation lives in the subquery's Where, and
                            // JoinRevert can turn it into "not exists".
                            op = new OperatorNode(OperatorType.Exists, head.JoinRevert);
                            op.AddChild(resNode);
                            resNode.ProjList.AddChild(new ProjNode(new OperandNode(OperandType.Value, 1)));
                            resNode.Where = new OperatorNode(OperatorType.Equal, false);
                            resNode.Where.AddChild(new OperandNode(OperandType.Column, String.Format("{0}.{1}", head.Alias, head.ChildColumn.Name)));
                            resNode.Where.AddChild(new OperandNode(OperandType.Column, String.Format("{0}.{1}", (head.Parent as Relation).Alias, head.ParentColumn.Name)));
                            break;
                    }
                }
                else
                {
                    switch (head.AggregateType)
                    {
                        case FunctionType.None:
                            // An ordinary relation joins into the same query with "parent.column =
                            // child.column".
                            op = new OperatorNode(OperatorType.Equal, false);
                            op.AddChild(new OperandNode(OperandType.Column, String.Format("{0}.{1}", (head.Parent as Relation).Alias, head.ParentColumn.Name)));
                            op.AddChild(new OperandNode(OperandType.Column, String.Format("{0}.{1}", head.Alias, head.ChildColumn.Name)));
                            break;
                        default:
                            {
                                // An aggregate relation becomes a grouped derived table: one row
                                // per child key, holding the aggregate of the item's first column.
                                CriteryItem ci = head.AggregateItem;

                                resNode = new SqlNode();
                                parent = resNode.From;

                                FunctionNode func = new FunctionNode(head.AggregateType);
                                // The function's argument is a copy of the item's first column
                                // node, re-tagged under the new function node.
                                func.AddChild((ci.Columns[0] as ParseNode).Copy(ci.Tag, func, false));
                                ProjNode proj = new ProjNode(func);
                                // The alias is the function prefix followed by the projection Id
                                // in hex; for example, Sum with Id 26 gives "sum1A".
                                proj.Alias = String.Format("{0}{1:X}", GetFuncColumnAlias(head.AggregateType), proj.Id);

                                // Projecting and grouping by the child column yields one aggregate
                                // value per parent key, and that value can then be joined back.
                                resNode.ProjList.AddChild(new OperandNode(OperandType.Column, String.Format("{0}.{1}", head.Alias, head.ChildColumn.Name)));
                                resNode.ProjList.AddChild(proj);
                                resNode.GroupBy.AddChild(new OperandNode(OperandType.Column, String.Format("{0}.{1}", head.Alias, head.ChildColumn.Name)));

                                op = new OperatorNode(OperatorType.Equal, false);
                                // The join compares the derived table's child column, qualified by
                                // the subquery alias, with the parent's column.
                                op.AddChild(new OperandNode(OperandType.Column, String.Format("{0}.{1}", resNode.Alias, head.ChildColumn.Name)));
                                op.AddChild(new OperandNode(OperandType.Column, String.Format("{0}.{1}", (head.Parent as Relation).Alias, head.ParentColumn.Name)));
                                // The subquery goes into the outer From, where FromNode renders it
                                // as "(subquery) alias".
                                goal.From.AddChild(resNode);

                                foreach (OperandNode on in ci.Columns)
                                {
                                    // Each operand in the item's column list is repointed at the
                                    // aggregate column of the derived table, so conditions built
                                    // on those operands test the aggregated value.
                                    on.Value = String.Format("{0}.{1}", resNode.Alias, proj.Alias);
                                }
                                // The join and the item's own parsed condition are ANDed, so the
                                // outer query both links the derived table and filters on the
                                // aggregate.
                                OperatorNode andNode = new OperatorNode(OperatorType.And, false);
                                andNode.AddChild(op);
                                andNode.AddChild(ci.ParsedNode);
                                op = andNode;
                            }
                            break;
                    }
                }
            }

            // The linking condition goes into goal, the query that contains the parent relation,
            // and not into a new subquery.
            if (op != null)
            {
                if (goal.Where != null)
                {
                    // An existing AND is extended in place; any other Where is wrapped in a new
                    // AND so earlier conditions are kept.
                    if (goal.Where.OPCode == OperatorType.And)
                    {
                        op1 = goal.Where;
                    }
                    else
                    {
                        op1 = new OperatorNode(OperatorType.And, false);
                        op1.AddChild(goal.Where);
                    }
                    op1.AddChild(op);
                    op = op1;
                }

                goal.Where = op;
            }

            // This relation's own criterion items go into resNode, which is the new subquery when
            // one was created. In the EXISTS case its Where is the correlation equality, so that
            // equality gets wrapped in an AND together with the items.
            if (head.CItems.Count != 0)
            {
                if (resNode.Where == null)
                {
                    op = new OperatorNode(OperatorType.And, false);
                }
                else if (resNode.Where.OPCode == OperatorType.And)
                {
                    op = resNode.Where;
                }
                else
                {
                    op = new OperatorNode(OperatorType.And, false);
                    op.AddChild(resNode.Where);
                }

                foreach (CriteryItem item in head.CItems)
                {
                    op.AddChild(item.ParsedNode);
                }
                resNode.Where = op;
            }


            // Формируем результат
            ParseNode res = head.Copy(parent.Tag, null, false);
            // The copy keeps the source relation's Id.
            res.Id = head.Id;
            parent.AddChild(res);

            foreach (Object child in head.Children)
            {
                // Children are added to resNode, with this relation's copy as their parent, one
                // level deeper; so only the top call projects the primary key.
                MakeQuery(child as Relation, resNode, res, mth, level + 1);
            }

            // Returns the same goal object that was passed in; any subqueries are reached through
            // its Where and From.
            return goal;
        }

        internal static string GetFuncColumnAlias(FunctionType ft)
        {
            // Looks up the alias prefix for an aggregate type in Aliases.
            return (string)Aliases[ft];
        }
    }
    #endregion Maker class

    #region OraDecorator class
    /// <summary>
    /// Класс для формирования подготовки запроса у Oracle формата
    /// </summary>
    [ComVisible(false)]
    public class OraDecorator : IDecorator
    {
        /// <summary>
        /// Maps each operator to its Oracle text, which OperatorNode places between or around its
        /// children; Range maps to "and", so it renders as "left and right".
        /// </summary>
        internal static SortedListImp Keywords = null;

        internal OraDecorator()
        {
        }

        static OraDecorator()
        {
            Keywords = SortedListImp.CreateInstance(true);
            Keywords.Add(OperatorType.Undefine, "");
            Keywords.Add(OperatorType.And, "and");
            Keywords.Add(OperatorType.Range, "and");
            Keywords.Add(OperatorType.Or, "or");
            Keywords.Add(OperatorType.Equal, "=");
            Keywords.Add(OperatorType.NoEqual, "<>");
            Keywords.Add(OperatorType.Like, "like");
            Keywords.Add(OperatorType.NotLike, "not like");
            Keywords.Add(OperatorType.Less, "<");
            Keywords.Add(OperatorType.LessEqual, "<=");
            Keywords.Add(OperatorType.Great, ">");
            Keywords.Add(OperatorType.GreatEqual, ">=");
            Keywords.Add(OperatorType.Between, "between");
            Keywords.Add(OperatorType.NotBetween, "not between");
            Keywords.Add(OperatorType.List, "in");
            Keywords.Add(OperatorType.NotList, "not in");
            Keywords.Add(OperatorType.InSubQuery, "in");
            Keywords.Add(OperatorType.NotInSubQuery, "not in");
            Keywords.Add(OperatorType.Exists, "exists");
            Keywords.Add(OperatorType.NotExists, "not exists");
            Keywords.Add(OperatorType.IsNull, "is null");
            Keywords.Add(OperatorType.IsNotNull, "is not null");
        }

        /// <summary>
        /// Оформление значения
        /// </summary>
        /// <param name="value">Значение</param>
        /// <returns>Строковое представление</returns>
        public String DecoreValue(object value)
        {
            // Single quotes inside strings are doubled, so O'Neil becomes 'O''Neil'. A null value
            // throws here, at the first GetType call.
            if (value.GetType() == typeof(String))
                return String.Format("'{0}'", ((String)value).Replace("'", "''"));
            else if (value.GetType() == typeof(DateTime))
                return String.Format("to_date('{0}','dd/mm/yyyy hh24 mi')", ((DateTime)value).ToString("dd/MM/yyyy HH mm", new CultureInfo("en-GB", false)));
            else if (value.GetType() == typeof(float) || value.GetType() == typeof(double))
                return Convert.ToDouble(value).ToString("R", new CultureInfo("en-GB", false));
            else if (value.GetType() == typeof(Guid))
            {
                // A Guid is written as a RAW literal of 32 hex digits.
                StringBuilder res = new StringBuilder("HEXTORAW('");
                Guid uid = (Guid)value;

                // Bytes follow ToByteArray order, which for the first three groups of a Guid
                // differs from the order in its usual string form.
                foreach (Byte b in uid.ToByteArray())
                {
                    // Each byte gives two digits, high nibble then low, so 0x0A is written as "0A"
                    // with its leading zero kept.
                    res.AppendFormat("{0:X}{1:X}", (b >> 4) & 0xF, (b >> 0) & 0xF);
                }
                res.Append("')");
                return res.ToString();
            }
            else
                return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Оформление колонки
        /// </summary>
        /// <param name="value">Колонка</param>
        /// <returns>Строковое представление</returns>
        public String DecoreColumn(object column)
        {
            // Column text is used as given; in Maker the column values are already "alias.column"
            // strings.
            return column.ToString();
        }

        /// <summary>
        /// Декорирование функционального узла
        /// </summary>
        /// <param name="func">Функциональный узел</param>
        /// <returns>Строковое представление</returns>
        public String DecoreFunction(FunctionNode func)
        {
            StringBuilder res = new StringBuilder();
            // Only the first child is rendered as the argument; for example, Day over d.DT gives
            // "to_number(to_char(d.DT,'DD'))".
            switch (func.FuncType)
            {
                case FunctionType.Upper: res.AppendFormat("UPPER({0})", func[0].Decorate(this)); break;
                case FunctionType.Lower: res.AppendFormat("LOWER({0})", func[0].Decorate(this)); break;
                case FunctionType.Day: res.AppendFormat("to_number(to_char({0},'DD'))", func[0].Decorate(this)); break;
                case FunctionType.Month: res.AppendFormat("to_number(to_char({0},'MM'))", func[0].Decorate(this)); break;
                case FunctionType.Year: res.AppendFormat("to_number(to_char({0},'YYYY'))", func[0].Decorate(this)); break;
                case FunctionType.Count: res.AppendFormat("count({0})", func[0].Decorate(this)); break;
                case FunctionType.Sum: res.AppendFormat("sum({0})", func[0].Decorate(this)); break;
                case FunctionType.Avg: res.AppendFormat("avg({0})", func[0].Decorate(this)); break;
                case FunctionType.Min: res.AppendFormat("min({0})", func[0].Decorate(this)); break;
                case FunctionType.Max: res.AppendFormat("max({0})", func[0].Decorate(this)); break;
                case FunctionType.Convert:
                case FunctionType.Decode:
                    // Convert and Decode have no Oracle form here and throw
                    // NotImplementedException.
                    throw new NotImplementedException();
                case FunctionType.None:
                default:
                    // None and any other function type produce an empty string.
                    break;
            }
            return res.ToString();
        }

        /// <summary>
        /// Возвращает строковое обозначение оператора
        /// </summary>
        /// <param name="op">Оператор</param>
        /// <returns>Текстовое представление</returns>
        public String GetKeyword(OperatorType op)
        {
            // Returns the text for an operator from Keywords.
            return (String)Keywords[op];
        }

        /// <summary> 
        /// Доп.функция для формирования строки 16-ного числа ( для GUID )
        /// </summary> 
        private char HexToChar(int a)
        {
            // Maps 0–9 to '0'–'9' and 10–15 to 'A'–'F'; for example, 11 gives 'B'.
            if (a <= 9)
                return (char)((int)'0' + a);
            else
                return (char)((int)'A' + a - 0xA);
        }
    }
    #endregion OraDecorator class

    #region Utils class
    /// <summary>
    /// Класс утилит
    /// </summary>
    [ComVisible(false)]
    public class Utils
    {
        /// <summary>
        /// Maps each operator to its logical opposite. Undefine, And, Or and Range map to
        /// themselves, and each ordering operator maps to its complement, for example Less to
        /// GreatEqual.
        /// </summary>
        static ListDictionary _codes;
        static Utils()
        {
            _codes = new ListDictionary();
            _codes.Add(OperatorType.Undefine, OperatorType.Undefine);
            _codes.Add(OperatorType.And, OperatorType.And);
            _codes.Add(OperatorType.Or, OperatorType.Or);
            _codes.Add(OperatorType.Equal, OperatorType.NoEqual);
            _codes.Add(OperatorType.NoEqual, OperatorType.Equal);
            _codes.Add(OperatorType.Like, OperatorType.NotLike);
            _codes.Add(OperatorType.NotLike, OperatorType.Like);
            _codes.Add(OperatorType.Less, OperatorType.GreatEqual);
            _codes.Add(OperatorType.LessEqual, OperatorType.Great);
            _codes.Add(OperatorType.Great, OperatorType.LessEqual);
            _codes.Add(OperatorType.GreatEqual, OperatorType.Less);
            _codes.Add(OperatorType.Between, OperatorType.NotBetween);
            _codes.Add(OperatorType.NotBetween, OperatorType.Between);
            _codes.Add(OperatorType.Range, OperatorType.Range);
            _codes.Add(OperatorType.List, OperatorType.NotList);
            _codes.Add(OperatorType.NotList, OperatorType.List);
            _codes.Add(OperatorType.InSubQuery, OperatorType.NotInSubQuery);
            _codes.Add(OperatorType.NotInSubQuery, OperatorType.InSubQuery);
            _codes.Add(OperatorType.Exists, OperatorType.NotExists);
            _codes.Add(OperatorType.NotExists, OperatorType.Exists);
            _codes.Add(OperatorType.IsNull, OperatorType.IsNotNull);
            _codes.Add(OperatorType.IsNotNull, OperatorType.IsNull);
        }

        /// <summary>
        /// Возвращает противоположный смысл для оператора
        /// </summary>
        /// <param name="op">Код конструкции</param>
        /// <returns>Код конструкции, противоположный смысл</returns>
        public static OperatorType RevertCode(OperatorType op)
        {
            // An operator that is not in the table gives Undefine, which OperatorNode.Decorate
            // renders as an empty string.
            if (_codes.Contains(op))
                return (OperatorType)_codes[op];
            else
                return OperatorType.Undefine;
        }
    }
    #endregion Utils class

    #region CopyAttribute class
    /// <summary>
    /// Описание атрибута: определяет необходимость копирвоания для свойства
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field), ComVisible(false)]
    public sealed class CopyAttribute : Attribute
    {
        /// <summary>
        /// Способ копирования, при <code>true</code> - копирует 
        /// только при <code>false</code> - не копирует
        /// </summary>
        public readonly bool Copy;

        /// <summary>
        /// Конструктор по умолчанию в который надо будет передать true или false
        /// </summary>
        /// <param name="copy"><see cref="Copy"/></param>
        public CopyAttribute(bool copy)
        {
            // Stores the flag that says whether the marked property or field takes part in
            // copying.
            Copy = copy;
        }
    }
    #endregion CopyAttribute class

    #region FunctionNode class
    /// <summary>
    /// Класс - функиональный узел дерева разбора
    /// </summary>
    [ComVisible(false)]
    public class FunctionNode : ParseNode
    {
        /// <summary>
        /// The kind of function this node renders; its single argument is child 0.
        /// </summary>
        FunctionType _ft = FunctionType.None;
        internal FunctionNode() : base(NodeType.Operator) { }
        internal FunctionNode(FunctionType ftt)
            : base(NodeType.Operator)
        {
            _ft = ftt;
        }

        /// <summary>
        /// Тип функции (не определен)
        /// </summary>
        public FunctionType FuncType
        {
            [DebuggerStepThrough]
            get
            {
                return _ft;
            }
            [DebuggerStepThrough]
            set
            {
                _ft = value;
            }
        }
        /// <summary>
        /// Текстовое описание метода
        /// </summary>
        public override string ToString()
        {
            return String.Format("Function: {0}", _ft);
        }

        /// <summary>
        /// Double dispatch: the decorator decides the function syntax and calls back to render the
        /// argument.
        /// </summary>
        public override string Decorate(IDecorator decorator)
        {
            return decorator.DecoreFunction(this);
        }
    }
    #endregion FunctionNode class

    #region OperatorNode class
    /// <summary>
    /// Класс - узел типа оператор
    /// </summary>
    [ComVisible(false)]
    public class OperatorNode : ParseNode
    {
        OperatorType _opType = OperatorType.Undefine;
        /// <summary>
        /// When true, the operator is swapped for its opposite at render time instead of adding a
        /// separate NOT.
        /// </summary>
        bool _isNeg = false;

        internal OperatorNode() : base(NodeType.Operator) { }
        internal OperatorNode(OperatorType opt, bool negative)
            : base(NodeType.Operator)
        {
            _opType = opt;
            _isNeg = negative;
        }

        /// <summary>
        /// Тип операции (не определен)
        /// </summary>
        public OperatorType OPCode
        {
            [DebuggerStepThrough]
            get
            {
                return _opType;
            }
            [DebuggerStepThrough]
            set
            {
                _opType = value;
            }
        }

        /// <summary>
        /// Способ оформления (инвертируется, если <see cref="System.Boolean">true</see> )
        /// </summary>
        public Boolean Negative
        {
            [DebuggerStepThrough]
            get
            {
                return _isNeg;
            }
            [DebuggerStepThrough]
            set
            {
                _isNeg = value;
            }
        }

        /// <summary>
        /// Текстовое описание для объекта
        /// </summary>
        public override string ToString()
        {
            return String.Format("Operator: {0}", _opType);
        }

        /// <summary>
        /// Оформление условия
        /// </summary>
        /// <param name="decorator">Декоратор, определяющий стиль оформления</param>
        /// <returns>Текстовое представление</returns>
        public override string Decorate(IDecorator decorator)
        {
            StringBuilder res = new StringBuilder();
            // A negated node renders with the opposite operator from Utils; for example, Equal
            // with Negative set gives "<>", and Exists with JoinRevert set gives "not exists".
            OperatorType opType = (_isNeg) ? Utils.RevertCode(_opType) : _opType;

            // Operators not listed here, such as Undefine, render as an empty string.
            switch (opType)
            {
                case OperatorType.And:
                case OperatorType.Or:
                    {
                        int i = 0;
                        // Parentheses are added only for two or more children; a single child
                        // renders bare, and no children give an empty string. For example, And
                        // over "a = 1" and "b = 2" gives "(a = 1 and b = 2)".
                        if (Children.Count > 1) res.Append("(");
                        foreach (ParseNode child in Children)
                        {
                            if (i++ != 0) res.AppendFormat(" {0} ", decorator.GetKeyword(opType));
                            res.AppendFormat("{0}", child.Decorate(decorator));
                        }
                        if (Children.Count > 1) res.Append(")");
                    }
                    break;

                case OperatorType.Equal:
                case OperatorType.NoEqual:
                case OperatorType.Like:
                case OperatorType.NotLike:
                case OperatorType.Less:
                case OperatorType.LessEqual:
                case OperatorType.Great:
                case OperatorType.GreatEqual:
                case OperatorType.Between:
                case OperatorType.NotBetween:
                case OperatorType.Range:
                    // Binary form that uses children 0 and 1 only; Range gives "x and y", and
                    // Between gives "x between" followed by its second child.
                    res.AppendFormat("{0} {1} {2}", this[0].Decorate(decorator), decorator.GetKeyword(opType), this[1].Decorate(decorator));
                    break;

                case OperatorType.List:
                case OperatorType.NotList:
                    // Child 0 is the tested expression and the rest are the list, for example "x
                    // in (1,2,3)"; with only one child the list renders as "()".
                    res.AppendFormat("{0} {1} (", this[0].Decorate(decorator), decorator.GetKeyword(opType));
                    for (int i = 1; i < Children.Count; i++)
                    {
                        if (i != 1) res.Append(",");
                        res.Append(this[i].Decorate(decorator));
                    }
                    res.Append(")");
                    break;

                case OperatorType.InSubQuery:
                case OperatorType.NotInSubQuery:
                    // Child 1 is normally a SqlNode, rendered inside parentheses after the
                    // keyword.
                    res.AppendFormat("{0} {1} ({2})", this[0].Decorate(decorator), decorator.GetKeyword(opType), this[1].Decorate(decorator));
                    break;

                case OperatorType.Exists:
                case OperatorType.NotExists:
                    // Renders with no space, such as "exists(select 1 ...)"; only child 0 is used.
                    res.AppendFormat("{0}({1})", decorator.GetKeyword(opType), this[0].Decorate(decorator));
                    break;

                case OperatorType.IsNull:
                case OperatorType.IsNotNull:
                    // Postfix form, such as "x is null".
                    res.AppendFormat("{0} {1}", this[0].Decorate(decorator), decorator.GetKeyword(opType));
                    break;
            }
            return res.ToString();
        }
    }
    #endregion OperatorNode class

    #region OperandNode class
    /// <summary>
    /// Класс - узел типа операнд
    /// </summary>
    [ComVisible(false)]
    public class OperandNode : ParseNode
    {
        /// <summary>
        /// Decides how _value is rendered: as a literal, as a column reference, or as a subquery.
        /// </summary>
        OperandType _opndType = OperandType.Value;
        object _value = null;

        internal OperandNode() : base(NodeType.Operand) { }
        internal OperandNode(OperandType odt) : base(NodeType.Operand) 
        {
            _opndType = odt;
        }
        internal OperandNode(OperandType odt, object value) : this(odt) 
        {
            _value = value;
        }

        /// <summary>
        /// Тип операнда (не определен)
        /// </summary>
        public OperandType ODType
        {
            [DebuggerStepThrough]
            get
            {
                return _opndType;
            }
            [DebuggerStepThrough]
            set
            {
                _opndType = value;
            }
        }

        /// <summary>
        /// Значение операнда
        /// </summary>
        public object Value
        {
            [DebuggerStepThrough]
            get
            {
                return _value;
            }
            [DebuggerStepThrough]
            set
            {
                _value = value;
            }
        }

        /// <summary>
        /// Текстовое описание для объекта
        /// </summary>
        public override string ToString()
        {
            return String.Format("Operand: {0} Value: {1}", _opndType, (_value != null) ? _value : "null");
        }

        /// <summary>
        /// Оформление условия
        /// </summary>
        /// <param name="decorator">Декоратор, определяющий стиль оформления</param>
        /// <returns>Текстовое представление</returns>
        public override string Decorate(IDecorator decorator)
        {
            StringBuilder res = new StringBuilder();
            switch (_opndType)
            {
                // Value operands go through DecoreValue, so strings are quoted and dates are
                // converted; a null value is not accepted there.
                case OperandType.Value: res.Append(decorator.DecoreValue(_value)); break;
                // Column operands are written as given, without quoting.
                case OperandType.Column: res.Append(decorator.DecoreColumn(_value)); break;
                // For SubQuery, _value must be a ParseNode; it is rendered inside parentheses.
                case OperandType.SubQuery: res.AppendFormat("({0})", (_value as ParseNode).Decorate(decorator)); break;
            }
            return res.ToString();
        }
    }
    #endregion OperandNode class

    #region ProjNode class
    /// <summary>
    /// Класс - узел типа значение выражения
    /// </summary>
    [ComVisible(false)]
    public class ProjNode : ParseNode
    {
        /// <summary>
        /// The expression being projected; it is rendered through its own Decorate.
        /// </summary>
        ParseNode _value;
        /// <summary>
        /// Output alias; empty means no alias is written.
        /// </summary>
        string _alias;

        internal ProjNode() : base(NodeType.Select) { }
        internal ProjNode(ParseNode pn, String alias) : base(NodeType.Select)
        {
            _value = pn;
            _alias = alias;
        }
        /// <summary>
        /// The public constructor starts with an empty alias, so the projection renders without
        /// one.
        /// </summary>
        public ProjNode(ParseNode pn) : this(pn, String.Empty) { }

        /// <summary>
        /// Значение колонки в проекции
        /// </summary>
        public ParseNode Value
        {
            [DebuggerStepThrough]
            get
            {
                return _value;
            }
            [DebuggerStepThrough]
            set
            {
                _value = value;
            }
        }

        /// <summary>
        /// Псевдоним при проекции колонки
        /// </summary>
        public String Alias
        {
            [DebuggerStepThrough]
            get
            {
                return _alias;
            }
            [DebuggerStepThrough]
            set
            {
                _alias = value;
            }
        }

        /// <summary>
        /// Декорирование колонки
        /// </summary>
        public override string Decorate(IDecorator decorator)
        {
            StringBuilder res = new StringBuilder();
            res.Append(Value.Decorate(decorator));
            // The alias follows after a space, such as "sum(x) sum1A". _alias must be non-null
            // here; the parameterless constructor leaves it null, so Alias has to be set before
            // rendering.
            if (_alias.Length != 0) res.AppendFormat(" {0}", _alias);
            return res.ToString();
        }
    }
    #endregion ProjNode class

    #region ProjListNode class
    /// <summary>
    /// Класс - узел типа список проекции
    /// </summary>
    [ComVisible(false)]
    public class ProjListNode : ParseNode
    {
        internal ProjListNode() : base(NodeType.Select) { }

        /// <summary>
        /// Декорирование колонок
        /// </summary>
        /// <param name="decorator">Декоратор, определяющий стиль оформления</param>
        /// <returns>Текстовое представление</returns>
        public override string Decorate(IDecorator decorator)
        {
            StringBuilder res = new StringBuilder();
            int i = 0;
            // Children are joined with ", ", which gives the select list; an empty list renders as
            // an empty string.
            foreach (ParseNode child in Children)
            {
                if (i++ != 0) res.Append(", ");
                res.AppendFormat("{0}", child.Decorate(decorator));
            }
            return res.ToString();
        }
    }
    #endregion ProjListNode class

    #region FromNode class
    /// <summary>
    /// Класс - узел типа FromNode
    /// </summary>
    [ComVisible(false)]
    public class FromNode : ParseNode
    {
        internal FromNode() : base(NodeType.From) { }

        /// <summary>
        /// Декорирование узлов From
        /// </summary>
        /// <param name="decorator">Декоратор, определяющий стиль декорирования</param>
        /// <returns>Текстовое описание</returns>
        public override string Decorate(IDecorator decorator)
        {
            // Walks the From subtree breadth-first and lists every table flat, so relation copies
            // nested by Maker become "A a, B b", and joins between them are left to the Where
            // conditions.
            int i = 0;
            StringBuilder res = new StringBuilder();
            // 1000 is only the starting capacity; the queue grows as needed.
            Queue nodesQueue = new Queue(1000);
            foreach (Object child in Children) nodesQueue.Enqueue(child);
            // The do-while loop assumes at least one child; with none, Dequeue throws
            // InvalidOperationException.
            do
            {
                // Separators are counted per dequeued node, so a node that is neither Relation nor
                // SqlNode still adds a ", " but no text.
                if (i++ != 0) res.Append(", ");
                ParseNode pn = nodesQueue.Dequeue() as ParseNode;
                if (pn is Relation)
                {
                    Relation r = pn as Relation;
                    // A relation renders as its entity name followed by its alias.
                    res.AppendFormat("{0} {1}", r.Entity.Name, r.Alias);
                }
                else if (pn is SqlNode)
                {
                    SqlNode sn = pn as SqlNode;
                    // A derived table renders as its full query in parentheses followed by its
                    // alias, and it is referenced by that alias.
                    res.AppendFormat("({0}) {1}", sn.Decorate(decorator), sn.Alias);
                }
                // Children of each node are queued after their siblings, so tables appear level by
                // level.
                foreach (Object child in pn.Children) nodesQueue.Enqueue(child);
            }
            while (nodesQueue.Count != 0);
            return res.ToString();
        }
    }
    #endregion FromNode class
}
