using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LibSpamNET
{
	public unsafe partial class LibSpamHelper
	{
		public LibSpamHelper(string spamfile, string hamfile)
		{
			this.spamfile = spamfile;
			this.hamfile = hamfile;

			// Zeroed memory is a pair of empty native filters.
			lsnative = (LibSpamNative*)Marshal.AllocHGlobal(sizeof(LibSpamNative)).ToPointer();
			*lsnative = new LibSpamNative();
		}

		private void ReleaseNative()
		{
			if (lsnative == null)
				return;

			// Tokens not yet flushed are written before the native filters go.
			flush();
			LibSpam.__pclsLibSpam_release(lsnative);
			Marshal.FreeHGlobal((IntPtr)lsnative);
			lsnative = null;
		}

		// extracts HAM tokens of the whole message; they reach the token files at the next flush
		public void extractHAMTokens(Stream email)
		{
			extractTokens(&lsnative->ham, email);
		}

		// extracts SPAM tokens of the whole message; they reach the token files at the next flush
		public void extractSPAMTokens(Stream email)
		{
			extractTokens(&lsnative->spam, email);
		}

		private void extractTokens(LibSpam.CSpamFilter* filter, Stream email)
		{
			// The message is read from its start through the IStream, whatever the stream's position.
			MangIStream stream = new MangIStream(email);
			System.Runtime.InteropServices.ComTypes.STATSTG stat;
			stream.Stat(out stat, 1);
			stream.Seek(0, 0, IntPtr.Zero);

			byte[] msg = new byte[stat.cbSize];
			IntPtr pcbRead = Marshal.AllocHGlobal(sizeof(int));
			stream.Read(msg, msg.Length, pcbRead);
			int read = Marshal.ReadInt32(pcbRead);
			Marshal.FreeHGlobal(pcbRead);
			stream.Dispose();

			fixed (byte* p = msg)
				LibSpam.cpp_extract_tokens_from_message(filter, (sbyte*)p, (uint)read);
		}
	}
}
