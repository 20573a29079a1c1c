using System.Runtime.InteropServices;

namespace LibSpamNET
{
	/// <summary>
	/// The native filter pair: the spam filter at offset 0, the ham filter at offset 48.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct LibSpamNative
	{
		public LibSpam.CSpamFilter spam;
		public LibSpam.CSpamFilter ham;
	}

	/// <summary>
	/// The native tokenizer: libspam.dll, with lstrlenA from kernel32.
	/// </summary>
	internal static unsafe class LibSpam
	{
		[StructLayout(LayoutKind.Sequential)]
		public struct CSpamFilter
		{
			public fixed byte data[48];
		}

		// Adds the collected ham and spam tokens to the two token files; 0 on success.
		[DllImport("libspam.dll")]
		public static extern int __pclsLibSpam_flush_db(LibSpamNative* native, sbyte* hamfile, sbyte* spamfile);

		[DllImport("libspam.dll")]
		public static extern void cpp_extract_tokens_from_message(CSpamFilter* filter, sbyte* message, uint length);

		// Frees what the two filters hold.
		[DllImport("libspam.dll")]
		public static extern void __pclsLibSpam_release(LibSpamNative* native);

		[DllImport("kernel32.dll")]
		public static extern int lstrlenA(sbyte* s);
	}
}
