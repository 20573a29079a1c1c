/*
 * Exercises the ticket manager inside its own application domain through TicketManagerDriver, a
 * MarshalByRefObject created in that domain, so that every call from the test crosses into it.
 * Each test builds a fresh SQLite ticket database under folder/data, starts the component with
 * ProductPath pointing at the test folder plus any extra settings, and checks results through
 * return codes and direct queries on that database. Timer handlers, the maintenance timer and the
 * connection's reader-writer lock are reached by reflection inside the driver, so time-based
 * behaviour runs on demand. One test instead publishes the component over TCP and IPC and calls it
 * through the proxy helper.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Threading.Tasks;
using SelraNix.ML.TicketManager;
using SelraNix.ML.TicketManager.Base;
using TicketManagerProxy;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The ticket manager as the example host runs it (its own domain and settings, its channels,
	/// Init) and the proxy as a caller uses it. The timers' handlers are driven directly.
	/// </summary>
	public class TicketManagerTests : IDisposable
	{
		readonly string folder = TestSupport.NewFolder();
		readonly string db;
		AppDomain domain;
		TicketManagerDriver tm;

		public TicketManagerTests()
		{
			Directory.CreateDirectory(Path.Combine(folder, "data"));
			// The database lands where the component looks for it under ProductPath.
			db = TestSupport.CreateDb("SelraNix.ML.TicketManager/ticketmgr.sql", Path.Combine(folder, "data", "ticketmgr.mdb"));
		}

		public void Dispose()
		{
			// UnInit runs before the domain is unloaded, so the component can close its resources
			// first.
			if (tm != null)
				tm.UnInit();
			if (domain != null)
				AppDomain.Unload(domain);
		}

		/// <summary>A host domain with ProductPath set to the test folder and the settings given; the component initialised.</summary>
		TicketManagerDriver Start(params string[] settings)
		{
			// ProductPath always comes first, followed by the test's own key/value pairs.
			string[] all = new string[settings.Length + 2];
			all[0] = "ProductPath";
			all[1] = folder;
			settings.CopyTo(all, 2);
			domain = TestSupport.NewDomain(folder, all);
			TicketManagerDriver driver = TestSupport.Create<TicketManagerDriver>(domain);
			Assert.True(driver.Init(folder));
			tm = driver;
			return driver;
		}

		object Scalar(string sql)
		{
			return TestSupport.Scalar(db, sql);
		}

		string AddTicket(string item = "item")
		{
			string id, key;
			Assert.Equal(QSSRESULT.OK, tm.AddTicket(item, out id, out key));
			// The id and key travel as one string, split again by Status.
			return id + " " + key;
		}

		bool Status(string ticket, bool delete = false)
		{
			bool status;
			string[] idKey = ticket.Split(' ');
			Assert.Equal(QSSRESULT.OK, tm.GetTicketStatus(idKey[0], idKey[1], delete, out status));
			return status;
		}

		[Theory]
		[InlineData("tcp")]
		[InlineData("ipc")]
		public void ProxyAddsAndChecksTicketsOnTheHost(string scheme)
		{
			// Binding to port 0 and stopping again yields a port that was free a moment ago for
			// the host's TCP channel.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			// The IPC port name includes the test folder's name, so it differs on each run.
			string ipcName = "tmtests-" + Path.GetFileName(folder);
			domain = TestSupport.NewDomain(folder, "ProductPath", folder, "RemotingPort", port.ToString(), "IpcPortName", ipcName);
			tm = TestSupport.Create<TicketManagerDriver>(domain);
			Assert.True(tm.Publish());

			string url = scheme == "tcp" ? "tcp://127.0.0.1:" + port + "/TicketManager" : "ipc://" + ipcName + "/TicketManager";
			ITicketManagerHelper helper = new TicketManagerHelper();
			Assert.Equal(0u, helper.init(url, true));
			string id, key;
			Assert.Equal(0u, helper.addTicket("item-1", out id, out key));
			Assert.False(string.IsNullOrEmpty(id) || string.IsNullOrEmpty(key));
			Assert.Equal("item-1", Scalar("SELECT tick_itemid FROM ticketstore"));

			bool status;
			Assert.Equal(0u, helper.getTicketStatus(id, key, false, out status));
			Assert.True(status);
			// A wrong key reports false and, despite delete, leaves the ticket in place, as the
			// next check shows.
			Assert.Equal(0u, helper.getTicketStatus(id, "wrong", true, out status));
			Assert.False(status);
			Assert.Equal(0u, helper.getTicketStatus(id, key, true, out status));
			Assert.True(status);
			// The check with delete true removed the ticket, so it is now reported missing and the
			// table is empty.
			Assert.Equal(0u, helper.getTicketStatus(id, key, false, out status));
			Assert.False(status);
			Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM ticketstore"));

			// A second init on a helper that is already initialised returns a failure code.
			Assert.Equal(0x80004005u, helper.init(url, true));
		}

		[Fact]
		public void ClockTickRaisesTheTime()
		{
			Start();
			tm.Fire("tickmanDal", "time_timer_Elapsed");
			tm.Fire("tickmanDal", "time_timer_Elapsed");
			// Each firing of the DAL's clock handler raises tmtime by one, so two firings give 2.
			Assert.Equal(2L, Scalar("SELECT tmtime FROM tmclock"));
		}

		[Fact]
		public void PurgeDeletesTicketsWhoseLifetimeHasPassed()
		{
			// With a lifetime of 2 the early ticket, added before the clock moves, is still kept
			// at time 2 and purged at time 3; the later one, added at time 2, survives.
			Start("TickManTime", "2");
			string early = AddTicket();
			Scalar("UPDATE tmclock SET tmtime = 2");
			string later = AddTicket();

			tm.Fire(null, "ttlTimer_Elapsed");
			Assert.True(Status(early));
			Scalar("UPDATE tmclock SET tmtime = 3");
			tm.Fire(null, "ttlTimer_Elapsed");
			Assert.False(Status(early));
			Assert.True(Status(later));
		}

		[Theory]
		[InlineData(null, 1L)]
		[InlineData("abc", 1L)]
		[InlineData("0", 1L)]
		[InlineData("5", 5L)]
		public void LifetimeComesFromTickManTimeAndIsAtLeastAnHour(string setting, long ttl)
		{
			// A missing, non-numeric or zero TickManTime falls back to 1; a valid value is used as
			// given.
			if (setting == null)
				Start();
			else
				Start("TickManTime", setting);
			AddTicket();
			Assert.Equal(ttl, Scalar("SELECT tick_ttl FROM ticketstore"));
		}

		[Theory]
		[InlineData(null, null, 4 * 3600000.0)]
		[InlineData("2", "90000", 180000.0)]
		[InlineData("0", "1000", 60000.0)]
		public void MaintenanceIntervalComesFromTheSettingsAndIsAMinuteAtLeast(string interval, string multiplier, double ms)
		{
			// Interval times multiplier: none gives 4 hours in ms, 2 x 90000 gives 180000, and 0 x
			// 1000 gives 0, raised to the 60000 minimum.
			if (interval == null)
				Start();
			else
				Start("DalOleDbMaintenanceInterval", interval, "DalOleDbMaintenanceIntervalMultiplier", multiplier);
			Assert.Equal(ms, tm.MaintenanceInterval());
		}

		[Fact]
		public void MaintenanceCompactsAndReopensWithTheTicketsKept()
		{
			Start();
			string ticket = AddTicket();
			tm.Fire("tickmanDal", "onMaintenanceInterval");
			// The compacted copy is written beside the active file under the .new suffix.
			Assert.True(File.Exists(db + ".new"));
			Assert.True(Status(ticket));
			// After the reopen, existing tickets are still found and new ones are stored.
			Assert.True(Status(AddTicket()));
		}

		[Fact]
		public void InstallingTheCompactedDatabaseKeepsTheOldOneUnderTheNextFreeDatedName()
		{
			Start();
			string ticket = AddTicket();
			// The dated name and its (1) variant are taken, so the old database must go to the (2)
			// name.
			string dated = db + "." + DateTime.Now.ToString("yyyyMMdd");
			File.WriteAllText(dated, "");
			File.WriteAllText(dated + "(1)", "");
			// Past the size at which the compacted copy is installed; the pages SQLite uses stay as they are.
			using (FileStream fs = new FileStream(db, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
				fs.SetLength(1900000000L);

			tm.Fire("tickmanDal", "onMaintenanceInterval");
			// The padded old file is kept whole under the next free name, and the compacted copy
			// becomes the active database.
			Assert.Equal(1900000000L, new FileInfo(dated + "(2)").Length);
			Assert.Equal(new FileInfo(db + ".new").Length, new FileInfo(db).Length);
			Assert.True(Status(ticket));
			// The kept copy is nearly 2 GB, so it is removed here.
			File.Delete(dated + "(2)");
		}

		[Fact]
		public void AFailedCompactionKeepsTheActiveDatabase()
		{
			Start();
			string ticket = AddTicket();
			// The compacted copy cannot be written where a folder has its name.
			Directory.CreateDirectory(db + ".new");
			using (FileStream fs = new FileStream(db, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
				fs.SetLength(1900000000L);

			tm.Fire("tickmanDal", "onMaintenanceInterval");
			Assert.True(Status(ticket));
			// The active file keeps its padded size, showing no copy was installed over it.
			Assert.Equal(1900000000L, new FileInfo(db).Length);
		}

		[Fact]
		public void AFailedInsertIsRolledBackAndLaterTicketsAreStored()
		{
			// The unique index makes a second ticket for the same item fail inside its insert.
			Scalar("CREATE UNIQUE INDEX one_per_item ON ticketstore (tick_itemid)");
			Start();
			AddTicket();
			string id, key;
			Assert.Equal(QSSRESULT.FAIL, tm.AddTicket("item", out id, out key));
			// On failure the id comes back empty.
			Assert.Equal("", id);
			AddTicket("other");
			// The failed insert left no row behind, and the next ticket is stored.
			Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM ticketstore"));
		}

		[Fact]
		public async Task CallsDuringCompactionWaitForClearanceAndThenComplete()
		{
			Start();
			string ticket = AddTicket();
			// While another thread holds the writer lock, the DAL's own calls cannot get the
			// connection, and getTMTime reports L_BUSY.
			tm.HoldWriterLock();
			Assert.Equal(QSSRESULT.L_BUSY, tm.GetTMTime());
			Task<string> add = Task.Run(() => AddTicket());
			Task<bool> status = Task.Run(() => Status(ticket));
			Task all = Task.WhenAll(add, status, Task.Run(() => tm.Fire("tickmanDal", "time_timer_Elapsed")));
			// Longer than the DAL's lock timeout: each call has had L_BUSY and waits for clearance.
			Assert.NotSame(all, await Task.WhenAny(all, Task.Delay(3000)));
			tm.ReleaseWriterLock();

			// After release all three finish, and the tick raises the clock once.
			Assert.Same(all, await Task.WhenAny(all, Task.Delay(30000)));
			Assert.True(await status);
			Assert.True(Status(await add));
			Assert.Equal(1L, Scalar("SELECT tmtime FROM tmclock"));
		}
	}

	/// <summary>Does the example host's part inside the test's host domain, and reaches the component's timers and lock.</summary>
	public class TicketManagerDriver : MarshalByRefObject
	{
		/// <summary>
		/// Created as a field, so the instance belongs to whatever domain the driver is created in,
		/// here the test's host domain.
		/// </summary>
		readonly TicketManager manager = (TicketManager)TicketManager.CreateInstance();
		readonly ArrayList channels = new ArrayList();
		readonly ManualResetEvent release = new ManualResetEvent(false);

		public override object InitializeLifetimeService()
		{
			// A null lease keeps the remote object alive for as long as its domain lives.
			return null;
		}

		public bool Init(string dir)
		{
			return manager.Init(dir);
		}

		/// <summary>As the host: TCP on 127.0.0.1 and IPC channels from the settings, the component published, Init.</summary>
		public bool Publish()
		{
			Hashtable props = new Hashtable();
			// The TCP channel listens only on the loopback address, on the port from the settings.
			props["port"] = int.Parse(System.Configuration.ConfigurationManager.AppSettings["RemotingPort"]);
			props["bindTo"] = "127.0.0.1";
			channels.Add(new TcpChannel(props, null, null));
			Hashtable ipcProps = new Hashtable();
			ipcProps["portName"] = System.Configuration.ConfigurationManager.AppSettings["IpcPortName"];
			channels.Add(new IpcChannel(ipcProps, null, null));
			foreach (IChannel channel in channels)
				ChannelServices.RegisterChannel(channel, false);
			// The component is published under the URI "TicketManager", the name the test's URLs
			// end in.
			RemotingServices.Marshal(manager, "TicketManager");
			return manager.Init("");
		}

		public void UnInit()
		{
			manager.UnInit();
			// The channels are unregistered, freeing the port and the IPC name.
			foreach (IChannel channel in channels)
				ChannelServices.UnregisterChannel(channel);
		}

		public QSSRESULT AddTicket(string itemid, out string ticketid, out string key)
		{
			return manager.addTicket(itemid, out ticketid, out key);
		}

		public QSSRESULT GetTicketStatus(string ticketid, string key, bool delete, out bool status)
		{
			return manager.getTicketStatus(ticketid, key, delete, out status);
		}

		static object Field(object o, string name)
		{
			return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		object Dal
		{
			// The DAL sits two fields deep: the manager's tickmanDAL field, then that object's
			// tickmanDal field.
			get { return Field(Field(manager, "tickmanDAL"), "tickmanDal"); }
		}

		/// <summary>Runs a timer's Elapsed handler of the ticket layer (owner null) or of the DAL ("tickmanDal").</summary>
		public void Fire(string owner, string handler)
		{
			object target = owner == null ? Field(manager, "tickmanDAL") : Dal;
			// Handlers are called with null sender and event arguments.
			target.GetType().GetMethod(handler, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, new object[] { null, null });
		}

		public double MaintenanceInterval()
		{
			return ((System.Timers.Timer)Field(Dal, "m_timer")).Interval;
		}

		public QSSRESULT GetTMTime()
		{
			// One slot receives getTMTime's output argument.
			object[] args = new object[1];
			return (QSSRESULT)Dal.GetType().GetMethod("getTMTime").Invoke(Dal, args);
		}

		/// <summary>Takes the connection's writer lock on a thread of its own, as compaction does, until ReleaseWriterLock.</summary>
		public void HoldWriterLock()
		{
			ReaderWriterLock rwl = (ReaderWriterLock)Field(Dal, "m_connection_rwl");
			ManualResetEvent held = new ManualResetEvent(false);
			// The lock is taken on its own thread so that it stays held while the test goes on
			// making calls from other threads.
			Thread thread = new Thread(() =>
			{
				rwl.AcquireWriterLock(Timeout.Infinite);
				held.Set();
				release.WaitOne();
				rwl.ReleaseWriterLock();
			});
			thread.IsBackground = true;
			thread.Start();
			// Blocks until the writer lock is actually held, so the test's next call already finds
			// it taken.
			held.WaitOne();
		}

		public void ReleaseWriterLock()
		{
			// The event is never reset, so a later HoldWriterLock on this driver would not keep
			// the lock held.
			release.Set();
		}
	}
}
