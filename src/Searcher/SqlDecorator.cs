/*
 * Renders parse-tree pieces as SQL text. A static table maps each OperatorType to its keyword. The
 * instance methods turn values into literals and functions into calls, recursing into function
 * arguments with the same decorator.
 */
using System.Text;
using System.Globalization;

namespace Searcher
{
	[System.Runtime.InteropServices.ComVisible(false)]
	public class SqlDecorator : IDecorator
	{
		internal SqlDecorator()
		{
		}

		// Main decorator
		internal static SortedListImp Keywords;

		/// <summary>
		/// Every OperatorType member gets exactly one entry, so GetKeyword finds a keyword for
		/// each. And and Range share "and", and List and InSubQuery share "in".
		/// </summary>
		static SqlDecorator()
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

		#region IDecorator Members

		/// <summary>
		/// Expects a non-null value, since it starts by calling GetType.
		/// </summary>
		public string DecoreValue(object value)
		{
			if (value.GetType() == typeof(string))
			{
				// Embedded quotes are doubled, so O'Neil becomes 'O''Neil'.
				return string.Format("'{0}'", value.ToString().Replace("'", "''"));
			}

			if (value.GetType() == typeof(System.DateTime))
			{
				// SQL Server style 101 reads mm/dd/yyyy. The en-US culture keeps '/' as the
				// separator, and seconds are not written.
				return string.Format("convert(datetime,'{0}',101)",
					((System.DateTime) value).ToString( "MM/dd/yyyy HH:mm", 
					new CultureInfo("en-US",false)));
			}

			if ( value.GetType() == typeof (System.Single) ||
				value.GetType() == typeof (System.Double))
			{
				// The round-trip "R" format with en-US keeps full precision and a '.' decimal
				// point in any locale.
				return System.Convert.ToDouble(value).ToString("R",
					new CultureInfo("en-US",false) );
			}

			if (value.GetType() == typeof(System.Guid))
			{
				return string.Format("'{0}'", value.ToString().ToUpper());
			}
			// Integers, decimals and other types use the invariant culture, so a decimal 1.5 is
			// written 1.5 in any locale.
			return System.Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		public string DecoreColumn(object column)
		{
			return column.ToString();
		}

		public string DecoreFunction(FunctionNode func)
		{
			StringBuilder sb = new StringBuilder();
			switch (func.FuncType)
			{
				case FunctionType.Upper:
					sb.AppendFormat("UPPER({0})", func[0].Decorate(this));
					break;
				case FunctionType.Lower:
					sb.AppendFormat("LOWER({0})", func[0].Decorate(this));
					break;
				case FunctionType.Day:
					sb.AppendFormat("DAY({0})", func[0].Decorate(this));
					break;
				case FunctionType.Month:
					sb.AppendFormat("MONTH({0})", func[0].Decorate(this));
					break;
				case FunctionType.Year:
					sb.AppendFormat("YEAR({0})", func[0].Decorate(this));
					break;
				case FunctionType.Count:
					sb.AppendFormat("count({0})", func[0].Decorate(this));
					break;
				case FunctionType.Sum:
					sb.AppendFormat("sum({0})", func[0].Decorate(this));
					break;
				case FunctionType.Avg:
					sb.AppendFormat("avg({0})", func[0].Decorate(this));
					break;
				case FunctionType.Min:
					sb.AppendFormat("min({0})", func[0].Decorate(this));
					break;
				case FunctionType.Max:
					sb.AppendFormat("max({0})", func[0].Decorate(this));
					break;
				// Convert, Decode, Now and None fall here and yield an empty string.
				case FunctionType.None:
				default:
					break;
			}
			return sb.ToString();
		}

		public string GetKeyword(OperatorType op)
		{
			// SortedList returns null for a missing key, and the cast passes that null through.
			return (string) Keywords[ op ];
		}

		#endregion
	}
}
