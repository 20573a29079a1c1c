/*
 * Tests the dashboard statistics plug-in by loading it into a separate application domain and
 * checking what it reports. The constructor prepares the plug-in's surroundings for each test:
 * HKLM registry values, two registrykey.ini files and a configuration database in a new folder.
 * Plugin() then builds the domain and joins the plug-in, so registry, database and log setup must
 * happen before it is called. UseReports and Configure can also change the database afterwards;
 * Configure bumps a Refresh counter in the registry each time. The tests cover service status
 * strings, transfer-log pairing, the download log, mail statistics per period, and the licence
 * state.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;
using SelraNix.ML.MEDashBoardPlugin;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The dashboard statistics plug-in joined as the Dashboard joins it
	/// (DashBoardStatistics.CreateInstance().getRemoteDashboardObject()), in its own domain whose settings name
	/// the configuration database; the plug-in finds its application folder through registrykey.ini beside it.
	/// </summary>
	public class DashboardTests : IDisposable
	{
		/// <summary>
		/// Registry key (under HKLM) that the base-directory registrykey.ini names as usekey. It
		/// holds the plug-in's Path and its config\language value.
		/// </summary>
		const string PluginKey = @"SOFTWARE\Tests\Dashboard";
		/// <summary>
		/// Prefix for the fake service entries the service-status tests write and delete.
		/// </summary>
		const string Services = @"SYSTEM\CurrentControlSet\Services\";
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own folder. The folder
		/// serves as the product path and holds config.db, the GFIMON logs and the report
		/// databases.
		/// </summary>
		readonly string folder = TestSupport.NewFolder();
		readonly string configDb;
		/// <summary>
		/// Key whose Refresh DWORD Configure increments after every database change.
		/// </summary>
		readonly string refreshKey;
		/// <summary>
		/// Set by Plugin and unloaded by Dispose; it stays null in tests that never call Plugin.
		/// </summary>
		AppDomain domain;

		public DashboardTests()
		{
			// The file is written into the test's base directory, where the plug-in is loaded
			// from, and is rewritten with the same content by every test.
			File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registrykey.ini"), "[registrykey]\r\nusekey=" + PluginKey + "\r\n");
			// Points the plug-in at the test folder as its application folder.
			SetValue(PluginKey, "Path", folder);
			// English is the default; the language theory overwrites it before calling Plugin.
			SetValue(PluginKey + @"\config", "language", "english");
			// Both the transfer log (mtastrdbu.log) and the download log (Popstru.log) are read
			// from this subfolder.
			Directory.CreateDirectory(Path.Combine(folder, "GFIMON"));
			configDb = TestSupport.CreateDb("SelraNix.ML.MECS/config.sql", Path.Combine(folder, "config.db"));
			// The folder's own name makes the key unique per test, so Refresh counters of
			// different tests never share a value.
			string antispamKey = @"SOFTWARE\Tests\DashboardConfig\" + Path.GetFileName(folder);
			File.WriteAllText(Path.Combine(folder, "registrykey.ini"), "[registrykey]\nantispamkey=" + antispamKey + "\n");
			refreshKey = antispamKey + @"\Engines\ENGCFG";
			// Written as an int so it is stored as a DWORD, which lets Configure cast the
			// read-back value to int.
			SetValue(refreshKey, "Refresh", 1);
		}

		public void Dispose()
		{
			// Unloading the domain drops the plug-in together with any database or file it still
			// holds.
			if (domain != null)
				AppDomain.Unload(domain);
		}

		/// <summary>
		/// Creates the domain with the folder as its base and the AntispamConfigDbPath and
		/// ProductPath settings. It then runs the join inside that domain and fetches the result
		/// from the domain's data.
		/// </summary>
		IRemoteDashboardObject Plugin()
		{
			domain = TestSupport.NewDomain(folder, "AntispamConfigDbPath", configDb, "ProductPath", folder);
			// DoCallBack accepts a delegate with no captured state, so the result travels back
			// through SetData and GetData under the name "plugin".
			domain.DoCallBack(JoinAsTheDashboard);
			return (IRemoteDashboardObject)domain.GetData("plugin");
		}

		static void JoinAsTheDashboard()
		{
			// Runs inside the new domain, so CreateInstance reads that domain's settings and the
			// registrykey.ini files.
			AppDomain.CurrentDomain.SetData("plugin", DashBoardStatistics.CreateInstance().getRemoteDashboardObject());
		}

		static void SetValue(string key, string name, object value)
		{
			// CreateSubKey opens the key if it exists, so setting a value again simply overwrites
			// it.
			using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
				k.SetValue(name, value);
		}

		/// <summary>Changes the configuration database and its refresh value, as the configuration's setters do.</summary>
		void Configure(string sql, params object[] values)
		{
			// The SQL runs first; then Refresh goes up by one, for example from 1 to 2.
			TestSupport.Scalar(configDb, sql, values);
			using (RegistryKey k = Registry.LocalMachine.CreateSubKey(refreshKey))
				k.SetValue("Refresh", (int)k.GetValue("Refresh") + 1);
		}

		/// <summary>A reporting log database (backend 0: Access file, 1: SQL Server database in this folder) that DLE id 1 names.</summary>
		void UseReports(int backend, string file, params object[][] rows)
		{
			// Builds a database from reportslog.sql. Each row's first element is the SQL and the
			// rest are its parameters. DLE row 1 then gets the file path as dbpath, the folder as
			// dbserver and the file name as dbdatabase, so both backends find the same data.
			string db = TestSupport.CreateDb("SelraNix.ML.MEDashBoardPlugin/reportslog.sql", Path.Combine(folder, file));
			foreach (object[] row in rows)
				TestSupport.Scalar(db, (string)row[0], row.Skip(1).ToArray());
			Configure("UPDATE dledb SET dbbackend=?, dbpath=?, dbserver=?, dbdatabase=? WHERE id=1", backend, db, folder, file);
		}

		static string At(DateTime t)
		{
			// The invariant culture keeps the stored timestamp format independent of the machine's
			// culture.
			return t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
		}

		[DllImport("libc")]
		static extern int readlink(string path, byte[] buffer, int size);

		/// <summary>Whether this process holds the file open.</summary>
		static bool IsOpen(string file)
		{
			byte[] buffer = new byte[4096];
			// Each /proc/self/fd entry is a link to an open file. readlink writes the target
			// without a terminator and returns its byte count, or -1 on failure, which Math.Max
			// turns into an empty string. A match needs the exact full path.
			return Directory.GetFiles("/proc/self/fd").Any(fd => Encoding.UTF8.GetString(buffer, 0, Math.Max(0, readlink(fd, buffer, buffer.Length))) == file);
		}

		/// <summary>Rows for UseReports: the SQL, then its values.</summary>
		static object[] In(DateTime t) { return new object[] { "INSERT INTO log_in VALUES (?)", At(t) }; }
		/// <summary>
		/// Rows for log_out take only the time.
		/// </summary>
		static object[] Out(DateTime t) { return new object[] { "INSERT INTO log_out VALUES (?)", At(t) }; }
		/// <summary>
		/// log_as rows carry the time, the module number and the action bit field.
		/// </summary>
		static object[] As(DateTime t, int module, int action) { return new object[] { "INSERT INTO log_as VALUES (?, ?, ?)", At(t), module, action }; }

		[Fact]
		public void ServiceStatusFillsSixSlotsInOrder()
		{
			// Passing false lets DeleteSubKeyTree return quietly when the key is already absent;
			// those services must have no entry for their slots to come back null.
			foreach (string name in new[] { "Gfiasmlhost", "GFIMETRXSVC", "LANDETRO POP2Exchange" })
				Registry.LocalMachine.DeleteSubKeyTree(Services + name, false);
			SetValue(Services + "listserv", "DisplayName", "List Server");
			// Status 4 is ServiceControllerStatus.Running, 7 is Paused and 3 is StopPending.
			SetValue(Services + "listserv", "Status", 4);
			SetValue(Services + "LANDETRO MailEssentials Legacy Attendant Service", "DisplayName", "Legacy Attendant");
			SetValue(Services + "LANDETRO MailEssentials Legacy Attendant Service", "Status", 7);
			SetValue(Services + "LANDETROScanS", "DisplayName", "Scanner");
			SetValue(Services + "LANDETROScanS", "Status", 3);

			// The call returns six slots in a fixed order. A slot is null where its service has no
			// key.
			IServiceStatus[] status = Plugin().getServicesStatus();

			// Each string is the display name, " is ", then the state in English.
			Assert.Equal(new[] { "List Server is Running", null, "Legacy Attendant is Paused", null, null, "Scanner is Stop Pending" },
				status.Select(s => s == null ? null : s.GetServiceStatusString()));
			// The raw status travels with the text; slot 5 holds the service set to 3.
			Assert.Equal(ServiceControllerStatus.StopPending, status[5].GetServicecontrollerstatus());
		}

		[Theory]
		[InlineData("german", "List Server ist Gestartet")]
		[InlineData("spanish", "List Server está En ejecución")]
		[InlineData("italian", "List Server è In esecuzione")]
		[InlineData("russian", "List Server — Выполняется")]
		[InlineData("french", "List Server is Running")]
		public void TheConfiguredLanguageSelectsTheStrings(string language, string expected)
		{
			SetValue(Services + "listserv", "DisplayName", "List Server");
			SetValue(Services + "listserv", "Status", 4);
			// Set before Plugin so the plug-in sees it when it is created.
			SetValue(PluginKey + @"\config", "language", language);

			Assert.Equal(expected, Plugin().getServicesStatus()[0].GetServiceStatusString());
		}

		/// <summary>
		/// The GUIDs differ in their first two hex digits, which is all Describe prints of them.
		/// </summary>
		const string G1 = "1b4e28ba-2fa1-11d2-883f-0016d3cca427", G2 = "0a4e28ba-2fa1-11d2-883f-0016d3cca427",
			G3 = "ff4e28ba-2fa1-11d2-883f-0016d3cca427", G4 = "5b4e28ba-2fa1-11d2-883f-0016d3cca427";

		/// <summary>Log lines written with '|' for the tab and G1..G4 for GUIDs.</summary>
		static string Lines(params string[] lines)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string line in lines)
				sb.Append(line.Replace("|", "\t").Replace("G1", G1).Replace("G2", G2).Replace("G3", G3).Replace("G4", G4)).Append("\r\n");
			return sb.ToString();
		}

		static string Describe(ArrayList entries)
		{
			// Prints each entry as GUID prefix, sender>recipient, message id, subject,
			// received-processed times and description. For example, G1 received 10:00 and
			// delivered 10:03 prints "1b a@x>b@x <1> One 10:00-10:03 Delivered". Empty fields
			// leave runs of spaces.
			return string.Join(",", entries.Cast<MTALogEntry>().Select(e => string.Format("{0} {1}>{2} {3} {4} {5:HH:mm}-{6:HH:mm} {7}",
				e.GUID.ToString().Substring(0, 2), e.Sender, e.Recipient, e.MessageID, e.Subject, e.ReceivedTime, e.ProcessedTime, e.Description)));
		}

		string MtaLog { get { return Path.Combine(folder, "GFIMON", "mtastrdbu.log"); } }

		[Fact]
		public void TransferLogReturnsCompleteEntriesThenWhatWasAppended()
		{
			// Encoding.Unicode writes UTF-16 with a byte order mark. G3 has only its received
			// line, so it is not yet complete.
			File.WriteAllText(MtaLog, Lines(
				"1|1|G1|1|2026-12-14 10:00:00|a@x|b@x|<1>|One",
				"1|1|G2|1|2026-12-14 10:01:00|c@x|d@x|<2>|Two",
				"1|2|G2|1|2026-12-14 10:02:00|Delivered",
				"1|2|G1|1|2026-12-14 10:03:00|Delivered",
				"2|1|G3|1|2026-12-14 10:04:00|d@x|e@y|<3>|Three"), Encoding.Unicode);
			IRemoteDashboardObject plugin = Plugin();
			bool reset;

			// Entries come back in the order their processed lines appear: G2 at 10:02 before G1
			// at 10:03.
			Assert.Equal("0a c@x>d@x <2> Two 10:01-10:02 Delivered,1b a@x>b@x <1> One 10:00-10:03 Delivered", Describe(plugin.getMTAlogging(out reset)));
			Assert.False(reset);

			// UnicodeEncoding(false, false) appends little-endian text without a second byte order
			// mark. The next call sees only the appended line, which completes G3 from the
			// received line read earlier.
			File.AppendAllText(MtaLog, Lines("2|2|G3|1|2026-12-14 10:05:00|Sent"), new UnicodeEncoding(false, false));
			Assert.Equal("ff d@x>e@y <3> Three 10:04-10:05 Sent", Describe(plugin.getMTAlogging(out reset)));
			Assert.False(reset);
			// Every complete entry so far counts: G2, G1 and G3.
			Assert.Equal(3, plugin.getMTAloggingAll().Count);

			// The file is replaced by new content. The next call must report reset and return only
			// what the new file holds.
			File.WriteAllText(MtaLog, Lines("5|1|G4|1|2026-12-14 11:00:00|s@x|t@x", "5|2|G4|2|2026-12-14 11:00:01|Blocked"), Encoding.Unicode);
			// This entry has no message id or subject, hence the blank fields between the
			// addresses and the times.
			Assert.Equal("5b s@x>t@x   11:00-11:00 Blocked", Describe(plugin.getMTAlogging(out reset)));
			Assert.True(reset);
		}

		[Theory]
		// Processed before received.
		[InlineData("1b a@x>b@x <1> One 10:00-10:01 Whitelisted", "1|2|G1|3|2026-12-14 10:01:00|Whitelisted", "1|1|G1|1|2026-12-14 10:00:00|a@x|b@x|<1>|One")]
		// An SMTP entry is complete only when blocked; a full transfer after it keeps the SMTP received time.
		[InlineData("1b a@x>b@x   10:00-10:01 Blocked", "5|1|G1|1|2026-12-14 10:00:00|a@x|b@x", "5|2|G1|2|2026-12-14 10:01:00|Blocked")]
		[InlineData("1b a@x>b@x   10:00-10:01 Blocked", "5|2|G1|2|2026-12-14 10:01:00|Blocked", "5|1|G1|1|2026-12-14 10:00:00|a@x|b@x")]
		[InlineData("", "5|1|G1|1|2026-12-14 10:00:00|a@x|b@x", "5|2|G1|1|2026-12-14 10:01:00|Passed")]
		[InlineData("1b a@x>b@x <1> One 10:00-10:02 Delivered", "5|1|G1|1|2026-12-14 10:00:00|a@x|b@x", "1|1|G1|1|2026-12-14 10:01:00|a@x|b@x|<1>|One",
			"1|2|G1|1|2026-12-14 10:02:00|Delivered")]
		// Lines that don't parse are skipped, first or second line of an entry alike.
		[InlineData("1b a@x>b@x <1> One 10:00-10:02 Delivered", "no tabs here", "7|1|G2|1|2026-12-14 10:00:00|a@x|b@x|<2>|Two",
			"1|1|G3|9|2026-12-14 10:00:00|a@x|b@x|<3>|Three", "1|1|G4|1|yesterday|a@x|b@x|<4>|Four", "1|3|G1|1|2026-12-14 10:00:00|result",
			"1|1|G1|1|2026-12-14 10:00:00|a@x|b@x|<1>|One", "1|2|G1|9|2026-12-14 10:01:00|Bad", "1|2|G1|1|2026-12-14 10:02:00|Delivered",
			"7|2|G2|1|2026-12-14 10:03:00|Bad")]
		public void TransferLogPairsTheLinesOfAMessage(string expected, params string[] lines)
		{
			// In the last case only G1 survives. Its processed line with 9 in the fourth field is
			// passed over, so the 10:02 Delivered line completes it, and G2's second line finds no
			// first line to pair with.
			File.WriteAllText(MtaLog, Lines(lines), Encoding.Unicode);
			bool reset;

			Assert.Equal(expected, Describe(Plugin().getMTAlogging(out reset)));
		}

		[Fact]
		public void AnOutboundTransferStaysOutboundWhenProcessedFirst()
		{
			// The processed line of this kind-2 entry comes first. The entry built from it must
			// still read Outbound once the received line arrives.
			File.WriteAllText(MtaLog, Lines("2|2|G1|1|2026-12-14 10:02:00|Sent", "2|1|G1|1|2026-12-14 10:01:00|a@x|b@y|<1>|One"), Encoding.Unicode);
			bool reset;

			Assert.Equal(LogEntryMessageDirection.Outbound, ((MTALogEntry)Plugin().getMTAlogging(out reset)[0]).MessageDirection);
		}

		[Fact]
		public void DownloadLogReturnsAllOrWhatWasAppended()
		{
			string log = Path.Combine(folder, "GFIMON", "Popstru.log");
			File.WriteAllText(log, "first\r\n", Encoding.Unicode);
			IRemoteDashboardObject plugin = Plugin();

			Assert.Equal("\uFEFFfirst\r\n", plugin.getP2Elogging(false));
			File.AppendAllText(log, "second\r\n", new UnicodeEncoding(false, false));
			// Only text appended since the last read comes back.
			Assert.Equal("second\r\n", plugin.getP2Elogging(false));
			// With nothing new the call returns the empty string.
			Assert.Equal("", plugin.getP2Elogging(false));
			// Passing true returns the whole file again, byte order mark included.
			Assert.Equal("\uFEFFfirst\r\nsecond\r\n", plugin.getP2Elogging(true));
		}

		[Theory]
		[InlineData(0, 1)]
		[InlineData(1, 0)]
		[InlineData(0, 0)]
		[InlineData(1, 1)]
		public void MailStatisticsComeFromTheConfiguredDatabaseUntilClosed(int backend, int nextBackend)
		{
			DateTime today = DateTime.Today;
			// One log_in row at 01:00, two log_out rows at 02:00, and a module-4 log_as row with
			// action 0 at 03:00.
			UseReports(backend, "first.db", In(today.AddHours(1)), Out(today.AddHours(2)), Out(today.AddHours(2)), As(today.AddHours(3), 4, 0));
			IRemoteDashboardObject plugin = Plugin();
			plugin.OpenDB();

			// The three counts are inbound, spam and outbound. Inbound is 2 because the log_as row
			// with action 0 counts as inbound too, as the bit-9 test shows.
			Assert.Equal(new[] { 2, 1, 2 }, plugin.getEmailsCounts(FilterDurationType.Today));
			// The hourly inbound series has one message at hour 1 (log_in) and one at hour 3
			// (log_as).
			Assert.Equal(new[] { 0, 1, 0, 1 }, plugin.getInboundEmails(FilterDurationType.Today).Take(4));
			Assert.Equal(new[] { 0, 0, 2, 0 }, plugin.getOutboundEmails(FilterDurationType.Today).Take(4));
			Assert.Equal(new[] { 0, 0, 0, 1 }, plugin.getSpamEmails(FilterDurationType.Today).Take(4));
			// Module n is counted at index n-1, so module 4 lands at index 3.
			Assert.Equal(new[] { 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0 }, plugin.getModuleCounts(FilterDurationType.Today));

			// The second database, possibly on the other backend, replaces the first. OpenDB is
			// called again so the plug-in picks up the new DLE settings.
			UseReports(nextBackend, "second.db", In(today));
			plugin.OpenDB();
			Assert.Equal(new[] { 1, 0, 0 }, plugin.getEmailsCounts(FilterDurationType.Today));

			plugin.CloseDB();
			// After CloseDB the process must no longer hold the second database file open.
			Assert.False(IsOpen(Path.Combine(folder, "second.db")));
			// Once closed, the counts read zero and every series comes back empty.
			Assert.Equal(new[] { 0, 0, 0 }, plugin.getEmailsCounts(FilterDurationType.Today));
			Assert.Empty(plugin.getInboundEmails(FilterDurationType.Today));
			Assert.Empty(plugin.getOutboundEmails(FilterDurationType.Today));
			Assert.Empty(plugin.getSpamEmails(FilterDurationType.Today));
			Assert.Empty(plugin.getModuleCounts(FilterDurationType.Today));
		}

		[Fact]
		public void WithoutADatabaseTheCountsAreZero()
		{
			// The SQL Server backend names a database that does not exist. OpenDB must not throw,
			// and queries must yield zeros and empty series.
			Configure("UPDATE dledb SET dbbackend=1, dbserver=?, dbdatabase='missing' WHERE id=1", folder);
			IRemoteDashboardObject plugin = Plugin();
			plugin.OpenDB();

			Assert.Equal(new[] { 0, 0, 0 }, plugin.getEmailsCounts(FilterDurationType.Month));
			Assert.Empty(plugin.getInboundEmails(FilterDurationType.Month));
		}

		[Theory]
		[InlineData(0)]
		[InlineData(1)]
		public void InboundLeavesOutModule9AndActionsWithBit9Set(int backend)
		{
			DateTime t = DateTime.Today.AddHours(5);
			// Bit 9 is 512, so actions 512, 513 and 1536 have it set. Module 9 holds two rows,
			// leaving seven of the nine log_as rows outside it.
			UseReports(backend, "reports.db", In(t), As(t, 1, 0), As(t, 1, 512), As(t, 1, 513), As(t, 1, 1024), As(t, 2, 1536), As(t, 2, 2048),
				As(t, 9, 0), As(t, 9, 1024), As(t, 12, 0));
			IRemoteDashboardObject plugin = Plugin();
			plugin.OpenDB();

			// Inbound: the log_in row and the log_as rows 0, 1024, 2048 and module 12; spam: every log_as row outside module 9.
			Assert.Equal(new[] { 5, 7, 0 }, plugin.getEmailsCounts(FilterDurationType.Today));
			// All rows sit at 05:00, so the whole count lands in hour slot 5.
			Assert.Equal(5, plugin.getInboundEmails(FilterDurationType.Today)[5]);
			Assert.Equal(7, plugin.getSpamEmails(FilterDurationType.Today)[5]);
			// Modules 1, 2 and 12 count 4, 2 and 1 rows; module 9's rows do not appear at index 8.
			Assert.Equal(new[] { 4, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1 }, plugin.getModuleCounts(FilterDurationType.Today));
		}

		[Theory]
		[InlineData(0, FilterDurationType.Today)]
		[InlineData(0, FilterDurationType.Week)]
		[InlineData(0, FilterDurationType.Month)]
		[InlineData(1, FilterDurationType.Today)]
		[InlineData(1, FilterDurationType.Week)]
		[InlineData(1, FilterDurationType.Month)]
		public void SeriesCountPerHourWeekdayOrDaySinceThePeriodStarted(int backend, FilterDurationType duration)
		{
			DateTime today = DateTime.Today;
			// The week starts on Sunday, since DayOfWeek.Sunday is 0; the month starts on its
			// first day.
			DateTime start = duration == FilterDurationType.Today ? today
				: duration == FilterDurationType.Week ? today.AddDays(-(int)today.DayOfWeek) : new DateTime(today.Year, today.Month, 1);
			DateTime late = today.AddHours(23).AddMinutes(59);
			// One second before the start must be left out, while the start itself and 23:59 today
			// must be counted.
			DateTime[] times = { start.AddSeconds(-1), start, late };
			// Each time gets one log_in, one log_out and one module-1 log_as row with action 0.
			UseReports(backend, "reports.db", times.SelectMany(t => new[] { In(t), Out(t), As(t, 1, 0) }).ToArray());
			IRemoteDashboardObject plugin = Plugin();
			plugin.OpenDB();

			// The series have one slot per hour (24), weekday (7) or day of the month (31).
			int[] expected = new int[duration == FilterDurationType.Today ? 24 : duration == FilterDurationType.Week ? 7 : 31];
			foreach (DateTime t in new[] { start, late })
				expected[duration == FilterDurationType.Today ? t.Hour : duration == FilterDurationType.Week ? (int)t.DayOfWeek : t.Day - 1]++;
			// Inbound is doubled because the log_as row with action 0 counts alongside the log_in
			// row.
			Assert.Equal(expected.Select(n => 2 * n), plugin.getInboundEmails(duration));
			Assert.Equal(expected, plugin.getOutboundEmails(duration));
			Assert.Equal(expected, plugin.getSpamEmails(duration));
		}

		[Theory]
		[InlineData("SN-1", true, ServiceStatusIcon.Error, "Trial period has expired")]
		[InlineData("", false, ServiceStatusIcon.None, "")]
		public void LicenceStatusReportsTheExpiredEvaluation(string serial, bool shown, ServiceStatusIcon icon, string text)
		{
			// The test expects a non-empty serial to show the expired-trial error, and an empty
			// one to report nothing.
			Configure("INSERT INTO registration VALUES (?)", serial);
			// Starting values are None and empty, which the empty-serial case expects to get back.
			ServiceStatusIcon gotIcon = ServiceStatusIcon.None;
			string got = "";

			Assert.Equal(shown, Plugin().getLicenseStatus(ref gotIcon, ref got));
			Assert.Equal(icon, gotIcon);
			Assert.Equal(text, got);
		}
	}
}
