using System.Collections.Specialized;

namespace MEDigest
{
	/// <summary>
	/// Summary description for ADUser.
	/// </summary>
	class ADUser
	{
		/// <summary>
		/// Holds one directory user's primary address and SMTP proxy addresses, both stored
		/// lower-case by ADUsersLookup.
		/// </summary>
		string m_sEmailAddress;
		string m_sName;
		StringCollection m_alProxyAddress = new StringCollection();

		public ADUser()
		{
			m_sEmailAddress = string.Empty;
			m_sName = string.Empty;
			// Replaces the collection made by the field initializer, so a new user always starts
			// with an empty proxy list.
			m_alProxyAddress = new StringCollection();
		}

		public string Name
		{
			set{ m_sName = value; }
			get { return m_sName; }
		}

		public string PrimaryEmail
		{
			set{ m_sEmailAddress = value; }
			get { return m_sEmailAddress; }
		}

		/// <summary>
		/// Gets the proxy email addresses that this AD user has for secondary email addresses
		/// </summary>
		public StringCollection ProxyEmail
		{
			set{ m_alProxyAddress = value; }
			get { return m_alProxyAddress; }
		}
	}
}
