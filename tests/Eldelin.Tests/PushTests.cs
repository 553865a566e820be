/*
 * Tests the client side of the push and services channels, support packages and the device map,
 * against the in-process TestCloud or a bare listener. The constructor points HOME and
 * XDG_DATA_HOME at a fresh temporary directory and sets the application name; Dispose restores
 * HOME and the command line and clears the push_ver_2 bit. Start builds a cloud, passes its
 * services and push URLs as arguments, applies bits, creates the DeviceMap instance and returns
 * once the cloud has printed a push registration. Tests then send commands from the cloud side and
 * check the printed answers, uploaded files and device maps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Base;
using Eldelin.Client;
using Xunit;
using Zalsabex.Analytics;
using Zalsabex.Moo;
using Zalsabex.ServiceProxies.DeviceMapService;

namespace Eldelin.Tests {
	public class PushTests : IDisposable {
		readonly string[] _args = EldelinCommandLine.Args;
		readonly string _home = Environment.GetEnvironmentVariable("HOME");
		readonly string _root;

		public PushTests() {
			var home = Directory.CreateTempSubdirectory().FullName;
			Environment.SetEnvironmentVariable("HOME", home);
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
			Utils.SetApplicationName("EldelinTests", "EldelinTests");
			// Read only after the environment above is changed; tests write their fixture logs and
			// settings under it.
			_root = Utils.GetLocalApplicationDataDirectory();
		}

		public void Dispose() {
			EldelinCommandLine.Args = _args;
			Environment.SetEnvironmentVariable("HOME", _home);
			// Set back to null so a value switched on by one test does not carry into the next.
			Bits.Get("zalsabex.broker.push_ver_2").Set(null);
		}

		static void Write(string path, string text) {
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
		}

		static Dictionary<string, string> Unzip(string path) {
			using var zip = ZipFile.OpenRead(path);
			// Maps each entry's full path inside the zip to its text.
			return zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
		}

		/// <summary>
		/// A device map can come late from an earlier test's device, so each test has its own id.
		/// </summary>
		TestCloud Start(string id, params string[] args) {
			var cloud = new TestCloud();
			// Extra arguments follow the URLs, for example a -bit setting that DebugBits.Init then
			// applies.
			EldelinCommandLine.Args = new[] { $"-servicesurl=http://127.0.0.1:{cloud.Http}", $"-pushurl=mootcp://127.0.0.1:{cloud.Push}" }.Concat(args).ToArray();
			DebugBits.Init();
			DeviceMap.InitInstance("t", id, new JDictionary { { "name", "test device" } });
			cloud.WaitFor("push register ");
			return cloud;
		}

		[Fact]
		public void SupportPackageHoldsInfoLogsSettingsRegistryAndClientFiles() {
			Write(Path.Combine(_root, "Logs", "app_log.txt"), "a log");
			// Files whose names start with "_" are placed here to check that they are left out of
			// the package.
			Write(Path.Combine(_root, "Logs", "_private.txt"), "left out");
			Write(Path.Combine(_root, "Settings", "s.json"), "{}");
			Write(Path.Combine(_root, "Database", "Registry", "a", "b.db"), "reg");
			// RAATServer's data folder sits next to _root, in the same parent folder.
			var raat = Path.Combine(Path.GetDirectoryName(_root), "RAATServer");
			Write(Path.Combine(raat, "Logs", "raat_log.txt"), "raat log");
			Write(Path.Combine(raat, "Logs", "_raat.txt"), "left out");
			Write(Path.Combine(raat, "Settings", "r.json"), "{}");
			ClientSupport.AddClientInfoDelegate(() => new[] { Tuple.Create("Client Section", "client details") });
			// A client file whose folder and name hold "/", ".." and ":", to check how they become
			// entry names.
			ClientSupport.AddClientFilesDelegate(() => new[] { Tuple.Create("extra/../dir", "f:1.txt", Encoding.UTF8.GetBytes("content")) });

			var path = ClientSupport.DumpSupportPackage();
			var zip = Unzip(path);
			File.Delete(path);
			Assert.StartsWith("Local Time:", zip["system_info.txt"]);
			Assert.Contains("\nClient Section\n----", zip["system_info.txt"]);
			Assert.Contains("client details", zip["system_info.txt"]);
			Assert.Contains("Ran 'uptime '", zip["system_info.txt"]);
			Assert.Equal("a log", zip["ZalsabexLogs/app_log.txt"]);
			Assert.Equal("{}", zip["ZalsabexSettings/s.json"]);
			Assert.Equal("reg", zip["ZalsabexRegistry/a/b.db"]);
			Assert.Equal("raat log", zip["RAATServerLogs/raat_log.txt"]);
			Assert.Equal("{}", zip["RAATServerSettings/r.json"]);
			// The folder "extra/../dir" is expected as "extra___dir", and the name "f:1.txt" as
			// "f_1.txt".
			Assert.Equal("content", zip["extra___dir/f_1.txt"]);
			Assert.DoesNotContain(zip.Keys, k => k.Contains("_private") || k.Contains("_raat"));

			// With false, RAATServer's logs and settings are left out, while the app's own files
			// stay.
			path = ClientSupport.DumpSupportPackage(false);
			zip = Unzip(path);
			File.Delete(path);
			Assert.Contains("ZalsabexLogs/app_log.txt", zip.Keys);
			Assert.DoesNotContain(zip.Keys, k => k.StartsWith("RAATServer"));
		}

		[Fact]
		public void PushCommandsUploadLogsAndTheITunesXml() {
			Write(Path.Combine(_root, "Logs", "app_log.txt"), "a log");
			var cloud = Start("dev1");
			ClientSupport.Init(true);
			var at = 0;
			// JSON content holding the upload URL, sent with each push command below.
			var url = $"{{\"url\":\"http://127.0.0.1:{cloud.Http}/upload\"}}";
			cloud.Server.Command("push zalsabex upload_logs_and_settings2 " + url);
			Assert.Equal("push answer Success ", cloud.WaitFor("push answer", ref at));
			var upload = cloud.WaitFor("upload upload ", ref at);
			// The upload is named after the device, with t and dev1 joined by "_", plus a UTC
			// timestamp, and it must be accepted with 200.
			Assert.Matches(@"^upload upload Logs-t_dev1-\d{8}T\d{6}\.\d+Z\.zip \d+ bytes: 200$", upload);
			var zip = Unzip(Path.Combine(cloud.Uploads, upload.Split(' ')[2]));
			Assert.Equal("a log", zip["ZalsabexLogs/app_log.txt"]);

			cloud.Server.Command("push zalsabex upload_itunesxml2 " + url);
			// With no library XML yet, the upload is started but no file goes up, and the log says
			// why.
			cloud.WaitFor("upload init iTunesXML-t_dev1-", ref at);
			Thread.Sleep(1000);
			Assert.False(cloud.Printed("upload upload iTunesXML"));
			Assert.Contains("No iTunesXml found", File.ReadAllText(Path.Combine(_root, "Logs", "EldelinTests_log.txt")));

			// Once the file exists under HOME, the same command uploads a zip that holds it.
			Write(Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Music", "iTunes", "iTunes Music Library.xml"), "<plist/>");
			cloud.Server.Command("push zalsabex upload_itunesxml2 " + url);
			upload = cloud.WaitFor("upload upload iTunesXML-t_dev1-", ref at);
			Assert.Equal("<plist/>", Unzip(Path.Combine(cloud.Uploads, upload.Split(' ')[2]))["iTunes Music Library.xml"]);

			cloud.Server.Command("push zalsabex no_such_command {}");
			Assert.Equal("push answer InvalidRequest ", cloud.WaitFor("push answer", ref at));
		}

		[Fact]
		public void DeviceMapSendsOneMapTenSecondsAfterABurstOfChanges() {
			var cloud = Start("map");
			// Traced, the burst leaves room=kitchen, and the null name removes that key. Adding
			// speaker/1 (v=1), then speaker/2 and tv/3, then speaker/1 again with v=2 updates
			// speaker/1 in place. Removing speaker/2, then adding phone/4 with prefix "tv/"
			// removed, leaves speaker/1 (v=2) and phone/4 in that order, as asserted below.
			DeviceMap.Instance.ChangeMyInfo("room", "kitchen");
			DeviceMap.Instance.ChangeMyInfo("name", null);
			DeviceMap.Instance.ChangeNeighborhood(additem: new DeviceMap.Device { Type = "speaker", Id = "1", Information = new JDictionary { { "v", 1L } } });
			DeviceMap.Instance.ChangeNeighborhood(additems: new[] { new DeviceMap.Device { Type = "speaker", Id = "2" }, new DeviceMap.Device { Type = "tv", Id = "3" } });
			DeviceMap.Instance.ChangeNeighborhood(additem: new DeviceMap.Device { Type = "speaker", Id = "1", Information = new JDictionary { { "v", 2L } } });
			DeviceMap.Instance.ChangeNeighborhood(removeitem: "speaker/2");
			DeviceMap.Instance.ChangeNeighborhood(additem: new DeviceMap.Device { Type = "phone", Id = "4" }, removeprefix: "tv/");
			var sent = DateTime.UtcNow;
			// Timed from the last change, the map is expected 8 to 30 s later. The extra second
			// gives a second map time to show up, which Assert.Single then rules out.
			cloud.WaitFor("devicemap {\"device\":{\"id\":\"t/map\"");
			Assert.InRange((DateTime.UtcNow - sent).TotalSeconds, 8, 30);
			Thread.Sleep(1000);
			var map = Assert.Single(cloud.Server.DeviceMaps, m => "t/map".Equals(((JDictionary)m["device"])["id"]));

			var device = (JDictionary)map["device"];
			var info = (JDictionary)device["info"];
			Assert.Equal("kitchen", info["room"]);
			Assert.False(info.ContainsKey("name"));
			// Type, memory, CPUs, screens, local addresses without loopback, machine id and user
			// name are expected to be filled in by the device itself.
			Assert.Equal(Utils.AppName, info["type"]);
			Assert.Equal(MachineInfo.TotalRAMBytes, info["total_ram"]);
			Assert.Single((JList)info["cpus"]);
			Assert.Single((JList)info["screens"]);
			Assert.DoesNotContain("127.0.0.1", (JList)info["local_ips"]);
			Assert.Equal(MachineId.GetMachineId().ToString(), info["machine_id"]);
			Assert.Equal(Environment.UserName, info["user_name"]);
			var neighbors = ((JList)map["neighborhood"]).Cast<JDictionary>().ToList();
			Assert.Equal(new object[] { "speaker/1", "phone/4" }, neighbors.Select(n => n["id"]));
			Assert.Equal(2L, ((JDictionary)neighbors[0]["info"])["v"]);
		}

		[Fact]
		public void Version1ChangesGoToTheBrokerUntilABitSwitchesToTwo() {
			// With the bit false, changes go to the broker as change_myinfo and
			// change_neighborhood push requests, not as a device map.
			var cloud = Start("v1", "-bit.zalsabex.broker.push_ver_2=false");
			var at = 0;
			DeviceMap.Instance.ChangeMyInfo("room", "hall");
			Assert.Contains("\"room\":\"hall\"", cloud.WaitFor("push change_myinfo ", ref at));
			DeviceMap.Instance.ChangeNeighborhood(additem: new DeviceMap.Device { Type = "speaker", Id = "1" });
			Assert.Equal("push change_neighborhood [{\"id\":\"speaker/1\",\"info\":{}}]", cloud.WaitFor("push change_neighborhood ", ref at));
			DeviceMap.Instance.ChangeNeighborhood(removeitem: "speaker/1");
			// Removing the only neighbor sends change_neighborhood with empty content.
			Assert.Equal("push change_neighborhood ", cloud.WaitFor("push change_neighborhood ", ref at));

			// Switching the bit from the cloud moves PushVersion to 2, and a full device map
			// follows that carries the room set earlier.
			cloud.Server.Command("bit zalsabex.broker.push_ver_2 true");
			Assert.Equal("bit answer Success ", cloud.WaitFor("bit answer", ref at));
			Assert.Equal(2, ZalsabexPush.PushVersion);
			Assert.Contains("\"room\":\"hall\"", cloud.WaitFor("devicemap {\"device\":{\"id\":\"t/v1\"", ref at));
		}

		[Fact]
		public void ThePushClientRegistersOnceTheBrokerIsUpAndAgainAfterALostConnection() {
			// Nothing listens on the port at first; the client must register once the listener
			// starts.
			var port = TestCloud.FreePort();
			EldelinCommandLine.Args = new[] { $"-pushurl=mootcp://127.0.0.1:{port}", "-bit.zalsabex.broker.push_ver_2=false" };
			DebugBits.Init();
			DeviceMap.InitInstance("t", "again", new JDictionary());
			DeviceMap.Instance.ChangeMyInfo("room", "hall");
			var broker = new TcpListener(IPAddress.Loopback, port);
			broker.Start();
			var first = Registration(broker);
			Assert.Matches("^register .*\"room\":\"hall\"", first.text);

			// Dropping the connection makes the client connect again and register with the info
			// current at that time.
			first.moo.Dispose();
			DeviceMap.Instance.ChangeMyInfo("room", "attic");
			Assert.Matches("^register .*\"room\":\"attic\"", Registration(broker).text);
			broker.Stop();
		}

		/// <summary>
		/// The first request of the next client to connect, and its connection.
		/// </summary>
		static (string text, MooConnection moo) Registration(TcpListener broker) {
			// Waits up to 20 s for the next client, then returns the name and content of its first
			// request.
			var accept = broker.AcceptSocketAsync();
			Assert.True(accept.Wait(20000));
			var got = new BlockingCollection<string>();
			var moo = new MooConnection(new MooSocketTransport(accept.Result));
			moo.RequestReceived += (cx, msg) => got.Add(msg.Name + " " + msg.Content.AsString());
			moo.Start();
			Assert.True(got.TryTake(out var text, 20000));
			return (text, moo);
		}

		[Fact]
		public async System.Threading.Tasks.Task WithoutServiceUrlsAnErrorIsLogged() {
			EldelinCommandLine.Args = new string[0];
			DeviceMap.InitInstance("t", "offline", new JDictionary());
			// Without -pushurl or -servicesurl the send reports NetworkError, and each channel
			// logs an error.
			var status = (await new Proxy(null).SendDeviceMap(new JDictionary())).Status;
			Assert.Equal(Status.NetworkError, status);
			var log = File.ReadAllText(Path.Combine(_root, "Logs", "EldelinTests_log.txt"));
			Assert.Contains("ERROR [push] no -pushurl given", log);
			Assert.Contains("ERROR [services] no -servicesurl given", log);
		}

		[Fact]
		public async System.Threading.Tasks.Task ServiceStatusFollowsTheHttpOutcome() {
			var http = new HttpListener();
			var port = TestCloud.FreePort();
			http.Prefixes.Add($"http://127.0.0.1:{port}/");
			http.Start();
			new Thread(() => {
				while (true) {
					var ctx = http.GetContext();
					// Each request is answered with the status named by its first path segment.
					// For /503/... that segment is "503/", hence the TrimEnd.
					ctx.Response.StatusCode = int.Parse(ctx.Request.Url.Segments[1].TrimEnd('/'));
					ctx.Response.Close();
				}
			}) { IsBackground = true }.Start();
			// Each HTTP status must map to its Status value, and a port with no listener gives
			// NetworkError.
			foreach (var (code, status) in new[] { (200, Status.Success), (503, Status.ServiceUnavailable), (400, Status.InvalidRequest), (500, Status.UnexpectedError) })
				Assert.Equal(status, (await new Proxy($"http://127.0.0.1:{port}/{code}").SendDeviceMap(new JDictionary())).Status);
			Assert.Equal(Status.NetworkError, (await new Proxy($"http://127.0.0.1:{TestCloud.FreePort()}").SendDeviceMap(new JDictionary())).Status);
		}
	}
}
