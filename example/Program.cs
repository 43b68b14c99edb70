using System;
using Searcher;

namespace SearcherExample
{
	/// <summary>
	/// Пример: загружает словарь, задает значения критериев и печатает SQL-запрос.
	/// dotnet run --project example -- DICTIONARY.xml Oracle|MSSql name=value ...
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("Использование: DICTIONARY.xml Oracle|MSSql name=value ...");
				return 1;
			}

			DManager manager = new DManager();
			CriterySet set = new CriterySet();
			set.Dictionary = manager.LoadDictionary("example", args[0]) as Dictionary;
			DbmsType dbms = (DbmsType)Enum.Parse(typeof(DbmsType), args[1], true);

			// Значения критериев вида имя=значение (делятся по первому '=')
			for (int i = 2; i < args.Length; i++)
			{
				string[] pair = args[i].Split(new char[] { '=' }, 2);
				set.SetValue(pair[0], pair.Length == 2 ? pair[1] : "");
			}
			Console.WriteLine(set.GetSql(dbms));
			return 0;
		}
	}
}
