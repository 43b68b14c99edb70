/*
 * Turns the text typed for one criterion into an array of Range objects. The text splits on
 * unescaped '|' into alternatives, and each alternative splits on unescaped ':' into lower and
 * upper ends. The CriteryItem flags many, range and null decide which forms are allowed, and a
 * forbidden form throws through SE.CreateException. Each piece is unescaped, macro-expanded,
 * converted to the criterion's data type and wrapped in a Range with an operator and a negation
 * flag.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

using System.Runtime.InteropServices;

namespace Searcher
{
	[System.Runtime.InteropServices.ComVisible(false)]
				class Scaner
	{
		/// <summary>
		/// For DateTime criteria, "&amp;now" in any case becomes today's date at midnight, written
		/// in the current culture's short form so the later conversion reads it back.
		/// </summary>
		private static string ExpandMacro(string macro, Type type)
		{
			if ((type == typeof(DateTime)) &&
				(string.Compare(macro, "&now", true) == 0))
				return DateTime.Today.ToString("d", CultureInfo.CurrentCulture);
			return macro;
		}

		public static object[] Parse(CriteryItem ci, string value,
			PreParsingObjValue pfn)
		{
			// IgnorePatternWhitespace lets the patterns below carry readable spaces.
			// ExplicitCapture keeps only the named group sym used in the replacements.
			RegexOptions flags = RegexOptions.CultureInvariant |
				RegexOptions.Multiline |
				RegexOptions.ExplicitCapture |
				RegexOptions.Compiled |
				RegexOptions.IgnoreCase |
				RegexOptions.IgnorePatternWhitespace;

			ArrayList arrRanges = new ArrayList();
			// check for '|' symbol 
			//    if has '\' before then it have to be ignored from spltting
			//    '\' - ignored  "any \| value" === "any | value"
			string[] ranges = Regex.Split(value, "\\s* (?<! \\\\)\\| \\s*", flags);

			if ((!ci["many"]) && (ranges.Length > 1))
				throw SE.CreateException(Res.SEForbiddenMode, "M(any)", ci.Critery.Name);

			foreach (string s in ranges)
			{
				// clean symbols \| = | 
				string range = Regex.Replace(s, @"\\(?<sym>[\|])", "${sym}", flags);

				if (range.Length == 0) continue;
				// detect negativity
				bool isNeg = range.StartsWith("^");
				// A leading '^' negates only its own alternative, as in "1:5|^3".
				if (isNeg) range = range.Substring(1);

				string[] values = null;

				// In string mode ':' stays literal, and only its escape is removed.
				if (ci.UseParseDataType == typeof(string))
				{
					//check for macros
					values = new string[] { ExpandMacro(Regex.Replace(range, @"\\(?<sym>[\:])",
						"${sym}", flags), ci.DataType) };
				}
				else
				{
					// check for ':' character
					values = Regex.Split(range, "\\s* (?<!\\\\)\\: \\s*", flags);
					if ((!ci["range"]) && (values.Length > 1))
						throw SE.CreateException(Res.SEForbiddenMode, "R(ange)", ci.Critery.Name);

					// clean symbols \: = :
					for (int i = 0; i < values.Length; i++)
						values[i] = ExpandMacro(Regex.Replace(values[i], @"\\(?<sym>[\:])",
							"${sym}", flags), ci.DataType);
				}

				Range rng = null;
				if (values.Length == 1)
				{
					if (!ci["null"])
						if ((String.Compare(values[0], "IsNull", true) == 0) ||
							(String.Compare(values[0], "IsNotNull", true) == 0))
							throw SE.CreateException(Res.SEForbiddenMode, "N(ullable)",
								ci.Critery.Name);

					if (String.Compare(values[0], "IsNull", true) == 0)
					{
						rng = new Range();
						rng.Op = OperatorType.IsNull;
					}
					else if (String.Compare(values[0], "IsNotNull", true) == 0)
					{
						rng = new Range(null, null, pfn);
						rng.Op = OperatorType.IsNotNull;
					}
					else
					{
						// check for like operator
						if ((ci.DataType == typeof(string)) && 
							(values[0].StartsWith("%") || 
							values[0].EndsWith("%")))
						{
							// A string with '%' at either end is kept whole as the open-above left
							// bound of a LIKE test.
							rng = new Range( ConvertType(values[0], ci.DataType), null, pfn);
							rng.Op = OperatorType.Like;
						}
						else
						{
							rng = new Range(ConvertType(values[0], ci.DataType),
								ConvertType(values[0], ci.DataType), pfn);
							rng.Op = rng.IsEqualBounds() ? OperatorType.Equal : OperatorType.Between;
						}
					}
				}
				else
				{
					// NULL on one side leaves that side open: "NULL:10" gives LessEqual 10, and
					// "5:null" gives GreatEqual 5.
					if (String.Compare(values[0], "NULL", true) == 0 &&
						String.Compare(values[1], "NULL", true) == 0)
						throw SE.CreateException(Res.SEWrongValue, "null:null", ci.Critery.Name);

					if (String.Compare(values[0], "NULL", true) == 0)
					{
						rng = new Range(null, ConvertType(values[1], ci.DataType), pfn);
						rng.Op = OperatorType.LessEqual;
					}
					else if (String.Compare(values[1], "Null", true) == 0)
					{
						rng = new Range(ConvertType(values[0], ci.DataType), null, pfn);
						rng.Op = OperatorType.GreatEqual;
					}
					else
					{
						// Range reorders reversed ends, so "9:2" becomes Between 2 and 9, while
						// "4:4" collapses to Equal.
						rng = new Range(ConvertType(values[0], ci.DataType),
							ConvertType(values[1], ci.DataType), pfn);
						rng.Op = rng.IsEqualBounds() ? OperatorType.Equal : OperatorType.Between;
					}
				}
				rng.Negative = isNeg;
				arrRanges.Add(rng);
			}// foreach

			object[] ret = new object[arrRanges.Count];
			arrRanges.CopyTo(ret);
			return ret;
		}

		/// <summary>
		/// Guid gets its own branch because Convert.ChangeType cannot build one. Every other type
		/// goes through ChangeType, which reads strings in the current culture.
		/// </summary>
		private static object ConvertType(object value, Type conversionType)
		{
			// guid data transform to true type
			if (conversionType == typeof(Guid))
			{
				if (value.GetType() == typeof(byte[]))
				{
					return new Guid((byte[])value);
				}
				if (value.GetType() == typeof(string))
				{
					return new Guid(value.ToString());
				}
				if (value.GetType() == typeof(Guid))
				{
					return (Guid)value;
				}
			}
			return Convert.ChangeType(value, conversionType);
		}
	}
}
