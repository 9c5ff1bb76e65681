// Stand-in for the remote-management server's SQL Server database: a small TDS server on
// 127.0.0.1 that runs the project's T-SQL on SQLite.
// Settings (environment): VSA_DB_PORT (default 14330), VSA_DB_FILE (default data/vsa.db beside
// this project), VSA_DB_SCHEMA (default db/schema.sql of the repository), VSA_DB_SEED (rows that a
// new data file gets after the schema, e.g. example/data.sql; none by default).
using System.Net;
using System.Net.Sockets;

namespace VsaDatabase
{
	public static class Program
	{
		const string SystemViews = @"
			CREATE VIEW IF NOT EXISTS sysobjects AS SELECT rowid AS id, name, CASE type WHEN 'view' THEN 'V' ELSE 'U' END AS xtype
				FROM sqlite_master WHERE type IN ('table', 'view');
			CREATE VIEW IF NOT EXISTS syscolumns AS SELECT o.id AS id, p.name COLLATE NOCASE AS name
				FROM sysobjects o JOIN pragma_table_info(o.name) p";

		public static int Main(string[] args)
		{
			string root = FindRoot();
			int port = int.Parse(Environment.GetEnvironmentVariable("VSA_DB_PORT") ?? "14330");
			string file = Environment.GetEnvironmentVariable("VSA_DB_FILE") ?? Path.Combine(root, "stubs", "VsaDatabase", "data", "vsa.db");
			string schema = Environment.GetEnvironmentVariable("VSA_DB_SCHEMA") ?? Path.Combine(root, "db", "schema.sql");
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
			bool fresh = !File.Exists(file) || new FileInfo(file).Length == 0;
			Engine.DataFile = file;
			using (var engine = new Engine())
			{
				foreach (var sql in SystemViews.Split(';')) engine.Query(sql);
				if (fresh)
				{
					try
					{
						engine.ExecuteBatch(File.ReadAllText(schema), new Dictionary<string, Var>(), new List<object>());
						string seed = Environment.GetEnvironmentVariable("VSA_DB_SEED");
						if (!string.IsNullOrEmpty(seed)) engine.ExecuteBatch(File.ReadAllText(seed), new Dictionary<string, Var>(), new List<object>());
					}
					catch (Exception e)
					{
						Console.Error.WriteLine("schema " + schema + ": " + e.Message);
						engine.Dispose();
						File.Delete(file);
						return 1;
					}
					Console.WriteLine("created " + file + " from " + schema);
				}
			}
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("listening on 127.0.0.1:" + port);
			while (true)
			{
				var client = listener.AcceptTcpClient();
				client.NoDelay = true;
				new Thread(new TdsSession(client).Run) { IsBackground = true }.Start();
			}
		}

		/// <summary>The repository root: the folder above stubs/ holding db/, searched upwards from here.</summary>
		static string FindRoot()
		{
			foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
			{
				for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
					if (Directory.Exists(Path.Combine(d.FullName, "stubs", "VsaDatabase"))) return d.FullName;
			}
			return Directory.GetCurrentDirectory();
		}
	}
}
