/*
 * Runs Configuration the way its host does, each test on its own SQLite database built from the
 * schema script plus Seed, its own registry key and its own AppDomain given the
 * AntispamConfigDbPath and ProductPath settings. The constructor creates the object in that domain
 * and requires Init to succeed; Dispose calls UnInit and then unloads the domain. The tests check
 * four things: Init reads every seeded table; setters write the database at once, but most getters
 * keep Init's values until WriteRefresh; whitelist entries are stored once per type; rows that are
 * absent read as defaults.
 */
using System;
using System.Collections;
using System.IO;
using Microsoft.Win32;
using SelraNix.ML.MECS;
using Xunit;

namespace Tests
{
	/// <summary>The configuration service as the host runs it: its own domain, its App.config settings, Init.</summary>
	public class ConfigurationTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets a fresh folder, and the
		/// folder name also keys the registry path.
		/// </summary>
		readonly string folder = TestSupport.NewFolder();
		readonly string db;
		readonly AppDomain domain;
		readonly Configuration config;

		/// <summary>
		/// Every seeded column gets its own value, so each getter in InitReadsTheWholeConfiguration
		/// can be matched to one column. The UPDATE statements rely on rows the schema script
		/// already created, because an UPDATE on an empty table changes nothing.
		/// </summary>
		const string Seed = @"
UPDATE tb_general SET pickupdirectorypath='C:\pickup', replaydirectorypath='C:\replay';
UPDATE tb_exchenv SET modexch=2, modrole=3, ismailboxserver=1, isedgeserver=0, ishubtransportserver=1, isunifiedmessagingserver=0, isclientaccessserver=1;
INSERT INTO registration VALUES ('SN-123');
UPDATE dledb SET dbbackend=1, dbtype=2, dbpath='C:\rep.mdb', dbserver='sql1', dbdatabase='reports', dbuser='sa', dbpass='pw', enableretention=1, retentionperiod=30 WHERE id=1;
UPDATE dledb SET dbpath='C:\two.mdb' WHERE id=2;
INSERT INTO administrator VALUES ('admin@example.com');
UPDATE digest SET admin_enable=1, admin_schedule=10, user_enable=1, user_includeusers=1;
INSERT INTO digest_recipients (email) VALUES ('u1@example.com');
INSERT INTO digest_recipients (email) VALUES ('u2@example.com');
INSERT INTO domain_list (entry, description) VALUES ('example.com', '');
INSERT INTO perimetersmtpservers (ip, description) VALUES ('10.1.1.1', '');
UPDATE log_settings SET EnableLogRot=1, LogRotCriteria=1, LogRotTimePeriod=7, LogRotSizeAmount=50;
UPDATE quarantine SET dbpath='C:\quar', maintenancedays=14, userquarenabled=1, userquarschedmon='08:00', siteid=3, quarurl='http://quar', lastsentdigest='2026-01-02 03:04:05';
INSERT INTO quarantineuserlist (email) VALUES ('q@example.com');
INSERT INTO quarantineadmins (email) VALUES ('qa@example.com');
INSERT INTO dns_server (name, use_default) VALUES ('dns1', 1);
UPDATE proxy_settings SET proxy_enabled=1, proxy_address='proxy', proxy_port=8080, proxytype=2;
UPDATE edt SET notperimetersmtp=4, usemaxperimeters=5;
UPDATE move_to_exchange SET Username='mover', Password='secret';
INSERT INTO actions (stringid, actionsflag, forwardtoemail, movetofolder) VALUES ('DNSBL', 9, 'fwd@example.com', 'Junk');
INSERT INTO ls_settings (listname, [domain]) VALUES ('list', 'lists.example.com');
INSERT INTO plugingroups VALUES (7, 1);
INSERT INTO plugingroupmembership VALUES (42, 7);";

		public ConfigurationTests()
		{
			db = TestSupport.CreateDb("SelraNix.ML.MECS/config.sql", Path.Combine(folder, "config.db"), Seed);
			// The key ends in the folder's name, so parallel test instances never share registry
			// values; registrykey.ini records that key under antispamkey.
			string key = @"SOFTWARE\Tests\" + Path.GetFileName(folder);
			File.WriteAllText(Path.Combine(folder, "registrykey.ini"), "[registrykey]\nantispamkey=" + key + "\n");
			// Refresh starts at 0 as a DWORD; the refresh test later compares ReadRefresh before
			// and after WriteRefresh.
			using (RegistryKey engcfg = Registry.LocalMachine.CreateSubKey(key + @"\Engines\ENGCFG"))
				engcfg.SetValue("Refresh", 0, RegistryValueKind.DWord);
			domain = TestSupport.NewDomain(folder, "AntispamConfigDbPath", db, "ProductPath", folder);
			config = TestSupport.Create<Configuration>(domain);
			Assert.True(config.Init(folder));
		}

		public void Dispose()
		{
			config.UnInit();
			AppDomain.Unload(domain);
		}

		/// <summary>
		/// Reads or writes the database file directly rather than through config, so asserts see
		/// what setters actually stored, not cached values.
		/// </summary>
		object Scalar(string sql)
		{
			return TestSupport.Scalar(db, sql);
		}

		[Fact]
		public void InitReadsTheWholeConfiguration()
		{
			Assert.Equal(new object[] { "example.com" }, config.GetLocalDomains().ToArray());
			Assert.Equal(@"C:\pickup", config.GetSMTPPickupFolder());
			Assert.Equal(@"C:\replay", config.GetSMTPReplayFolder());
			Assert.Equal(new[] { 2, 3 }, new[] { config.GetModExch(), config.GetModRole() });
			Assert.Equal(new[] { true, false, true, false, true }, new[] { config.GetIsMailboxServer(), config.GetIsEdgeServer(),
				config.GetIsHubTransportServer(), config.GetIsUnifiedMessagingServer(), config.GetIsClientAccessServer() });
			Assert.Equal("admin@example.com", config.GetAdministrator());
			// The user digest schedule is never set by Seed, so 0 is what the schema default
			// yields.
			Assert.Equal(new byte[] { 1, 10, 1, 1, 0 }, new[] { config.GetAdminDigestProperty(AdminDigest.Enable), config.GetAdminDigestProperty(AdminDigest.Schedule),
				config.GetUserDigestProperty(UserDigest.Enable), config.GetUserDigestProperty(UserDigest.IncludeUsers), config.GetUserDigestProperty(UserDigest.Schedule) });
			Assert.Equal(new object[] { "u1@example.com", "u2@example.com" }, config.GetUsersList().ToArray());
			Assert.Equal("SN-123", config.GetSerialNumber());
			Assert.Equal(new object[] { "10.1.1.1" }, config.GetPerimeterIPsList().ToArray());
			// The DLEDB getters take the dledb row id; the path for id 2 shows that the rows are
			// kept apart.
			Assert.Equal(new object[] { 1, 2, @"C:\rep.mdb", "sql1", "reports", "sa", "pw", @"C:\two.mdb" }, new object[] { config.GetDLEDBackend(1), config.GetDLEDBType(1),
				config.GetDLEDBPath(1), config.GetDLEDBServer(1), config.GetDLEDBDatabase(1), config.GetDLEDBUser(1), config.GetDLEDBPass(1), config.GetDLEDBPath(2) });
			Assert.True(config.GetIsReportingDBRetentionEnabled());
			Assert.Equal(30, config.GetReportingDBRetentionPeriod());
			string user, password;
			config.GetMoveToExchangeUsernamePassword(out user, out password);
			Assert.Equal("mover/secret", user + "/" + password);
			Assert.Equal(4, config.GetEDTNotperimetersmtp());
			Assert.True(config.GetIsLogRotationEnabled());
			// LogRotCriteria=1 reads as Size, so the limit is 50 from LogRotSizeAmount, not 7 from
			// LogRotTimePeriod.
			Assert.Equal(LogRotationCriteria.Size, config.GetLogRotationCriteria());
			Assert.Equal(50, config.GetLogRotationLimit());
			Assert.True(config.GetIsUserQuarEnabled());
			Assert.Equal(@"C:\quar", config.GetQuarantinePath());
			Assert.Equal(14, config.GetQuarantineRetentionDays());
			Assert.Equal("08:00", config.GetQuarantineUserScheduling()[0]);
			Assert.Equal(3, config.GetQuarSiteId());
			Assert.Equal("http://quar/", config.GetQuarantineURL());
			Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), config.GetLastSentQuarDigest());
			Assert.Equal(new[] { "q@example.com" }, config.GetQuarantineUserList());
			Assert.Equal(new[] { "qa@example.com" }, config.GetQuarantineAdministrators());
			Assert.Equal(new object[] { 9, "fwd@example.com", "Junk" }, new object[] { config.GetActionFlag("DNSBL"), config.GetForwardToEmail("DNSBL"), config.GetMoveToFolder("DNSBL") });
			Assert.Equal("dns1", config.GetDNSServer().Name);
			Assert.True(config.GetDNSServer().Use_Default);
			Proxy_Settings proxy = config.GetProxySettings();
			Assert.Equal(new object[] { true, "proxy", 8080, 2 }, new object[] { proxy.Enabled, proxy.Address, proxy.Port, proxy.Type });
			// listname and domain are joined with '@' into one address.
			Assert.Equal(new object[] { "list@lists.example.com" }, config.GetListServerAddresses().ToArray());
			// The membership row (42, 7) puts member 42 in group 7, and the plugingroups row (7,
			// 1) marks group 7 enabled.
			Assert.Equal(7, config.GetPluginGroupMembership(42));
			Assert.True(config.GetPluginGroupEnabled(7));
		}

		[Fact]
		public void SettersWriteTheDatabaseAndGettersRereadOnlyAfterRefresh()
		{
			config.SetLocalDomains(new ArrayList { "a.com", "b.com" });
			config.SetSMTPPickupFolder(@"D:\pickup");
			config.SetIsEdgeServer(true);
			config.SetDLEDBPath(1, @"D:\rep.mdb");
			config.SetMoveToExchangeUsernamePassword("u", "p");
			config.SetActionFlag("DNSBL", 3);
			// Site id 3 matches the siteid that Seed stored.
			config.SetQuarURL(3, "http://new");
			config.SetLastSentQuarDigest(new DateTime(2026, 5, 6, 7, 8, 9));
			Proxy_Settings proxy = new Proxy_Settings();
			proxy.Enabled = false;
			proxy.Address = "proxy2";
			proxy.Port = 3128;
			config.SetProxySettings(proxy);
			DNS_Server dns = new DNS_Server();
			dns.Name = "dns2";
			config.SetDNSServer(dns);

			// The ordered subquery makes group_concat deterministic; "a.com,b.com" with no
			// example.com shows that the old list was replaced, not extended.
			Assert.Equal("a.com,b.com", Scalar("SELECT group_concat(entry) FROM (SELECT entry FROM domain_list ORDER BY entry)"));
			Assert.Equal(@"D:\pickup", Scalar("SELECT pickupdirectorypath FROM tb_general"));
			Assert.Equal(true, Scalar("SELECT isedgeserver FROM tb_exchenv"));
			Assert.Equal(@"D:\rep.mdb", Scalar("SELECT dbpath FROM dledb WHERE id=1"));
			Assert.Equal("u/p", Scalar("SELECT Username || '/' || Password FROM move_to_exchange"));
			// Unlike the other getters checked here, GetActionFlag already returns the new flag
			// before any refresh.
			Assert.Equal(3, config.GetActionFlag("DNSBL"));
			Assert.Equal("http://new", Scalar("SELECT quarurl FROM quarantine"));
			// Enabled=false is stored as 0.
			Assert.Equal("proxy2:3128:0", Scalar("SELECT proxy_address || ':' || proxy_port || ':' || proxy_enabled FROM proxy_settings"));
			// count(*) of 1 shows the setter replaced the seeded row; use_default is 0 because the
			// new DNS_Server never sets it.
			Assert.Equal("dns2:0:1", Scalar("SELECT name || ':' || use_default || ':' || count(*) FROM dns_server"));

			// Until the refresh value changes, the getters answer from what Init read.
			Assert.Equal(new object[] { "example.com" }, config.GetLocalDomains().ToArray());
			Assert.Equal(@"C:\rep.mdb", config.GetDLEDBPath(1));
			// WriteRefresh must change the registry value; only then do the getters below reread
			// the database.
			uint before = config.ReadRefresh();
			Assert.True(config.WriteRefresh());
			Assert.NotEqual(before, config.ReadRefresh());
			Assert.Equal(new object[] { "a.com", "b.com" }, config.GetLocalDomains().ToArray());
			Assert.Equal(@"D:\pickup", config.GetSMTPPickupFolder());
			Assert.True(config.GetIsEdgeServer());
			Assert.Equal(@"D:\rep.mdb", config.GetDLEDBPath(1));
			Assert.Equal("proxy2", config.GetProxySettings().Address);
			Assert.Equal("dns2", config.GetDNSServer().Name);
			Assert.Equal(new DateTime(2026, 5, 6, 7, 8, 9), config.GetLastSentQuarDigest());
		}

		[Fact]
		public void AddToWhitelistAddsAnEntryOncePerType()
		{
			// The padded mixed-case sender is stored trimmed and lower-cased with type 5; the
			// second call adds nothing because the entry and type already exist.
			config.AddToWhitelistSender(" Someone@Example.com ");
			config.AddToWhitelistSender("someone@example.com");
			// The same address with type 1 is a separate row, so duplicates are judged per type.
			config.AddToWhitelistMIMEFROM("someone@example.com");
			config.AddToWhitelist("other@example.com", 2);

			// Rows are ordered by id, so the expected string also shows the insert order.
			Assert.Equal("someone@example.com:5,someone@example.com:1,other@example.com:2",
				Scalar("SELECT group_concat(entry || ':' || type) FROM (SELECT entry, type FROM antispam2_whitelist ORDER BY id)"));
		}

		[Fact]
		public void MissingValuesReadAsTheirDefaults()
		{
			// An id that read_all never reads, an unknown action, an unknown rotation criterion.
			Assert.Equal(-1, config.GetDLEDBackend(4));
			Assert.Equal("", config.GetDLEDBPath(4));
			// An action name with no row gives flag 0.
			Assert.Equal(0, config.GetActionFlag("none"));
			// Member 1 belongs to no group, so the lookup gives -1.
			Assert.Equal(-1, config.GetPluginGroupMembership(1));
			// Criterion 2 has no matching enum value and reads as error, but only after
			// WriteRefresh makes the getter reread the database.
			Scalar("UPDATE log_settings SET LogRotCriteria=2");
			config.WriteRefresh();
			Assert.Equal(LogRotationCriteria.error, config.GetLogRotationCriteria());
		}
	}
}
