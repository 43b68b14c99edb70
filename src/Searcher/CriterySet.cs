/*
 * Turns named argument values into a search tree and then into SQL text. SetValue splits argument
 * names and values at unescaped semicolons, resolves optional Function(column:tag) names through
 * the static FuncDesc table, and stores CriteryItem lists keyed by the argument name; GetValue
 * rebuilds the text from them. GetSql runs the steps in a fixed order: Parse scans each item into
 * an Or node of chunks and grafts its relation path onto a per-table Junction, JoinJunctions hangs
 * every junction under the one for the "result" argument, SetNegatives reverses joins for negative
 * leaves, and a DBMS-specific decorator renders the tree. Items, Juncs and Root are the state
 * these steps share, and Clear resets them.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Searcher
{
    [ComVisible(false)]
    public class FuncDesc
    {
        /// <summary>
        /// Holds the function kind, the mask that replaces the criterion's own mask, and the data
        /// type the value is parsed as; a null returnType leaves the column's own type in place.
        /// </summary>
        internal FuncDesc(FunctionType ft, string mask, Type returnType)
        {
            this.ft = ft;
            this.mask = mask;
            this.returnType = returnType;
        }
        public readonly FunctionType    ft;
        public readonly string          mask;
        public readonly Type            returnType;
    }

    /// <summary>
    /// Представляет агрегат с критерия.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class CriterySet: ICriterySet
    {
        /// <summary>
        /// Static table shared by all instances, mapping the function name written in an argument
        /// name, as in Year(column), to its description; SetValue throws SEMissingFunction for a
        /// name not listed here.
        /// </summary>
        static SortedListImp Functions = SortedListImp.CreateInstance(true);
        static CriterySet()
        {
            // Every entry uses mask "MR", which SetMask in CriteryItem turns into the "many" and
            // "range" permissions only, so a function argument loses the criterion's switch,
            // upper, null and begin permissions.
            Functions.Add("Day", new FuncDesc(FunctionType.Day, "MR", typeof(Int32)));
            Functions.Add("Month", new FuncDesc(FunctionType.Month, "MR", typeof(Int32)));
            Functions.Add("Year", new FuncDesc(FunctionType.Year, "MR", typeof(Int32)));
            Functions.Add("Now", new FuncDesc(FunctionType.Now, "MR", typeof(System.DateTime)));

            Functions.Add("Count", new FuncDesc(FunctionType.Count, "MR", typeof(Int32)));
            Functions.Add("Sum", new FuncDesc(FunctionType.Sum, "MR", typeof(Int32)));
            // Avg, Min and Max have no fixed result type, so SetValue keeps the column's DataType
            // and UseParseDataType for them.
            Functions.Add("Avg", new FuncDesc(FunctionType.Avg, "MR", null));
            Functions.Add("Min", new FuncDesc(FunctionType.Min, "MR", null));
            Functions.Add("Max", new FuncDesc(FunctionType.Max, "MR", null));
        }

        /// <summary>
        /// Keyed by the table name of the first relation in a criterion's path; each value is the
        /// Junction shared by all criteria starting at that table.
        /// </summary>
        private SortedListImp _juncs = SortedListImp.CreateInstance(true);
        /// <summary>
        /// Keyed by the argument name exactly as passed to SetValue, including any function and
        /// tag, for example "Year(Date:x)"; each value is an ArrayList of CriteryItem.
        /// </summary>
        private SortedListImp _items = SortedListImp.CreateInstance(true);

        #region [Methods]
        public CriterySet()
		{
        }

        Dictionary _dictionary = null;
        ParseNode _root = null;

        public Dictionary Dictionary
        {
            [DebuggerStepThrough]
            get { return _dictionary; }
            [DebuggerStepThrough]
            set { Clear(); _dictionary = value; }
        }

        /// <summary>
        /// Passed to Scaner.Parse for DateTime criteria: it reduces a bound to its calendar day. A
        /// lower bound becomes midnight and an upper bound becomes the last millisecond of the same
        /// day, so 10:30 gives 00:00:00.000 as a lower bound and 23:59:59.999 as an upper bound. A
        /// null bound is returned unchanged.
        /// </summary>
        private object DateTimePreParsing(ref object value, bool uprBound)
        {
            if (value != null)
            {
                DateTime dt = Convert.ToDateTime(value).Date;
                value = uprBound ? dt.AddDays(1).AddMilliseconds(-1) : dt;
            }
            return value;
        }

        /// <summary>
        /// Проводит первопроходной парсинг отдельного критерия.
        /// </summary>
        /// <param name="item">Разбираемый критерий.</param>
        /// <param name="values">Набор списков выражений.</param>
        /// <returns>Ссылка на новый узел.</returns>
        private OperatorNode ParseItem(CriteryItem item, object[] values)
        {
            // Builds one operator node for a chunk from GetNextChunk. Each column operand is also
            // registered with item.AddColumn, so that Parse can later fill in the alias-qualified
            // column name after the join gives it an alias.
            OperatorNode    node = null;
            Range           range = null;     // будет заполнено только для нехитрых случаев
            FunctionType    ft = FunctionType.None;
            if (item["upper"]) ft = FunctionType.Upper;
            if (item["lower"]) ft = FunctionType.Lower;
            // Only non-aggregate functions wrap the column here; aggregate ones are applied to the
            // base relation in JoinCritery instead.
            if (item.FuncType != FunctionType.None && 0 == (item.FuncType & FunctionType.AggrMask))
                ft = item.FuncType;

            switch (values.Length)
            {
            case 0: break;                  // ничего не делаем, чтобы не засорять строку
            case 1:                         // простейшие случаи: is null, is not null, begin with, end with, contains, =, !=
                // A single value has to be a Range; anything else throws SEWrongType.
                if (!(values[0] is Range)) throw SE.CreateException("SEWrongType", values[0]);
                range = values[0] as Range;
                node = new OperatorNode(range.Op, range.Negative);
                // Null tests compare the bare column: no function wrapper and no value operand are
                // added.
                if (range.IsNull() || range.IsNotNull())
                {
                    item.AddColumn(node.AddChild(new OperandNode(OperandType.Column)));
                }
                else if (range.IsEqualBounds())
                {
                    // The function wraps only the column side; for string criteria the value was
                    // already upper-cased by ArrangeCase when OriginalValue was set.
                    if (ft != FunctionType.None)    // !!!!!Dynamic UPPER!!!!!
                        item.AddColumn(node.AddChild(new FunctionNode(ft)).AddChild(new OperandNode(OperandType.Column)));
                    else
                        item.AddColumn(node.AddChild(new OperandNode(OperandType.Column)));
                    node.AddChild(new OperandNode(OperandType.Value, range.Left.Value));
                }
                else if (range.Left.Value == null)
                {
                    // An open left bound leaves only the right value as the operand; the
                    // comparison itself is carried by range.Op.
                    if (ft != FunctionType.None)    // !!!!!Dynamic UPPER!!!!!
                        item.AddColumn(node.AddChild(new FunctionNode(ft)).AddChild(new OperandNode(OperandType.Column)));
                    else
                        item.AddColumn(node.AddChild(new OperandNode(OperandType.Column)));
                    node.AddChild(new OperandNode(OperandType.Value, range.Right.Value));
                }
                else if (range.Right.Value == null)
                {
                    if (ft != FunctionType.None)    // !!!!!Dynamic UPPER!!!!!
                        item.AddColumn(node.AddChild(new FunctionNode(ft)).AddChild(new OperandNode(OperandType.Column)));
                    else
                        item.AddColumn(node.AddChild(new OperandNode(OperandType.Column)));
                    node.AddChild(new OperandNode(OperandType.Value, range.Left.Value));
                }
                else
                {
                    node = new OperatorNode(range.Op, range.Negative);       // исключительно чтобы Op проставить
                    if (ft != FunctionType.None)    // !!!!!Dynamic UPPER!!!!!
                        item.AddColumn(node.AddChild(new FunctionNode(ft)).AddChild(new OperandNode(OperandType.Column)));
                    else
                        item.AddColumn(node.AddChild(new OperandNode(OperandType.Column)));
                    // Both bounds go under a separate Range operator, left bound first, as the
                    // second child of the node.
                    OperatorNode range_node = new OperatorNode(OperatorType.Range, false);
                    range_node.AddChild(new OperandNode(OperandType.Value, range.Left.Value));
                    range_node.AddChild(new OperandNode(OperandType.Value, range.Right.Value));
                    node.AddChild(range_node);
                }
                break;
            default:                        // когорта может работать только в случае IN
                // GetNextChunk builds multi-value chunks only from equal-bound ranges of one sign,
                // so the first value's sign holds for all of them and each Left.Value is the value
                // itself. For example, the values =a, =b, =c give List(column, a, b, c).
                node = new OperatorNode(OperatorType.List, (values[0]as Range).Negative);
                if (ft != FunctionType.None)    // !!!!!Dynamic UPPER!!!!!
                    item.AddColumn(node.AddChild(new FunctionNode(ft)).AddChild(new OperandNode(OperandType.Column)));
                else
                    item.AddColumn(node.AddChild(new OperandNode(OperandType.Column)));
                foreach (Range rn in values)
                    node.AddChild(new OperandNode(OperandType.Value, rn.Left.Value));
                break;
            }
            return node;
        }

        /// <summary>
        /// Возвращает набор выражения, не содержащий смешенных Op.
        /// </summary>
        /// <param name="pos">Позиция с которой поиск начнется и на которой закончится.</param>
        /// <param name="values">Список выражений просканированного значения критерия.</param>
        /// <param name="ret_values">Координированные выражения.</param>
        /// <returns>true, если конец набора не достигнут, иначе false.</returns>
        /// <remarks>
        /// Подряд идущие точные значения одного знака объединяются в один набор.
        /// Диапазон всегда образует отдельный набор.
        /// </remarks>
        private bool GetNextChunk(ref int pos, object[] values, out object[] ret_values)
        {
            // Caps a chunk at 255 ranges; a longer run of equal values is split over consecutive
            // calls, since pos keeps its place.
            byte attempts = 0xff;
            ArrayList al = new ArrayList();

            // The result reflects pos on entry, so a call made at the end returns false with an
            // empty array, which stops the loop in Parse.
            bool ret = pos < values.Length;
            if (ret)
            {
                // The first range's sign decides the chunk; the first range of the opposite sign
                // ends it. Trace for =a, =b, a..c, !=d, !=e: the chunks are [a, b], then [a..c]
                // alone, then [!d, !e], and then false.
                bool negative = (values[pos] as Range).Negative;
                for (; pos<values.Length && attempts>0; attempts--)
                {
                    Range cur_critery = values[pos] as Range;

                    if (negative != cur_critery.Negative)
                        break;

                    if (cur_critery.IsEqualBounds())
                    {
                        al.Add(cur_critery); pos++;
                    }
                    else if (al.Count == 0)
                    {
                        al.Add(cur_critery); pos++;
                        break;
                    }
                    else
                        break;
                }
            }
            ret_values = new object[al.Count];
            al.CopyTo(ret_values);
            return ret;
        }

        private void JoinCritery(CriteryItem ci)
        {
            // All criteria whose path starts at the same table share one Junction, so their paths
            // merge into one tree.
            string tableName = (ci.Critery.Path[0] as Relation).Entity.Name;
            Junction jnc = null;
            int i = 0; // offset
            if (!Juncs.Contains(tableName))
            {
                jnc = new Junction();
                Juncs.Add(tableName, jnc);
            }
            else
            {
                // An existing junction already has a root for Path[0], so the walk starts at the
                // second path element, below that root.
                i = 1;
                jnc = (Junction)Juncs[tableName];
            }
            Relation root = jnc.Root;
            // существующие узлы пути переиспользуются (если критерий не помечен как Unique),
            // начиная с первого отсутствующего узла оставшаяся часть пути создается заново
            for (int e=ci.Critery.Path.Count; i<e; )
            {
                if (i == 0)
                {
                    // A new junction gets a copy of the whole path, tagged with the item's tag, to
                    // keep the dictionary's own Relation objects unchanged.
                    root = jnc.Root = (ci.Critery.Path[i] as Relation).Copy(ci.Tag, null) as Relation;
                    for (++i; i<e; i++)
                        root = root.AddChild((ci.Critery.Path[i] as Relation).Copy(ci.Tag, root)) as Relation;
                }
                else
                {
                    Relation child = null;
                    // Unique items, from a multi-series value, skip the lookup and always get a
                    // freshly copied branch below the shared root. For other items the lookup is
                    // given the item's tag together with the path node.
                    if (!ci.Unique)
                        child = root.HasChild(ci.Tag, ci.Critery.Path[i] as ParseNode) as Relation;
                    // A matching child is reused and the walk goes one level down; at the first
                    // level with no match, the remaining path is copied.
                    if (child != null) { ++i; root = child; continue; }
                    for (; i<e; i++)
                        root = root.AddChild((ci.Critery.Path[i] as Relation).Copy(ci.Tag, root)) as Relation;
                }
            }
            jnc.Items.Add(ci);
            ci.Junction = jnc;
            // The last relation of the path becomes the item's base; its Alias is what Parse uses
            // to qualify column names.
            ci.Base = root;
            root.SetSignature('W');
            // Plain criteria are attached to the base as condition items, while an aggregate turns
            // the base itself into the aggregate node holding this item.
            if (0 == (ci.FuncType & FunctionType.AggrMask))
                root.AddCItem(ci);
            else
            {
                root.AggregateType = ci.FuncType;
                root.AggregateItem = ci;
                root.Options.OwnReprs = 1;
            }
        }

        /// <summary>
        /// Парсит аргументы, добавляя к разобранным критериям их соединения.
        /// </summary>
        /// <exception cref="ApplicationException">Критерий для указанного аргумента отсутствует.</exception>
        internal void Parse()
        {
            // проходим по всем коллекциям критериев
            foreach (ArrayList al in this.Items.Values)
            {
                // обходим все выделенные критерии в блоках критериев
                foreach (CriteryItem it in al)
                {
                    if (it.Critery.Route != null)     // критерии без маршрута пропускаются
                    {
                        object[] enumer;
                        // DateTime criteria are scanned with DateTimePreParsing, so bounds cover
                        // whole days.
                        if (typeof(DateTime) == it.DataType)
                        {
                            enumer = Scaner.Parse(it, it.ParsedValue, new PreParsingObjValue(DateTimePreParsing));                      // разбираем только распознанное в предыдущем парсинге значение
                        }
                        else
                        {
                            enumer = Scaner.Parse(it, it.ParsedValue, null);
                        }
                        // A value that scans to exactly an is-null range followed by an
                        // is-not-null range admits any row, so it is left out: no node is built
                        // and no join is made.
                        if (enumer.Length != 2 || !(enumer[0] as Range).IsNull() || !(enumer[1] as Range).IsNotNull())
                        {
                            object[] ret;
                            int pos = 0;
                            // Chunks are ORed together. NegConds counts the negative chunks, and
                            // CriteryItem.IsNegative is true only when every chunk is negative;
                            // for example, "!=a, !=b" forms one negative List chunk, so 1 of 1 is
                            // negative.
                            it.ParsedNode = new OperatorNode(OperatorType.Or, false);
                            it.NegConds = 0;
                            while (GetNextChunk(ref pos, enumer, out ret))
                            {
                                OperatorNode oper_node = ParseItem(it, ret);
                                if (oper_node.Negative)
                                    ++it.NegConds;
                                it.ParsedNode.AddChild(oper_node);
                            }
                            // The join has to come first: Base, and therefore its Alias, is
                            // assigned only there.
                            JoinCritery(it);
                            string column_name = String.Format("{0}.{1}", it.Base.Alias, it.Critery.Column.Name);
                            foreach (OperandNode oper_node in it.Columns)
                                oper_node.Value = column_name;
                        }
                    }
                }
            }
        }

        internal bool HasResult()
        {
            // GetValue returns an empty string for a missing argument, so both checks make a
            // missing or blank "result" count as absent.
            string result = GetValue("result");
            return result != null && result.Length != 0;
        }

        /// <summary>
        /// Примыкает ветви в одну "большую" ветвь.
        /// </summary>
        /// <exception cref="ApplicationException">
        /// Невозможно рвзвязать выборку в структуре, отсутствуют связи для отыскания связи между первым элементом 
        /// выборки и остальными
        /// </exception>
        internal void JoinJunctions()
        {
            // The "result" value names the entity the query returns; when no criterion starts at
            // that table, an empty root relation is created for it from the dictionary.
            string result = GetValue("result");
            Junction junc = Juncs[result] as Junction;
            if (junc == null)
            {
                junc = new Junction();
                junc.Root = new Relation();
                junc.Root.Entity = _dictionary.Entities[result] as Entity;
            }
            // joined - это те корни, которые уже присоединились
            ArrayList joined = new ArrayList();
            joined.Add(junc);
            Root = junc.Root;
            // The result junction is removed from Juncs so that only the other junctions are left
            // to attach.
            Juncs.Remove(result);
            ArrayList all_juncs = new ArrayList(Juncs.Values);
            int i = 0;
            // Each pass tries to attach one pending junction to any junction already joined, so a
            // junction can connect through one attached earlier. After a success the scan restarts
            // at index 0.
            while (all_juncs.Count != 0)
            {
                Junction current_junction = all_juncs[i] as Junction;
                bool need_continue = false; // флаг для флага, который необходимо выставлять после успешного присоединения
                foreach (Junction parent_junc in joined)
                {
                    // Looks for a path from a joined junction's root entity to the pending
                    // junction's root entity.
                    ArrayList paths = parent_junc.Root.Entity.FindPaths(current_junction.Root.Entity);
                    if (paths.Count == 0)
                        continue;   // пути нет - пробуем следующий присоединенный корень

                    joined.Add(current_junction);
                    // Only the first path found is used; its first relation supplies the join
                    // columns and the occurrence limits.
                    Relation junr = ((Entity.Pair)paths[0]).First as Relation; 
                    Relation cur_root = current_junction.Root;
                    cur_root.ParentColumn = junr.ParentColumn;
                    cur_root.ChildColumn = junr.ChildColumn;
                    cur_root.Options.MinOccurs = junr.Options.MinOccurs;
                    cur_root.Options.MaxOccurs = junr.Options.MaxOccurs;

                    parent_junc.Root.AddChild(cur_root);
                    all_juncs.RemoveAt(i);
                    need_continue = true;
                    i = 0;
                    // The break must follow the Add at once: joined is being enumerated, and the
                    // next enumeration step would throw after the ArrayList changed.
                    break;
                }
                // The exception is thrown only after every pending junction has been tried since
                // the last success and none can be reached.
                if (!need_continue && (++i) == all_juncs.Count)
                    throw SE.CreateException("SECannotCreateSql");
            }
        }

        /// <summary>
        /// Устанавливает отрицательный режим для всех узлов, отмеченных соответствующим образом.
        /// Соединение таблиц в этих узлах осуществляется через not exists.
        /// </summary>
        /// <param name="root">Узел-основание поиска.</param>
        /// <remarks>
        /// Обходит листья дерева. От отрицательного листа поднимается вверх по предкам до первого нечетного узла,
        /// у которого обращается соединение, а с пройденных узлов снимается отрицание.
        /// </remarks>
        public void SetNegatives(Relation root)
        {
            if (root.IsLeaf())
            {
                // && binds tighter than ||: a leaf counts as negative either by itself or through
                // its aggregate item's IsNegative.
                if (root.IsNegative() || root.AggregateType != FunctionType.None && root.AggregateItem.IsNegative())
                {
                    Queue pendingClean = new Queue(100);
                    for (Relation parent = root; parent != null; parent = parent.Parent as Relation)
                    {
                        if (!parent.IsNegative() && !parent.CanSetNegative())   // если до какого-то элемента по возведению мы не добрались, то чиститься нечего
                            return;

                        pendingClean.Enqueue(parent);
                        // At the first odd ancestor the join is reversed, and negation is cleared
                        // from every node queued on the way up, including that ancestor. If no odd
                        // ancestor is found, nothing changes.
                        if (parent.IsOdd())
                        {
                            parent.JoinRevert = true;
                            while (pendingClean.Count != 0) (pendingClean.Dequeue() as Relation).CleanUpNegative();
                            return;
                        }
                    }
                }
                return;
            }
            foreach (Relation child in root.Children)
                SetNegatives(child);
        }

        /// <summary>
        /// Опустошает список с элементами, очищает ранее разобранные запросы.
        /// </summary>
        /// <remarks>Критерии запросов при этом сохраняются.</remarks>
        public void Clear()
        {
            // The id counter is static, so clearing any set restarts node numbering for all of
            // them.
            ParseNode._nextId = 0;
            _items.Clear();
            _juncs.Clear();
            _root = null;
        }

        /// <summary>
        /// Формирует выборку на основании имеющихся запросов и типа базы данных, для которой необходимо сформировать код.
        /// </summary>
        /// <param name="dbms">Тип базы данных, для которой следует формировать запрос.</param>
        /// <returns>Строка, содержащая SQL-запрос.</returns>
        public string GetSql(DbmsType dbms)
        {
            // Parse runs on every call, before the checks below.
            Parse();

            if (Items.Count == 0)
                return String.Empty;
            // A query needs a non-empty "result" argument.
            if (!HasResult())
                throw SE.CreateException("SECannotSetResult");
            // With "result" present, a single item can only be "result" itself, so there are no
            // criteria and the query is an empty string.
            if (Items.Count == 1)
                return "";

            JoinJunctions();

            Relation eroot = Root as Relation; // получили корень
            SetNegatives(eroot);
            SqlNode sql_node = Maker.MakeQuery(eroot, new SqlNode());
            IDecorator decorator = null;
            switch (dbms)
            {
                // Only MSSql gets SqlDecorator; every other DbmsType value falls to OraDecorator.
                case DbmsType.MSSql:
                    decorator = new SqlDecorator();
                    break;
                default:
                    decorator = new OraDecorator();
                    break;
            }
            return sql_node.Decorate(decorator);
        }

        /// <summary>
        /// Колекция, содержащая ссылки на корень ветвления.
        /// </summary>
        /// <remarks>
        /// Ключ - имя таблицы корня ветвления, значение - ветвление типа Junction.
        /// </remarks>
        public SortedList Juncs
        {
            [DebuggerStepThrough]
            get { return _juncs; }
        }

        /// <summary>
        /// Коллекция для аргументов.
        /// </summary>
        /// <remarks>
        /// Ключ - имя аргумента, значение - ArrayList разобранных критериев типа CriteryItem.
        /// </remarks>
        public SortedList Items
        {
            [DebuggerStepThrough]
            get { return _items; }
        }

        /// <summary>
        /// Возвращает корневой узел дерева ветвления выборки.
        /// </summary>
        public ParseNode Root
        {
            [DebuggerStepThrough]
            get { return _root; }
            [DebuggerStepThrough]
            set { _root = value; }
        }
        /// <summary>
        /// Задает значение, присваиваемое указанному аргументу.
        /// </summary>
        /// <param name="argName">Имя аргумента для создаваемого критерия.</param>
        /// <param name="value">Ссылка на значение создаваемого критерия.</param>
        ///<remarks>
        /// Если словарь не содержит критерия для указанного аргумента, аргумент пропускается без сообщения.
        /// </remarks>
        public void SetValue(string argName, string value)
        {
            // SetValue and GetValue take the same lock on the instance.
            lock (this)
            {
                RegexOptions optx = RegexOptions.Compiled|RegexOptions.Multiline|RegexOptions.IgnorePatternWhitespace|RegexOptions.IgnoreCase|RegexOptions.CultureInvariant;
                // IgnorePatternWhitespace makes the spaces in the pattern insignificant, so both
                // strings split at a ';' that has no preceding backslash, together with the
                // whitespace around it. For example, "a; b\;c" gives "a" and "b\;c"; the escape is
                // removed later by the OriginalValue setter for non-switch criteria.
                string[] names = Regex.Split(argName, @"\s* (?<! \\); \s*", optx);
                string[] argues = Regex.Split(value, @"\s* (?<! \\); \s*", optx);
                CriteryItem ci = null;
                for (int i=0, e=names.Length; i<e; i++)
                {
                    string name = names[i].Trim();
                    // Names and values pair up by position. A missing or empty value skips the
                    // name before the removal below, so an earlier value for that name is kept.
                    string argue = (i<argues.Length) ? argues[i].Trim() : "";
                    if (argue.Length == 0) continue;

                    // здесь перед парсингом выполняем некоторые действия
                    if (Items.Contains(name))   // если есть - удаляем ранее присвоенное значение
                        Items.Remove(name);

                    string column = "";
                    string function = "";
                    string arg;
                    object tag = null;
                    FuncDesc func = null;

                    // разбор вызова функции вида Function(argument)
                    Regex rgx = new Regex(@"(?<function>\w+) \( (?<argument>[^\)]+) \)", optx);
                    Match m = rgx.Match(name);
                    if (!m.Success)
                    {
                        arg = name;
                    }
                    else
                    {
                        function = m.Groups["function"].Value;
                        if (!CriterySet.Functions.Contains(function))
                            throw SE.CreateException("SEMissingFunction", function);
                        func = CriterySet.Functions[function] as FuncDesc;
                        arg = m.Groups["argument"].Value;
                    }

                    // Only the first ':' splits: "Name:x" gives the column "Name" with tag "x",
                    // while "Name:" gives no tag.
                    string[] names_tag = arg.Split(new char[] { ':' }, 2);
                    column = names_tag[0];
                    if (names_tag.Length == 2 && names_tag[1].Length != 0)
                        tag = names_tag[1];

                    if (Dictionary.Criteries.Contains(column))
                    {
                        ArrayList cil = new ArrayList();

                        // Each match is one parenthesised series; an escaped "\)" stays inside it.
                        // For example, "(a)(b\)c)" yields "a" and "b\)c", which becomes "b)c" once
                        // the setter unescapes it. Text outside the parentheses is ignored.
                        Regex tempRgx = new Regex(@"(?<!\\) \( (?<seria> ([^\)]|\\\))+?) (?<!\\) \)", optx);
                        MatchCollection mc = tempRgx.Matches(argue);

                        if (mc.Count == 0)
                        {
                            ci = new CriteryItem(Dictionary.Criteries[column] as Critery, tag);
                            // OriginalValue is set before the function's type and mask are
                            // applied, so case handling and switch lookup follow the criterion's
                            // own mask and column type.
                            ci.OriginalValue = argue;
                            if (func != null)
                            {
                                ci.FuncType = func.ft;
                                if (func.returnType != null)
                                    ci.DataType = ci.UseParseDataType = func.returnType;
                                if (func.mask != null)
                                    ci.Mask = func.mask;
                            }
                            cil.Add(ci);
                        }
                        else
                        {
                            foreach (Match cmp in mc)
                            {
                                ci = new CriteryItem(Dictionary.Criteries[column] as Critery, tag);
                                // More than one series makes each item Unique, which gives each
                                // one its own join branch in JoinCritery.
                                ci.Unique = 1 < mc.Count;
                                ci.OriginalValue = cmp.Groups["seria"].Value;
                                if (func != null)
                                {
                                    ci.FuncType = func.ft;
                                    if (func.returnType != null)
                                        ci.DataType = ci.UseParseDataType = func.returnType;
                                    if (func.mask != null)
                                        ci.Mask = func.mask;
                                }
                                cil.Add(ci);
                            }
                        }
                        Items.Add(name, cil);
                    }
                }
            }
        }

        /// <summary>
        /// Получает значение, присваимаемое указанному аргументу.
        /// </summary>
        /// <param name="argName">Имя аргумента.</param>
        /// <returns>Значение указанного аргумента или пустая строка, если аргумент не задан.</returns>
        public string GetValue(string argName)
        {
            lock (this)
            {
                StringBuilder sb = new StringBuilder(1000);
                if (Items.Contains(argName))
                {
                    ArrayList al = Items[argName] as ArrayList;
                    // With several items each value is wrapped in parentheses, so the result
                    // splits back into the same series when passed to SetValue.
                    string fmt = al.Count > 1 ? "({0})" : "{0}";
                    foreach (CriteryItem ci in al)
                        sb.AppendFormat(fmt, ci.OriginalValue);
                }
                return sb.ToString();
            }
        }
        #endregion
    }
}
