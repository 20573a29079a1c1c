/*
 * Reads and writes an Access database file through the Jet OLE DB provider. ConfigDB keeps only a
 * connection string, and each method opens its own connection, runs its query and closes it again,
 * so calls share no open state and may come in any order. loadSettings builds a PFTSettings from
 * the webdav_settings, pf_config and domain_list tables and decrypts the stored password on the
 * way. addWhitelist and addBlacklist insert an entry only after refusing wildcards and entries
 * already in the table. PFTSettings carries the defaults, compares by value, and counts as enabled
 * only when its flag is set and select_pf is 3.
 */
using System;
using System.Data.OleDb;
using System.Collections;
using System.Diagnostics;
using LANDETROCryptoStub;

namespace SelraNix.ML.AST.WdPFolders
{
	class ConfigDB
	{
		/// <summary>
		/// Built once in the constructor, and every method makes a fresh connection from it.
		/// </summary>
		private string connectionstring;
        public ConfigDB(string dbpath)
		{
            // Nothing is opened here, so a wrong dbpath only shows up when the first query fails.
            connectionstring = string.Format("Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};User Id=admin;Password=;", dbpath);
		}

		/// <summary>
		/// Never throws for read errors. On a read failure the settings built so far are
		/// returned, so callers may get defaults with enabled false and select_pf -1.
		/// </summary>
		public PFTSettings loadSettings()
		{
			// Starting from the defaults means a failure anywhere in the try below still returns a
			// usable object.
			PFTSettings settings = new PFTSettings();
			OleDbConnection connection = new OleDbConnection(connectionstring);
			try
			{
				OleDbCommand cmd = new OleDbCommand();
				cmd.Connection = connection;

				//load settings
				cmd.CommandText = "SELECT * FROM webdav_settings;";
				connection.Open();
				OleDbDataReader dr = cmd.ExecuteReader();

				// Only the first row is used. Read's result is not checked, so an empty table
				// or a null column makes GetString throw, and the catch below returns the defaults.
				dr.Read();
				string url = dr.GetString(dr.GetOrdinal("url"));
				string user = dr.GetString(dr.GetOrdinal("username"));
				string pwd = dr.GetString(dr.GetOrdinal("password"));
				string domain = dr.GetString(dr.GetOrdinal("domain"));
                // If decryption throws, pwd keeps the value read from the column and loading goes
                // on with it.
                try
                {
                    pwd = LANDETROCryptoStub.LANDETROCrypto.SimpleDecrypt("{PASSKEY_PLACEHOLDER}", pwd);
                }
                catch (Exception ex)
                {
                    error("Failed to Decrypt Password " + ex.Message);
                }
				// The four-argument constructor resets enabled, timeout and select_pf to their
				// defaults, which the pf_config read below then overwrites; if that read fails,
				// the WebDAV values survive but enabled stays false.
				settings = new PFTSettings(url, user, pwd,domain);
				dr.Dispose();

				//pf_config
				OleDbCommand cmd2 = new OleDbCommand();
				cmd2.Connection = connection;
				cmd2.CommandText = "SELECT * FROM pf_config";
				// Runs on the connection still open from the first query, after the first reader
				// has been disposed.
				OleDbDataReader dr2 = cmd2.ExecuteReader();
				dr2.Read();
				// Any nonzero value, for example 1 or -1, counts as enabled.
				if( dr2.GetInt32(dr2.GetOrdinal("enabled")) == 0 )
					settings.enabled = false;
				else
					settings.enabled = true;

                settings.timeout = dr2.GetInt32(dr2.GetOrdinal("timeout"));
				settings.select_pf = dr2.GetInt32(dr2.GetOrdinal("select_pf"));
				dr2.Dispose();

				cmd.Dispose();
			}
			catch(Exception ex)
			{
				error("Failed to Read Configuration " + ex.Message);
			}
			finally
			{
				connection.Close();
				connection.Dispose();
			}

			// Runs on its own connection after the first one has closed, with its own fallback to
			// an empty list, so this part does not depend on whether the settings read worked.
			try
			{
				settings.localdomains = localDomains();
			}
			catch(Exception e)
			{
				error("Failed to Load Local Domains " + e.Message);
				settings.localdomains = new ArrayList();
			}
			return settings;
		}

		public bool addWhitelist(string entry, int type)
		{
			// Entries containing '*' are refused before the database is touched.
			if( entry.IndexOf('*') >= 0 )
				return false;
			// The check and the insert use separate connections, and an entry that is already
			// present gives false instead of a second row.
			if( checkList("antispam2_whitelist",entry) )
				return false;
			return addList("antispam2_whitelist",entry,type);
		}

		public bool addBlacklist(string entry, int type)
		{
			if( entry.IndexOf('*') >= 0 )
				return false;
			if( checkList("antispam2_blacklist",entry) )
				return false;
			return addList("antispam2_blacklist",entry,type);
		}

		private bool addList(string tablename, string entry, int type)
		{
			OleDbConnection connection = new OleDbConnection(connectionstring);
			OleDbCommand cmd = new OleDbCommand();
			cmd.Connection = connection;
			// The tablename is only ever one of the two fixed names passed by addWhitelist and
			// addBlacklist. OleDb binds the ? markers by position, so the order of the
			// Parameters.Add calls must match the column order.
			cmd.CommandText = "INSERT INTO " + tablename + " (entry, type, description) VALUES (?, ?, ?);";
			OleDbParameter p1 = new OleDbParameter("entry", entry);
			OleDbParameter p2 = new OleDbParameter("type", type);
			OleDbParameter p3 = new OleDbParameter("description", string.Empty);
			cmd.Parameters.Add(p1);
			cmd.Parameters.Add(p2);
			cmd.Parameters.Add(p3);
			int result;
			try
			{
				connection.Open();
				result = cmd.ExecuteNonQuery();
			}
			finally
			{
				cmd.Dispose();
				connection.Close();
				connection.Dispose();
			}

			// Exceptions from ExecuteNonQuery pass to the caller, because the finally block only
			// cleans up; false means only that no row was affected.
			if( result > 0 )
				return true;
			return false;
		}

		private bool checkList(string tablename, string entry)
		{
			OleDbConnection connection = new OleDbConnection(connectionstring);
			OleDbCommand cmd = new OleDbCommand();
			cmd.Connection = connection;
			cmd.CommandText = "SELECT entry FROM " + tablename + " WHERE entry=?;";
			OleDbParameter p1 = new OleDbParameter("entry", entry);
			cmd.Parameters.Add(p1);
			object result;
			try
			{
				connection.Open();
				result = cmd.ExecuteScalar();
			}
			finally
			{
				cmd.Dispose();
				connection.Close();
				connection.Dispose();
			}
			// ExecuteScalar gives null when no row matches. The string comparison that follows is
			// exact and case-sensitive, so a matched row that differs from entry, for example only
			// in letter case, counts as not present.
			if( result == null || result == System.DBNull.Value )
				return false;
			else if( result.ToString() == entry )
				return true;
			return false;
		}

		/// <summary>
		/// The keys are hamfile and spamfile, and they are absent when the table has no rows, so
		/// callers should check for them. Errors here are not caught.
		/// </summary>
		public Hashtable antispamSettings()
		{
			Hashtable settings = new Hashtable();
			OleDbConnection connection = new OleDbConnection(connectionstring);
			OleDbCommand cmd = new OleDbCommand();
			cmd.Connection = connection;
			cmd.CommandText = "SELECT ham_tok_file, spam_tok_file FROM antispam2_spamfilter";
			connection.Open();
			OleDbDataReader dr = cmd.ExecuteReader();
			while( dr.Read() )
			{
				settings.Add("hamfile", dr.GetString(0));
				settings.Add("spamfile", dr.GetString(1));
			}
			dr.Dispose();
			connection.Close();
			connection.Dispose();
			return settings;
		}

		private ArrayList localDomains()
		{
			ArrayList list = new ArrayList();
			OleDbConnection connection = new OleDbConnection(connectionstring);
			OleDbCommand cmd = new OleDbCommand();
			cmd.Connection = connection;
			cmd.CommandText = "SELECT * FROM domain_list";
			OleDbDataReader dr = null;
			try
			{
				connection.Open();
				dr = cmd.ExecuteReader();
				while( dr.Read() )
				{
					string entry = dr.GetString(dr.GetOrdinal("entry"));
					// Lowercasing before the duplicate check makes "Mail.Local" and "mail.local"
					// one entry.
					entry = entry.ToLower();
					if( !list.Contains(entry) )			//skip duplicate entries
						list.Add(entry);
				}
			}
			finally
			{
				if( dr != null )
					dr.Dispose();
				cmd.Dispose();
				connection.Close();
				connection.Dispose();
			}
			return list;
		}

		/// <summary>
		/// Writes to the PFTrain trace category with an "error:" prefix.
		/// </summary>
		private void error(string msg)
		{
			Trace.WriteLine("error:" + msg, "PFTrain");
		}
	}

	class PFTSettings
	{
		public string host;
		public string username;
		public string password;
        public string domain;
		public bool enabled;
		public int timeout;
		public int select_pf;
		public ArrayList localdomains;

		public PFTSettings()
		{
			// These defaults are what loadSettings returns when the webdav_settings read fails.
			host = "http://127.0.0.1/public/";
			username = String.Empty;
			password = String.Empty;
            domain = String.Empty;
			enabled = false;
			timeout = 1000;
			select_pf = -1;
			localdomains = new ArrayList();
		}

		public PFTSettings(string host, string user, string pass, string domain)
		{
			this.host = host;
			username = user;
			password = pass;
            this.domain = domain;
			localdomains = new ArrayList();
			select_pf = -1;
			timeout = 1000;
			enabled = false;
		}

		/// <summary>
		/// localdomains are compared as sets of equal size: the counts must match and each of y's
		/// entries must be found in this list, so [a, b] equals [b, a].
		/// </summary>
		public override bool Equals(object obj)
		{
			if( obj == null )
				return false;
			if( obj is PFTSettings )
			{
				PFTSettings y = (PFTSettings)obj;
                if (y.domain != domain) return false;
                if (y.username != username) return false;
                if (y.password != password) return false;
                if (y.host != host) return false;
                if (y.enabled != enabled) return false;
                if (y.timeout != timeout) return false;
                if (y.select_pf != select_pf) return false;
				if( y.localdomains.Count != localdomains.Count )
					return false;
				for( int i = 0; i < y.localdomains.Count; i++ )
				{
					string ld = (string)y.localdomains[i];
					if( !localdomains.Contains(ld) )
						return false;
				}
				return true;
			}
			return false;
		}

		public bool isEnabled()
		{	
			// Both the flag and select_pf 3 are needed, so the defaults (false, -1) report
			// disabled.
			if( enabled && (select_pf == 3) )
				return true;
			return false;
		}
	}
}
