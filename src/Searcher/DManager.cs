using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using System.Text;


namespace Searcher
{
	/*
	<get name="Name" type="prop" help="Возвращает словарь данных по имени">
	Возвращает словарь данных по имени
	</get>*/

	[ClassInterface(ClassInterfaceType.None)]
	[ProgId("Searcher.Manager")]
	/// <summary>
	/// Класс с методами модуля.
	/// </summary>
	/// <remarks>В настоящий момент данный класс является фабрикой словарей данных.</remarks>
	public class DManager : IDManager
	{
		/// <summary>
		/// Loaded dictionaries, keyed by the name given to LoadDictionary.
		/// </summary>
		private SortedListImp _dictionaries = SortedListImp.CreateInstance(true);
		
		/// <summary>
		/// Возвращает словарь данных по имени
		/// </summary>
		public Dictionary this [string name]
		{
			get
			{
				// Null for a name that was never loaded.
				if(_dictionaries.Contains(name))
					return _dictionaries[name] as Dictionary;
				return null;
			}
		}

		/// <summary>
		/// Puts a backslash before each of ; \ % | : ( ), so "a|b%" becomes "a\|b\%". User text
		/// then cannot be read as the '|' separator or the '%' marker that PrepareStringCriterion
		/// adds.
		/// </summary>
		private string GetCodedText(string text)
		{
			StringBuilder sb = new StringBuilder();
			for(int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if(";\\%|:()".IndexOf(c) != -1)
					sb.Append('\\');
				sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Загрузка словаря данных из потока
		/// </summary>
		/// <param name="name">Имя</param>
		/// <param name="content">Поток, содержащий XML документ</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public IDictionary LoadDictionary(string name, Stream content)
		{
			// The reader is not disposed here, so the stream stays open and the caller must close
			// it.
			return InternalLoadDictionary(name, new XmlTextReader(content));
		}
		/// <summary>
		/// Загрузка словаря данных из XML файла.
		/// </summary>
		/// <param name="name">Имя</param>
		/// <param name="fileName">Имя XML файла</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public IDictionary LoadDictionary(string name, string fileName)
		{
			using(XmlTextReader xmlReader = new XmlTextReader(fileName))
				return InternalLoadDictionary(name, xmlReader);
		}

		/// <summary>
		/// Данный метод обрабатывает входную строку-критерий, перкодирует спец. символы, обрабатывает кавычки, удаляет лишние пробелы.
		/// </summary>
		/// <param name="val">Исходная строка-критерий.</param>
		/// <returns>Обработанная строка критерий, которая может быть скормлена движку.</returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public string PrepareStringCriterion(string val)
		{
			// Each match is one term: an optional '*' or '=' prefix, then either a quoted phrase
			// (with "" for a literal quote and an optional trailing '*') or a run of non-space
			// characters.
			Regex r = new Regex("(?<preffix>[\\*=]?)(?:\"(?<phrase>(?:\"\"|[^\"])+)\"\\*?|(?<word>[\\S\\*]+))", RegexOptions.IgnorePatternWhitespace | RegexOptions.Multiline | RegexOptions.IgnoreCase);
			StringBuilder sb = new StringBuilder(val.Length * 3 / 2);
			foreach(Match m in r.Matches(val.Trim()))
			{
				// '%' marks an open side of the term. '=' clears both sides. A leading '*' keeps
				// only the left side unless the term also ends in '*'. A trailing '*' alone keeps
				// only the right side. Example: =foo bar* *baz gives "foo|bar%|%baz", and a plain
				// word gives "%word%".
				string type1 = "%", type2 = "%";
				string phrase = m.Groups["phrase"].Value;
				string word = m.Groups["word"].Value;

				if(m.Groups["preffix"].Value == "=")
				{
					type1 = type2 = "";
				}
				else if(m.Groups["preffix"].Value == "*")
				{
					if(!m.Value.EndsWith("*"))
						type2 = "";
					else if(word != null && word.Length > 0)
						word = word.Substring(0, word.Length - 1);
				}
				else if(m.Groups["preffix"].Value == "" && m.Value.EndsWith("*"))
				{
					type1 = "";
					// A lone "*" matches as a word that trims to empty, so it adds nothing.
					if(word != null && word.Length > 0)
						word = word.Substring(0, word.Length - 1);
				}

				if(word != null && word.Length > 0)
				{
					if(sb.Length > 0)
						sb.Append('|');
					sb.AppendFormat("{0}{1}{2}", type1, GetCodedText(word.Replace("\"\"", "\"")), type2);
				}
				else if(phrase != null && phrase.Length > 0)
				{
					if(sb.Length > 0)
						sb.Append('|');
					sb.AppendFormat("{0}{1}{2}", type1, GetCodedText(phrase.Replace("\"\"", "\"")), type2);
				}
			}
			// Empty or all-space input gives an empty string.
			return sb.ToString();
		}

		/// <summary>
		/// Load runs before the old entry is removed. A failed load leaves the previous dictionary
		/// under this name, and a successful one replaces it.
		/// </summary>
		private IDictionary InternalLoadDictionary(string name, XmlTextReader xmlReader)
		{
			// Stops the reader from resolving external DTDs or entities.
			xmlReader.XmlResolver = null;
			Dictionary dictionary = new Dictionary();
			dictionary.Load(xmlReader);
			if(_dictionaries.Contains(name))
				_dictionaries.Remove(name);
			_dictionaries.Add(name, dictionary);
			return dictionary;
		}	
	}
}
