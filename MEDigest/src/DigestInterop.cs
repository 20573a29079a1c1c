/*
 * Declares the native entry points in reports.dll that build admin and per-user digest XML, and
 * the sequential ANSI structures passed to them by reference. Each buffer that a Get call returns
 * is released with its matching Free call, and the pointer from GetUserList is released with
 * FreeUserList.
 */
using System;
using System.Runtime.InteropServices;

namespace MEDigest
{
	/// <summary>
	/// Summary description for DigestInterop.
	/// </summary>
	internal static class DigestInterop
	{
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
			public struct DigestContextStructure
			{
				/// <summary>
				/// These are OLE Automation date values, which callers fill with DateTime.ToOADate.
				/// </summary>
				public Double  dStartDate;
				public Double  dEndDate;
				/// <summary>
				/// Each flag is marshaled as one byte rather than as the default four-byte Win32
				/// BOOL.
				/// </summary>
				[MarshalAs(UnmanagedType.U1)]
				public bool    bSpamList;
				[MarshalAs(UnmanagedType.U1)]
				public bool    bIncludeUsers;
				[MarshalAs(UnmanagedType.U1)]
				public bool    bSpamDistribution;
				[MarshalAs(UnmanagedType.U1)]
				public bool    bTotals;
				public string  lpUserList;
			}
			
			[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
			public struct UserData
			{
				public string userAddress;
				/// <summary>
				/// The native call fills this pointer; callers read it with Marshal.PtrToStringAnsi
				/// before freeing it.
				/// </summary>
				public IntPtr xmlData;
			}

			[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
			public struct AdminData
			{
				public IntPtr xmlData;
			}

		[DllImport("reports.dll")]
		public static extern int GetAdminDigestXML(ref DigestContextStructure lpDigestContextStructure,
															ref AdminData lpAdminData);

		[DllImport("reports.dll")]
		public static extern int GetUserDigestXML(ref DigestContextStructure lpDigestContextStructure,
															ref UserData lpUserData);

		[DllImport("reports.dll")]
		public static extern int FreeUserDigestData(ref UserData lpUserData);

		[DllImport("reports.dll")]
		public static extern int FreeAdminDigestData(ref AdminData lpAdminData);

		[DllImport("reports.dll")]
		public static extern IntPtr GetUserList(bool bIncludeUsers, 
												string lpszUsersList);
		

		[DllImport("reports.dll")]
		public static extern void FreeUserList	(IntPtr userListPtr);
	}
}
