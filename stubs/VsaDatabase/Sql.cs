// Stand-in for the remote-management server's SQL Server database: T-SQL tokens, statement
// splitting and the rewriting of the T-SQL that the project sends into SQLite's dialect.
using System.Text;

namespace VsaDatabase
{
	/// <summary>
	/// Breaks T-SQL text into tokens, groups them into statements with nested IF/ELSE and BEGIN…END
	/// blocks, and rewrites a statement's tokens into SQLite SQL. In the rewrite, dbo and tempdb
	/// prefixes are dropped, SQL Server column types become SQLite declared types, TOP becomes
	/// LIMIT, date conversions become todatetime calls and + between text becomes ||. A statement
	/// ends at a semicolon or at the next statement keyword outside parentheses and CASE, so a
	/// batch need not use semicolons.
	/// </summary>
	public enum TokKind { Word, Quoted, Str, Num, Var, Op }

	public class Tok
	{
		public TokKind Kind;
		public string Text;
		public Tok(TokKind kind, string text) { Kind = kind; Text = text; }
		public bool Is(string word) => (Kind == TokKind.Word || Kind == TokKind.Op) && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
		public bool IsName => Kind == TokKind.Word || Kind == TokKind.Quoted;
		public override string ToString() => Text;
	}

	/// <summary>One T-SQL statement of a batch: a plain statement or IF/BEGIN/DECLARE/SET/EXEC.</summary>
	public class Stmt
	{
		public string Kind;              // SELECT, INSERT, IF, BLOCK, DECLARE, SET, EXEC, ...
		public List<Tok> Toks = new List<Tok>();
		public List<Tok> Cond;           // IF condition
		public Stmt Then, Else;
		public List<Stmt> Body;          // BEGIN ... END
	}

	public static class Sql
	{
		static readonly HashSet<string> StartWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{ "SELECT", "INSERT", "UPDATE", "DELETE", "IF", "ELSE", "BEGIN", "END", "DECLARE", "SET", "EXEC", "EXECUTE",
		  "ALTER", "DROP", "CREATE", "WITH", "WHILE", "RETURN", "TRUNCATE", "PRINT", "USE", "COMMIT", "ROLLBACK" };

		public static List<Tok> Tokenize(string s)
		{
			var list = new List<Tok>();
			int i = 0;
			while (i < s.Length)
			{
				char c = s[i];
				if (char.IsWhiteSpace(c)) { i++; continue; }
				if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
				if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
				{
					int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
					i = e < 0 ? s.Length : e + 2;
					continue;
				}
				if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'') { i++; c = '\''; }
				if (c == '\'')
				{
					var sb = new StringBuilder();
					i++;
					// A string with no closing quote takes the rest of the text here, where SQL
					// Server fails with an unclosed quotation mark error.
					while (i < s.Length)
					{
						if (s[i] == '\'')
						{
							if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
							i++;
							break;
						}
						sb.Append(s[i++]);
					}
					list.Add(new Tok(TokKind.Str, sb.ToString()));
					continue;
				}
				if (c == '[' || c == '"')
				{
					char close = c == '[' ? ']' : '"';
					// The name ends at the first ] or ", so a doubled ]] or "" inside a quoted
					// name cuts the name short here, while SQL Server reads the pair as one
					// character.
					int e = s.IndexOf(close, i + 1);
					if (e < 0) e = s.Length;
					list.Add(new Tok(TokKind.Quoted, s.Substring(i + 1, e - i - 1)));
					i = e + 1;
					continue;
				}
				if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
				{
					int st = i++;
					while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
					list.Add(new Tok(c == '@' ? TokKind.Var : TokKind.Word, s.Substring(st, i - st)));
					continue;
				}
				if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
				{
					int st = i;
					while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
					list.Add(new Tok(TokKind.Num, s.Substring(st, i - st)));
					continue;
				}
				string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
				if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "||" || two == "!<" || two == "!>")
				{
					list.Add(new Tok(TokKind.Op, two));
					i += 2;
					continue;
				}
				list.Add(new Tok(TokKind.Op, c.ToString()));
				i++;
			}
			return list;
		}

		// ---- statement splitting ----

		public static List<Stmt> Parse(List<Tok> t)
		{
			int i = 0;
			var list = new List<Stmt>();
			while (i < t.Count)
			{
				var s = ParseStatement(t, ref i);
				if (s != null) list.Add(s);
			}
			return list;
		}

		static bool IsBlockBegin(List<Tok> t, int i) =>
			t[i].Is("BEGIN") && !(i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION")));

		static Stmt ParseStatement(List<Tok> t, ref int i)
		{
			while (i < t.Count && t[i].Is(";")) i++;
			if (i >= t.Count) return null;
			if (IsBlockBegin(t, i))
			{
				i++;
				var block = new Stmt { Kind = "BLOCK", Body = new List<Stmt>() };
				while (i < t.Count && !t[i].Is("END"))
				{
					var s = ParseStatement(t, ref i);
					if (s != null) block.Body.Add(s);
					while (i < t.Count && t[i].Is(";")) i++;
				}
				i++;
				return block;
			}
			if (t[i].Is("IF"))
			{
				var st = new Stmt { Kind = "IF", Cond = new List<Tok>() };
				i++;
				int depth = 0;
				while (i < t.Count)
				{
					if (t[i].Is("(")) depth++;
					else if (t[i].Is(")")) depth--;
					else if (depth == 0 && t[i].Kind == TokKind.Word && StartWords.Contains(t[i].Text)) break;
					st.Cond.Add(t[i++]);
				}
				st.Then = ParseStatement(t, ref i);
				int j = i;
				while (j < t.Count && t[j].Is(";")) j++;
				if (j < t.Count && t[j].Is("ELSE"))
				{
					i = j + 1;
					st.Else = ParseStatement(t, ref i);
				}
				return st;
			}
			var stmt = new Stmt { Kind = t[i].Text.ToUpperInvariant() };
			if (stmt.Kind == "EXECUTE") stmt.Kind = "EXEC";
			int d = 0, caseDepth = 0;
			bool seenValues = false, seenSet = false, seenSelect = false;
			stmt.Toks.Add(t[i++]);
			while (i < t.Count)
			{
				var k = t[i];
				if (k.Is("(")) d++;
				else if (k.Is(")")) d--;
				else if (d == 0 && k.Is(";")) { i++; break; }
				else if (k.Is("CASE")) caseDepth++;
				else if (k.Is("END") && caseDepth > 0) caseDepth--;
				else if (d == 0 && caseDepth == 0 && k.Kind == TokKind.Word && StartWords.Contains(k.Text))
				{
					var prev = stmt.Toks[stmt.Toks.Count - 1];
					bool go = false;
					if (k.Is("SELECT"))
						go = (stmt.Kind == "INSERT" && !seenValues) || (stmt.Kind == "WITH" && !seenSelect) || stmt.Kind == "CREATE"
							|| prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT");
					else if (k.Is("SET"))
						go = stmt.Kind == "UPDATE" && !seenSet;
					if (!go) break;
					if (k.Is("SELECT")) seenSelect = true;
					if (k.Is("SET")) seenSet = true;
				}
				if (k.Is("VALUES")) seenValues = true;
				stmt.Toks.Add(k);
				i++;
			}
			return stmt;
		}

		// ---- names ----

		/// <summary>tempdb.dbo.x, dbo.x, [dbo].[x] -> x; Hermes.x -> Hermes_x.</summary>
		public static List<Tok> NormalizeNames(List<Tok> t)
		{
			var r = new List<Tok>();
			for (int i = 0; i < t.Count; i++)
			{
				if (t[i].IsName && i + 2 < t.Count && t[i + 1].Is("."))
				{
					string first = t[i].Text.ToLowerInvariant();
					if (first == "tempdb" && t[i + 2].Is(".")) { i += 2; continue; }
					if (first == "tempdb" && i + 4 < t.Count && t[i + 3].Is(".")) { i += 3; continue; }
					if (first == "dbo" || first == "tempdb") { i += 1; continue; }
					if (first == "hermes" && t[i + 2].IsName)
					{
						r.Add(new Tok(TokKind.Word, "Hermes_" + t[i + 2].Text));
						i += 2;
						continue;
					}
				}
				r.Add(t[i]);
			}
			return r;
		}

		public static string NormalizeName(string name)
		{
			var t = NormalizeNames(Tokenize(name));
			return t.Count == 0 ? name : t[t.Count - 1].Text;
		}

		public static int Match(List<Tok> t, int open)
		{
			int d = 0;
			for (int i = open; i < t.Count; i++)
			{
				if (t[i].Is("(")) d++;
				else if (t[i].Is(")") && --d == 0) return i;
			}
			return t.Count - 1;
		}

		public static string Join(List<Tok> t)
		{
			var sb = new StringBuilder();
			foreach (var k in t)
			{
				if (sb.Length > 0) sb.Append(' ');
				switch (k.Kind)
				{
					case TokKind.Str: sb.Append('\'').Append(k.Text.Replace("'", "''")).Append('\''); break;
					case TokKind.Quoted: sb.Append('"').Append(k.Text).Append('"'); break;
					case TokKind.Var: sb.Append(k.Text.ToLowerInvariant()); break;
					default: sb.Append(k.Text); break;
				}
			}
			return sb.ToString();
		}

		static Tok W(string s) => new Tok(TokKind.Word, s);
		static Tok O(string s) => new Tok(TokKind.Op, s);

		// ---- types ----

		/// <summary>SQL Server type text -> declared type in SQLite that keeps the SQL Server type visible.</summary>
		public static string MapType(List<Tok> type)
		{
			string name = type[0].Text.ToLowerInvariant();
			string args = type.Count > 1 ? string.Concat(type.Skip(1).Select(k => k.Text)) : "";
			switch (name)
			{
				case "int": case "integer": case "bigint": case "smallint": case "tinyint": case "bit": return name;
				case "float": case "real": case "money": return "float";
				case "datetime": case "smalldatetime": case "datetime2": case "date": return "datetime_text";
				case "numeric": case "decimal": return "decimal_text" + (args == "" ? "(18,0)" : args);
				case "uniqueidentifier": return "guid_text COLLATE NOCASE";
				case "varbinary": case "binary": case "image": return "varbinary";
				default: return (args.Contains("max", StringComparison.OrdinalIgnoreCase) || args == "" ? name : name + args) + " COLLATE NOCASE";
			}
		}

		/// <summary>A column definition of CREATE TABLE / ALTER TABLE ADD in SQLite form.</summary>
		public static List<Tok> ColumnDef(List<Tok> def)
		{
			if (def[0].Is("CONSTRAINT") || def[0].Is("PRIMARY") || def[0].Is("UNIQUE") || def[0].Is("FOREIGN")) return def;
			var r = new List<Tok> { def[0] };
			int i = 1;
			var type = new List<Tok> { def[i++] };
			if (i < def.Count && def[i].Is("("))
			{
				int e = Match(def, i);
				type.AddRange(def.GetRange(i, e - i + 1));
				i = e + 1;
			}
			bool identity = false;
			var rest = new List<Tok>();
			for (; i < def.Count; i++)
			{
				if (def[i].Is("IDENTITY"))
				{
					identity = true;
					if (i + 1 < def.Count && def[i + 1].Is("(")) i = Match(def, i + 1);
				}
				else if (def[i].Is("DEFAULT"))
				{
					rest.Add(def[i]);
					var expr = new List<Tok>();
					int j = i + 1;
					if (def[j].Is("(")) { int e = Match(def, j); expr = def.GetRange(j + 1, e - j - 1); i = e; }
					else if (j + 1 < def.Count && def[j + 1].Is("(")) { int e = Match(def, j + 1); expr = def.GetRange(j, e - j + 1); i = e; }
					else { expr.Add(def[j]); i = j; }
					if (expr.Count > 0 && (expr[0].Is("GETDATE") || expr[0].Is("CURRENT_TIMESTAMP")))
						rest.Add(W("(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))"));
					else { rest.Add(O("(")); rest.AddRange(expr); rest.Add(O(")")); }
				}
				else if (def[i].Is("CLUSTERED") || def[i].Is("NONCLUSTERED")) { }
				else rest.Add(def[i]);
			}
			if (identity)
			{
				// IDENTITY's seed and increment are skipped, and the column becomes INTEGER
				// PRIMARY KEY AUTOINCREMENT with its declared type and other options dropped.
				// Values then follow SQLite's numbering from 1 in steps of 1, whatever
				// IDENTITY(seed, increment) SQL Server would have used.
				r.Add(W("INTEGER PRIMARY KEY AUTOINCREMENT"));
				return r;
			}
			r.Add(W(MapType(type)));
			r.AddRange(rest);
			return r;
		}

		/// <summary>CREATE TABLE name ( defs ) -> SQLite text.</summary>
		public static string CreateTable(List<Tok> t)
		{
			int open = t.FindIndex(k => k.Is("("));
			int close = Match(t, open);
			var r = t.GetRange(0, open + 1);
			var defs = SplitTopLevel(t.GetRange(open + 1, close - open - 1), ",");
			for (int i = 0; i < defs.Count; i++)
			{
				if (i > 0) r.Add(O(","));
				r.AddRange(ColumnDef(defs[i]));
			}
			r.Add(O(")"));
			return Join(r);
		}

		public static List<List<Tok>> SplitTopLevel(List<Tok> t, string sep)
		{
			var parts = new List<List<Tok>> { new List<Tok>() };
			int d = 0;
			foreach (var k in t)
			{
				if (k.Is("(")) d++;
				else if (k.Is(")")) d--;
				if (d == 0 && k.Is(sep)) { parts.Add(new List<Tok>()); continue; }
				parts[parts.Count - 1].Add(k);
			}
			return parts;
		}

		// ---- expression rewriting ----

		/// <summary>Rewrites one statement's tokens (names already normalized) into SQLite SQL.</summary>
		public static string Translate(List<Tok> src, Func<string, bool> isTextColumn, Func<string, bool> isTextVar)
		{
			var t = new List<Tok>(src);
			// x IN ((SELECT ...)) -> x IN (SELECT ...)
			for (int i = 0; i + 2 < t.Count; i++)
			{
				if (t[i].Is("IN") && t[i + 1].Is("(") && t[i + 2].Is("(") && i + 3 < t.Count && t[i + 3].Is("SELECT") && Match(t, i + 2) == Match(t, i + 1) - 1)
				{
					t.RemoveAt(Match(t, i + 2));
					t.RemoveAt(i + 2);
				}
			}
			// INSERT without INTO; INSERT ... (SELECT ...)
			if (t.Count > 1 && t[0].Is("INSERT"))
			{
				if (!t[1].Is("INTO")) t.Insert(1, W("INTO"));
				int p = 3;
				if (p < t.Count && t[p].Is("(") && !(p + 1 < t.Count && t[p + 1].Is("SELECT"))) p = Match(t, p) + 1;
				if (p + 1 < t.Count && t[p].Is("(") && t[p + 1].Is("SELECT"))
				{
					int e = Match(t, p);
					t.RemoveAt(e);
					t.RemoveAt(p);
				}
			}
			// UPDATE t SET ... FROM t a JOIN b ... -> UPDATE t SET ... WHERE rowid IN (SELECT a.rowid FROM t a JOIN b ...)
			if (t.Count > 0 && t[0].Is("UPDATE"))
			{
				int from = -1, d = 0;
				for (int i = 1; i < t.Count; i++)
				{
					if (t[i].Is("(")) d++;
					else if (t[i].Is(")")) d--;
					else if (d == 0 && t[i].Is("FROM")) { from = i; break; }
				}
				if (from > 0)
				{
					// After the rewrite the FROM tables only feed the rowid subquery, so SET
					// expressions that name a joined table or its alias fail here, unlike SQL
					// Server's UPDATE … FROM. For UPDATE t SET x = 1 FROM t a JOIN b ON …, the
					// alias taken is a.
					string alias = from + 2 < t.Count && t[from + 2].IsName && !IsKeyword(t[from + 2].Text) ? t[from + 2].Text : t[from + 1].Text;
					var tail = t.GetRange(from, t.Count - from);
					t.RemoveRange(from, t.Count - from);
					t.AddRange(new[] { W("WHERE"), W("rowid"), W("IN"), O("("), W("SELECT"), W(alias + ".rowid") });
					t.AddRange(tail);
					t.Add(O(")"));
				}
			}
			// TOP n -> LIMIT n
			for (int i = 0; i < t.Count; i++)
			{
				if (!t[i].Is("SELECT")) continue;
				int p = i + 1;
				if (p < t.Count && t[p].Is("DISTINCT")) p++;
				if (p + 1 < t.Count && t[p].Is("TOP"))
				{
					var n = t[p + 1];
					int remove = 2;
					if (n.Is("(")) { n = t[p + 2]; remove = 4; }
					t.RemoveRange(p, remove);
					int d = 0, end = t.Count;
					for (int j = p; j < t.Count; j++)
					{
						if (t[j].Is("(")) d++;
						else if (t[j].Is(")") && --d < 0) { end = j; break; }
					}
					t.Insert(end, n);
					t.Insert(end, W("LIMIT"));
				}
			}
			var r = new List<Tok>();
			for (int i = 0; i < t.Count; i++)
			{
				var k = t[i];
				bool call = i + 1 < t.Count && t[i + 1].Is("(");
				if (k.Is("ISNULL") && call) r.Add(W("IFNULL"));
				else if (k.Is("CURRENT_TIMESTAMP") || (k.Is("GETDATE") && call)) { r.Add(W("getdate()")); if (call) i = Match(t, i + 1); }
				else if (k.Is("GETUTCDATE") && call) { r.Add(W("getutcdate()")); i = Match(t, i + 1); }
				else if (k.Is("SCOPE_IDENTITY") && call) { r.Add(new Tok(TokKind.Var, "@__identity")); i = Match(t, i + 1); }
				else if ((k.Is("DATEADD") || k.Is("DATEDIFF")) && call && i + 2 < t.Count)
				{
					r.Add(W(k.Text.ToLowerInvariant()));
					r.Add(O("("));
					r.Add(new Tok(TokKind.Str, t[i + 2].Text));
					i += 2;
				}
				else if (k.Is("CONVERT") && call)
				{
					// CONVERT(type, x) -> CAST(x AS type) / todatetime(x)
					int close = Match(t, i + 1);
					var inner = t.GetRange(i + 2, close - i - 2);
					var parts = SplitTopLevel(inner, ",");
					var type = parts[0];
					var expr = inner.GetRange(type.Count + 1, inner.Count - type.Count - 1);
					t.RemoveRange(i, close - i + 1);
					t.InsertRange(i, CastTokens(expr, type));
					i--;
				}
				else if (k.Is("CAST") && call)
				{
					int close = Match(t, i + 1);
					int d = 0, asAt = -1;
					for (int j = i + 2; j < close; j++)
					{
						if (t[j].Is("(")) d++;
						else if (t[j].Is(")")) d--;
						else if (d == 0 && t[j].Is("AS")) asAt = j;
					}
					var type = t.GetRange(asAt + 1, close - asAt - 1);
					if (!IsDateType(type[0].Text)) { r.Add(k); continue; }
					var expr = t.GetRange(i + 2, asAt - i - 2);
					t.RemoveRange(i, close - i + 1);
					t.InsertRange(i, CastTokens(expr, type));
					i--;
				}
				else if (k.Is("object_id") && call && t[i + 2].Kind == TokKind.Str)
				{
					r.AddRange(new[] { O("("), W("SELECT"), W("id"), W("FROM"), W("sysobjects"), W("WHERE"), W("name"), O("="),
						new Tok(TokKind.Str, NormalizeName(t[i + 2].Text)), W("COLLATE"), W("NOCASE"), O(")") });
					i = Match(t, i + 1);
				}
				else if (k.IsName && (k.Text.Equals("fn_ScopedOrgMachines", StringComparison.OrdinalIgnoreCase)
					|| k.Text.Equals("fn_GetFuncAccess", StringComparison.OrdinalIgnoreCase)) && call)
				{
					int close = Match(t, i + 1);
					var args = SplitTopLevel(t.GetRange(i + 2, close - i - 2), ",");
					string body = k.Text.Equals("fn_ScopedOrgMachines", StringComparison.OrdinalIgnoreCase) ? Procedures.ScopedOrgMachines : Procedures.GetFuncAccess;
					for (int a = 0; a < args.Count; a++) body = body.Replace("{" + a + "}", Join(args[a]));
					r.Add(W("(" + body + ")"));
					i = close;
				}
				else if (k.Is("+") && r.Count > 0 && i + 1 < t.Count && (IsText(r[r.Count - 1], isTextColumn, isTextVar) || IsText(t[i + 1], isTextColumn, isTextVar)))
					r.Add(O("||"));
				else if (k.Is("AS") && i + 1 < t.Count && t[i + 1].Kind == TokKind.Str)
				{
					r.Add(k);
					r.Add(new Tok(TokKind.Quoted, t[++i].Text));
				}
				else if (k.Kind == TokKind.Num && k.Text.Length > 18 && !k.Text.Contains('.'))
					r.Add(new Tok(TokKind.Str, k.Text));   // agent ids beyond 64-bit integers stay exact as text
				else r.Add(k);
			}
			return Join(r);
		}

		static bool IsDateType(string s) => s.StartsWith("date", StringComparison.OrdinalIgnoreCase) || s.Equals("smalldatetime", StringComparison.OrdinalIgnoreCase);

		static List<Tok> CastTokens(List<Tok> expr, List<Tok> type)
		{
			var r = new List<Tok>();
			if (IsDateType(type[0].Text))
			{
				r.Add(W("todatetime"));
				r.Add(O("("));
				r.AddRange(expr);
				r.Add(O(")"));
				return r;
			}
			r.Add(W("CAST"));
			r.Add(O("("));
			r.AddRange(expr);
			r.Add(W("AS"));
			string m = MapType(type);
			r.Add(W(m.Contains("text") || m.Contains("COLLATE") ? "TEXT" : m));
			r.Add(O(")"));
			return r;
		}

		static bool IsText(Tok k, Func<string, bool> isTextColumn, Func<string, bool> isTextVar)
		{
			if (k.Kind == TokKind.Str) return true;
			if (k.Kind == TokKind.Var) return isTextVar(k.Text);
			if (k.IsName)
			{
				string n = k.Text;
				int dot = n.LastIndexOf('.');
				return isTextColumn(dot >= 0 ? n.Substring(dot + 1) : n);
			}
			return false;
		}

		static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{ "JOIN", "INNER", "LEFT", "RIGHT", "OUTER", "CROSS", "WHERE", "ON", "GROUP", "ORDER", "AS", "SET", "FROM" };

		public static bool IsKeyword(string s) => Keywords.Contains(s);

		/// <summary>The select-list items of the statement's outermost SELECT (empty when not found).</summary>
		public static List<List<Tok>> SelectItems(List<Tok> t)
		{
			int d = 0, start = -1;
			for (int i = 0; i < t.Count; i++)
			{
				if (t[i].Is("(")) d++;
				else if (t[i].Is(")")) d--;
				else if (d == 0 && t[i].Is("SELECT")) { start = i + 1; break; }
			}
			var items = new List<List<Tok>>();
			if (start < 0) return items;
			if (start < t.Count && t[start].Is("DISTINCT")) start++;
			if (start + 1 < t.Count && t[start].Is("TOP")) start += t[start + 1].Is("(") ? 4 : 2;
			int end = t.Count;
			d = 0;
			for (int i = start; i < t.Count; i++)
			{
				if (t[i].Is("(")) d++;
				else if (t[i].Is(")")) d--;
				else if (d == 0 && (t[i].Is("FROM") || t[i].Is("WHERE") || t[i].Is("ORDER") || t[i].Is("UNION"))) { end = i; break; }
			}
			foreach (var item in SplitTopLevel(t.GetRange(start, end - start), ","))
			{
				var x = item;
				if (x.Count > 2 && x[x.Count - 2].Is("AS")) x = x.GetRange(0, x.Count - 2);
				else if (x.Count > 1 && (x[x.Count - 1].IsName || x[x.Count - 1].Kind == TokKind.Str) && !x[x.Count - 2].Is(".") && !x[x.Count - 1].Is("END"))
					x = x.GetRange(0, x.Count - 1);
				items.Add(x);
			}
			return items;
		}
	}
}
