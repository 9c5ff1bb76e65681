// Stand-in for the remote-management server's SQL Server database: the TDS 7.4 protocol as the
// managed System.Data.SqlClient speaks it (prelogin without encryption, login, SQL batches,
// sp_executesql RPC calls, transaction requests, result sets, row counts and errors).
using System.Globalization;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace VsaDatabase
{
	/// <summary>
	/// Serves one client connection over TDS. It reads request messages made of 8-byte-header
	/// packets and answers prelogin and login with fixed values. It runs SQL batches and
	/// sp_executesql calls on an Engine that login creates for this connection, and maps begin,
	/// commit and rollback requests onto SQLite transactions. Replies are token streams built by
	/// TokenWriter, which turns each engine ResultSet into column metadata and rows, and they go
	/// out split into 4096-byte packets. TdsReader decodes the RPC parameter values.
	/// </summary>
	public class TdsSession
	{
		const int PacketSize = 4096;
		static readonly byte[] s_collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
		static long s_nextTransaction;

		readonly NetworkStream m_stream;
		Engine m_engine;
		long m_transaction;

		public TdsSession(TcpClient client)
		{
			m_stream = client.GetStream();
		}

		public void Run()
		{
			try
			{
				while (true)
				{
					var msg = ReadMessage(out byte type, out byte status);
					if (msg == null) break;
					if ((status & 0x18) != 0 && m_engine != null)
					{
						// RESETCONNECTION: a pooled connection is being reused
						m_engine.Reset();
						m_transaction = 0;
					}
					switch (type)
					{
						case 0x12: Send(PreLogin()); break;
						case 0x10: Send(Login()); break;
						case 0x01: Send(Batch(msg)); break;
						case 0x03: Send(Rpc(msg)); break;
						case 0x0E: Send(Transaction(msg)); break;
						// An attention (cancel) is answered with a DONE carrying the attention
						// flag 0x20. Requests run to completion before the next message is read,
						// so there is nothing left to stop.
						case 0x06: var w = new TokenWriter(); w.Done(0xFD, 0x20, 0, 0); Send(w.ToArray()); break;
					}
				}
			}
			catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
			{
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("session: " + e);
			}
			finally
			{
				m_engine?.Dispose();
				m_stream.Dispose();
			}
		}

		// ---- packets ----

		byte[] ReadMessage(out byte type, out byte status)
		{
			var data = new MemoryStream();
			type = status = 0;
			bool first = true;
			while (true)
			{
				var header = ReadExact(8);
				if (header == null) return null;
				if (first) { type = header[0]; status = header[1]; first = false; }
				int length = (header[2] << 8) | header[3];
				var body = ReadExact(length - 8);
				if (body == null) return null;
				data.Write(body, 0, body.Length);
				if ((header[1] & 0x01) != 0) return data.ToArray();
			}
		}

		byte[] ReadExact(int n)
		{
			var buf = new byte[n];
			int got = 0;
			while (got < n)
			{
				int r = m_stream.Read(buf, got, n - got);
				if (r <= 0) return null;
				got += r;
			}
			return buf;
		}

		void Send(byte[] payload)
		{
			int offset = 0;
			byte id = 1;
			do
			{
				int len = Math.Min(PacketSize - 8, payload.Length - offset);
				bool last = offset + len >= payload.Length;
				var packet = new byte[len + 8];
				packet[0] = 0x04;
				packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)((len + 8) >> 8);
				packet[3] = (byte)(len + 8);
				packet[6] = id++;
				Buffer.BlockCopy(payload, offset, packet, 8, len);
				m_stream.Write(packet, 0, packet.Length);
				offset += len;
			}
			while (offset < payload.Length);
		}

		// ---- login ----

		static byte[] PreLogin()
		{
			// options: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; then their data
			byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
			var ms = new MemoryStream();
			int offset = data.Length * 5 + 1;
			for (int i = 0; i < data.Length; i++)
			{
				ms.WriteByte((byte)i);
				ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
				ms.WriteByte((byte)(data[i].Length >> 8)); ms.WriteByte((byte)data[i].Length);
				offset += data[i].Length;
			}
			ms.WriteByte(0xFF);
			foreach (var d in data) ms.Write(d, 0, d.Length);
			return ms.ToArray();
		}

		byte[] Login()
		{
			m_engine = new Engine();
			var w = new TokenWriter();
			// Each login succeeds: the login message's user, password and database are never read,
			// and the answer always names ksubscribers as the database.
			w.EnvChange(1, "ksubscribers", "master");
			w.EnvChangeBytes(7, s_collation, new byte[0]);
			w.EnvChange(2, "us_english", "");
			// LOGINACK
			var ack = new TokenWriter();
			ack.Byte(1);
			ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			ack.BVarChar("Microsoft SQL Server");
			ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
			w.Byte(0xAD);
			w.UShort(ack.Length);
			w.Bytes(ack.ToArray());
			w.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
			w.Done(0xFD, 0, 0, 0);
			return w.ToArray();
		}

		// ---- requests ----

		static int SkipHeaders(byte[] msg) => msg.Length >= 4 ? BitConverter.ToInt32(msg, 0) : 0;

		byte[] Batch(byte[] msg)
		{
			int start = SkipHeaders(msg);
			string sql = Encoding.Unicode.GetString(msg, start, msg.Length - start);
			return Execute(sql, new Dictionary<string, Var>(), false);
		}

		byte[] Rpc(byte[] msg)
		{
			var r = new TdsReader(msg, SkipHeaders(msg));
			int nameLen = r.UShort();
			string proc = nameLen == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Chars(nameLen);
			r.UShort();   // option flags
			var values = new List<KeyValuePair<string, Var>>();
			string notSupplied = null;
			while (r.Pos < msg.Length && msg[r.Pos] != 0xFF && msg[r.Pos] != 0x80)
			{
				string name = r.Chars(r.Byte());
				// Status flags: 0x02 asks for the parameter's default value (SqlClient's C# null); an
				// sp_executesql parameter has none.
				if ((r.Byte() & 0x02) != 0 && values.Count >= 2 && notSupplied == null) notSupplied = name;
				values.Add(new KeyValuePair<string, Var>(name, r.Value()));
			}
			// Only sp_executesql runs. Any other procedure, called by name or by id, gets error
			// 2812 as though it did not exist, unlike SQL Server, which runs a stored procedure
			// that is defined.
			if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0 || notSupplied != null)
			{
				var w = new TokenWriter();
				if (notSupplied != null)
					w.Error(8178, "The parameterized query '(" + values[1].Value.Value + ")" + values[0].Value.Value + "' expects the parameter '" + notSupplied + "', which was not supplied.");
				else
					w.Error(2812, "Could not find stored procedure '" + proc + "'.");
				w.Done(0xFE, 0x02, 0, 0);
				return w.ToArray();
			}
			var parameters = new Dictionary<string, Var>();
			for (int i = 2; i < values.Count; i++)
			{
				string name = values[i].Key.Trim().ToLowerInvariant();
				parameters[name.StartsWith("@") ? name : "@" + name] = values[i].Value;
			}
			return Execute(Convert.ToString(values[0].Value.Value), parameters, true);
		}

		byte[] Execute(string sql, Dictionary<string, Var> parameters, bool rpc)
		{
			var output = new List<object>();
			var w = new TokenWriter();
			SqlError error = null;
			try
			{
				m_engine.ExecuteBatch(sql, parameters, output);
			}
			catch (SqlError e)
			{
				error = e;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				// Failures other than SqlError go back as error 50000 with the exception's message
				// rather than a SQL Server error number.
				error = new SqlError(50000, e.Message);
			}
			byte inner = rpc ? (byte)0xFF : (byte)0xFD;
			foreach (var o in output)
			{
				if (o is ResultSet rs)
				{
					w.Result(rs);
					w.Done(inner, 0x11, 0xC1, rs.Rows.Count);
				}
				else if (o is Done d)
					w.Done(inner, (ushort)(d.Count == null ? 0x01 : 0x11), (ushort)d.CurCmd, d.Count ?? 0);
			}
			if (error != null)
			{
				w.Error(error.Number, error.Message);
				w.Done(inner, 0x03, 0, 0);
			}
			if (rpc)
			{
				w.Byte(0x79);
				w.Int(error == null ? 0 : -6);
				w.Done(0xFE, 0, 0xE0, 0);
			}
			else
				w.Done(0xFD, 0, 0, 0);
			return w.ToArray();
		}

		byte[] Transaction(byte[] msg)
		{
			var r = new TdsReader(msg, SkipHeaders(msg));
			int request = r.UShort();
			var w = new TokenWriter();
			try
			{
				if (request == 5)
				{
					// The isolation level sent with the begin request is not read: each
					// transaction is SQLite's BEGIN IMMEDIATE, which takes the write lock at once.
					// A begin while one is open does not nest; it only gets a new transaction id.
					if (!m_engine.InTransaction) m_engine.Query("BEGIN IMMEDIATE");
					m_transaction = Interlocked.Increment(ref s_nextTransaction);
					w.EnvChangeBytes(8, BitConverter.GetBytes(m_transaction), new byte[0]);
				}
				else if (request == 7 || request == 8)
				{
					if (m_engine.InTransaction) m_engine.Query(request == 7 ? "COMMIT" : "ROLLBACK");
					w.EnvChangeBytes((byte)(request == 7 ? 9 : 10), new byte[0], BitConverter.GetBytes(m_transaction));
					m_transaction = 0;
				}
			}
			catch (SqlError e)
			{
				w.Error(e.Number, e.Message);
			}
			w.Done(0xFD, 0, 0, 0);
			return w.ToArray();
		}
	}

	/// <summary>Reads RPC parameter values.</summary>
	public class TdsReader
	{
		readonly byte[] m_b;
		public int Pos;

		public TdsReader(byte[] b, int pos) { m_b = b; Pos = pos; }

		public byte Byte() => m_b[Pos++];
		public int UShort() { int v = BitConverter.ToUInt16(m_b, Pos); Pos += 2; return v; }
		public int Int() { int v = BitConverter.ToInt32(m_b, Pos); Pos += 4; return v; }
		public byte[] Take(int n) { var r = new byte[n]; Buffer.BlockCopy(m_b, Pos, r, 0, n); Pos += n; return r; }
		public string Chars(int n) => Encoding.Unicode.GetString(Take(n * 2));

		byte[] Plp()
		{
			ulong total = BitConverter.ToUInt64(m_b, Pos);
			Pos += 8;
			if (total == ulong.MaxValue) return null;
			var ms = new MemoryStream();
			int chunk;
			while ((chunk = Int()) != 0) ms.Write(Take(chunk), 0, chunk);
			return ms.ToArray();
		}

		/// <summary>TYPE_INFO followed by the value.</summary>
		public Var Value()
		{
			byte type = Byte();
			switch (type)
			{
				case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: case 0x6E:
				{
					Byte();
					int len = Byte();
					if (len == 0) return new Var { Type = TypeName(type, 0) };
					var v = Take(len);
					return new Var { Type = TypeName(type, len), Value = Fixed(type, v) };
				}
				case 0x30: return new Var { Type = "tinyint", Value = (long)Byte() };
				case 0x34: return new Var { Type = "smallint", Value = (long)BitConverter.ToInt16(Take(2), 0) };
				case 0x38: return new Var { Type = "int", Value = (long)Int() };
				case 0x7F: return new Var { Type = "bigint", Value = BitConverter.ToInt64(Take(8), 0) };
				case 0x32: return new Var { Type = "bit", Value = (long)Byte() };
				case 0x3E: return new Var { Type = "float", Value = BitConverter.ToDouble(Take(8), 0) };
				case 0x3D: return new Var { Type = "datetime", Value = Fixed(0x6F, Take(8)) };
				case 0x6A: case 0x6C:
				{
					Byte();
					int precision = Byte(), scale = Byte();
					int len = Byte();
					var typeName = "decimal(" + precision + "," + scale + ")";
					if (len == 0) return new Var { Type = typeName };
					bool positive = Byte() == 1;
					var mag = new BigInteger(Take(len - 1), true, false);
					string digits = mag.ToString().PadLeft(scale + 1, '0');
					if (scale > 0) digits = digits.Insert(digits.Length - scale, ".");
					return new Var { Type = typeName, Value = decimal.Parse((positive ? "" : "-") + digits, CultureInfo.InvariantCulture) };
				}
				case 0x28: case 0x29: case 0x2A: case 0x2B:
				{
					int scale = type == 0x28 ? 0 : Byte();
					int len = Byte();
					if (len == 0) return new Var { Type = "datetime" };
					var v = Take(len);
					return new Var { Type = "datetime", Value = Time(type, scale, v) };
				}
				case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
				{
					int max = UShort();
					bool text = type != 0xA5 && type != 0xAD;
					if (text) Take(5);
					byte[] v;
					if (max == 0xFFFF) v = Plp();
					else
					{
						int len = UShort();
						v = len == 0xFFFF ? null : Take(len);
					}
					if (!text) return new Var { Type = "varbinary", Value = v };
					bool unicode = type == 0xE7 || type == 0xEF;
					return new Var { Type = "nvarchar", Value = v == null ? null : (unicode ? Encoding.Unicode.GetString(v) : Encoding.Latin1.GetString(v)) };
				}
				default:
					throw new SqlError(8009, "Unsupported parameter type 0x" + type.ToString("X2"));
			}
		}

		static string TypeName(byte type, int len)
		{
			switch (type)
			{
				case 0x26: return len == 8 ? "bigint" : len == 2 ? "smallint" : len == 1 ? "tinyint" : "int";
				case 0x68: return "bit";
				case 0x6D: case 0x6E: return "float";
				case 0x6F: return "datetime";
				default: return "uniqueidentifier";
			}
		}

		static object Fixed(byte type, byte[] v)
		{
			switch (type)
			{
				case 0x26: return v.Length == 8 ? BitConverter.ToInt64(v, 0) : v.Length == 4 ? BitConverter.ToInt32(v, 0) : v.Length == 2 ? BitConverter.ToInt16(v, 0) : (long)v[0];
				case 0x68: return (long)v[0];
				case 0x6D: return v.Length == 8 ? BitConverter.ToDouble(v, 0) : BitConverter.ToSingle(v, 0);
				case 0x6E: return v.Length == 8 ? (double)(((long)BitConverter.ToInt32(v, 0) << 32) | BitConverter.ToUInt32(v, 4)) / 10000 : BitConverter.ToInt32(v, 0) / 10000.0;
				case 0x6F:
					if (v.Length == 4) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2));
					return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) * 10 / 3.0));
				default: return new Guid(v);
			}
		}

		static DateTime Time(byte type, int scale, byte[] v)
		{
			int timeLen = type == 0x28 ? 0 : v.Length - 3 - (type == 0x2B ? 2 : 0);
			long ticks = 0;
			for (int i = timeLen - 1; i >= 0; i--) ticks = (ticks << 8) | v[i];
			for (int i = scale; i < 7; i++) ticks *= 10;
			int days = v[timeLen] | (v[timeLen + 1] << 8) | (v[timeLen + 2] << 16);
			return new DateTime(1, 1, 1).AddDays(days).AddTicks(type == 0x28 ? 0 : ticks);
		}
	}

	/// <summary>Writes TDS tokens.</summary>
	public class TokenWriter
	{
		readonly MemoryStream m_ms = new MemoryStream();
		static readonly byte[] s_collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		public int Length => (int)m_ms.Length;
		public byte[] ToArray() => m_ms.ToArray();
		public void Byte(byte b) => m_ms.WriteByte(b);
		public void Bytes(byte[] b) => m_ms.Write(b, 0, b.Length);
		public void UShort(int v) => Bytes(BitConverter.GetBytes((ushort)v));
		public void Int(int v) => Bytes(BitConverter.GetBytes(v));
		public void Long(long v) => Bytes(BitConverter.GetBytes(v));

		public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
		public void UsVarChar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

		public void EnvChange(byte type, string newValue, string oldValue)
		{
			Byte(0xE3);
			UShort(3 + 2 * (newValue.Length + oldValue.Length));
			Byte(type);
			BVarChar(newValue);
			BVarChar(oldValue);
		}

		public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
		{
			Byte(0xE3);
			UShort(3 + newValue.Length + oldValue.Length);
			Byte(type);
			Byte((byte)newValue.Length);
			Bytes(newValue);
			Byte((byte)oldValue.Length);
			Bytes(oldValue);
		}

		public void Done(byte token, ushort status, ushort curCmd, long count)
		{
			Byte(token);
			UShort(status);
			UShort(curCmd);
			Long(count);
		}

		public void Error(int number, string message)
		{
			var e = new TokenWriter();
			e.Int(number);
			e.Byte(1);
			e.Byte(16);
			e.UsVarChar(message);
			e.BVarChar("VsaDatabase");
			e.BVarChar("");
			e.Int(1);
			Byte(0xAA);
			UShort(e.Length);
			Bytes(e.ToArray());
		}

		public void Result(ResultSet rs)
		{
			Byte(0x81);
			UShort(rs.Names.Count);
			var plp = new bool[rs.Names.Count];
			for (int i = 0; i < rs.Names.Count; i++)
			{
				var t = rs.Types[i];
				Int(0);
				UShort(0x0009);   // nullable, updatable unknown
				switch (t.Ty)
				{
					case Ty.Int: Byte(0x26); Byte(4); break;
					case Ty.BigInt: Byte(0x26); Byte(8); break;
					case Ty.SmallInt: Byte(0x26); Byte(2); break;
					case Ty.TinyInt: Byte(0x26); Byte(1); break;
					case Ty.Bit: Byte(0x68); Byte(1); break;
					case Ty.Float: Byte(0x6D); Byte(8); break;
					case Ty.DateTime: Byte(0x6F); Byte(8); break;
					case Ty.Guid: Byte(0x24); Byte(16); break;
					case Ty.Decimal: Byte(0x6C); Byte(17); Byte(t.Precision); Byte(t.Scale); break;
					case Ty.VarBinary:
						plp[i] = rs.Rows.Any(r => r[i] is byte[] b && b.Length > 8000);
						Byte(0xA5); UShort(plp[i] ? 0xFFFF : 8000);
						break;
					default:
						plp[i] = rs.Rows.Any(r => Text(r[i])?.Length > 4000);
						Byte(0xE7); UShort(plp[i] ? 0xFFFF : 8000); Bytes(s_collation);
						break;
				}
				BVarChar(rs.Names[i]);
			}
			foreach (var row in rs.Rows)
			{
				Byte(0xD1);
				for (int i = 0; i < row.Length; i++) Value(rs.Types[i], row[i], plp[i]);
			}
		}

		static string Text(object v) => v == null ? null : v is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(v, CultureInfo.InvariantCulture);

		void Value(ColType t, object v, bool plp)
		{
			switch (t.Ty)
			{
				case Ty.Int: case Ty.BigInt: case Ty.SmallInt: case Ty.TinyInt: case Ty.Bit:
				{
					long? n = ToLong(v);
					int size = t.Ty == Ty.BigInt ? 8 : t.Ty == Ty.Int ? 4 : t.Ty == Ty.SmallInt ? 2 : 1;
					if (n == null) { Byte(0); return; }
					Byte((byte)size);
					Bytes(BitConverter.GetBytes(t.Ty == Ty.Bit ? (n != 0 ? 1L : 0L) : n.Value).Take(size).ToArray());
					return;
				}
				case Ty.Float:
				{
					if (v == null || !double.TryParse(Text(v), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) { Byte(0); return; }
					Byte(8);
					Bytes(BitConverter.GetBytes(d));
					return;
				}
				case Ty.DateTime:
				{
					var d = Functions.ParseDate(v);
					if (d == null) { Byte(0); return; }
					var span = d.Value - new DateTime(1900, 1, 1);
					int days = (int)Math.Floor(span.TotalDays);
					double ms = (span - TimeSpan.FromDays(days)).TotalMilliseconds;
					Byte(8);
					Int(days);
					Int((int)Math.Round(ms * 0.3));
					return;
				}
				case Ty.Guid:
				{
					if (v == null || !Guid.TryParse(Text(v), out var g)) { Byte(0); return; }
					Byte(16);
					Bytes(g.ToByteArray());
					return;
				}
				case Ty.Decimal:
				{
					if (v == null || !decimal.TryParse(Text(v), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal m)) { Byte(0); return; }
					var mag = new BigInteger(Math.Abs(m) * (decimal)Math.Pow(10, t.Scale));
					var bytes = new byte[16];
					mag.ToByteArray(true, false).CopyTo(bytes, 0);
					Byte(17);
					Byte((byte)(m < 0 ? 0 : 1));
					Bytes(bytes);
					return;
				}
				case Ty.VarBinary:
					Raw(v == null ? null : v as byte[] ?? Encoding.UTF8.GetBytes(Text(v)), plp);
					return;
				default:
					Raw(v == null ? null : Encoding.Unicode.GetBytes(Text(v)), plp);
					return;
			}
		}

		void Raw(byte[] b, bool plp)
		{
			if (!plp)
			{
				if (b == null) { UShort(0xFFFF); return; }
				UShort(b.Length);
				Bytes(b);
				return;
			}
			if (b == null) { Long(-1); return; }
			Long(b.Length);
			if (b.Length > 0) { Int(b.Length); Bytes(b); }
			Int(0);
		}

		static long? ToLong(object v)
		{
			switch (v)
			{
				case null: return null;
				case long l: return l;
				case double d: return (long)d;
				default:
					if (bool.TryParse(Text(v), out bool b)) return b ? 1 : 0;
					if (long.TryParse(Text(v), NumberStyles.Integer, CultureInfo.InvariantCulture, out long r)) return r;
					if (double.TryParse(Text(v), NumberStyles.Float, CultureInfo.InvariantCulture, out double f)) return (long)f;
					return null;
			}
		}
	}
}
