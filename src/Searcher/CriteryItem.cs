using System;
using System.Collections;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace Searcher
{
    /// <summary>
    /// Представляет разобранное логическое выражение.
    /// </summary>
    [ComVisible(false)]
    public class CriteryItem
    {
        private Relation    _base   = null;     // узел соединения
        private Junction    _junc   = null;     // ветвление
        private bool        _isUnique = false;  // является ли ветвью
        private ParseNode   _parsedNode = null; // разобранное дерево
        private Critery     _critery = null;    // критерий
        private FunctionType _ft = FunctionType.None; // тип функции
        private ArrayList   _columns = new ArrayList(); // список ссылок на поля колонок
        private object      _tag = null;        // любые уровые данные
        private Type _type = typeof(string);    // тип колонки, участвующей в критерии
        private Type _useParseType = typeof(string);    // тип парсинга, участвующий в критерии

        public CriteryItem(Critery critery)
             :this(critery, null)
        {
        }

        public CriteryItem(Critery critery, object tag)
        {
            _critery = critery;
            _tag = tag;
            // The mask is applied before any value is set, so the switch and upper flags are known
            // when OriginalValue is assigned.
            SetMask(_critery.Mask);

            // Without a column, both types stay string, which keeps case arrangement on for the
            // value.
            if (this.Critery.Column != null)
            {
                _type           = this.Critery.Column.DataType;
                _useParseType   = this.Critery.Column.UseParseType;
            }
        }

        public void AddColumn(ParseNode node)
        {
            _columns.Add(node);
        }

        public string ArrangeCase(string value)
        {
            // Upper takes precedence when both flags are present; any other value passes through
            // unchanged.
            if (this["upper"])      return value.ToUpper();
            else if (this["lower"]) return value.ToLower();
            return value;
        }

        /// <summary>
        /// Определяет, является ли исходный запрос отрицательным.
        /// </summary>
        /// <returns>true, если исходный запрос является отрицательным, иначе false.</returns>
        public bool IsNegative()
        {
            // True only when there is at least one chunk and every chunk of the OR node is
            // negative, e.g. two negated chunks out of two. ParsedNode must be assigned first.
            return (_negs != 0 && _negs == _parsedNode.Children.Count);
        }

        public bool Unique
        {
            [DebuggerStepThrough]
            get { return _isUnique; }
            [DebuggerStepThrough]
            set { _isUnique = value; }
        }

        public object Tag
        {
            [DebuggerStepThrough]
            get { return _tag; }
        }

        public FunctionType FuncType
        {
            [DebuggerStepThrough]
            get { return _ft; }
            [DebuggerStepThrough]
            set { _ft = value; }
        }

        /// <summary>
        /// Flag names come from SetMask, so a flag is present only if its letter is in the mask.
        /// </summary>
        public bool this[string name]
        {
            [DebuggerStepThrough]
            get { return _allows.ContainsKey(name); }
        }

        /// <summary>
        /// Возвращает ссылку на базовый, то есть поисковый, узел дерева соединений (Tree of join).
        /// </summary>
        /// <value>Ссылка на узел дерева соединений типа Relation.</value>
        public Relation Base
        {
            [DebuggerStepThrough]
            get { return _base; }
            [DebuggerStepThrough]
            set { _base = value; }
        }

        /// <summary>
        /// Возвращает ветвление дерева соединений.
        /// </summary>
        /// <value>
        /// Ссылка на ветвление дерева соединений типа Junction.
        /// </value>
        public Junction Junction
        {
            [DebuggerStepThrough]
            get { return _junc; }
            [DebuggerStepThrough]
            set { _junc = value; }
        }

        /// <summary>
        /// Возвращает список узлов колонок, участвующих в критерии.
        /// </summary>
        /// <value>ArrayList узлов колонок.</value>
        public ArrayList Columns
        {
            [DebuggerStepThrough]
            get { return _columns; }
        }

        public ParseNode ParsedNode
        {
            [DebuggerStepThrough]
            get { return _parsedNode; }
            [DebuggerStepThrough]
            set { _parsedNode = value; }
        }

        public Critery Critery
        {
            [DebuggerStepThrough]
            get { return _critery; }
            [DebuggerStepThrough]
            set { _critery = value; }
        }

        /// <summary>
        /// Хранит значение выделенного аргумента для данного критерия.
        /// </summary>
        /// <remarks>По значению строится поиск по определенному критерию для данного набора.</remarks>
        private string _parsedValue;

        /// <summary>
        /// Возвращает разобранное значение.
        /// </summary>
        public string ParsedValue
        {
            [DebuggerStepThrough]
            get { return _parsedValue; }
        }

        public string OriginalValue
        {
            [DebuggerStepThrough]
            get
            {
                // For switches, the stored value is the mapped one, with an optional leading ^ for
                // negation. This maps it back to its key and yields an empty string when the value
                // is not among the switches.
                if (this["switch"])
                {
                    bool negative = _parsedValue.StartsWith("^");
                    string value = negative ? _parsedValue.Substring(1) : _parsedValue;
                    if (!Critery.Switches.ContainsValue(value)) return "";
                    return String.Format("{0}{1}", negative ? "^" : "", Critery.Switches.GetKey(Critery.Switches.IndexOfValue(value)));
                }
                return _parsedValue;
            }
            [DebuggerStepThrough]
            set
            {
                if (!this["switch"])
                {
                    RegexOptions opt = RegexOptions.Compiled|RegexOptions.Multiline|RegexOptions.ExplicitCapture|RegexOptions.IgnorePatternWhitespace|RegexOptions.IgnoreCase|RegexOptions.CultureInvariant;
                    // Backslash escapes of ;, \, ( and ) are removed, so a\;b is stored as a;b.
                    // Case is arranged only for string columns.
                    _parsedValue = Regex.Replace(typeof(string) == _type ? ArrangeCase(value) : value, @"\\(?<sym>[;\\\)\(])", "${sym}", opt);
                }
                else
                {
                    // The key without its ^ prefix must be a known switch; the stored value keeps
                    // the prefix in front of the mapped value.
                    bool negative = value.StartsWith("^");
                    string key = negative ? value.Substring(1) : value;
                    if (!_critery.Switches.Contains(key))
                        throw SE.CreateException("SEMissingValue", key, _critery.Value, _critery.Name);
                    _parsedValue = String.Format("{0}{1}", negative ? "^" : "", _critery.Switches[key]);
                }
            }
        }

        /// <summary>
        /// Тип колонки, участвующей в критерии.
        /// </summary>
        public Type DataType
        {
            [DebuggerStepThrough]
            get { return _type; }
            [DebuggerStepThrough]
            set { _type = value; }
        }

        /// <summary>
        /// Тип парсинга, участвующего в критерии.
        /// </summary>
        public Type UseParseDataType
        {
            [DebuggerStepThrough]
            get { return _useParseType; }
            [DebuggerStepThrough]
            set { _useParseType = value; }
        }

        private string  _mask;      // данные для валидации MRBNSU
        private SortedListImp _allows = SortedListImp.CreateInstance(true);

        /// <summary>
        /// A null or unchanged mask leaves the flags as they are. Otherwise all flags are rebuilt
        /// from the letters M, B, R, N, S and U, matched case-sensitively.
        /// </summary>
        private void SetMask(string value)
        {
            if (value != null && _mask != value)
            {
                _mask = value; _allows.Clear();
                if (_mask.IndexOf('M') != -1) _allows.Add("many", null);
                if (_mask.IndexOf('B') != -1) _allows.Add("begin", null);
                if (_mask.IndexOf('R') != -1) _allows.Add("range", null);
                if (_mask.IndexOf('N') != -1) _allows.Add("null", null);
                if (_mask.IndexOf('S') != -1) _allows.Add("switch", null);
                if (_mask.IndexOf('U') != -1) _allows.Add("upper", null);
            }
        }
        /// <summary>
        /// Получает или задает маску допустимых операций критерия.
        /// </summary>
        public string Mask
        {
            [DebuggerStepThrough]
            get { return _mask; }
            [DebuggerStepThrough]
            set { SetMask(value); }
        }

        /// <summary>
        /// Number of negative chunks, filled by CriterySet.Parse and compared with the child count
        /// in IsNegative.
        /// </summary>
        private sbyte _negs = 0;

        public sbyte NegConds
        {
            [DebuggerStepThrough]
            get { return _negs; }
            [DebuggerStepThrough]
            set { _negs = value; }
        }
    }
}
