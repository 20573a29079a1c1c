using System;
using System.IO;
using System.Security;
using System.Text;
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

		/// <summary>Runs the SQL on the database, the values bound to its '?' marks in order, and returns the first value it gives.</summary>
		public static object Scalar(string db, string sql, params object[] values)
		{
			using (SqliteConnection conn = new SqliteConnection("Data Source=" + db))
			{
				conn.Open();
				using (SqliteCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = sql;
					foreach (object value in values)
						cmd.Parameters.Add(new SqliteParameter { Value = value });
					return cmd.ExecuteScalar();
				}
			}
		}

		static void Execute(SqliteConnection conn, string sql)
		{
			using (SqliteCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// A new application domain whose configuration file holds the settings (key, value, ...), as the
		/// host's App.config would; the components' singletons and settings stay in it.
		/// </summary>
		public static AppDomain NewDomain(string folder, params string[] settings)
		{
			StringBuilder xml = new StringBuilder("<?xml version=\"1.0\"?><configuration><appSettings>");
			for (int i = 0; i < settings.Length; i += 2)
				xml.AppendFormat("<add key=\"{0}\" value=\"{1}\"/>", settings[i], SecurityElement.Escape(settings[i + 1]));
			xml.Append("</appSettings></configuration>");
			string config = Path.Combine(folder, "app.config");
			File.WriteAllText(config, xml.ToString());
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			setup.ConfigurationFile = config;
			return AppDomain.CreateDomain(Path.GetFileName(folder), null, setup);
		}

		public static T Create<T>(AppDomain domain)
		{
			return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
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
