// Stand-in for the remote-management server's SQL Server database: runs T-SQL batches on SQLite
// (one SQLite connection per client session) and types the result columns as SQL Server would.
using System.Globalization;
using System.Numerics;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace VsaDatabase
{
	public class SqlError : Exception
	{
		public int Number;
		public SqlError(int number, string message) : base(message) { Number = number; }
	}

	public enum Ty { Unknown, Int, BigInt, SmallInt, TinyInt, Bit, Float, DateTime, Decimal, Guid, NVarChar, VarBinary }

	public class ColType
	{
		public Ty Ty;
		/// <summary>
		/// A decimal or numeric declared without a precision keeps 38 digits here, because FromDecl
		/// only overwrites Precision when parentheses follow. SQL Server's default for that case is
		/// decimal(18,0), so such a column reports a different precision.
		/// </summary>
		public byte Precision = 38, Scale;
		public ColType(Ty ty) { Ty = ty; }

		/// <summary>Declared SQLite type (see Sql.MapType) -> SQL Server type.</summary>
		public static ColType FromDecl(string decl)
		{
			if (string.IsNullOrEmpty(decl)) return new ColType(Ty.Unknown);
			string d = decl.ToLowerInvariant();
			if (d.StartsWith("decimal_text") || d.StartsWith("numeric") || d.StartsWith("decimal"))
			{
				var c = new ColType(Ty.Decimal);
				int open = d.IndexOf('(');
				if (open > 0)
				{
					var ps = d.Substring(open + 1).TrimEnd(')').Split(',');
					c.Precision = byte.Parse(ps[0].Trim());
					c.Scale = ps.Length > 1 ? byte.Parse(ps[1].Trim()) : (byte)0;
				}
				return c;
			}
			if (d.StartsWith("datetime")) return new ColType(Ty.DateTime);
			if (d.StartsWith("guid")) return new ColType(Ty.Guid);
			if (d.StartsWith("bigint")) return new ColType(Ty.BigInt);
			if (d.StartsWith("smallint")) return new ColType(Ty.SmallInt);
			if (d.StartsWith("tinyint")) return new ColType(Ty.TinyInt);
			if (d.StartsWith("int")) return new ColType(Ty.Int);
			if (d.StartsWith("bit")) return new ColType(Ty.Bit);
			if (d.StartsWith("float") || d.StartsWith("real") || d.StartsWith("double")) return new ColType(Ty.Float);
			if (d.Contains("char") || d.Contains("text") || d.StartsWith("sysname") || d.StartsWith("xml")) return new ColType(Ty.NVarChar);
			if (d.Contains("binary") || d.Contains("blob") || d.StartsWith("image")) return new ColType(Ty.VarBinary);
			return new ColType(Ty.Unknown);
		}
	}

	public class ResultSet
	{
		public List<string> Names = new List<string>();
		public List<ColType> Types = new List<ColType>();
		public List<object[]> Rows = new List<object[]>();
	}

	/// <summary>End of one statement: its TDS command code and affected-row count (null: none).</summary>
	public class Done
	{
		public int CurCmd;
		public long? Count;
	}

	public class Var
	{
		public object Value;
		public string Type;
	}

	public class Engine : IDisposable
	{
		public static string DataFile;
		static readonly object s_catalogLock = new object();
		static Dictionary<string, Dictionary<string, string>> s_catalog;
		static HashSet<string> s_identityTables;

		public SqliteConnection Conn;
		sqlite3 m_db;
		object m_identity;
		Dictionary<string, Var> m_vars = new Dictionary<string, Var>();
		List<object> m_out = new List<object>();

		public Engine()
		{
			Conn = new SqliteConnection("Data Source=" + DataFile + ";Pooling=False");
			Conn.Open();
			m_db = Conn.Handle;
			Conn.CreateFunction("getdate", () => Functions.Format(DateTime.Now), false);
			Conn.CreateFunction("getutcdate", () => Functions.Format(DateTime.UtcNow), false);
			Conn.CreateFunction<object, object, object, string>("dateadd", Functions.DateAdd, true);
			Conn.CreateFunction<object, object, object, long?>("datediff", Functions.DateDiff, true);
			Conn.CreateFunction<object, string>("todatetime", v => Functions.Format(Functions.ParseDate(v)), true);
			Query("PRAGMA busy_timeout = 15000");
			Query("PRAGMA journal_mode = WAL");
		}

		public void Dispose()
		{
			Conn.Dispose();
		}

		public bool InTransaction => raw.sqlite3_get_autocommit(m_db) == 0;

		public void Reset()
		{
			if (InTransaction) Query("ROLLBACK");
			m_identity = null;
		}

		// ---- batches ----

		/// <summary>Runs a batch; results and DONE records go to output (kept even when an error is thrown).</summary>
		public void ExecuteBatch(string text, Dictionary<string, Var> parameters, List<object> output)
		{
			m_identity = null;   // SCOPE_IDENTITY() sees only the inserts of its own batch
			RunBatch(text, parameters, output);
		}

		void RunBatch(string text, Dictionary<string, Var> parameters, List<object> output)
		{
			m_vars = parameters;
			m_out = output;
			// The statements run in order, and any SqlError or other exception leaves the loop, so
			// the rest of the batch never runs. On SQL Server, a statement-level error such as a
			// duplicate key (2627) ends only that statement, and the batch goes on.
			foreach (var s in Sql.Parse(Sql.Tokenize(text)))
				Run(s);
		}

		/// <summary>Runs T-SQL of a stand-in procedure with its own variables, discarding its results.</summary>
		public void RunInner(string text, Dictionary<string, object> args)
		{
			var vars = m_vars;
			var output = m_out;
			var identity = m_identity;
			try
			{
				var p = new Dictionary<string, Var>();
				foreach (var a in args) p[a.Key.ToLowerInvariant()] = new Var { Value = a.Value };
				RunBatch(text, p, new List<object>());
			}
			finally
			{
				m_vars = vars;
				m_out = output;
				m_identity = identity;
			}
		}

		void Run(Stmt s)
		{
			switch (s.Kind)
			{
				case "BLOCK":
					foreach (var b in s.Body) Run(b);
					return;
				case "IF":
					var cond = new List<Tok> { new Tok(TokKind.Word, "SELECT"), new Tok(TokKind.Word, "CASE"), new Tok(TokKind.Word, "WHEN") };
					cond.AddRange(s.Cond);
					cond.AddRange(Sql.Tokenize("THEN 1 ELSE 0 END"));
					if (Convert.ToInt64(Scalar(cond)) == 1) { if (s.Then != null) Run(s.Then); }
					else if (s.Else != null) Run(s.Else);
					return;
				case "DECLARE":
					foreach (var d in Sql.SplitTopLevel(s.Toks.GetRange(1, s.Toks.Count - 1), ","))
					{
						int eq = d.FindIndex(k => k.Is("="));
						var v = new Var { Type = string.Join(" ", d.GetRange(1, (eq < 0 ? d.Count : eq) - 1)) };
						if (eq > 0) v.Value = Scalar(Prefix("SELECT", d.GetRange(eq + 1, d.Count - eq - 1)));
						m_vars[d[0].Text.ToLowerInvariant()] = v;
					}
					return;
				// Only the form SET @variable = expression has an effect. Options such as SET
				// NOCOUNT ON are skipped without a word, so INSERT, UPDATE and DELETE still report
				// row counts where SQL Server would leave them out.
				case "SET":
					if (s.Toks.Count > 2 && s.Toks[1].Kind == TokKind.Var && s.Toks[2].Is("="))
						GetVar(s.Toks[1].Text).Value = Scalar(Prefix("SELECT", s.Toks.GetRange(3, s.Toks.Count - 3)));
					return;
				case "EXEC":
					Exec(s.Toks);
					return;
				// BEGIN TRAN, COMMIT and ROLLBACK written in a batch do nothing here. The
				// statements of a batch are therefore not grouped into one transaction as on SQL
				// Server. PRINT sends no message, and USE does not switch databases.
				case "BEGIN": case "COMMIT": case "ROLLBACK": case "PRINT": case "USE":
					return;
			}
			if (s.Kind == "SELECT" && s.Toks.Count > 2 && s.Toks[1].Kind == TokKind.Var && s.Toks[2].Is("="))
			{
				SelectAssign(s.Toks);
				return;
			}
			RunPlain(s.Toks);
		}

		static List<Tok> Prefix(string word, List<Tok> rest)
		{
			var r = new List<Tok> { new Tok(TokKind.Word, word) };
			r.AddRange(rest);
			return r;
		}

		Var GetVar(string name)
		{
			if (!m_vars.TryGetValue(name.Trim().ToLowerInvariant(), out var v))
				throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
			return v;
		}

		void SelectAssign(List<Tok> t)
		{
			int d = 0, from = t.Count;
			for (int i = 1; i < t.Count; i++)
			{
				if (t[i].Is("(")) d++;
				else if (t[i].Is(")")) d--;
				else if (d == 0 && t[i].Is("FROM")) { from = i; break; }
			}
			var targets = new List<Var>();
			var q = new List<Tok> { t[0] };
			foreach (var item in Sql.SplitTopLevel(t.GetRange(1, from - 1), ","))
			{
				if (q.Count > 1) q.Add(new Tok(TokKind.Op, ","));
				targets.Add(GetVar(item[0].Text));
				q.AddRange(item.GetRange(2, item.Count - 2));
			}
			q.AddRange(t.GetRange(from, t.Count - from));
			var rs = Execute(q);
			if (rs == null || rs.Rows.Count == 0) return;
			var last = rs.Rows[rs.Rows.Count - 1];
			for (int i = 0; i < targets.Count; i++) targets[i].Value = last[i];
		}

		object Scalar(List<Tok> select)
		{
			var rs = Execute(select);
			return rs != null && rs.Rows.Count > 0 ? rs.Rows[0][0] : null;
		}

		void Exec(List<Tok> t)
		{
			int i = 1;
			Var ret = null;
			if (t.Count > 3 && t[1].Kind == TokKind.Var && t[2].Is("=")) { ret = GetVar(t[1].Text); i = 3; }
			string name = Sql.NormalizeName(Sql.Join(t.GetRange(i, 1)));
			var args = new List<object>();
			if (i + 1 < t.Count)
				foreach (var a in Sql.SplitTopLevel(t.GetRange(i + 1, t.Count - i - 1), ","))
					args.Add(Scalar(Prefix("SELECT", a)));
			int status = Procedures.Call(this, name, args);
			if (ret != null) ret.Value = (long)status;
		}

		void RunPlain(List<Tok> toks)
		{
			var rs = Execute(toks);
			if (rs != null) m_out.Add(rs);
		}

		/// <summary>Translates and runs one plain statement; returns its rows when it is a query.</summary>
		ResultSet Execute(List<Tok> toks)
		{
			var t = Sql.NormalizeNames(toks);
			string kind = t[0].Text.ToUpperInvariant();
			var tables = TablesOf(t);
			string sql;
			if (kind == "CREATE" && t.Count > 1 && t[1].Is("TABLE"))
				sql = Sql.CreateTable(t);
			else if (kind == "ALTER" && t.Count > 4 && t[3].Is("ADD"))
			{
				foreach (var def in Sql.SplitTopLevel(t.GetRange(4, t.Count - 4), ","))
					Run("ALTER TABLE " + Sql.Join(t.GetRange(2, 1)) + " ADD " + Sql.Join(Sql.ColumnDef(def)), null, kind, tables);
				return null;
			}
			else
				sql = Sql.Translate(t, c => IsTextColumn(tables, c), v => m_vars.TryGetValue(v.ToLowerInvariant(), out var x) && x.Value is string);
			return Run(sql, t, kind, tables);
		}

		ResultSet Run(string sql, List<Tok> src, string kind, List<string> tables)
		{
			int rc = raw.sqlite3_prepare_v2(m_db, sql, out sqlite3_stmt stmt, out string tail);
			if (rc != raw.SQLITE_OK) throw Error(sql);
			try
			{
				int n = raw.sqlite3_bind_parameter_count(stmt);
				for (int i = 1; i <= n; i++)
				{
					string name = raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string();
					Bind(stmt, i, name == "@__identity" ? m_identity : GetVar(name).Value);
				}
				int cols = raw.sqlite3_column_count(stmt);
				var rs = new ResultSet();
				while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
				{
					var row = new object[cols];
					for (int i = 0; i < cols; i++)
					{
						switch (raw.sqlite3_column_type(stmt, i))
						{
							case raw.SQLITE_INTEGER: row[i] = raw.sqlite3_column_int64(stmt, i); break;
							case raw.SQLITE_FLOAT: row[i] = raw.sqlite3_column_double(stmt, i); break;
							case raw.SQLITE_TEXT: row[i] = raw.sqlite3_column_text(stmt, i).utf8_to_string(); break;
							case raw.SQLITE_BLOB: row[i] = raw.sqlite3_column_blob(stmt, i).ToArray(); break;
						}
					}
					rs.Rows.Add(row);
				}
				if (rc != raw.SQLITE_DONE) throw Error(sql);
				if (kind == "CREATE" || kind == "ALTER" || kind == "DROP") lock (s_catalogLock) s_catalog = null;
				if (cols == 0)
				{
					int cmd = kind == "INSERT" ? 0xC3 : kind == "UPDATE" ? 0xC5 : kind == "DELETE" ? 0xC4 : 0;
					if (cmd != 0)
					{
						long changes = raw.sqlite3_changes(m_db);
						if (kind == "INSERT" && changes > 0 && IsIdentityTable(src))
							m_identity = raw.sqlite3_last_insert_rowid(m_db);
						m_out.Add(new Done { CurCmd = cmd, Count = changes });
					}
					return null;
				}
				var items = Sql.SelectItems(src);
				for (int i = 0; i < cols; i++)
				{
					string name = raw.sqlite3_column_name(stmt, i).utf8_to_string() ?? "";
					var type = ColType.FromDecl(raw.sqlite3_column_decltype(stmt, i).utf8_to_string());
					if (type.Ty == Ty.Unknown && tables != null && items.Count == cols) type = Infer(items[i], tables);
					if (type.Ty == Ty.Unknown) type = FromValues(rs.Rows, i);
					// SQLite names an unaliased expression by its text. Blanking names that
					// contain these characters imitates SQL Server's unnamed columns. An alias
					// that contains a space or an operator is blanked too, although SQL Server
					// keeps it.
					rs.Names.Add(name.Length == 0 || name.IndexOfAny("( @'+-*/".ToCharArray()) >= 0 || char.IsDigit(name[0]) ? "" : name);
					rs.Types.Add(type);
				}
				return rs;
			}
			finally
			{
				raw.sqlite3_finalize(stmt);
			}
		}

		SqlError Error(string sql)
		{
			string msg = raw.sqlite3_errmsg(m_db).utf8_to_string();
			// Only these SQLite messages map to SQL Server error numbers. Every other failure is
			// reported as 50000 with SQLite's own message text, not the number and text SQL Server
			// would give.
			int number = msg.StartsWith("no such table") ? 208 : msg.StartsWith("no such column") ? 207
				: msg.Contains("syntax error") ? 102 : msg.Contains("UNIQUE") ? 2627 : msg.Contains("already exists") ? 2714
				: msg.StartsWith("The datediff function") ? 535 : 50000;
			Console.Error.WriteLine("error: " + msg + " in: " + sql);
			return new SqlError(number, msg);
		}

		void Bind(sqlite3_stmt stmt, int i, object v)
		{
			switch (v)
			{
				case null: case DBNull _: raw.sqlite3_bind_null(stmt, i); break;
				case string s: raw.sqlite3_bind_text(stmt, i, s); break;
				case bool b: raw.sqlite3_bind_int64(stmt, i, b ? 1 : 0); break;
				case double d: raw.sqlite3_bind_double(stmt, i, d); break;
				case float f: raw.sqlite3_bind_double(stmt, i, f); break;
				case decimal m: raw.sqlite3_bind_text(stmt, i, m.ToString(CultureInfo.InvariantCulture)); break;
				case DateTime dt: raw.sqlite3_bind_text(stmt, i, Functions.Format(dt)); break;
				case Guid g: raw.sqlite3_bind_text(stmt, i, g.ToString().ToUpperInvariant()); break;
				case byte[] bytes: raw.sqlite3_bind_blob(stmt, i, bytes); break;
				default: raw.sqlite3_bind_int64(stmt, i, Convert.ToInt64(v)); break;
			}
		}

		// ---- catalog and types ----

		static Dictionary<string, Dictionary<string, string>> Catalog(Engine e)
		{
			lock (s_catalogLock)
			{
				if (s_catalog != null) return s_catalog;
				var cat = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
				var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				var rs = e.Query("SELECT m.name, p.name, p.type, m.sql FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table', 'view')");
				foreach (var r in rs.Rows)
				{
					string table = (string)r[0];
					if (!cat.TryGetValue(table, out var cols)) cat[table] = cols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					cols[(string)r[1]] = r[2] as string ?? "";
					if (r[3] is string ddl && ddl.Contains("AUTOINCREMENT")) ids.Add(table);
				}
				s_identityTables = ids;
				return s_catalog = cat;
			}
		}

		public ResultSet Query(string sql)
		{
			var output = m_out;
			try
			{
				m_out = new List<object>();
				return Run(sql, Sql.Tokenize(sql), "SELECT", null);
			}
			finally
			{
				m_out = output;
			}
		}

		List<string> TablesOf(List<Tok> t)
		{
			var cat = Catalog(this);
			return t.Where(k => k.IsName && cat.ContainsKey(k.Text)).Select(k => k.Text).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		}

		bool IsIdentityTable(List<Tok> t)
		{
			Catalog(this);
			int i = t.Count > 1 && t[1].Is("INTO") ? 2 : 1;
			lock (s_catalogLock) return i < t.Count && s_identityTables.Contains(t[i].Text);
		}

		string ColumnDecl(List<string> tables, string column)
		{
			var cat = Catalog(this);
			foreach (var table in tables)
				if (cat.TryGetValue(table, out var cols) && cols.TryGetValue(column, out var decl)) return decl;
			return null;
		}

		bool IsTextColumn(List<string> tables, string column)
		{
			var t = ColumnDecl(tables, column);
			return t != null && ColType.FromDecl(t).Ty == Ty.NVarChar;
		}

		/// <summary>Type of a select-list expression that is not a plain column.</summary>
		ColType Infer(List<Tok> item, List<string> tables)
		{
			if (item.Count == 0) return new ColType(Ty.Unknown);
			var k = item[0];
			bool call = item.Count > 1 && item[1].Is("(");
			if (call && (k.Is("COUNT"))) return new ColType(Ty.Int);
			if (call && (k.Is("DATEDIFF"))) return new ColType(Ty.Int);
			if (k.Is("DATEADD") || k.Is("GETDATE") || k.Is("GETUTCDATE") || k.Is("CURRENT_TIMESTAMP")) return new ColType(Ty.DateTime);
			if (call && k.Is("SCOPE_IDENTITY")) return new ColType(Ty.Decimal) { Precision = 38 };
			if (call && (k.Is("CAST") || k.Is("CONVERT")))
			{
				var inner = item.GetRange(2, Sql.Match(item, 1) - 2);
				List<Tok> type;
				if (k.Is("CONVERT")) type = Sql.SplitTopLevel(inner, ",")[0];
				else
				{
					int d = 0, asAt = 0;
					for (int j = 0; j < inner.Count; j++)
					{
						if (inner[j].Is("(")) d++;
						else if (inner[j].Is(")")) d--;
						else if (d == 0 && inner[j].Is("AS")) asAt = j;
					}
					type = inner.GetRange(asAt + 1, inner.Count - asAt - 1);
				}
				return ColType.FromDecl(Sql.MapType(type));
			}
			if (call && (k.Is("ISNULL") || k.Is("IFNULL") || k.Is("COALESCE") || k.Is("MAX") || k.Is("MIN") || k.Is("SUM")))
				return Infer(Sql.SplitTopLevel(item.GetRange(2, Sql.Match(item, 1) - 2), ",")[0], tables);
			if (k.Is("(") && item.Count > 1 && item[1].Is("SELECT"))
			{
				var inner = item.GetRange(1, Sql.Match(item, 0) - 1);
				var items = Sql.SelectItems(inner);
				return items.Count > 0 ? Infer(items[0], TablesOf(Sql.NormalizeNames(inner))) : new ColType(Ty.Unknown);
			}
			if (item.Count == 1 && k.Kind == TokKind.Var && m_vars.TryGetValue(k.Text.ToLowerInvariant(), out var v) && v.Type != null)
				return ColType.FromDecl(Sql.MapType(Sql.Tokenize(v.Type)));
			if (item.Count == 1 && k.Kind == TokKind.Str) return new ColType(Ty.NVarChar);
			if ((item.Count == 1 && k.IsName) || (item.Count == 3 && item[1].Is(".") && item[2].IsName))
				return ColType.FromDecl(ColumnDecl(tables, item[item.Count - 1].Text));
			return new ColType(Ty.Unknown);
		}

		static ColType FromValues(List<object[]> rows, int i)
		{
			Ty ty = Ty.Unknown;
			foreach (var r in rows)
			{
				switch (r[i])
				{
					case long l: if (ty == Ty.Unknown || ty == Ty.Int) ty = l > int.MaxValue || l < int.MinValue ? Ty.BigInt : Ty.Int; break;
					case double _: ty = Ty.Float; break;
					case string _: return new ColType(Ty.NVarChar);
					case byte[] _: return new ColType(Ty.VarBinary);
				}
			}
			// A column whose declared or inferred type is unknown and whose values are all null
			// (or that has no rows) comes out as nvarchar. SQL Server would report the
			// expression's real type.
			return new ColType(ty == Ty.Unknown ? Ty.NVarChar : ty);
		}
	}

	public static class Functions
	{
		/// <summary>Text form of a datetime in the database, rounded to SQL Server's 1/300 s steps.</summary>
		public static string Format(DateTime? d)
		{
			if (d == null) return null;
			double ticks300 = Math.Round(Math.Round(d.Value.TimeOfDay.TotalMilliseconds) * 0.3);
			return d.Value.Date.AddMilliseconds(Math.Round(ticks300 / 0.3)).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
		}

		static readonly string[] s_formats = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
			"yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss" };

		public static DateTime? ParseDate(object v)
		{
			if (v == null || v is DBNull) return null;
			if (v is DateTime dt) return dt;
			string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
			if (DateTime.TryParseExact(s, s_formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var r)) return r;
			if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out r)) return r;
			return null;
		}

		/// <summary>
		/// SQL Server also accepts the dateparts quarter, weekday, microsecond and nanosecond. This
		/// stub rejects them with error 155.
		/// </summary>
		static string Part(object p)
		{
			switch (Convert.ToString(p).ToLowerInvariant())
			{
				case "year": case "yy": case "yyyy": return "year";
				case "month": case "mm": case "m": return "month";
				case "day": case "dd": case "d": case "dayofyear": case "dy": case "y": return "day";
				case "week": case "wk": case "ww": return "week";
				case "hour": case "hh": return "hour";
				case "minute": case "mi": case "n": return "minute";
				case "second": case "ss": case "s": return "second";
				case "millisecond": case "ms": return "ms";
				default: throw new SqlError(155, "'" + p + "' is not a recognized datepart option.");
			}
		}

		public static string DateAdd(object part, object n, object date)
		{
			var d = ParseDate(date);
			if (d == null || n == null || n is DBNull) return null;
			double x = Convert.ToDouble(n, CultureInfo.InvariantCulture);
			int i = (int)x;
			switch (Part(part))
			{
				case "year": return Format(d.Value.AddYears(i));
				case "month": return Format(d.Value.AddMonths(i));
				case "week": return Format(d.Value.AddDays(7 * i));
				case "day": return Format(d.Value.AddDays(i));
				case "hour": return Format(d.Value.AddHours(i));
				case "minute": return Format(d.Value.AddMinutes(i));
				case "second": return Format(d.Value.AddSeconds(i));
				default: return Format(d.Value.AddMilliseconds(i));
			}
		}

		/// <summary>DATEDIFF: its int result, or SQL Server's error 535 when the count leaves the int range.</summary>
		public static long? DateDiff(object part, object a, object b)
		{
			long? d = Boundaries(part, a, b);
			if (d < int.MinValue || d > int.MaxValue)
				throw new SqlError(535, "The datediff function resulted in an overflow. The number of dateparts separating two date/time instances is too large. Try to use datediff with a less precise datepart.");
			return d;
		}

		/// <summary>Number of datepart boundaries crossed from a to b, as SQL Server counts them.</summary>
		static long? Boundaries(object part, object a, object b)
		{
			var x = ParseDate(a);
			var y = ParseDate(b);
			if (x == null || y == null) return null;
			DateTime p = x.Value, q = y.Value;
			switch (Part(part))
			{
				case "year": return q.Year - p.Year;
				case "month": return (q.Year - p.Year) * 12 + q.Month - p.Month;
				// SQL Server counts week boundaries, meaning Sundays crossed. This code counts
				// whole days divided by 7 instead. For example, a Saturday to the next day gives 0
				// here but 1 on SQL Server.
				case "week": return (long)(q.Date - p.Date).TotalDays / 7;
				case "day": return (long)(q.Date - p.Date).TotalDays;
				case "hour": return q.Ticks / TimeSpan.TicksPerHour - p.Ticks / TimeSpan.TicksPerHour;
				case "minute": return q.Ticks / TimeSpan.TicksPerMinute - p.Ticks / TimeSpan.TicksPerMinute;
				case "second": return q.Ticks / TimeSpan.TicksPerSecond - p.Ticks / TimeSpan.TicksPerSecond;
				default: return q.Ticks / TimeSpan.TicksPerMillisecond - p.Ticks / TimeSpan.TicksPerMillisecond;
			}
		}
	}
}
