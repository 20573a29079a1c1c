using System;

namespace SelraNix.ML.MECS
{
	/// <summary>
	/// Admin digest settings: each value is the index of its column in the digest table.
	/// </summary>
	public enum AdminDigest : byte
	{
		Enable = 0,
		Schedule,
		BeginAt,
		Date,
		SendTotal,
		SendSpamTableB
	}

	/// <summary>
	/// User digest settings: each value is the index of its column in the digest table.
	/// </summary>
	public enum UserDigest : byte
	{
		Enable = 6,
		Schedule,
		BeginAt,
		Date,
		SendTotal,
		SendSpamTableB,
		IncludeUsers
	}

	public enum LogRotationCriteria
	{
		Time,
		Size,
		error
	}

	[Serializable]
	public class LogRotation
	{
		public bool IsLogRotationEnabled;
		public int LogRotationCriteria;
		public int LogRotationLimit;
	}

	[Serializable]
	public class Quarantine
	{
		public string DBPath = "";
		public int RetentionDays;
		public bool IsUserQuarEnabled;
		public bool UserQuarPreview;
		public string[] UserQuarSched;
		public int UserQuarUseUsersInList;
		public int SiteId;
		public string VirtualDirName = "";
		public DateTime LastSentDigest;
		public string QuarURL = "";
		public string[] QuarantineUserList;
		public string[] QuarantineAdministrators;
	}

	[Serializable]
	public class DNS_Server
	{
		public string Name = "";
		public bool Use_Default;
	}

	[Serializable]
	public class Proxy_Settings
	{
		public bool Enabled;
		public string Address = "";
		public int Port;
		public bool Use_Credentials;
		public string Username = "";
		public string Password = "";
		public int Type;
	}

	[Serializable]
	public class EDT
	{
		public int NotPerimeterSMTP;
		public int UseMAXPerimeters;
	}
}
