/*
 * Tests LibSpamHelper's Bayesian token training, where each token line in the ham or spam file is
 * the token, a tab and its count. The theory feeds a subject, a body of a given length and
 * attachment names with sizes, then reads the files back to check the bucket tokens of the
 * message's shape. The last test trains with raw message bytes and shows those tokens reach the
 * file only after flush.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LibSpamNET;
using Xunit;

namespace Tests
{
	/// <summary>The Bayesian token library: the bucket tokens of a message's shape, and training with whole messages.</summary>
	public class LibSpamTests
	{
		/// <summary>
		/// Each test gets its own folder, since xUnit builds a new instance per test.
		/// </summary>
		readonly string folder = TestSupport.NewFolder();

		string HamFile { get { return Path.Combine(folder, "ham.tok"); } }
		string SpamFile { get { return Path.Combine(folder, "spam.tok"); } }

		static string[] Lines(string file)
		{
			// A file that was never written reads as no lines.
			return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
		}

		[Theory]
		[InlineData(false, "", 0, "", "bt0$0\t1")]
		[InlineData(false, "  one  ", 100, "", "bt0$0\t1")]
		[InlineData(false, "a  b", 101, "", "bt1$1\t1")]
		[InlineData(false, "a b c d", 201, "", "bt3$2\t1")]
		[InlineData(true, "a b c d e f", 501, "", "bt5$5\t1")]
		[InlineData(false, "a b", 1001, "", "bt1$9\t1")]
		[InlineData(true, "s", 0, "a.pdf:60000", "bt0$0$1\t1", "btA.pdfbtB.pdfbt7\t1")]
		[InlineData(false, "s", 0, "x.tar.gz:2000,noext:2001,c.doc:250001", "bt0$0$3\t1", "btA.docbtB.docbt9\t1", "btA.gzbtB.gzbt1\t1", "btAbtBbt2\t1")]
		public void ShapeTokensBucketSubjectBodyAndAttachments(bool spam, string subject, int bodyLength, string attachments, params string[] expected)
		{
			List<string> names = new List<string>();
			List<long> sizes = new List<long>();
			foreach (string a in attachments.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				names.Add(a.Split(':')[0]);
				sizes.Add(long.Parse(a.Split(':')[1]));
			}
			// The two leading spaces and the CRLF wrap the body, so bodyLength counts only the x
			// characters.
			string body = "  " + new string('x', bodyLength) + "\r\n";

			using (LibSpamHelper helper = new LibSpamHelper(SpamFile, HamFile))
			{
				if (spam)
					helper.extractSPAMTokens(subject, body, names, sizes);
				else
					helper.extractHAMTokens(subject, body, names, sizes);

				Assert.Equal(expected, Lines(spam ? SpamFile : HamFile));
				// Training one kind must leave the other kind's file untouched.
				Assert.Empty(Lines(spam ? HamFile : SpamFile));
			}
		}

		[Fact]
		public void AWholeMessageIsTrainedFromItsStartAndWrittenAtTheNextFlush()
		{
			using (LibSpamHelper helper = new LibSpamHelper(SpamFile, HamFile))
			{
				helper.extractHAMTokens(Encoding.ASCII.GetBytes("Subject: agenda\r\n\r\nmeeting agenda"));
				// Until flush nothing is written.
				Assert.Empty(Lines(HamFile));

				Assert.True(helper.flush());
				// "agenda" counts twice, once from the subject and once from the body; the header
				// name itself becomes a token.
				Assert.Equal(new[] { "Subject:\t1", "agenda\t2", "meeting\t1" }, Lines(HamFile));
				Assert.Empty(Lines(SpamFile));
			}
		}
	}
}
