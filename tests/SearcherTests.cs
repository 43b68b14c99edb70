/*
 * Runs the query builder end to end under xUnit. A dictionary of entities, columns, relations and
 * criteria is loaded from XML through DManager, and criterion values are set on a CriterySet as
 * name=value strings. The SQL it generates is compared with expected text for the Oracle and MSSql
 * dialects. The helpers chain as Load, NewSet, GetSql and Normalize; Normalize rewrites generated
 * aliases so expectations do not depend on the counter behind them. Other tests check loader error
 * messages, the browsing interfaces over a loaded dictionary, and the encoder for string criteria.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Searcher;
using Xunit;

// Псевдонимы таблиц берутся из общего счетчика ParseNode._nextId: тесты не выполняются параллельно
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Searcher.Tests
{
	public class SearcherTests
	{
		/// <summary>
		/// Shared dictionary. PERSON links to PHONE through ID (zero or more phones) and to ORG
		/// through ORG_ID (exactly one); ITEM has no relation. Paths with 'as' continue from a
		/// column into another entity. The kind criterion maps display values to stored codes, so
		/// home becomes 'H'. The tests tie mask letters to modes: M allows lists with |, R ranges
		/// with :, and N null checks. orgid, with an empty mask, rejects all three.
		/// </summary>
		const string Xml = @"<dictionary>
	<entity name='PERSON'>
		<column name='ID' type='System.Int32' primary_key='1'>
			<relation entity='PHONE' column='PERSON_ID' cardinality='0..*'/>
		</column>
		<column name='NAME' type='System.String'/>
		<column name='AGE' type='System.Int32'/>
		<column name='BIRTH' type='System.DateTime'/>
		<column name='ORG_ID' type='System.Int32'>
			<relation entity='ORG' column='ID' cardinality='1..1'/>
		</column>
	</entity>
	<entity name='ORG'>
		<column name='ID' type='System.Int32' primary_key='1'/>
		<column name='TITLE' type='System.String'/>
	</entity>
	<entity name='PHONE'>
		<column name='ID' type='System.Int32' primary_key='1'/>
		<column name='PERSON_ID' type='System.Int32'/>
		<column name='NUM' type='System.String'/>
		<column name='KIND' type='System.String'/>
	</entity>
	<entity name='ITEM'>
		<column name='ID' type='System.Int32' primary_key='1'/>
		<column name='PRICE' type='System.Single'/>
	</entity>
	<critery name='result' mask=''/>
	<critery name='name' mask='MBNU' column='PERSON/NAME'/>
	<critery name='age' mask='MRN' column='PERSON/AGE'/>
	<critery name='birth' mask='MRN' column='PERSON/BIRTH'/>
	<critery name='orgid' mask='' column='PERSON/ORG_ID'/>
	<critery name='org' mask='M' column='PERSON/ORG_ID/TITLE'/>
	<critery name='phone' mask='M' column='PERSON/ID as PHONE/NUM'/>
	<critery name='kind' mask='MS' value='home:H,work:W' column='PERSON/ID as PHONE/KIND'/>
	<critery name='price' mask='MR' column='ITEM/PRICE'/>
</dictionary>";

		// Значения для запросов к обеим СУБД
		static readonly string[] Values = { "result=PERSON", "name=Sm%", "age=20:30", "birth=2020-01-02:null", "Day(birth)=5", "org=Acme|Beta", "kind=home" };

		/// <summary>
		/// xUnit builds a new instance for every test, so this resets the culture each time. The
		/// en-US and ru-RU settings made by later tests then do not reach other tests, and number
		/// and date parsing stays fixed for the shared expectations.
		/// </summary>
		public SearcherTests()
		{
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
		}

		static Stream AsStream(string xml)
		{
			// Gives the stream overload of LoadDictionary the same XML that the file overload
			// reads.
			return new MemoryStream(Encoding.UTF8.GetBytes(xml));
		}

		static Dictionary Load(string xml)
		{
			// The cast yields the concrete Dictionary, so tests can call members such as AddEntity
			// and AddCritery on it.
			return new DManager().LoadDictionary("test", AsStream(xml)) as Dictionary;
		}

		static CriterySet NewSet(Dictionary dictionary, params string[] values)
		{
			CriterySet set = new CriterySet();
			set.Dictionary = dictionary;
			foreach (string value in values)
			{
				// The limit of 2 splits only at the first '='. For example, "result; name=PERSON;
				// (smith)(jones)" gives the name "result; name" and the value "PERSON;
				// (smith)(jones)". Every entry must contain '=', or pair[1] does not exist.
				string[] pair = value.Split(new char[] { '=' }, 2);
				set.SetValue(pair[0], pair[1]);
			}
			return set;
		}

		// Псевдонимы таблиц заменяются на t0, t1, ... в порядке появления, подзапросов и агрегатов - на sN и cntN
		static string Normalize(string sql)
		{
			// Holds each distinct alias in order of first appearance; its index becomes the new
			// number.
			System.Collections.Generic.List<string> aliases = new System.Collections.Generic.List<string>();
			// Matches whole words made of t plus lowercase hex digits. For example, "t1f ... t20
			// ... t1f" becomes "t0 ... t1 ... t0", so repeated uses of one alias stay consistent.
			sql = Regex.Replace(sql, @"\bt[0-9a-f]+\b", m =>
			{
				if (!aliases.Contains(m.Value)) aliases.Add(m.Value);
				return String.Format("t{0}", aliases.IndexOf(m.Value));
			});
			// Subquery aliases (s plus hex) and count columns (cnt plus hex) become sN and cntN
			// without numbering. No expectation holds more than one of each.
			return Regex.Replace(sql, @"\b(s|cnt)[0-9a-fA-F]+\b", "${1}N");
		}

		static string Sql(DbmsType dbms, params string[] values)
		{
			// Loads a fresh dictionary from Xml on every call, so criterion values from one test
			// never reach another.
			return Normalize(NewSet(Load(Xml), values).GetSql(dbms));
		}

		[Fact]
		public void LoadDictionary_FromFileAndStream_FoundByName()
		{
			DManager manager = new DManager();
			string file = Path.GetTempFileName();
			File.WriteAllText(file, Xml);
			IDictionary fromFile = manager.LoadDictionary("file", file);
			IDictionary fromStream = manager.LoadDictionary("stream", AsStream(Xml));
			// The file is deleted before the assertions, so the checks rely only on what was read
			// while loading.
			File.Delete(file);

			// Lookup by name ignores case: the dictionary registered as "file" is found as "FILE".
			Assert.Same(fromFile, manager["FILE"]);
			Assert.Same(fromStream, manager["stream"]);
			// An unregistered name gives null instead of an exception.
			Assert.Null(manager["other"]);
			// Four entity elements and nine critery elements in Xml.
			Assert.Equal(4, fromFile.Entities.Count);
			Assert.Equal(9, fromStream.Criteries.Count);
		}

		[Theory]
		[InlineData("<d><entity name='A'><column name='ID'/></entity></d>", "Отсутствует атрибут type у элемента column (строка 1, позиция 29)")]
		[InlineData("<d><entity name='A'><column name='ID' type='System.Int32'><relation entity='B' column='ID'/></column></entity></d>", "Не удалось разрешить связь: сущность B, колонка ID")]
		[InlineData("<d><entity name='A'><column name='ID' type='System.Int32'/></entity><critery name='c' mask='' column='A/NONE'/></d>", "Неверное определение колонки A/NONE для критерия c: Отсутствует определение NONE")]
		[InlineData("<d><entity name='A'><column name='ID' type='System.Int32'><relation entity='A' column='ID' cardinality='0..n'/></column></entity></d>", "Неверное значение атрибута cardinality у элемента relation (строка 1, позиция 92)")]
		[InlineData("<d><entity name='A'><column name='ID' type='System.Int32'><relation entity='A' column='ID' cardinality='0.n'/></column></entity></d>", "Неверное значение атрибута cardinality у элемента relation (строка 1, позиция 92)")]
		public void LoadDictionary_Malformed_RaisesResourceMessage(string xml, string message)
		{
			// Assert.Throws requires exactly ApplicationException. StartsWith allows trailing text
			// after the expected message, and the cardinality cases show that both "0..n" and
			// "0.n" are rejected.
			ApplicationException e = Assert.Throws<ApplicationException>(() => Load(xml));
			Assert.StartsWith(message, e.Message);
		}

		[Fact]
		public void Dictionary_ExtendedInCode_GivesSql()
		{
			Dictionary dictionary = Load("<dictionary/>");
			Entity phone = dictionary.AddEntity("PHONE");
			phone.AddColumn("PERSON_ID", typeof(int), false);
			phone.AddColumn("NUM", typeof(string), false);
			Entity person = dictionary.AddEntity("PERSON");
			// The relation is declared on PERSON.ID, and the expected join below uses t0.ID =
			// t1.PERSON_ID.
			person.AddColumn("ID", typeof(int), true).AddRelation("PHONE", "PERSON_ID");
			dictionary.AddCritery("result", "");
			Critery num = dictionary.AddCritery("num", "M");
			num.Route = "PERSON/ID as PHONE/NUM";
			// Route only stores the path text; Parse must follow before Path is filled and the
			// criterion can produce SQL.
			num.Parse();
			Assert.False(num.Path[0].Equals(num.Path[1]));

			CriterySet set = NewSet(dictionary, "result=PERSON", "num=12:30|45");
			// With mask M but no R, the colon in "12:30" is not a range: the value stays a literal
			// inside the in-list next to '45'.
			Assert.Equal("select t0.ID from PERSON t0, PHONE t1 where (t0.ID = t1.PERSON_ID and t1.NUM in ('12:30','45'))", Normalize(set.GetSql(DbmsType.Oracle)));
		}

		[Fact]
		public void ComInterfaces_BrowseDictionary()
		{
			IDictionary dictionary = new DManager().LoadDictionary("com", AsStream(Xml));
			// Entities are indexed by sorted name rather than by XML order: ITEM, ORG, PERSON,
			// PHONE, so index 2 is PERSON.
			IEntity person = dictionary.Entities[2] as IEntity;
			Assert.Equal("PERSON", person.Name);
			Assert.Same(dictionary, person.Dictionary);
			Assert.Equal(5, person.Columns.Count);

			IEntityColumn id = person.PrimaryKey;
			Assert.Equal("ID", id.Name);
			Assert.Same(person, id.Entity);

			IRelation toPhone = id.Relations[0] as IRelation;
			Assert.Equal("PHONE", toPhone.Name);
			Assert.Equal("PHONE", toPhone.Entity.Name);
			Assert.Same(id, toPhone.ParentColumn);
			Assert.Equal("PHONE.PERSON_ID", toPhone.ChildColumn.Entity.Name + "." + toPhone.ChildColumn.Name);

			// Reverse swaps the ends: the child column becomes the parent, and the relation is
			// named after the other entity.
			IRelation back = toPhone.Reverse();
			Assert.Equal("PERSON", back.Name);
			Assert.Equal("PERSON", back.Entity.Name);
			Assert.Same(toPhone.ChildColumn, back.ParentColumn);
			Assert.Same(id, back.ChildColumn);

			StringBuilder names = new StringBuilder();
			System.Collections.IEnumerator e = dictionary.Criteries._NewEnum();
			while (e.MoveNext()) names.AppendFormat("{0} ", (e.Current as ICritery).Name);
			// Criteria are also enumerated in name order, which is why index 4 below is org.
			Assert.Equal("age birth kind name org orgid phone price result ", names.ToString());

			ICritery org = dictionary.Criteries[4] as ICritery;
			Assert.Same(dictionary, org.Dictionary);
			Assert.Equal("M", org.Mask);
			// Type comes from the column at the end of the path, ORG.TITLE (String), not from
			// PERSON.ORG_ID (Int32).
			Assert.Equal("String", org.Type);
			Assert.Equal("ORG.TITLE", org.Column.Entity.Name + "." + org.Column.Name);
		}

		[Fact]
		public void PrepareStringCriterion_EncodesWordsAndPhrases()
		{
			// Trace: bare words become %word%. A quoted phrase keeps its spaces, and a doubled
			// quote inside it becomes one quote. =Exact drops the wildcards. A trailing * becomes
			// a trailing %, and a leading * a leading %. ; is escaped as \;. All parts are joined
			// with |.
			string prepared = new DManager().PrepareStringCriterion(" Smith \"John \"\"Jr\"\" Paul\" =Exact Pre* *Post a;b ");
			Assert.Equal("%Smith%|%John \"Jr\" Paul%|Exact|Pre%|%Post|%a\\;b%", prepared);
		}

		[Fact]
		public void CriterySet_SetGetClear()
		{
			// SetValue also splits the value on ';', so one entry sets both result and name. The
			// value of name comes back upper-cased. An unknown criterion is accepted without error
			// and reads back as empty.
			CriterySet set = NewSet(Load(Xml), "result; name=PERSON; (smith)(jones)", "kind=^work", "unknown=1");
			Assert.Equal("PERSON", set.GetValue("result"));
			Assert.Equal("(SMITH)(JONES)", set.GetValue("name"));
			Assert.Equal("^work", set.GetValue("kind"));
			Assert.Equal("", set.GetValue("unknown"));

			set.Clear();
			Assert.Equal("", set.GetValue("name"));
			// After Clear, GetSql returns an empty string rather than raising the missing-result
			// error that "name=x" raises below.
			Assert.Equal("", set.GetSql(DbmsType.Oracle));
		}

		/// <summary>
		/// In the last case, price lies on ITEM, which no relation links to PERSON, so no query can
		/// be formed.
		/// </summary>
		[Theory]
		[InlineData("Режим M(any) запрещён для критерия orgid", "result=PERSON", "orgid=1|2")]
		[InlineData("Режим R(ange) запрещён для критерия orgid", "result=PERSON", "orgid=1:2")]
		[InlineData("Режим N(ullable) запрещён для критерия orgid", "result=PERSON", "orgid=IsNull")]
		[InlineData("Значение mobile отсутствует среди допустимых (home:H,work:W) для критерия kind", "kind=mobile")]
		[InlineData("Неизвестная функция Foo", "Foo(name)=x")]
		[InlineData("Не задан результат выборки (критерий result)", "name=x")]
		[InlineData("Невозможно сформировать SQL-запрос", "result=PERSON", "price=1")]
		public void CriterySet_ForbiddenInput_RaisesResourceMessage(string message, params string[] values)
		{
			ApplicationException e = Assert.Throws<ApplicationException>(() => Sql(DbmsType.Oracle, values));
			Assert.StartsWith(message, e.Message);
		}

		[Fact]
		public void GetSql_Oracle()
		{
			// Trace: 20:30 gives between. 2020-01-02:null leaves the upper end open, so only >=
			// remains, with an Oracle dd/mm literal. Day(birth) becomes to_char 'DD'. Sm% becomes
			// an upper-cased like. Acme|Beta joins ORG and gives an in-list. home becomes 'H'
			// inside exists. The conditions do not appear in the order of Values.
			Assert.Equal("select t0.ID from PERSON t0, ORG t1 where (t0.AGE between 20 and 30 and t0.BIRTH >= to_date('02/01/2020 00 00','dd/mm/yyyy hh24 mi') and to_number(to_char(t0.BIRTH,'DD')) = 5 and UPPER(t0.NAME) like 'SM%' and exists(select 1 from PHONE t2 where (t2.PERSON_ID = t0.ID and t2.KIND = 'H')) and t0.ORG_ID = t1.ID and t1.TITLE in ('Acme','Beta'))", Sql(DbmsType.Oracle, Values));
		}

		[Fact]
		public void GetSql_MSSql()
		{
			// Same query; only the date literal (style 101, month first) and the day function
			// differ from Oracle.
			Assert.Equal("select t0.ID from PERSON t0, ORG t1 where (t0.AGE between 20 and 30 and t0.BIRTH >= convert(datetime,'01/02/2020 00:00',101) and DAY(t0.BIRTH) = 5 and UPPER(t0.NAME) like 'SM%' and exists(select 1 from PHONE t2 where (t2.PERSON_ID = t0.ID and t2.KIND = 'H')) and t0.ORG_ID = t1.ID and t1.TITLE in ('Acme','Beta'))", Sql(DbmsType.MSSql, Values));
		}
		/// <summary>
		/// A ^ prefix negates on every path: a single value gives &lt;&gt;, a list gives not in, a
		/// joined column gives &lt;&gt;, and an exists subquery becomes not exists.
		/// </summary>
		[Theory]
		[InlineData("select t0.ID from PERSON t0 where t0.AGE <> 20", "age=^20")]
		[InlineData("select t0.ID from PERSON t0 where t0.AGE not in (20,21)", "age=^20|^21")]
		[InlineData("select t0.ID from PERSON t0, ORG t1 where (t0.ORG_ID = t1.ID and t1.TITLE <> 'Acme')", "org=^Acme")]
		[InlineData("select t0.ID from PERSON t0 where not exists(select 1 from PHONE t1 where (t1.PERSON_ID = t0.ID and t1.NUM = '555'))", "phone=^555")]
		public void GetSql_Negation_KeptOnEveryPath(string expected, string value)
		{
			Assert.Equal(expected, Sql(DbmsType.Oracle, "result=PERSON", value));
			Assert.Equal(expected, Sql(DbmsType.MSSql, "result=PERSON", value));
		}

		/// <summary>
		/// A single quote in a value is doubled. 1.0625 and 2.5 are exact binary fractions, so they
		/// print unchanged. Count(phone)=3:null counts NUM per PERSON_ID in a grouped subquery and
		/// keeps groups with at least 3.
		/// </summary>
		[Theory]
		[InlineData("select t0.ID from PERSON t0 where UPPER(t0.NAME) = 'O''BRIEN'", "result=PERSON", "name=O'Brien")]
		[InlineData("select t0.ID from ITEM t0 where t0.PRICE between 1.0625 and 2.5", "result=ITEM", "price=1.0625:2.5")]
		[InlineData("select t0.ID from PERSON t0, (select t1.PERSON_ID, count(t1.NUM) cntN from PHONE t1 group by t1.PERSON_ID) sN where (sN.PERSON_ID = t0.ID and sN.cntN >= 3)", "result=PERSON", "Count(phone)=3:null")]
		public void GetSql_Values_DecoratedInBothDialects(string expected, params string[] values)
		{
			Assert.Equal(expected, Sql(DbmsType.Oracle, values));
			Assert.Equal(expected, Sql(DbmsType.MSSql, values));
		}

		[Fact]
		public void GetSql_RelationDeclaredOnOtherEntity_JoinsRightColumns()
		{
			// Here the relations are declared on PHONE, pointing to PERSON and OPER, the reverse
			// of the shared dictionary.
			Dictionary dictionary = Load(@"<d>
	<entity name='PERSON'><column name='ID' type='System.Int32' primary_key='1'/><column name='NAME' type='System.String'/></entity>
	<entity name='PHONE'>
		<column name='ID' type='System.Int32' primary_key='1'/>
		<column name='PERSON_ID' type='System.Int32'><relation entity='PERSON' column='ID' cardinality='1..1'/></column>
		<column name='NUM' type='System.String'/>
		<column name='OPER_ID' type='System.Int32'><relation entity='OPER' column='ID' cardinality='1..1'/></column>
	</entity>
	<entity name='OPER'><column name='ID' type='System.Int32' primary_key='1'/><column name='TITLE' type='System.String'/></entity>
	<critery name='result' mask=''/>
	<critery name='num' mask='M' column='PHONE/NUM'/>
	<critery name='name' mask='M' column='PERSON/NAME'/>
	<critery name='oper' mask='M' column='OPER/TITLE'/>
</d>");
			Assert.Equal("select t0.ID from PERSON t0, PHONE t1 where (t0.ID = t1.PERSON_ID and t1.NUM = '555')", Normalize(NewSet(dictionary, "result=PERSON", "num=555").GetSql(DbmsType.Oracle)));
			// With PHONE as the result, the join still pairs PHONE.PERSON_ID with PERSON.ID.
			Assert.Equal("select t0.ID from PHONE t0, PERSON t1 where (t0.PERSON_ID = t1.ID and t1.NAME = 'Smith')", Normalize(NewSet(dictionary, "result=PHONE", "name=Smith").GetSql(DbmsType.Oracle)));
			// OPER связан только с PHONE: присоединяется к уже присоединенному PHONE
			Assert.Equal("select t0.ID from PERSON t0, PHONE t1, OPER t2 where (t0.ID = t1.PERSON_ID and t1.NUM = '555' and t1.OPER_ID = t2.ID and t2.TITLE = 'Tele2')", Normalize(NewSet(dictionary, "result=PERSON", "num=555", "oper=Tele2").GetSql(DbmsType.Oracle)));
		}

		[Fact]
		public void GetSql_Now_IsTodayInMonthFirstCulture()
		{
			// en-US puts the month first; the Oracle literal must still be dd/mm. &now expands to
			// today from 00 00 to 23 59.
			CultureInfo.CurrentCulture = new CultureInfo("en-US");
			string today = DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
			Assert.Equal(String.Format("select t0.ID from PERSON t0 where t0.BIRTH between to_date('{0} 00 00','dd/mm/yyyy hh24 mi') and to_date('{0} 23 59','dd/mm/yyyy hh24 mi')", today), Sql(DbmsType.Oracle, "result=PERSON", "birth=&now"));
		}

		[Fact]
		public void GetSql_Decimal_IsWrittenWithPointInCommaCulture()
		{
			// ru-RU uses a comma as the decimal separator: "1,5" is read as 1.5, and both dialects
			// write it with a point.
			CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
			Dictionary dictionary = Load("<d><entity name='ITEM'><column name='ID' type='System.Int32' primary_key='1'/><column name='COST' type='System.Decimal'/></entity><critery name='result' mask=''/><critery name='cost' mask='M' column='ITEM/COST'/></d>");
			Assert.Equal("select t0.ID from ITEM t0 where t0.COST = 1.5", Normalize(NewSet(dictionary, "result=ITEM", "cost=1,5").GetSql(DbmsType.Oracle)));
			Assert.Equal("select t0.ID from ITEM t0 where t0.COST = 1.5", Normalize(NewSet(dictionary, "result=ITEM", "cost=1,5").GetSql(DbmsType.MSSql)));
		}
	}
}
