// Stand-in for the Jet OLE DB provider (Microsoft.Jet.OLEDB.4.0, System.Data.OleDb), which Mono does not have.
// It hands every call on to Mono.Data.Sqlite: the connection string's "Data Source=" names the SQLite file
// (it must exist; backslashes become '/'); every other key (Provider, Mode, User ID, Password, Jet OLEDB:...) is ignored.
// Compiled into each part that uses OleDb (<Compile Include="..\stubs\OleDb\*.cs" />, NoWarn CS0436), so these
// internal types win over System.Data's.
//
// Jet SQL translated before it reaches SQLite (only what the suite sends), outside '...' literals:
//   DELETE * FROM t  ->  DELETE FROM t
//   a Mod b          ->  a % b
//   UPDATE t SET t.c = ...  ->  UPDATE t SET c = ...   (SQLite takes no table name before a column it sets)
// Positional '?' parameters bind in order; [bracketed] names and a trailing ';' work in SQLite as they are.
// Not translated: '/' of two integers stays SQLite's integer division (Jet divides in floating point), and
// text compares by case unless the schema declares the column COLLATE NOCASE (Jet ignores case).
//
// Values come back with the types Jet gives, chosen by the column's declared type in the CREATE TABLE script,
// so schema scripts declare columns with these names:
//   INTEGER -> Int32    BYTE -> Byte    BIT -> Boolean (stored 0/1)    DATETIME -> DateTime    TEXT -> String
// Columns without a declared type (COUNT(*), other expressions): integers are Int32 (Int64 only when too big),
// others as SQLite gives them. DateTime values are stored as text "yyyy-MM-dd HH:mm:ss[.fffffff]" (local time
// as given, no zone), so they compare in order and read back unchanged.
// The typed getters (GetInt32, GetString, GetBoolean, ...) cast as the Jet provider does: the column must have that type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	/// <summary>
	/// Holds only five of the real enum's members, with the same values.
	/// </summary>
	internal enum OleDbType
	{
		Integer = 3,
		Date = 7,
		Boolean = 11,
		WChar = 130,
		VarWChar = 202
	}

	internal sealed class OleDbException : DbException
	{
		/// <summary>
		/// Carries only the SQLite message and inner exception; it has no Errors collection, unlike
		/// the real OleDbException.
		/// </summary>
		internal OleDbException(Exception inner) : base(inner.Message, inner)
		{
		}
	}

	internal sealed class OleDbConnection : DbConnection
	{
		string connectionString = string.Empty;
		internal SqliteConnection Inner;

		public OleDbConnection()
		{
		}

		public OleDbConnection(string connectionString)
		{
			this.connectionString = connectionString;
		}

		public override string ConnectionString
		{
			get { return connectionString; }
			set { connectionString = value ?? string.Empty; }
		}

		public override string Database { get { return string.Empty; } }

		/// <summary>The value of the connection string's Data Source key, unquoted.</summary>
		public override string DataSource
		{
			get
			{
				foreach (string part in connectionString.Split(';'))
				{
					int eq = part.IndexOf('=');
					if (eq > 0 && string.Equals(part.Substring(0, eq).Trim(), "Data Source", StringComparison.OrdinalIgnoreCase))
						return part.Substring(eq + 1).Trim().Trim('"');
				}
				return string.Empty;
			}
		}

		/// <summary>
		/// Gives the SQLite library version even on a closed connection, where the real property
		/// throws InvalidOperationException.
		/// </summary>
		public override string ServerVersion { get { return SqliteConnection.SQLiteVersion; } }

		public override ConnectionState State
		{
			get { return Inner == null ? ConnectionState.Closed : Inner.State; }
		}

		public override void Open()
		{
			string path = DataSource;
			if (Path.DirectorySeparatorChar == '/')
				path = path.Replace('\\', '/');
			Inner = new SqliteConnection("Data Source=" + path + ";FailIfMissing=True");
			try
			{
				Inner.Open();
			}
			catch (SqliteException e)
			{
				Inner.Dispose();
				Inner = null;
				throw new OleDbException(e);
			}
		}

		public override void Close()
		{
			if (Inner != null)
			{
				Inner.Dispose();
				Inner = null;
			}
		}

		/// <summary>
		/// On a closed connection Inner is null and this fails with NullReferenceException, where
		/// the real provider throws InvalidOperationException.
		/// </summary>
		public new OleDbTransaction BeginTransaction()
		{
			return new OleDbTransaction(this, Inner.BeginTransaction());
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			// The isolation level is ignored here, while the real provider asks for the level
			// given.
			return BeginTransaction();
		}

		public new OleDbCommand CreateCommand()
		{
			return new OleDbCommand(null, this);
		}

		protected override DbCommand CreateDbCommand()
		{
			return CreateCommand();
		}

		public override void ChangeDatabase(string databaseName)
		{
			throw new NotSupportedException();
		}

		public static void ReleaseObjectPool()
		{
			SqliteConnection.ClearAllPools();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Close();
			base.Dispose(disposing);
		}
	}

	internal sealed class OleDbTransaction : DbTransaction
	{
		readonly OleDbConnection connection;
		internal readonly SqliteTransaction Inner;

		internal OleDbTransaction(OleDbConnection connection, SqliteTransaction inner)
		{
			this.connection = connection;
			Inner = inner;
		}

		protected override DbConnection DbConnection { get { return connection; } }

		public override IsolationLevel IsolationLevel { get { return Inner.IsolationLevel; } }

		public override void Commit()
		{
			Inner.Commit();
		}

		public override void Rollback()
		{
			Inner.Rollback();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Inner.Dispose();
			base.Dispose(disposing);
		}
	}

	internal sealed class OleDbCommand : DbCommand
	{
		static readonly Regex deleteStar = new Regex(@"^\s*DELETE\s+\*\s+FROM\b", RegexOptions.IgnoreCase);
		static readonly Regex modOperator = new Regex(@"'[^']*'|\bMod\b", RegexOptions.IgnoreCase);
		static readonly Regex updateTable = new Regex(@"^\s*UPDATE\s+(\w+)\s+SET\b", RegexOptions.IgnoreCase);

		OleDbConnection connection;
		OleDbTransaction transaction;
		readonly OleDbParameterCollection parameters = new OleDbParameterCollection();

		public OleDbCommand()
		{
			CommandTimeout = 30;
			CommandType = CommandType.Text;
			UpdatedRowSource = UpdateRowSource.Both;
		}

		public OleDbCommand(string cmdText, OleDbConnection connection) : this()
		{
			CommandText = cmdText;
			this.connection = connection;
		}

		public override string CommandText { get; set; }
		public override int CommandTimeout { get; set; }
		public override CommandType CommandType { get; set; }
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }

		public new OleDbConnection Connection
		{
			get { return connection; }
			set { connection = value; }
		}

		protected override DbConnection DbConnection
		{
			get { return connection; }
			set { connection = (OleDbConnection)value; }
		}

		public new OleDbParameterCollection Parameters { get { return parameters; } }

		protected override DbParameterCollection DbParameterCollection { get { return parameters; } }

		public new OleDbTransaction Transaction
		{
			get { return transaction; }
			set { transaction = value; }
		}

		protected override DbTransaction DbTransaction
		{
			get { return transaction; }
			set { transaction = (OleDbTransaction)value; }
		}

		/// <summary>
		/// Does nothing here, so a running statement cannot be stopped through this command; the
		/// real one asks the provider to stop it.
		/// </summary>
		public override void Cancel()
		{
		}

		/// <summary>
		/// Does nothing here, while the real one prepares the statement on the data source and
		/// needs an open connection.
		/// </summary>
		public override void Prepare()
		{
		}

		protected override DbParameter CreateDbParameter()
		{
			return new OleDbParameter();
		}

		/// <summary>The Jet SQL in SQLite's words, see the top of this file.</summary>
		internal static string Translate(string sql)
		{
			sql = deleteStar.Replace(sql, "DELETE FROM");
			Match update = updateTable.Match(sql);
			if (update.Success)
				sql = Regex.Replace(sql, @"'[^']*'|\b" + update.Groups[1].Value + @"\.", m => m.Value.StartsWith("'") ? m.Value : string.Empty, RegexOptions.IgnoreCase);
			return modOperator.Replace(sql, m => m.Value.StartsWith("'") ? m.Value : "%");
		}

		/// <summary>A SQLite command for this one's text, transaction and parameters (bound by position).</summary>
		SqliteCommand Build()
		{
			if (connection == null || connection.Inner == null)
				throw new InvalidOperationException("The connection is not open.");
			SqliteCommand command = connection.Inner.CreateCommand();
			command.CommandText = Translate(CommandText);
			if (transaction != null)
				command.Transaction = transaction.Inner;
			foreach (OleDbParameter p in parameters)
				command.Parameters.Add(new SqliteParameter { Value = p.SqliteValue() });
			return command;
		}

		public override int ExecuteNonQuery()
		{
			using (SqliteCommand command = Build())
			{
				try
				{
					return command.ExecuteNonQuery();
				}
				catch (SqliteException e)
				{
					throw new OleDbException(e);
				}
			}
		}

		public override object ExecuteScalar()
		{
			using (OleDbDataReader reader = ExecuteReader())
				return reader.Read() ? reader.GetValue(0) : null;
		}

		public new OleDbDataReader ExecuteReader()
		{
			return (OleDbDataReader)ExecuteDbDataReader(CommandBehavior.Default);
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			SqliteCommand command = Build();
			try
			{
				return new OleDbDataReader(command, command.ExecuteReader(behavior));
			}
			catch (SqliteException e)
			{
				command.Dispose();
				throw new OleDbException(e);
			}
		}
	}

	internal sealed class OleDbParameter : DbParameter
	{
		string sourceColumn = string.Empty;

		public OleDbParameter()
		{
			Direction = ParameterDirection.Input;
			SourceVersion = DataRowVersion.Current;
		}

		public OleDbParameter(string name, object value) : this()
		{
			ParameterName = name;
			Value = value;
		}

		public OleDbParameter(string name, OleDbType dataType, int size, string srcColumn) : this()
		{
			ParameterName = name;
			OleDbType = dataType;
			Size = size;
			SourceColumn = srcColumn;
		}

		/// <summary>
		/// OleDbType and DbType are separate here, and Build uses neither of them, because binding
		/// takes only Value; on the real parameter, setting one changes the other.
		/// </summary>
		public OleDbType OleDbType { get; set; }
		public override DbType DbType { get; set; }
		public override ParameterDirection Direction { get; set; }
		public override bool IsNullable { get; set; }
		public override string ParameterName { get; set; }
		public override int Size { get; set; }
		public override bool SourceColumnNullMapping { get; set; }
		public override DataRowVersion SourceVersion { get; set; }
		public override object Value { get; set; }

		public override string SourceColumn
		{
			get { return sourceColumn; }
			set { sourceColumn = value ?? string.Empty; }
		}

		/// <summary>
		/// Does nothing here, while the real one sets DbType and OleDbType back to what Value
		/// implies.
		/// </summary>
		public override void ResetDbType()
		{
		}

		/// <summary>The value as stored in SQLite: DateTime as sortable text, Boolean as 0/1.</summary>
		internal object SqliteValue()
		{
			object value = Value ?? DBNull.Value;
			if (value is DateTime)
				return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
			if (value is bool)
				return (bool)value ? 1 : 0;
			return value;
		}
	}

	internal sealed class OleDbParameterCollection : DbParameterCollection
	{
		readonly List<OleDbParameter> items = new List<OleDbParameter>();

		public OleDbParameter Add(OleDbParameter value)
		{
			items.Add(value);
			return value;
		}

		public OleDbParameter Add(string parameterName, OleDbType oleDbType)
		{
			return Add(new OleDbParameter(parameterName, oleDbType, 0, null));
		}

		public override int Add(object value)
		{
			items.Add((OleDbParameter)value);
			return items.Count - 1;
		}

		public override void AddRange(Array values)
		{
			foreach (object value in values)
				Add(value);
		}

		public override void Clear() { items.Clear(); }
		public override int Count { get { return items.Count; } }
		public override object SyncRoot { get { return ((ICollection)items).SyncRoot; } }
		public override bool Contains(object value) { return items.Contains(value as OleDbParameter); }
		public override bool Contains(string value) { return IndexOf(value) >= 0; }
		public override void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
		public override IEnumerator GetEnumerator() { return items.GetEnumerator(); }
		public override int IndexOf(object value) { return items.IndexOf(value as OleDbParameter); }
		public override int IndexOf(string parameterName) { return items.FindIndex(p => p.ParameterName == parameterName); }
		public override void Insert(int index, object value) { items.Insert(index, (OleDbParameter)value); }
		public override void Remove(object value) { items.Remove((OleDbParameter)value); }
		public override void RemoveAt(int index) { items.RemoveAt(index); }
		public override void RemoveAt(string parameterName) { items.RemoveAt(IndexOf(parameterName)); }
		protected override DbParameter GetParameter(int index) { return items[index]; }
		protected override DbParameter GetParameter(string parameterName) { return items[IndexOf(parameterName)]; }
		protected override void SetParameter(int index, DbParameter value) { items[index] = (OleDbParameter)value; }
		protected override void SetParameter(string parameterName, DbParameter value) { items[IndexOf(parameterName)] = (OleDbParameter)value; }
	}

	internal sealed class OleDbDataReader : DbDataReader
	{
		readonly SqliteCommand command;
		readonly SqliteDataReader reader;
		Type[] types;
		bool onRow;

		internal OleDbDataReader(SqliteCommand command, SqliteDataReader reader)
		{
			this.command = command;
			this.reader = reader;
			SetTypes();
		}

		/// <summary>The Jet type of each column of the current result, see the top of this file.</summary>
		void SetTypes()
		{
			types = new Type[reader.FieldCount];
			for (int i = 0; i < types.Length; i++)
			{
				switch ((reader.GetDataTypeName(i) ?? string.Empty).ToUpperInvariant())
				{
					case "INTEGER":
						types[i] = typeof(int); break;
					case "BYTE":
						types[i] = typeof(byte); break;
					case "BIT":
						types[i] = typeof(bool); break;
					case "DATETIME":
						types[i] = typeof(DateTime); break;
					case "TEXT":
						types[i] = typeof(string); break;
					default:
						Type t = reader.GetFieldType(i);
						types[i] = t == typeof(long) ? typeof(int) : t;
						break;
				}
			}
		}

		public override object GetValue(int ordinal)
		{
			if (!onRow)
				throw new InvalidOperationException("No data exists for the row/column.");
			object value = reader.GetValue(ordinal);
			Type type = types[ordinal];
			if (value is DBNull || value.GetType() == type)
				return value;
			if (type == typeof(DateTime))
				return value is DateTime ? DateTime.SpecifyKind((DateTime)value, DateTimeKind.Unspecified) : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
			if (type == typeof(bool))
				return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
			if (type == typeof(int) && value is long && ((long)value < int.MinValue || (long)value > int.MaxValue))
				return value;
			return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}

		public override int GetValues(object[] values)
		{
			int n = Math.Min(values.Length, FieldCount);
			for (int i = 0; i < n; i++)
				values[i] = GetValue(i);
			return n;
		}

		public override Type GetFieldType(int ordinal) { return types[ordinal]; }
		public override string GetDataTypeName(int ordinal) { return reader.GetDataTypeName(ordinal); }
		public override string GetName(int ordinal) { return reader.GetName(ordinal); }
		public override int GetOrdinal(string name) { return reader.GetOrdinal(name); }
		public override bool IsDBNull(int ordinal) { return GetValue(ordinal) is DBNull; }
		public override object this[int ordinal] { get { return GetValue(ordinal); } }
		public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
		public override bool GetBoolean(int ordinal) { return (bool)GetValue(ordinal); }
		public override byte GetByte(int ordinal) { return (byte)GetValue(ordinal); }
		public override char GetChar(int ordinal) { return (char)GetValue(ordinal); }
		public override DateTime GetDateTime(int ordinal) { return (DateTime)GetValue(ordinal); }
		public override decimal GetDecimal(int ordinal) { return (decimal)GetValue(ordinal); }
		public override double GetDouble(int ordinal) { return (double)GetValue(ordinal); }
		public override float GetFloat(int ordinal) { return (float)GetValue(ordinal); }
		public override Guid GetGuid(int ordinal) { return (Guid)GetValue(ordinal); }
		public override short GetInt16(int ordinal) { return (short)GetValue(ordinal); }
		public override int GetInt32(int ordinal) { return (int)GetValue(ordinal); }
		public override long GetInt64(int ordinal) { return (long)GetValue(ordinal); }
		public override string GetString(int ordinal) { return (string)GetValue(ordinal); }
		/// <summary>
		/// Long binary and text reads are not supported here; the real reader copies the column's
		/// bytes or characters into the buffer.
		/// </summary>
		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { throw new NotSupportedException(); }
		public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { throw new NotSupportedException(); }

		public override int FieldCount { get { return reader.FieldCount; } }
		public override bool HasRows { get { return reader.HasRows; } }
		public override bool IsClosed { get { return reader.IsClosed; } }
		public override int RecordsAffected { get { return reader.RecordsAffected; } }
		public override int Depth { get { return 0; } }
		public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }

		public override bool Read()
		{
			onRow = reader.Read();
			return onRow;
		}

		public override bool NextResult()
		{
			bool more = reader.NextResult();
			onRow = false;
			if (more)
				SetTypes();
			return more;
		}

		public override void Close()
		{
			reader.Close();
			command.Dispose();
		}
	}

	internal sealed class OleDbDataAdapter : DbDataAdapter
	{
		public new OleDbCommand SelectCommand
		{
			get { return (OleDbCommand)base.SelectCommand; }
			set { base.SelectCommand = value; }
		}

		public new OleDbCommand InsertCommand
		{
			get { return (OleDbCommand)base.InsertCommand; }
			set { base.InsertCommand = value; }
		}

		public new OleDbCommand UpdateCommand
		{
			get { return (OleDbCommand)base.UpdateCommand; }
			set { base.UpdateCommand = value; }
		}

		public new OleDbCommand DeleteCommand
		{
			get { return (OleDbCommand)base.DeleteCommand; }
			set { base.DeleteCommand = value; }
		}
	}
}
