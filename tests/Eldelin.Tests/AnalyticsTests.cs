/*
 * Exercises EventManager against the in-process TestCloud. Events and settings are kept in a store
 * under a fresh temporary directory and sent to the HTTP port named by -servicesurl, which the
 * constructor points at this test's cloud. Open replaces the shared EventManager.Instance with a
 * new one on the same directory, so calling it twice stands for a restart. Received and
 * NothingReceived read the cloud's printed lines from _at onward, and each consumed "events " line
 * moves _at past it, so every batch is checked once. Dispose closes the last instance and puts the
 * saved command line back.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Base;
using Xunit;
using Zalsabex.Analytics;

namespace Eldelin.Tests {
	public class AnalyticsTests : IDisposable {
		readonly string[] _args = EldelinCommandLine.Args;
		readonly string _dir = Directory.CreateTempSubdirectory().FullName;
		readonly TestCloud _cloud = new TestCloud();
		/// <summary>
		/// Count of cloud lines already consumed; WaitFor moves it past each match.
		/// </summary>
		int _at;

		public AnalyticsTests() {
			ServicesUrl(_cloud.Http);
		}

		public void Dispose() {
			EventManager.Instance?.Dispose();
			EldelinCommandLine.Args = _args;
		}

		static void ServicesUrl(int port) {
			EldelinCommandLine.Args = new[] { $"-servicesurl=http://127.0.0.1:{port}" };
		}

		EventManager Open() {
			// Closing the previous instance first means only one instance holds the store
			// directory when the new one opens it.
			EventManager.Instance?.Dispose();
			return EventManager.Instance = new EventManager(_dir);
		}

		JDictionary Received() {
			// Drops the 7-character "events " prefix and parses the rest as the batch's JSON body.
			return (JDictionary)JSON.JsonDecode(_cloud.WaitFor("events ", ref _at).Substring(7));
		}

		void NothingReceived() {
			// Gives any stray send a second to arrive before checking that no new batch was
			// printed.
			Thread.Sleep(1000);
			Assert.DoesNotContain(_cloud.Server.Lines.Skip(_at), l => l.StartsWith("events"));
		}

		static Event Ev(string type, int n) {
			return new Event { Type = type, Properties = { { "n", n }, { "s", "x" } } };
		}

		[Fact]
		public void FlushSendsStoredEventsInBatchesOfAHundredThenForgetsThem() {
			// This instance is replaced without a flush, so its 120 events reach the cloud only if
			// they were stored. The second instance then sends all 150, in a batch of 100 and one
			// of 50.
			Open().Report(Enumerable.Range(0, 120).Select(i => Ev("t.kept", i)).ToArray());
			var em = Open();
			em.AddUserId("zalsabex:u1");
			em.SetSuperProperty("plan", "free");
			em.Report(Enumerable.Range(120, 30).Select(i => Ev("t.new", i)).ToArray());
			em.Flush();
			var first = Received();
			Assert.Equal("dev", first["channel"]);
			Assert.Equal(new object[] { "zalsabex:u1" }, (JList)first["user_ids"]);
			Assert.Equal("free", ((JDictionary)first["super_properties"])["plan:String"]);
			var events = ((JList)first["events"]).Concat((JList)Received()["events"]).Cast<JDictionary>().ToList();
			Assert.Equal(100, ((JList)first["events"]).Count);
			Assert.Equal(Enumerable.Range(0, 150).Select(i => (object)(long)i), events.Select(e => ((JDictionary)e["properties"])["n:Int"]));
			Assert.Equal("t.kept", events[0]["type"]);

			// Reopening and flushing again must send nothing, which shows that sent events were
			// removed from the store.
			Thread.Sleep(500);
			Open().Flush();
			NothingReceived();
		}

		[Fact]
		public void FailedSendsKeepOrDropTheBatch() {
			// A free port has no listener, so this flush fails. The event must survive that
			// failure and go out once the URL points at the cloud again.
			ServicesUrl(TestCloud.FreePort());
			var em = Open();
			em.Report(Ev("t.retry", 1));
			em.Flush();
			Thread.Sleep(1000);
			ServicesUrl(_cloud.Http);
			em.Flush();
			Assert.Equal("t.retry", ((JDictionary)((JList)Received()["events"])[0])["type"]);

			var bogus = Ev("t.bogus", 2);
			var old = Ev("t.old", 3);
			old.Timestamp = DateTime.UtcNow.AddDays(-31);
			em.Report(bogus, old);
			// The type is renamed after Report. The cloud answers the next flush with "events
			// rejected", and the flush after that sends drop notices with reasons
			// http_invalid_request and too_old (for the event dated 31 days back), each counting
			// one event.
			bogus.Type = "nodot";
			em.Flush();
			_cloud.WaitFor("events rejected ", ref _at);
			Thread.Sleep(500);
			em.Flush();
			var dropped = ((JList)Received()["events"]).Cast<JDictionary>().Select(e => (JDictionary)e["properties"]).OrderBy(p => p["reason:String"]).ToList();
			Assert.Equal(new object[] { "http_invalid_request", "too_old" }, dropped.Select(p => p["reason:String"]));
			Assert.All(dropped, p => Assert.Equal(1L, p["event_count:Int"]));
			em.Flush();
			NothingReceived();
			// After the drops, neither the same instance nor a reopened one sends anything more.
			em = Open();
			em.Flush();
			em.Flush();
			NothingReceived();

			var late = new TcpListener(IPAddress.Loopback, 0);
			late.Start();
			ServicesUrl(((IPEndPoint)late.LocalEndpoint).Port);
			em.Report(Ev("t.late", 4));
			em.Flush();
			using (var c = late.AcceptTcpClient()) {
				// Reading 10 bytes holds the request in flight while em is disposed; the late 200
				// reply must leave the store directory in place.
				c.GetStream().ReadExactly(new byte[10]);
				em.Dispose();
				c.GetStream().Write("HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n"u8);
				Thread.Sleep(1000);
			}
			Assert.True(Directory.Exists(Path.Combine(_dir, "orbit_v3.db")));
		}

		[Fact]
		public void UserIdsSuperPropertiesAndLocalStatePersist() {
			var em = Open();
			// An id without a namespace is refused. After the reopen below, only other:1 and
			// zalsabex:new are expected; they are sorted before comparing.
			Assert.Throws<FormatException>(() => em.AddUserId("nonamespace"));
			em.AddUserId("zalsabex:old");
			em.AddUserId("zalsabex:new");
			em.AddUserId("other:1");
			em.AddUserId("other:2");
			em.RemoveUserId("other:2");
			em.SetSuperProperty("a", 1);
			em.SetSuperProperty("b", true);
			em.RemoveSuperProperty("b");
			var when = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
			em.SetLocalState("s", "text");
			em.SetLocalState("i", 7);
			em.SetLocalState("d", 2.5);
			em.SetLocalState("b", true);
			em.SetLocalState("t", when);
			em.SetLocalState("gone", 1);
			em.RemoveLocalState("gone");

			em = Open();
			Assert.True(em.TryGetLocalState("s", out string s) && s == "text");
			Assert.True(em.TryGetLocalState("i", out int i) && i == 7);
			Assert.True(em.TryGetLocalState("d", out double d) && d == 2.5);
			Assert.True(em.TryGetLocalState("b", out bool b) && b);
			Assert.True(em.TryGetLocalState("t", out DateTime t) && t == when);
			Assert.False(em.TryGetLocalState("gone", out int _));
			em.Report(Ev("t.ids", 1));
			em.Flush();
			var body = Received();
			Assert.Equal(new object[] { "other:1", "zalsabex:new" }, ((JList)body["user_ids"]).OrderBy(x => x));
			Assert.Equal("{\"a:Int\":1}", ((JDictionary)body["super_properties"]).ToOneLine());
			// Calls made after Dispose must not throw, nor remove the store directory.
			em.Dispose();
			em.SetLocalState("late", 1);
			Assert.True(Directory.Exists(Path.Combine(_dir, "orbit_v3.db")));
		}

		[Fact]
		public void DebugLogIsNewestFirstAndItsEventRunsOnTheSubscribersThread() {
			var em = Open();
			var loop = new EventLoop();
			var threads = new BlockingCollection<int>();
			var loopthread = 0;
			// Subscribing from the loop's thread makes that the thread DebugLogChanged is expected
			// to run on.
			loop.Post(_ => {
				loopthread = Environment.CurrentManagedThreadId;
				em.DebugLogChanged += m => threads.Add(Environment.CurrentManagedThreadId);
			}, null);
			new Thread(loop.Start) { IsBackground = true }.Start();
			// Waits until the loop thread has run the posted subscription.
			SpinWait.SpinUntil(() => loopthread != 0);
			Thread.Sleep(100);

			em.Report(Ev("t.first", 1));
			em.Report(Ev("t.second", 2), Ev("t.third", 3));
			Assert.True(threads.TryTake(out var thread, 5000));
			Assert.Equal(loopthread, thread);
			// Asking for 2 of the three reported entries gives the newest first: t.third, then
			// t.second, each shown as its type followed by its properties.
			var log = em.GetDebugLog(2);
			Assert.Equal(2, log.Count);
			Assert.Contains(" t.third n=3, s=x", log[0]);
			Assert.Contains(" t.second n=2, s=x", log[1]);
		}

		[Fact]
		public void AnUnreadableStoreIsMadeAnew_ADatabaseErrorTurnsAnalyticsOff() {
			// The store is written directly and closed before EventManager opens it. The check
			// that follows is that a new event still reaches the cloud.
			using (var db = new LevelDb.Database(Path.Combine(_dir, "orbit_v3.db")))
				db.Put(new byte[] { 1, 0, 0, 0, 0, 0, 0, 0, 1 }, new byte[] { 0xff });
			var em = Open();
			em.Report(Ev("t.fresh", 1));
			em.Flush();
			Assert.Equal("t.fresh", ((JDictionary)((JList)Received()["events"])[0])["type"]);

			((LevelDb.Database)typeof(EventManager).GetField("_db", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(em)).Dispose();
			// EventManager's private store is now disposed, so every store call fails. The test
			// expects this to turn analytics off: an empty debug log, the store directory removed
			// and nothing sent.
			em.Report(Ev("t.lost", 2));
			em.Report(Ev("t.lost", 3));
			em.SetLocalState("x", 1);
			Assert.Empty(em.GetDebugLog());
			Assert.False(Directory.Exists(Path.Combine(_dir, "orbit_v3.db")));
			em.Flush();
			NothingReceived();
		}
	}
}
