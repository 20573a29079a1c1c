/*
 * Drives public folder training end to end. Each test builds a configuration database and an
 * App.config for a fresh application domain, starts the component there, and drops mail items as
 * .eml files into the folder tree the WebDAV stub serves. Results are read back from the
 * component's global list files and token files under the test folder. Work that must touch the
 * component's singleton, such as shortening a timer or waiting on its lock, runs inside that
 * domain through DoCallBack. Dispose waits for any running scan before UnInit, then unloads the
 * domain and stops the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using SelraNix.ML.AST.WdPFolders;
using WebDAVStub;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Public folder training as the host runs it (its own domain, its App.config settings, Init, UnInit)
	/// against the WebDAV stand-in, whose public folders are a folder of the test.
	/// </summary>
	public class PublicFolderTests : IDisposable
	{
		/// <summary>
		/// Default folder names; the custom-folder test expects exactly these whenever the custom
		/// setting is rejected.
		/// </summary>
		const string Root = "LANDETRO AntiSpam Folders", Black = "Add to blacklist", White = "Add to whitelist",
			Discuss = "I want this Discussion list", Ham = "This is legitimate email", Spam = "This is spam email";
		static readonly string[] Subfolders = { Black, White, Discuss, Ham, Spam };

		/// <summary>
		/// A fresh temporary folder per test holds the served tree, temp, the databases, the token
		/// files and app.config.
		/// </summary>
		readonly string folder = TestSupport.NewFolder();
		readonly string pub;
		readonly WebDAVServer server;
		/// <summary>
		/// Set once a test has called UnInit itself, so Dispose does not call it a second time.
		/// </summary>
		bool uninit;
		string db;
		AppDomain domain;
		PublicFolderTraining pft;

		public PublicFolderTests()
		{
			// The stub serves folder/dav and the component is pointed at server.Url + "public", so
			// pub is the root of the public folders as the component sees them.
			pub = Path.Combine(folder, "dav", "public");
			Directory.CreateDirectory(pub);
			Directory.CreateDirectory(Path.Combine(folder, "temp"));
			// Port 0 lets the stub take a free port, which server.Url then carries; these
			// credentials match Start's default password.
			server = new WebDAVServer(Path.Combine(folder, "dav"), 0, "trainer", "s3cret");
		}

		/// <summary>Makes the configuration database (training on when enabled, then the sql run) and starts the component as the host does.</summary>
		void Start(bool enabled, string password = "s3cret", string customFolders = null, string sql = null)
		{
			// Example.com is entered as a local domain; the list tests expect senders and list
			// addresses in it to be left off the lists.
			db = TestSupport.CreateDb("SelraNix.ML.MECS/config.sql", Path.Combine(folder, "config.db"),
				"INSERT INTO domain_list (entry, description) VALUES ('Example.com', '');");
			// The password is stored in its encoded form, so passing "wrong" makes the server
			// reject the component's login.
			TestSupport.Scalar(db, "UPDATE webdav_settings SET url=?, username='trainer', password=?", server.Url + "public", Encode(password));
			// select_pf 3 turns training on and 0 leaves it off; the other values are set either
			// way.
			TestSupport.Scalar(db, "UPDATE pf_config SET enabled=1, timeout=30, select_pf=?", enabled ? 3 : 0);
			// Token files go into the test folder so that Tokens can read them after training.
			TestSupport.Scalar(db, "UPDATE antispam2_spamfilter SET ham_tok_file=?, spam_tok_file=?", Path.Combine(folder, "ham.tok"), Path.Combine(folder, "spam.tok"));
			// The extra SQL runs after the defaults above, so it can override any of them.
			if (sql != null)
				TestSupport.Scalar(db, sql);
			List<string> settings = new List<string> { "AntispamConfigDbPath", db, "ProductPath", folder, "SuitePath", folder };
			if (customFolders != null)
				settings.AddRange(new[] { "WebDAVCustomFol", customFolders });
			domain = TestSupport.NewDomain(folder, settings.ToArray());
			pft = TestSupport.Create<PublicFolderTraining>(domain);
			// The component is created inside the new domain, so it reads that domain's App.config
			// settings.
			Assert.True(pft.Init(folder));
		}

		public void Dispose()
		{
			if (pft != null && !uninit)
			{
				// Entering the component's lock inside its domain blocks until any scan under way
				// ends, so UnInit never overlaps a scan.
				domain.DoCallBack(WaitForScans);
				pft.UnInit();
			}
			if (domain != null)
				AppDomain.Unload(domain);
			server.Dispose();
		}

		/// <summary>The stored-password encoding of the text under the key the configuration reader uses.</summary>
		static string Encode(string text)
		{
			const string key = "{PASSKEY_PLACEHOLDER}";
			StringBuilder encoded = new StringBuilder();
			for (int i = 0; i < text.Length; i++)
			{
				// Each character is added to the key character at the same position modulo the key
				// length and kept to one byte; a byte of 200 becomes '#' (200 / 90 + 33 = 35) then
				// '5' (200 % 90 + 33 = 53).
				int b = (text[i] + key[i % key.Length]) & 0xFF;
				encoded.Append((char)(b / 90 + 33)).Append((char)(b % 90 + 33));
			}
			return encoded.ToString();
		}

		void Item(string sub, string name, string from, string to, string subject, string body, string contentType = "text/plain")
		{
			string dir = Path.Combine(pub, Root, sub);
			string text = "From: " + from + "\r\nTo: " + to + "\r\nSubject: " + subject + "\r\nContent-Type: " + contentType + "\r\n\r\n" + body + "\r\n";
			// Written under .tmp and renamed, so a scan looking for *.eml never picks up a
			// half-written item.
			File.WriteAllText(Path.Combine(dir, name + ".tmp"), text);
			File.Move(Path.Combine(dir, name + ".tmp"), Path.Combine(dir, name + ".eml"));
		}

		string[] List(string name)
		{
			string file = Path.Combine(folder, "Antispam", "data", "Global" + name + ".dat");
			// A list file that was never written reads as empty, so a test can assert that nothing
			// was added.
			return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
		}

		Dictionary<string, int> Tokens(string file)
		{
			// Each token line is the token, a tab, then its count.
			return File.ReadAllLines(Path.Combine(folder, file)).ToDictionary(l => l.Split('\t')[0], l => int.Parse(l.Split('\t')[1]));
		}

		int Count(string sub, string processed = "")
		{
			string dir = Path.Combine(pub, Root, sub, processed);
			// -1 marks a missing folder, unlike 0 for an empty one; processed "" counts the
			// subfolder itself.
			return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.eml").Length : -1;
		}

		bool FoldersMade(string root, string[] subfolders, string processed)
		{
			return subfolders.All(f => Directory.Exists(Path.Combine(pub, root, f, processed)));
		}

		/// <summary>Waits up to 15 s for done to hold, asking it once a turn.</summary>
		static void Until(Func<bool> done)
		{
			// 300 turns of 50 ms give the 15 s limit.
			for (int i = 0; i < 300; i++)
			{
				if (done())
					return;
				Thread.Sleep(50);
			}
			Assert.Fail("timed out");
		}

		/// <summary>Makes the component's timer (of 15 minutes or more) go off once, now.</summary>
		static void Shorten(string timer)
		{
			object instance = PublicFolderTraining.CreateInstance();
			FieldInfo field = typeof(PublicFolderTraining).GetField(timer, BindingFlags.NonPublic | BindingFlags.Instance);
			System.Timers.Timer t = (System.Timers.Timer)field.GetValue(instance);
			// With AutoReset off and a 100 ms interval the timer fires once; setting Interval on a
			// running System.Timers.Timer restarts its count.
			t.AutoReset = false;
			t.Interval = 100;
		}

		/// <summary>Waits for a scan or a reload under way: they hold the lock of the component's configuration reader.</summary>
		static void WaitForScans()
		{
			object instance = PublicFolderTraining.CreateInstance();
			// The empty lock body only waits for the current holder to let go.
			lock (typeof(PublicFolderTraining).GetField("configdb", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(instance))
			{
			}
		}

		static void ShortenTrainTimer()
		{
			Shorten("traintimer");
		}

		static void ShortenConfigTimer()
		{
			Shorten("configtimer");
		}

		static void CountCertificateHandlers()
		{
			// The number of delegates on the callback is stored in the domain's data so the test
			// can read it from outside with GetData.
			AppDomain.CurrentDomain.SetData("handlers", System.Net.ServicePointManager.ServerCertificateValidationCallback.GetInvocationList().Length);
		}

		[Fact]
		public void ScanNowMakesTheFoldersFillsTheListsAndTrainsTheFilter()
		{
			Start(true);
			Assert.True(pft.ScanNow());
			// The first scan only makes the tree: the root, each subfolder and its Processed
			// folder.
			Until(() => FoldersMade(Root, Subfolders, "Processed"));

			Item(Black, "spammer", "\"Spammer\" <Spam@Bad.COM>", "me@example.com", "buy", "buy now");
			Item(Black, "local", "colleague@example.com", "me@example.com", "local", "hi");
			Item(Black, "ndr", "postmaster@remote.org", "me@example.com", "Undeliverable", "--b", "multipart/report; report-type=delivery-status; boundary=b");
			Item(White, "friend", "Friend <friend@good.org>", "me@example.com", "hi", "hello");
			Item(White, "again", "FRIEND@good.org", "me@example.com", "hi again", "hello");
			Item(Discuss, "list", "poster@elsewhere.net", "\"The List\" <list@lists.org>", "[list] topic", "discussion");
			Item(Ham, "meeting", "boss@partner.com", "me@example.com", "meeting", "quarterly agenda");
			Item(Spam, "small", "someone@spam.biz", "me@example.com", "offer", "cheap pills");
			Item(Spam, "large", "someone@spam.biz", "me@example.com", "offer", string.Concat(Enumerable.Repeat("lottery winner\r\n", 500)));
			Item(Spam, "bounce", "postmaster@remote.org", "me@example.com", "Undeliverable", "bounceword", "multipart/report; report-type=delivery-status");
			// Retried until ScanNow reports true, since the items must be picked up by a scan
			// started after they were written.
			Until(() => pft.ScanNow());
			// All ten items, the local and report ones included, end up in Processed.
			Until(() => Subfolders.All(f => Count(f) == 0) && Subfolders.Sum(f => Count(f, "Processed")) == 10);
			domain.DoCallBack(WaitForScans);
			pft.UnInit();
			uninit = true;

			// The local sender and the delivery report are kept off; the quoted name is dropped
			// and the address lowercased.
			Assert.Equal(new[] { "spam@bad.com\ttFullEntry" }, List("Blacklist"));
			// Both friend items give one entry despite the case; the discussion item adds its To
			// address as a domain entry.
			Assert.Equal(new[] { "friend@good.org\ttFullEntry", "list@lists.org\ttEmailDomain" }, List("Whitelist"));
			Dictionary<string, int> spam = Tokens("spam.tok"), ham = Tokens("ham.tok");
			Assert.Equal(1, spam["pills"]);
			// The large item repeats the word 500 times, and each occurrence is counted.
			Assert.Equal(500, spam["lottery"]);
			// The delivery report in the spam folder is not trained.
			Assert.False(spam.ContainsKey("bounceword"));
			Assert.False(spam.ContainsKey("quarterly"));
			Assert.Equal(1, ham["quarterly"]);
			Assert.False(ham.ContainsKey("pills"));
			// Training leaves nothing behind in the temp folder.
			Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(folder, "temp")));
		}

		[Fact]
		public void InitStartsTrainingOnItsTimer()
		{
			// Only the Black subfolder and its Processed folder exist before Init; the item is
			// already waiting there.
			Directory.CreateDirectory(Path.Combine(pub, Root, Black, "Processed"));
			Item(Black, "spammer", "Spam@Bad.com", "me@example.com", "buy", "buy now");
			Start(true);
			// Without this the first training tick would be at least 15 minutes away.
			domain.DoCallBack(ShortenTrainTimer);

			Until(() => List("Blacklist").Length == 1 && Count(Black, "Processed") == 1);
			Assert.Equal(new[] { "spam@bad.com\ttFullEntry" }, List("Blacklist"));
		}

		/// <summary>Settings unreadable at Init (a null domain) leave training off until they are mended.</summary>
		[Theory]
		[InlineData(null)]
		[InlineData("UPDATE webdav_settings SET domain=NULL")]
		public void TheConfigTimerTakesUpChangedSettings(string sql)
		{
			// Training starts off, and with the theory's SQL the domain setting is also NULL.
			Start(false, sql: sql);
			TestSupport.Scalar(db, "UPDATE pf_config SET select_pf=3");
			// Training is turned on and the domain mended only after Init, so only the config
			// timer can bring them in.
			TestSupport.Scalar(db, "UPDATE webdav_settings SET domain=''");
			domain.DoCallBack(ShortenConfigTimer);

			Until(() => FoldersMade(Root, Subfolders, "Processed"));
		}

		[Theory]
		[InlineData("s3cret", true)]
		[InlineData("wrong", false)]
		public void TestConfigTellsWhetherTheServerAnswersASearch(string password, bool expected)
		{
			Start(false, password);
			// Calling it twice checks that repeated calls leave one certificate handler, not two.
			pft.TestConfig();

			Assert.Equal(expected, pft.TestConfig());
			domain.DoCallBack(CountCertificateHandlers);
			Assert.Equal(1, domain.GetData("handlers"));
		}

		[Theory]
		[InlineData(";R;B;W;D;H;S;P;", "R;B;W;D;H;S;P")]
		[InlineData("R;B;W;D;H;S", Root + ";" + Black + ";" + White + ";" + Discuss + ";" + Ham + ";" + Spam + ";Processed")]
		[InlineData("R;B;W; ;H;S;P", Root + ";" + Black + ";" + White + ";" + Discuss + ";" + Ham + ";" + Spam + ";Processed")]
		[InlineData("R;B;W;D/x;H;S;P", Root + ";" + Black + ";" + White + ";" + Discuss + ";" + Ham + ";" + Spam + ";Processed")]
		public void CustomFolderNamesTakeSevenLegalNames(string setting, string expected)
		{
			string[] names = expected.Split(';');
			Start(true, customFolders: setting);

			pft.createFolders();

			// Only the chosen root is made under pub.
			Assert.Equal(new[] { names[0] }, Directory.GetDirectories(pub).Select(Path.GetFileName));
			Assert.Equal(names.Skip(1).Take(5).OrderBy(n => n), Directory.GetDirectories(Path.Combine(pub, names[0])).Select(Path.GetFileName).OrderBy(n => n));
			// names[6] is the name of the processed folder made inside each subfolder.
			Assert.True(FoldersMade(names[0], names.Skip(1).Take(5).ToArray(), names[6]));
		}

		[Theory]
		[InlineData(Black, "\"Bob\" <Bob@Ext.COM>", "me@example.com", "text/plain", "Blacklist", "bob@ext.com\ttFullEntry")]
		[InlineData(White, "plain@ext.com", "me@example.com", "text/plain", "Whitelist", "plain@ext.com\ttFullEntry")]
		[InlineData(Discuss, "x@ext.com", "The List <List@Lists.org>", "text/plain", "Whitelist", "list@lists.org\ttEmailDomain")]
		[InlineData(Black, "notanaddress", "me@example.com", "text/plain", "Blacklist", null)]
		[InlineData(Black, "Colleague <colleague@EXAMPLE.com>", "x@ext.com", "text/plain", "Blacklist", null)]
		[InlineData(Discuss, "x@ext.com", "List <list@example.com>", "text/plain", "Whitelist", null)]
		[InlineData(White, "postmaster@ext.com", "me@example.com", "multipart/report; report-type=delivery-status", "Whitelist", null)]
		public void ListFoldersAddTheAddressOfMailThatIsNeitherLocalNorAReport(string sub, string from, string to, string contentType, string list, string entry)
		{
			Start(true);
			pft.createFolders();
			Item(sub, "item", from, to, "subject", "body", contentType);

			pft.checkFolder(sub);

			Assert.Equal(entry == null ? new string[0] : new[] { entry }, List(list));
			// Whatever the outcome, the item is moved into Processed.
			Assert.Equal(0, Count(sub));
			Assert.Equal(1, Count(sub, "Processed"));
		}
	}
}
