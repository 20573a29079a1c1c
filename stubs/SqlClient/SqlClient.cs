// Stand-in for SQL Server behind the System.Data.SqlClient members that the dashboard plug-in's MSSql backend calls
// (compiled into the part as internal classes, so they win over System.Data's). They hand on to
// Mono.Data.Sqlite: the connection string's server (Data Source) names a folder on this machine and
// its database (Initial Catalog) an existing SQLite file in it; user and password are not checked.
// Values get the types SQL Server gives (COUNT is Int32); DateTime parameters are bound as
// "yyyy-MM-dd HH:mm:ss[.fffffff]" text, the form the DATETIME columns hold.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
	internal class SqlConnectionStringBuilder : DbConnectionStringBuilder
	{
		public string DataSource
		{
			get { return Get("Data Source"); }
			set { this["Data Source"] = value; }
		}

		public string InitialCatalog
		{
			get { return Get("Initial Catalog"); }
			set { this["Initial Catalog"] = value; }
		}

		public bool IntegratedSecurity
		{
			set { this["Integrated Security"] = value; }
		}

		public string UserID
		{
			set { this["User ID"] = value; }
		}

		public string Password
		{
			set { this["Password"] = value; }
		}

		string Get(string keyword)
		{
			object value;
			return TryGetValue(keyword, out value) ? (string)value : "";
		}
	}

	internal class SqlConnection
	{
		internal SqliteConnection sqlite;

		public string ConnectionString { get; set; }

		public void Open()
		{
			SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
			sb.ConnectionString = ConnectionString;
			sqlite = new SqliteConnection("Data Source=" + Path.Combine(sb.DataSource, sb.InitialCatalog) + ";FailIfMissing=True");
			sqlite.Open();
		}

		public void Close()
		{
			if (sqlite != null)
				sqlite.Close();
		}
	}

	internal class SqlParameter
	{
		public string ParameterName { get; set; }
		public object Value { get; set; }
	}

	internal class SqlParameterCollection : List<SqlParameter>
	{
		public SqlParameter AddWithValue(string parameterName, object value)
		{
			SqlParameter p = new SqlParameter();
			p.ParameterName = parameterName;
			p.Value = value;
			Add(p);
			return p;
		}

		public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
		{
			return AddWithValue(parameterName, null);
		}
	}

	internal class SqlCommand
	{
		public SqlConnection Connection { get; set; }
		public string CommandText { get; set; }
		public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

		SqliteCommand Prepare()
		{
			SqliteCommand cmd = new SqliteCommand(CommandText, Connection.sqlite);
			foreach (SqlParameter p in Parameters)
			{
				object value = p.Value is DateTime ? ((DateTime)p.Value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", System.Globalization.CultureInfo.InvariantCulture) : p.Value;
				cmd.Parameters.Add(new SqliteParameter(p.ParameterName, value));
			}
			return cmd;
		}

		public object ExecuteScalar()
		{
			using (SqliteCommand cmd = Prepare())
			{
				object value = cmd.ExecuteScalar();
				return value is long ? (object)Convert.ToInt32(value) : value;
			}
		}

		public SqlDataReader ExecuteReader()
		{
			return new SqlDataReader(Prepare());
		}
	}

	internal class SqlDataReader
	{
		SqliteCommand command;
		SqliteDataReader reader;

		internal SqlDataReader(SqliteCommand cmd)
		{
			command = cmd;
			reader = cmd.ExecuteReader();
		}

		public bool Read()
		{
			return reader.Read();
		}

		public DateTime GetDateTime(int i)
		{
			return reader.GetDateTime(i);
		}

		public void Close()
		{
			reader.Close();
			command.Dispose();
		}
	}
}
