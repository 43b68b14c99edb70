/*
 * Assembles one SELECT statement from child nodes: the projection list, the FROM node, an optional
 * WHERE operator tree and a GROUP BY list. Each part is rendered by the same decorator, and the
 * parts are joined in that fixed order.
 */
using System.Text;

namespace Searcher
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class SqlNode : ParseNode
	{
		private OperatorNode _where;
		private ParseNode _from = new FromNode();
		private ParseNode _projList = new ProjListNode();
		private ParseNode _group = new ProjListNode();

        #region CTOR	
        public SqlNode() : base(NodeType.Query) {}
        #endregion

        #region Public Property
        public ParseNode From 
        {
            get { return _from; }
        }

        public ParseNode ProjList 
        {
            get { return _projList; }
        }

        public OperatorNode Where 
        {
            get { return _where; }
			set { _where = value; }
		}

        public ParseNode GroupBy 
        {
            get { return _group; }
        }

        public string Alias
        {
            // Writes 's' followed by the node id in lowercase hex, so id 26 gives "s1a".
            get { return string.Format("s{0:x}", _id); }
        }
        #endregion
        
        #region Decorate
        public override string Decorate(IDecorator decorator)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("select {0} from {1}",_projList.Decorate(decorator), _from.Decorate(decorator) );
			if (_where != null) sb.AppendFormat(" where {0}",_where.Decorate(decorator));
			// GROUP BY is written only when the group node does not report itself as a leaf.
			if (!_group.IsLeaf() ) sb.AppendFormat(" group by {0}",_group.Decorate(decorator));
			return sb.ToString();
		}
		#endregion
	}

}
