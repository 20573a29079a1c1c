/*
 * Builds compact feature strings from an email's subject, body and attachments and feeds them to a
 * native spam library through the pointer held in lsnative, into either its ham or its spam token
 * store. Each structured extract call turns the subject's space count and body length into coarse
 * buckets and appends extension and size tokens for each attachment. It then marshals the string
 * to an ANSI buffer, passes it with the address of the ham or spam member, frees the buffer and
 * flushes both stores to the hamfile and spamfile paths. The raw-string overloads skip the
 * bucketing and the flush, and the byte-array overloads copy into a MemoryStream for the Stream
 * overloads.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

using System.IO;

namespace LibSpamNET
{
	public unsafe partial class LibSpamHelper : IDisposable
	{
		#region constructor/destructor

        /// <summary>
        /// Native state shared by every extract call; the addresses of its ham and spam members are
        /// what the token extractor receives.
        /// </summary>
        LibSpamNative* lsnative;
		/// <summary>
		/// Paths handed to the native flush, ham path first and spam path second, at the end of
		/// each structured extract.
		/// </summary>
		string spamfile;
		string hamfile;

        private void Cleanup()
        {
            ((IDisposable)this).Dispose();
        }

        public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

        /// <summary>
        /// The bool is marshalled as a one-byte value; only the disposing branch releases the
        /// native state, through ReleaseNative.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) 
		{
			if (disposing) 
			{
				ReleaseNative();
			} 
			else 
			{
				Cleanup();
			}
		}

		#endregion

		/// <summary>
		/// Both paths are copied into unmanaged ANSI buffers because the native flush takes char
		/// pointers; the buffers are freed after the call, and a native return of 0 is reported as
		/// true, any other value as false.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool flush()
		{
			IntPtr ham = Marshal.StringToHGlobalAnsi(hamfile);
			IntPtr spam = Marshal.StringToHGlobalAnsi(spamfile);

			int result = LibSpam.__pclsLibSpam_flush_db(lsnative,(sbyte*)ham.ToPointer(),(sbyte*)spam.ToPointer());

			Marshal.FreeHGlobal(ham);
			Marshal.FreeHGlobal(spam);

			return (result==0);	
		}

		// extracts HAM tokens into the files specified
		public void extractHAMTokens(string subject, string body, List<string> attachmentNames, List<long> attachmentSize)
		{
			// Trimming first keeps leading and trailing spaces out of the subject's space count
			// and surrounding whitespace out of the body length.
			subject = subject.Trim();
			int scount = GetSubjectSize(subject);
			body = body.Trim();
			int bcount = GetBodySize(body);

			// Example: a subject with 4 spaces and a 300-character body give buckets 3 and 2, so
			// tokens start as "bt3$2".
			string tokens = "bt" + scount + "$" + bcount;

			tokens += GetAttachmentsTokens(attachmentNames, attachmentSize);
			IntPtr p = Marshal.StringToHGlobalAnsi(tokens);
			uint length = ((uint)tokens.Length);
			sbyte* sp = (sbyte*)(void*)p;
			LibSpam.cpp_extract_tokens_from_message(&lsnative->ham, sp, length);

			Marshal.FreeHGlobal(p);

			// Each structured extract ends by writing both stores to their files; flush's result
			// is not checked here.
			flush();
		}

        public void extractHAMTokens(byte[] b)
        {
            // The bytes are copied into a new MemoryStream and flushed before being passed to the
            // Stream overload.
            Stream s = new MemoryStream();
            s.Write(b,0,b.Length);
            s.Flush();

            extractHAMTokens(s);
        }

		[Obsolete("Please use extractHAMTokens(Stream email)")]
		public void extractHAMTokens(string msg)
		{
			IntPtr p = Marshal.StringToHGlobalAnsi(msg);
			sbyte* sp = (sbyte*)(void*)p;
			// The length comes from lstrlenA on the ANSI buffer, so it counts bytes up to the
			// terminator; unlike the structured overload, no flush follows.
			LibSpam.cpp_extract_tokens_from_message(&lsnative->ham, sp, (uint)LibSpam.lstrlenA(sp));
			Marshal.FreeHGlobal(p);
		}

		// extracts SPAM tokens into the files specified
        public unsafe void extractSPAMTokens(string subject, string body, List<string> attachmentNames, List<long> attachmentSize)
        {
            subject = subject.Trim();
			int scount = GetSubjectSize(subject);
            body = body.Trim();
			int bcount = GetBodySize(body);

			string tokens = "bt" + scount + "$" + bcount;

			tokens += GetAttachmentsTokens(attachmentNames, attachmentSize);
			IntPtr p = Marshal.StringToHGlobalAnsi(tokens);
			uint length = ((uint)tokens.Length);
			sbyte* sp = (sbyte*)(void*)p;
			// Same steps as the structured extractHAMTokens, except the tokens go into the spam
			// member.
			LibSpam.cpp_extract_tokens_from_message(&lsnative->spam, sp, length);

			Marshal.FreeHGlobal(p);

			flush();
        }

        public void extractSPAMTokens(byte[] b)
        {
            Stream s = new MemoryStream();
            s.Write(b,0,b.Length);
            s.Flush();
            extractSPAMTokens(s);
        }

		[Obsolete("Please use extractSPAMTokens(Stream email)")]
		public unsafe void extractSPAMTokens(string msg)
		{
			IntPtr p = Marshal.StringToHGlobalAnsi(msg);
			sbyte* sp = (sbyte*)(void*)p;
			LibSpam.cpp_extract_tokens_from_message(&lsnative->spam, sp, (uint)LibSpam.lstrlenA(sp));

			Marshal.FreeHGlobal(p);
		}

		/// <summary>
		/// Buckets the number of space characters: 0 gives 0, 1–2 give 1, 3–4 give 3, and 5 or more
		/// give 5; for example "see you at noon today" has 4 spaces and gives 3.
		/// </summary>
		private int GetSubjectSize(string subject)
		{
			int spaces = 0;
			for (int i = 0; i < subject.Length; i++)
				if (subject[i].Equals(' '))
					spaces++;

			if (spaces >= 5)
				return 5;
			else if (spaces >= 3)
				return 3;
			else if (spaces > 0)
				return 1;
			else
				return 0;
		}

		/// <summary>
		/// Buckets the trimmed length with strict thresholds: up to 100 gives 0, 101–200 gives 1,
		/// 201–500 gives 2, 501–1000 gives 5, and above 1000 gives 9.
		/// </summary>
		private int GetBodySize(string body)
		{
			if (body.Length > 1000)
				return 9;
			else if (body.Length > 500)
				return 5;
			else if (body.Length > 200)
				return 2;
			else if (body.Length > 100)
				return 1;
			else
				return 0;
		}

		/// <summary>
		/// Returns an empty string when there are no attachments; otherwise "$" plus the count,
		/// then one " btA&lt;ext&gt;btB&lt;ext&gt;bt&lt;size bucket&gt;" group per name, with names
		/// and sizes paired by index, so attachmentSize needs at least as many entries as
		/// attachmentNames.
		/// </summary>
		private string GetAttachmentsTokens(List<string> attachmentNames, List<long> attachmentSize)
		{
			string tokens = "";
			int fSize;
			if (attachmentNames.Count > 0)
			{
				tokens += "$" + attachmentNames.Count;
				for (int i = 0; i < attachmentNames.Count; i++)
				{
					string ext = GetExtention(attachmentNames[i]);

					// The size is cast to int before bucketing, using the same ladder as
					// GetFileSize: above 250000 gives 9, down to above 5000 giving 3, 2001–5000
					// gives 2, and 2000 or less gives 1. For example, "a.pdf" at 60000 bytes adds
					// " btA.pdfbtB.pdfbt7".
					fSize = (int)attachmentSize[i];
				
					if (fSize > 250000)
						fSize = 9;
					else if (fSize > 100000)
						fSize = 8;
					else if (fSize > 50000)
						fSize = 7;
					else if (fSize > 35000)
						fSize = 6;
					else if (fSize > 20000)
						fSize = 5;
					else if (fSize > 10000)
						fSize = 4;
					else if (fSize > 5000)
						fSize = 3;
					else if (fSize <= 2000)
						fSize = 1;
					else
						fSize = 2;

						tokens += " btA" + ext + "btB" + ext + "bt" + fSize;


				}
			}
			

			return tokens;
		}

		/// <summary>
		/// Returns everything from the last dot on, dot included, so "x.tar.gz" gives ".gz"; a name
		/// with no dot gives an empty string.
		/// </summary>
		private string GetExtention(string fileName)
		{
			int dot = fileName.LastIndexOf(".");
			return dot < 0 ? "" : fileName.Substring(dot);
		}

		/// <summary>
		/// Same size ladder as the one written inline in GetAttachmentsTokens.
		/// </summary>
		private int GetFileSize(int fileSize)
		{
			if (fileSize > 250000)
				return 9;
			else if (fileSize > 100000)
				return 8;
			else if (fileSize > 50000)
				return 7;
			else if (fileSize > 35000)
				return 6;
			else if (fileSize > 20000)
				return 5;
			else if (fileSize > 10000)
				return 4;
			else if (fileSize > 5000)
				return 3;
			else if (fileSize <= 2000)
				return 1;
			else
				return 2;
		}
	}
}
