/*
 * Tests the digest plug-in, loaded by name from the MEDigest assembly, in two ways. Run seeds a
 * configuration database in a new folder, creates a domain with the host's settings, and lets
 * DigestHostRunner do the host's part inside it. The runner inits the configuration, then inits
 * and starts the plug-in, waits for its first check through trace output, stops it, and returns
 * the trace. Run then parses each .eml in the outbox into From, To and body. Other tests call the
 * plug-in's private GetStartDate and PreprocessXML by reflection, the first through a stub
 * IConfiguration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using ML.Remoting;
using ML.Svc;
using SelraNix.ML.MECS;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The digest plug-in as the example host drives it (its own domain with the host's settings, the
	/// configuration service Init, then the plug-in's Init, Start and Stop), and the rules its jobs rest on.
	/// </summary>
	public class DigestTests
	{
		/// <summary>
		/// Passing true makes GetType throw if the assembly or type cannot be loaded, instead of
		/// returning null.
		/// </summary>
		internal static readonly Type PluginType = Type.GetType("MEDigest.DigestPlugin, MEDigest", true);
		/// <summary>
		/// Lets reflection reach the plug-in's private instance and static members.
		/// </summary>
		internal const BindingFlags Private = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
		/// <summary>
		/// Inserted as the administrator and expected as the sender of every digest.
		/// </summary>
		const string Admin = "admin@example.com";

		class Message
		{
			public string From, To, Body;
		}

		/// <summary>Runs the host with a configuration database that seed fills; the messages written, ordered by recipient.</summary>
		static List<Message> Run(Action<string> seed, bool overlap, out string[] trace)
		{
			// The known users of the reports.dll stand-in, beside it.
			File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "knownusers.txt"), "a@example.com\nb@example.com\nc@example.com\n");
			string folder = TestSupport.NewFolder();
			// Each run gets a new folder with a configuration database built from config.sql.
			string db = TestSupport.CreateDb("SelraNix.ML.MECS/config.sql", Path.Combine(folder, "config.db"));
			TestSupport.Scalar(db, "INSERT INTO administrator VALUES (?)", Admin);
			seed(db);
			string outbox = Path.Combine(folder, "outbox");
			// The settings name the configuration database, the product and temp paths, and the
			// outbox where the plug-in writes .eml files.
			AppDomain domain = TestSupport.NewDomain(folder, "AntispamConfigDbPath", db, "ProductPath", folder, "TempPath", folder, "NSOutputFolder", outbox);
			try
			{
				// DigestHostRunner derives from MarshalByRefObject, so Run executes inside the new
				// domain and only the trace lines come back.
				trace = TestSupport.Create<DigestHostRunner>(domain).Run(folder, overlap);
			}
			finally
			{
				// The domain is unloaded even when the run throws.
				AppDomain.Unload(domain);
			}

			List<Message> messages = new List<Message>();
			// With no message sent, the outbox may not exist.
			if (Directory.Exists(outbox))
				foreach (string eml in Directory.GetFiles(outbox, "*.eml"))
				{
					// A count of 2 splits only at the first blank line, keeping the body whole
					// even if it contains blank lines.
					string[] parts = File.ReadAllText(eml).Split(new string[] { "\r\n\r\n" }, 2, StringSplitOptions.None);
					Message m = new Message();
					m.Body = parts[1].Trim();
					foreach (string header in parts[0].Split(new string[] { "\r\n" }, StringSplitOptions.None))
					{
						if (header.StartsWith("From: "))
							m.From = header.Substring(6);
						if (header.StartsWith("To: "))
							m.To = header.Substring(4);
					}
					messages.Add(m);
				}
			// Ordinal sorting by recipient makes the order independent of how the file system
			// lists the files.
			messages.Sort((x, y) => string.CompareOrdinal(x.To, y.To));
			return messages;
		}

		static string Period(string body)
		{
			// <DIGEST><RECIPIENT...><PERIOD start="..." end="..."/>
			int start = body.IndexOf("start=\"") + 7, end = body.IndexOf("end=\"") + 5;
			DateTime from = DateTime.Parse(body.Substring(start, 19)), to = DateTime.Parse(body.Substring(end, 19));
			// The period must end within two minutes before now.
			Assert.InRange((DateTime.Now - to).TotalSeconds, 0, 120);
			// Returns both ends in sortable form as "start/end".
			return from.ToString("s") + "/" + to.ToString("s");
		}

		[Fact]
		public void AdminDigestDueSendsOneMessageFromAndToTheAdministrator()
		{
			string[] trace;
			// Schedule 10 is due at any time, so the first check sends; sendtotal 1 with no spam
			// table gives a TOTALS section only.
			List<Message> messages = Run(db => TestSupport.Scalar(db, "UPDATE digest SET admin_enable=1, admin_schedule=10, admin_sendtotal=1, admin_sendspamtableb=0"), false, out trace);

			Message m = Assert.Single(messages);
			Assert.Equal(Admin, m.From);
			Assert.Equal(Admin, m.To);
			string[] period = Period(m.Body).Split('/');
			// A schedule-10 period reaches back four months from its end.
			Assert.Equal(DateTime.Parse(period[1]).AddMonths(-4), DateTime.Parse(period[0]));
			Assert.Equal("<DIGEST><RECIPIENT><PERIOD start=\"" + period[0] + "\" end=\"" + period[1] + "\"/><TOTALS/></RECIPIENT></DIGEST>", m.Body);
			Assert.Contains(trace, l => l.Contains("ScheduleTimer disposed"));
		}

		[Theory]
		[InlineData(1, "u1@example.com;u2@example.com", "u1@example.com;u2@example.com")]
		[InlineData(0, "b@example.com", "a@example.com;c@example.com")]
		[InlineData(0, "", "a@example.com;b@example.com;c@example.com")]
		[InlineData(1, "", "")]
		public void UserDigestDueSendsOneMessageToEachUserOfTheList(int include, string listed, string expected)
		{
			string[] trace;
			List<Message> messages = Run(db =>
			{
				// With include 1 only the listed users get a digest; with 0 the known users other
				// than the listed ones do. An empty list with include 1 sends nothing.
				TestSupport.Scalar(db, "UPDATE digest SET user_enable=1, user_schedule=10, user_sendtotal=0, user_sendspamtableb=1, user_includeusers=?", include);
				foreach (string user in listed.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
					TestSupport.Scalar(db, "INSERT INTO digest_recipients (email) VALUES (?)", user);
			}, false, out trace);

			List<string> to = new List<string>();
			foreach (Message m in messages)
			{
				Assert.Equal(Admin, m.From);
				to.Add(m.To);
				string[] period = Period(m.Body).Split('/');
				// User digests carry the recipient's address and, with sendspamtableb 1 and
				// sendtotal 0, a SPAMDISTRIBUTION section only.
				Assert.Equal("<DIGEST><RECIPIENT address=\"" + m.To + "\"><PERIOD start=\"" + period[0] + "\" end=\"" + period[1] + "\"/><SPAMDISTRIBUTION/></RECIPIENT></DIGEST>", m.Body);
			}
			Assert.Equal(expected, string.Join(";", to.ToArray()));
		}

		[Fact]
		public void TickWhileARunIsInProgressIsSkipped()
		{
			string[] trace;
			// The extra check made during the first run must log the skip and send nothing,
			// leaving one message for each of the three known users.
			List<Message> messages = Run(db => TestSupport.Scalar(db, "UPDATE digest SET user_enable=1, user_schedule=10, user_includeusers=0"), true, out trace);

			Assert.Contains(trace, l => l.Contains("Previous schedule is still in progress"));
			Assert.Equal(3, messages.Count);
		}

		[Fact]
		public void StopRightAfterStartStopsThePlugin()
		{
			// The domain has no settings, and the plug-in is never given Init.
			AppDomain domain = TestSupport.NewDomain(TestSupport.NewFolder());
			try
			{
				TestSupport.Create<DigestHostRunner>(domain).StopAtOnce();
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		/// <summary>The digest table's row as the configuration service gives it; other members are not used.</summary>
		class DigestConfig : IConfiguration
		{
			/// <summary>
			/// Indexed by the byte value of either enum, so admin and user properties share one
			/// array of 13.
			/// </summary>
			public byte[] Digest = new byte[13];
			public string GetAdministrator() { return Admin; }
			public byte GetAdminDigestProperty(AdminDigest adminDigest) { return Digest[(byte)adminDigest]; }
			public byte GetUserDigestProperty(UserDigest userDigest) { return Digest[(byte)userDigest]; }
			/// <summary>
			/// The remaining members throw, so any test that reads them fails.
			/// </summary>
			public ArrayList GetUsersList() { throw new NotImplementedException(); }
			public int GetModExch() { throw new NotImplementedException(); }
			public string GetSerialNumber() { throw new NotImplementedException(); }
			public int GetDLEDBackend(int id) { throw new NotImplementedException(); }
			public string GetDLEDBPath(int id) { throw new NotImplementedException(); }
			public string GetDLEDBServer(int id) { throw new NotImplementedException(); }
			public string GetDLEDBDatabase(int id) { throw new NotImplementedException(); }
			public string GetDLEDBUser(int id) { throw new NotImplementedException(); }
			public string GetDLEDBPass(int id) { throw new NotImplementedException(); }
		}

		[Theory]
		[InlineData(true, 1, 8, 0, "2026-12-14 08:00:30", "2026-12-13 08:00:30")]
		[InlineData(true, 1, 8, 0, "2026-12-14 08:01:00", null)]
		[InlineData(false, 1, 8, 0, "2026-12-14 09:00:30", null)]
		[InlineData(false, 2, 8, 1, "2026-12-14 08:00:00", "2026-12-07 08:00:00")]
		[InlineData(true, 2, 8, 1, "2026-12-15 08:00:00", null)]
		[InlineData(true, 3, 8, 31, "2026-03-31 08:00:59", "2026-02-28 08:00:59")]
		[InlineData(false, 3, 8, 14, "2026-12-13 08:00:00", null)]
		[InlineData(false, 10, 8, 0, "2026-12-14 15:42:00", "2026-08-14 15:42:00")]
		[InlineData(true, 0, 8, 0, "2026-12-14 08:00:00", null)]
		public void ScheduleIsDueAtItsTimeOnly(bool admin, byte schedule, byte beginAt, byte date, string now, string start)
		{
			DigestConfig config = new DigestConfig();
			// The test stores the begin hour and the date in the two entries right after the
			// schedule.
			int at = admin ? (int)AdminDigest.Schedule : (int)UserDigest.Schedule;
			config.Digest[at] = schedule;
			config.Digest[at + 1] = beginAt;
			config.Digest[at + 2] = date;
			// The other digest is due at once: reading its columns would show.
			config.Digest[admin ? (int)UserDigest.Schedule : (int)AdminDigest.Schedule] = 10;
			object plugin = Activator.CreateInstance(PluginType);
			// Puts the stub in place of the configuration the plug-in would get in Init.
			PluginType.GetField("m_config", Private).SetValue(plugin, config);

			// The third argument is an out parameter; Invoke writes its result back into args[2].
			object[] args = { admin, DateTime.Parse(now), DateTime.MinValue };
			bool due = (bool)PluginType.GetMethod("GetStartDate", Private).Invoke(plugin, args);

			// Daily schedule 1 at hour 8 is due only during 08:00, and its period starts a day
			// back. Weekly 2 with date 1 is due on a Monday and reaches back seven days. Monthly 3
			// with date 31, in a 31-day month, reaches back to the shorter previous month's last
			// day. Schedule 0 is never due.
			Assert.Equal(start != null, due);
			if (due)
				Assert.Equal(DateTime.Parse(start), (DateTime)args[2]);
		}

		[Theory]
		[InlineData("<RECIPIENT><PERIOD/></RECIPIENT>")]
		[InlineData("<RECIPIENT address=\"x@example.com\">{0}</RECIPIENT>")]
		public void PreprocessXmlWrapsTheReportInDigest(string xml)
		{
			// The second case puts 3000 characters inside the element; the first has no
			// placeholder, so Format leaves it unchanged.
			string report = string.Format(xml, new string('t', 3000));
			MemoryStream src = new MemoryStream(Encoding.UTF8.GetBytes(report));
			// A longer message left from an earlier run.
			MemoryStream dst = new MemoryStream(Encoding.UTF8.GetBytes(new string('x', 5000)));

			// The method is static, hence the null target.
			int len = (int)PluginType.GetMethod("PreprocessXML", Private).Invoke(null, new object[] { src, dst });

			// The returned length equals the report's length; the report is ASCII, so characters
			// and bytes match.
			Assert.Equal(report.Length, len);
			// The destination ends exactly after the wrapped report, so nothing of the longer
			// earlier content remains.
			Assert.Equal("<DIGEST>" + report + "</DIGEST>", Encoding.UTF8.GetString(dst.ToArray()));
		}
	}

	/// <summary>Does the example host's part in the test's domain: the configuration service Init, the plug-in's Init and Start, and Stop once the first check (run at once) is over.</summary>
	public class DigestHostRunner : MarshalByRefObject, IServiceHost
	{
		/// <summary>
		/// Collects trace messages in this domain so the runner can wait for given text to appear.
		/// </summary>
		class Listener : TraceListener
		{
			public List<string> Lines = new List<string>();

			public override void Write(string message)
			{
				// Partial writes are stored as lines of their own, so WaitFor can match them too.
				WriteLine(message);
			}

			public override void WriteLine(string message)
			{
				lock (Lines)
				{
					Lines.Add(message);
					// Wakes every WaitFor blocked on the list so it can search again.
					Monitor.PulseAll(Lines);
				}
			}

			public void WaitFor(string text)
			{
				// Monitor.Wait releases the lock while waiting. Each wait lasts at most 30
				// seconds; if one passes with no new line, a TimeoutException naming the text ends
				// the run.
				lock (Lines)
					while (!Lines.Exists(l => l.Contains(text)))
						if (!Monitor.Wait(Lines, 30000))
							throw new TimeoutException(text);
			}
		}

		/// <summary>With overlap, the timer's next check comes while the first run is sending.</summary>
		public string[] Run(string folder, bool overlap)
		{
			Listener trace = new Listener();
			Trace.Listeners.Add(trace);
			IRemotingComponent config = (IRemotingComponent)Configuration.CreateInstance();
			// The configuration service is initialised from the folder before the plug-in, whose
			// Init receives this runner as its host.
			if (!config.Init(folder))
				throw new InvalidOperationException("configuration Init");
			IServicePlugin plugin = (IServicePlugin)Activator.CreateInstance(DigestTests.PluginType);
			if (!plugin.Init(this) || !plugin.Start())
				throw new InvalidOperationException("plug-in Init/Start");

			// The first check has begun; it ends when the plug-in clears its in-progress flag.
			trace.WaitFor("GetAdminDigestProperty()");
			if (overlap)
			{
				// The second check is made while the first run is in its user-digest part, so it
				// should find the in-progress flag set and log the skip.
				trace.WaitFor("Retrieving user digest");
				Type context = DigestTests.PluginType.Assembly.GetType("MEDigest.MEDigestContext");
				DigestTests.PluginType.GetMethod("CheckDigestSchedule", DigestTests.Private).Invoke(plugin, new object[] { Activator.CreateInstance(context) });
			}
			FieldInfo inProgress = DigestTests.PluginType.GetField("m_bInProgress", DigestTests.Private);
			// Polls every 20 ms until the plug-in clears its in-progress flag, so Stop never
			// interrupts the first run.
			while ((bool)inProgress.GetValue(plugin))
				Thread.Sleep(20);

			plugin.Stop();
			// Stop's work ends when the plug-in reports its timer disposed; the configuration is
			// shut down only after that.
			trace.WaitFor("ScheduleTimer disposed");
			config.UnInit();
			// Copied under the lock because the listener may still be receiving lines.
			lock (trace.Lines)
				return trace.Lines.ToArray();
		}

		/// <summary>Stop as soon as Start returns, before the plug-in's worker thread has set up.</summary>
		public void StopAtOnce()
		{
			// Start is called without Init; the test passes if Stop returns.
			IServicePlugin plugin = (IServicePlugin)Activator.CreateInstance(DigestTests.PluginType);
			plugin.Start();
			plugin.Stop();
		}
	}
}
