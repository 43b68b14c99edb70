using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Searcher
{
    [ComVisible(false)]
    public class Junction
    {
        private Relation _root = null;
        /// <summary>
        /// The list is created once and never replaced, so criteria are added to Items in place and
        /// keep the order in which they were added.
        /// </summary>
        private ArrayList _items = new ArrayList();

        /// <summary>
        /// Инициализирует новый экземпляр класса.
        /// </summary>
        internal Junction()
        {
        }

        /// <summary>
        /// Получает или задает корневой узел дерева соединений.
        /// </summary>
        public Relation Root
        {
            [DebuggerStepThrough]
            get { return _root; }
            [DebuggerStepThrough]
            set { _root = value; }
        }

        /// <summary>
        /// Получает список примкнувших критериев в порядке добавления в данное ветвление.
        /// </summary>
        public ArrayList Items
        {
            [DebuggerStepThrough]
            get { return _items; }
        }
    }
}
