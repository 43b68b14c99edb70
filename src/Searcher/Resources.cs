/*
 * Gives one shared lookup for localized message text. Callers pass one of the key constants to
 * Res.Instance.GetString, which reads the string from the embedded resources for the current
 * thread culture and fills in the format arguments.
 */
using System.Reflection;
using System.Resources;
using System.Threading;


namespace Searcher
{
				public class Res
	{
		/// <summary>
		/// Each constant's value equals its name and is used as the resource key.
		/// </summary>
		public const string SEWrongType = "SEWrongType";

		public const string SENonEqualTypes = "SENonEqualTypes";

		public const string SENullArgument = "SENullArgument";

		public const string SEForbiddenMode = "SEForbiddenMode";

		public const string SEMissingValue = "SEMissingValue";

		public const string SEWrongValue = "SEWrongValue";

		public const string SEMissingPath = "SEMissingPath";

		public const string SECannotCreateSql = "SECannotCreateSql";

		public const string SEMissingCritery = "SEMissingCritery";

		public const string SEMissingFunction = "SEMissingFunction";

		public const string SEUnsoledRelation = "SEUnsoledRelation";

		public const string SEMissingAttribute = "SEMissingAttribute";

		public const string SEWrongAttributeValue = "SEWrongAttributeValue";

		public const string SEWrongColumnDefinition = "SEWrongColumnDefinition";

		public const string SEWrongColumnDefinition2 = "SEWrongColumnDefinition2";

		public const string SEBadPath = "SEBadPath";

		public const string SECannotSetResult = "SECannotSetResult";

		
		#region Private fields and methods
		private ResourceManager _rm = null;

		public Res()
			: base()
		{
			_rm = new ResourceManager("Searcher.Searcher", GetType().Module.Assembly);
		}
		#endregion

		#region Public members
		
		private static Res _instance = null;
		private static readonly object _syncRoot = new object();

		public static Res Instance
		{
			get
			{
				// The lock makes the lazy creation happen once, even when several threads ask at
				// the same time.
				lock (_syncRoot)
				{
					if (_instance == null)
					{
						_instance = new Res();
					}
					return _instance;
				}
			}
		}

		/// <summary>
		/// Example: a resource text "{0} missing" with the argument "Name" yields "Name missing".
		/// An unknown key returns null from the ResourceManager, which string.Format rejects.
		/// </summary>
		public string GetString(string name, params object[] args)
		{
			return string.Format(
				_rm.GetString(name, Thread.CurrentThread.CurrentCulture),args);
		}
		#endregion
	}

}
