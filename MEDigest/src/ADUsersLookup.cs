using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;

namespace MEDigest
{
	/// <summary>
	/// Lookup the AD users for the entire forest.
	/// We need to query all trusted domains because there may be users in this domain that are mapped
	/// to other trusted domains.
	/// </summary>
	class ADUsersLookup
	{
		/// <summary>
		/// Collects enabled directory users across every domain of the computer's forest, appending
		/// them to one list over repeated calls.
		/// </summary>
		private const string CATEGORY = "MEDigest";
		// http://support.microsoft.com/kb/278292/
		// The 1.2.840.113556.1.4.803 corresponds to the AND operator. You should see 
		// on the article above information about the other bitwise operators. USER_ACCOUNT_CONTROL 
		// bitfield will filter out the disabled accounts.
		private const string LDAP_FILTER = "(&(objectClass=person)(!(userAccountControl:1.2.840.113556.1.4.803:=2))(mail=*)(samAccountName=*))";
		private StringDictionary m_sdADUsers = new StringDictionary();
		private ArrayList m_alLocalDomains;
		private string[] m_saPropsToLoad = { "mail", "proxyAddresses" };
		private char m_cDigestUserLookup;
		private EmailHelper m_emailHelper = new EmailHelper();

		//Get the list of domains
		private StringDictionary m_sdDomains = new StringDictionary();
		/// <summary>
		/// This filter, not LDAP_FILTER, is the one used for the full search; it excludes disabled
		/// accounts as LDAP_FILTER does.
		/// </summary>
		string searchFilter = "(&(objectClass=person)(objectClass=user)(!(userAccountControl:1.2.840.113556.1.4.803:=2))(mail=*)(samAccountName=*))";
		
		/// <summary>
		/// Results accumulate across calls to GetUserList and are never cleared, so a second call
		/// returns duplicates.
		/// </summary>
		List<ADUser> users = new List<ADUser>();
		List<string> findUsers = new List<string>();
		bool include;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="cDigestUserLookup"></param>
		/// <param name="alLocalDomains"></param>
		internal ADUsersLookup(char cDigestUserLookup, ArrayList alLocalDomains)
		{
			m_cDigestUserLookup = cDigestUserLookup; 
			// A copy of its own, so that the finalizer clears nothing of the caller's.
			m_alLocalDomains = alLocalDomains == null ? null : new ArrayList(alLocalDomains);
		}

		/// <summary>
		/// Are we connected to a domain.
		/// </summary>
		/// <param name="bGetDomains">Get Domains</param>
		/// <returns></returns>
		internal bool IsConnectedToDomain( bool bGetDomains )
		{
			// Returns false when the machine is not in a domain or any forest lookup throws. With
			// bGetDomains, refills m_sdDomains with domain name to default naming context path.
			Domain CurrentDomain = null;
			Forest CurrForest = null;
			DomainCollection AllDomains = null;
			string sLdap = string.Empty;
			string sFormatString = "LDAP://{0}/rootDSE";
			DirectoryEntry oDirEntry = null;
			bool bRC;

			try
			{
				CurrentDomain = Domain.GetComputerDomain();
			 	if( bGetDomains )
				{
					// Get all domains in the forest.
					CurrForest=CurrentDomain.Forest;
					AllDomains=CurrForest.Domains;
					// Cleared before refilling so domains from an earlier call do not linger.
					m_sdDomains.Clear();
					
					foreach ( Domain CurrDomain in AllDomains ) 
					{
						sLdap = string.Format( sFormatString, CurrDomain.Name );
						oDirEntry = new DirectoryEntry(sLdap);
						try
						{
							sLdap = "LDAP://" + oDirEntry.Properties["defaultNamingContext"].Value;
							Log.SaveToLog("Found domain: " + CurrDomain.Name + "," + sLdap);
							// StringDictionary.Add throws on a duplicate key, which would end the
							// loop and report the machine as not joined.
							m_sdDomains.Add(CurrDomain.Name,sLdap);
						}
						finally
						{
							if( oDirEntry != null )
								oDirEntry.Dispose();
						}
					}
				}
				bRC = true;
			}
			catch( Exception e )
			{
				//can throw any number of exceptions
                Log.SaveToLog("Machine is not joined to Domain: " + e.Message);
                bRC = false;
			}
			return bRC;
		}

		/// <summary>
		/// Gets the list of users from AD and returns them as a list
		/// of ADUser objects.
		/// </summary>>
		/// <returns>List of ADUser objects</returns>
		internal List<ADUser> GetUserList()
		{
			// get a list of domains
			IsConnectedToDomain( true );
			foreach ( DictionaryEntry de in m_sdDomains )
			{
				string sLdap = Convert.ToString(de.Value);
				Log.SaveToLog("GetADUsers:Querying " + sLdap);
				GetADUsers( sLdap );
			}

			return users;
		}

		/// <summary>
		/// Gets a list of all users in the domain and the users
		/// proxy email addresses
		/// </summary>
		/// <param name="sLDAPPath">The directory to search</param>
		/// <returns>Updates the ADUser object with the user and 
		/// its proxy email addresses</returns>
		private void GetADUsers( string sLDAPPath )
		{
			using ( DirectoryEntry entry = new DirectoryEntry( sLDAPPath ) )
			{
				using ( DirectorySearcher ds = new DirectorySearcher( entry ) )
				{
                 
					if (include && findUsers.Count > 0)
					{
						// Only insert names that actually show up in AD for this user
						// and have an email in AD
						string addFilter= "(&(objectClass=person)(objectClass=user)(!(userAccountControl:1.2.840.113556.1.4.803:=2))(samAccountName=*)(|(mail={0})(proxyAddresses=*{0}*)))";
						foreach( string user in findUsers)
						{
							// Escaping keeps characters like "*" or "(" in an address from
							// changing the filter.
							ds.Filter = string.Format(addFilter,EscapeLdapValue(user));
							SearchResultCollection results = ds.FindAll();
							for (int i = 0; i < results.Count; i++)
							{
								// This filter does not require mail=*, so an entry without a mail
								// value is skipped before [0] is read.
								if( results[i].Properties["mail"].Count > 0 && ! string.IsNullOrEmpty(results[i].Properties["mail"][0].ToString() ))
								{
									ADUser adUser = new ADUser();
									adUser.PrimaryEmail = results[i].Properties["mail"][0].ToString().ToLower();
									foreach (string proxyAddress in results[i].Properties["proxyaddresses"])
									{
										// Only "smtp:" entries are kept, case-insensitively,
										// covering primary "SMTP:" and secondary "smtp:"; the
										// five-character prefix is cut off.
										if (proxyAddress.ToLower().StartsWith("smtp:"))
											adUser.ProxyEmail.Add(proxyAddress.Substring(5).ToLower());
									}
									users.Add( adUser );
								}
							}
							results.Dispose();
						}
					}
					else
					{
						// A page size makes the server return all results in pages instead of
						// stopping at its size limit.
						ds.PageSize = 1000;
						ds.Filter = searchFilter;
					
                   
						SearchResultCollection results = ds.FindAll();

						for( int i = 0; i < results.Count; i++)
						{
							if( ! string.IsNullOrEmpty(results[i].Properties["mail"][0].ToString() ))
							{
								string sMail = results[i].Properties["mail"][0].ToString().ToLower();
								// Comparison is case-sensitive against the lower-cased address, so
								// FindUsers entries must be lower-case to match.
								if( findUsers.Contains(sMail) == include )
								{
									ADUser adUser = new ADUser();
									adUser.PrimaryEmail = sMail;
									foreach (string proxyAddress in results[i].Properties["proxyaddresses"])
									{
										if (proxyAddress.ToLower().StartsWith("smtp:"))
											adUser.ProxyEmail.Add(proxyAddress.Substring(5).ToLower());
									}
									users.Add( adUser );
								}
							}
						}
						results.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Escapes the characters that have a meaning inside an LDAP filter value.
		/// </summary>
		private static string EscapeLdapValue( string value )
		{
			if ( value == null )
				return value;
			// Backslash is replaced first so the backslashes added for the other characters are
			// not escaped again.
			return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
		}

        #region Public Properties

        public List<string> FindUsers
        {
            get { return findUsers; }
            set { findUsers = value; }
        }

        public bool Include
        {
            get { return include; }
            set { include = value; }
        }

        #endregion
        
		/// <summary>
		/// Clears this instance's collections; m_alLocalDomains is its own copy of the caller's list.
		/// </summary>
		~ADUsersLookup()
		{
			if ( m_sdADUsers != null )
			{
				m_sdADUsers.Clear();
			}
			if ( m_alLocalDomains != null )
			{
				m_alLocalDomains.Clear();
			}
		}
	}
}
