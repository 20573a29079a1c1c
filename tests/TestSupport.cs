using System;
using System.IO;
using Mono.Data.Sqlite;

namespace Tests
{
	/// <summary>Makes the SQLite files that stand in for the suite's databases from the shipped schemas.</summary>
	static class TestSupport
	{
		public static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "mltests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>Creates dbPath from the schema script (a path under the repository root), then runs the extra SQL.</summary>
		public static string CreateDb(string schema, string dbPath, params string[] sql)
		{
			using (SqliteConnection conn = new SqliteConnection("Data Source=" + dbPath))
			{
				conn.Open();
				Execute(conn, File.ReadAllText(Path.Combine(RepoRoot, schema)));
				foreach (string s in sql)
					Execute(conn, s);
			}
			return dbPath;
		}

		static void Execute(SqliteConnection conn, string sql)
		{
			using (SqliteCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.ExecuteNonQuery();
			}
		}

		public static string RepoRoot
		{
			get
			{
				string dir = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(dir, "Directory.Build.props")))
					dir = Path.GetDirectoryName(dir);
				return dir;
			}
		}
	}
}
