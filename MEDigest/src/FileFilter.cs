using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MEDigest
{
	internal class FileFilter
	{
		private const string CATEGORY = "MEDigest";

		private const string FILE_EXT = ".xml";
		private const string BACKUP_EXT = ".bak";
		
		private string m_sFile;
		private string m_sBackupFile;
		/// <summary>
		/// Backs up the .xml file to .bak, removing any earlier backup first, then deletes the
		/// original. StartFilter rewrites the .xml file from that backup. Failures are only logged,
		/// so a missing source file leaves no backup and StartFilter fails.
		/// </summary>
		public FileFilter(string sFilePath, string sFileName)
		{
			try
			{
				m_sFile			= sFilePath + sFileName + FILE_EXT ;
				m_sBackupFile   = sFilePath + sFileName + BACKUP_EXT;

				File.Delete(m_sBackupFile);
				File.Copy(m_sFile, m_sBackupFile, true);

				File.Delete(m_sFile);

				Trace.WriteLine("File backup is ready", CATEGORY);
			}
			catch(Exception e)
			{
				LANDETRO.Common.DebugHelper.LogError(e, CATEGORY);
			}
		}

		public bool StartFilter()
		{
			bool rc = false;
			StreamReader reader			 = null;
			StreamWriter writer			 = null;

			try
			{
				Trace.WriteLine("Starting file filtering ...", CATEGORY);

				reader						 = new StreamReader(m_sBackupFile);
				writer						 = File.CreateText(m_sFile);

				char[] buffer				 = new char[1024];
				int len						 = 0;

				while ((len = reader.Read(buffer, 0, 1024)) > 0)
				{
					string sUnknown			 = new string(buffer, 0, len);
					string sValid			 = null;

					// Filtering works chunk by chunk; each 1024-character read is cleaned on its
					// own before it is written.
					FilterNonAsciiCharacters(sUnknown, out sValid);

					writer.Write(sValid);
				}

				reader.Close();
				writer.Close();

				Trace.WriteLine("File filtering complete ...", CATEGORY);
				
				rc = true;
			}
			catch (Exception e)
			{
				LANDETRO.Common.DebugHelper.LogError(e, CATEGORY);
			}
			finally
			{
				if (reader != null)
					reader.Close();
				if (writer != null)
					writer.Close();
			}

			return rc;
		}
		/// <summary>
		/// Keeps printable ASCII from 32 to 126 plus tab, line feed and carriage return, and
		/// removes everything else. Returns true if anything was removed.
		/// </summary>
		private bool FilterNonAsciiCharacters(string unknownInput, out string validInput)
		{
			bool bModified			= false;
			StringBuilder builder	= new StringBuilder(unknownInput);

			for (int i = 0; i < builder.Length; )
			{
				if ((builder[i] > 31 && builder[i] < 127) ||
						builder[i] == 9 ||	// horizontal tab
						builder[i] == 10 || // line feed
						builder[i] == 13)	// carriage return
				{
					// valid characters
					i++;
				}
				else
				{
					// The index does not advance after a removal, because the next character has
					// shifted into position i.
					builder.Remove(i, 1);
					bModified = true;
				}
			}


			validInput = builder.ToString();

			// 
			// return whether modification has been made or not
			//
			return bModified;
		}

		/// <summary>
		/// Reads the whole stream, doubling the buffer when it fills, and returns an array trimmed
		/// to the bytes read. Returns null on an error.
		/// </summary>
		private byte[] ReadFully (Stream stream, int initialLength)
		{
			try
			{
			// If we've been passed an unhelpful initial length, just
			// use 32K.
				if (initialLength < 1)
				{
					initialLength = 32768;
				}

				byte[] buffer = new byte[initialLength];
				int read=0;
										  
				int chunk;
				while ( (chunk = stream.Read(buffer, read, buffer.Length-read)) > 0)
				{
					read += chunk;

					// If we've reached the end of our buffer, check to see if there's
					// any more information
					if (read == buffer.Length)
					{
						int nextByte = stream.ReadByte();
				
						// End of stream? If so, we're done
						if (nextByte==-1)
						{
							return buffer;
						}

						// Only the single byte probed at a buffer boundary is checked; a
						// disallowed byte there is replaced with a space, which is 32.
						if (!((nextByte > 31 && nextByte < 127) || nextByte == 9 || nextByte == 10 || nextByte == 13))
						{
							Trace.WriteLine("An invalid ascii character [" + (char)nextByte + "] with number " + nextByte + "was detected!", CATEGORY);
							nextByte = 32;
						}
				
						// Nope. Resize the buffer, put in the byte we've just
						// read, and continue
						byte[] newBuffer = new byte[buffer.Length*2];
						Array.Copy(buffer, newBuffer, buffer.Length);
						newBuffer[read]=(byte)nextByte;
						buffer = newBuffer;
						read++;
					}
				}

				// Buffer is now too big. Shrink it.
				byte[] ret = new byte[read];
				Array.Copy(buffer, ret, read);
				return ret;
			}
			catch(Exception e)
			{
				Trace.WriteLine(e.Message, CATEGORY);
				return null;
			}
		}		
	}
}
