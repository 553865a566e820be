/*
 * Holds this device's own description and a list of neighbouring devices, and publishes both
 * through the push channel. Each change rebuilds a cached {id, info} form under _lock. With push
 * version 2, a debounced timer later sends both caches through the proxy; otherwise the one-line
 * JSON goes straight to the version 1 push instance.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Base;
using Zalsabex.ServiceProxies.DeviceMapService;

namespace Eldelin {
	public class DeviceMap {
		public class Device {
			public string Type { get; set; }
			public string Id { get; set; }
			public JDictionary Information { get; set; }
			public string FullId { get { return Type + "/" + Id; } }
		}

		private static readonly TimeSpan DebounceInterval = TimeSpan.FromSeconds(10);

		public static DeviceMap Instance;

		/// <summary>
		/// Read by the debounced send when its timer fires, so the send carries the latest state.
		/// </summary>
		private JDictionary _cache_myinfo;
		private JList _cache_neighbors;

		private bool _defaults_loaded;
		private Proxy _proxy				= new Proxy(null);
		private Device _myinfo;

		private List<Device> _neighborhoodinfo	= new List<Device>();
		private object _lock = new object();
		private int _debounce_seq;

		private static Bit _pushversion_bit;

		/// <summary>
		/// Sets Instance before ZalsabexPush starts, and the push-version handler reads Instance, so
		/// this must run once before either is used.
		/// </summary>
		public static void InitInstance(string type, string id, JDictionary info) {
			Instance = new DeviceMap(type, id, info);

			_pushversion_bit = Bits.Get("zalsabex.broker.push_ver_2");
			_pushversion_bit.Changed += ev_push_version_bits_changed;

			ZalsabexPush.InitInstanceInternal(type, id, Instance._cache_myinfo.ToOneLine());
		}
		private DeviceMap(string type, string id, JDictionary info) {
			_myinfo = new Device { Type = type, Id = id, Information = info };
			Bits.SetMyInfo("pushid", _myinfo.FullId);
			// A new instance starts with this false, so the block always runs. Defaults fill only
			// keys the caller's info lacks and skip null values, so a caller-supplied "type" beats
			// the default.
			if (!_defaults_loaded) {
				foreach (var kvp in CreateDefaultPushInfo()) {
					if (kvp.Value != null && !_myinfo.Information.ContainsKey(kvp.Key))
						_myinfo.Information[kvp.Key] = kvp.Value;
				}
				_defaults_loaded = true;
				_cache_myinfo = new JDictionary { { "id", _myinfo.FullId }, { "info", _myinfo.Information ?? new JDictionary() } };
			}
		}
		public string UploadId {
			// Type "server" and id "abc" give "server_abc".
			get { return _myinfo.FullId.Replace("/", "_"); }
		}

		public string FullId {
			get { return _myinfo.FullId; }
		}

		public void ChangeMyInfo(string key, object val) {
			lock (_lock) {
				if (val == null)
					_myinfo.Information.Remove(key);
				else
					_myinfo.Information[key] = val;
				_cache_myinfo = new JDictionary { { "id", _myinfo.FullId }, { "info", _myinfo.Information ?? new JDictionary() } };

				// The version 1 path casts Instance to ZalsabexPushVer1, which throws for any
				// other push type.
				if (ZalsabexPush.PushVersion == 2) {
					UpdateDeviceMap();
					return;
				}

				((ZalsabexPushVer1)ZalsabexPush.Instance).ChangeMyInfo(_cache_myinfo.ToOneLine());
			}
		}

		public void ChangeNeighborhood(IList<Device> additems = null, HashSet<string> removeitems = null, string removeprefix = null, Device additem = null, string removeitem = null) {
			lock (_lock) {
				// Filters run in this order: prefix removal, set removal, additems, additem,
				// removeitem. Additions replace entries with the same FullId, and removeitem beats
				// an additem with that id. Example: [a/1, b/2] with removeprefix "a/" and a new
				// b/2 gives just the new b/2.
				IEnumerable<Device> ni = _neighborhoodinfo;
				if (removeprefix != null)
					ni = ni.Where(x => !x.FullId.StartsWith(removeprefix));
				if (removeitems != null)
					ni = ni.Where(x => !removeitems.Contains(x.FullId));
				if (additems != null)
					ni = ni.Where(x => !additems.Any(y => y.FullId == x.FullId)).Concat(additems);
				if (additem != null)
					ni = ni.Where(x => x.FullId != additem.FullId).Concat(new[] { additem });
				if (removeitem != null)
					ni = ni.Where(x => removeitem != x.FullId);

				// ToList runs the lazy query over the old list before the field is replaced.
				_neighborhoodinfo = ni.ToList();
				// An empty list is cached as null: version 1 receives null, and version 2 sends an
				// empty JList.
				if (_neighborhoodinfo.Count == 0)
					_cache_neighbors = null;
				else {
					_cache_neighbors = new JList(_neighborhoodinfo.Select(n =>
						new JDictionary { { "id", n.FullId }, { "info", n.Information ?? new JDictionary() } }
					));
				}

				if (ZalsabexPush.PushVersion == 2) {
					UpdateDeviceMap();
					return;
				}

				((ZalsabexPushVer1)ZalsabexPush.Instance).ChangeNeighborhood(_cache_neighbors?.ToOneLine());
			}
		}

		public void UpdateDeviceMap() {
			// A timer whose number is no longer current returns early, so three calls within 10
			// seconds take numbers 1, 2 and 3 and only the third sends.
			var debounce_seq = ++_debounce_seq;

			CallingThread.Current.AddOneShotTimer(DebounceInterval, async delegate {

				if (debounce_seq != _debounce_seq)
					return;

				var rawdata = new JDictionary {
					{ "device",			_cache_myinfo },
					{ "neighborhood",	_cache_neighbors ?? new JList() },
				};

				// Failures are only traced.
				var result = await _proxy.SendDeviceMap(rawdata);
				if (result.IsSuccess)
					Log.WriteTrace("[devicemap] device map updated");
				else
					Log.WriteTrace($"[devicemap] error updating device map: {result.Status}");
			});
		}

		private static JDictionary CreateDefaultPushInfo() {
			PT.Start("CreateDefaultPushInfo()");

			PT.Start("before interface address info");
			var push_info = new JDictionary {
				{"type", Utils.AppName}
			};
			// The roonos_ fields come only on a host with /zalsabex/sys or with the roonbox
			// option. Keys are lowercased and prefixed, so "Build" becomes "roonos_build".
			if (Directory.Exists("/zalsabex/sys") || EldelinCommandLine.Get("roonbox") != null) {
				foreach (var kvp in Utils.GetImageInfoFields())
					push_info["roonos_" + kvp.Key.ToLower()] = kvp.Value;
				if (File.Exists("/zalsabex/app/Vendor/VERSION")) {
					// An unreadable or unparsable VERSION file just leaves roonos_vendor_version
					// out.
					try {
						var version = Version.Deserialize(File.ReadAllText("/zalsabex/app/Vendor/VERSION", Encoding.UTF8));
						push_info["roonos_vendor_version"] = version.ToJSON();
					} catch { }
				}
			}
			push_info["platform"] = Utils.Platform;
			push_info["is_64_bit"] = Environment.Is64BitProcess;
			push_info["os_version"] = Utils.OSVersion;
			if (Utils.IsDevEnvironment) {
				push_info["is_dev"] = true;
			}
			if (!string.IsNullOrWhiteSpace(Utils.AppNameModifier)) {
				push_info["app_modifier"] = Utils.AppNameModifier;
			}
			if (Debug.Version.MachineValue != 0) {
				push_info["version"] = Debug.Version.ToJSON();
			}
			PT.End();

			PT.Start("get cpu infos");
			// CPU entries with no fields set are dropped.
			push_info["cpus"] = new JList(CpuInfo.GetCpuInfos().Select(x => x.ToJSON()).Where(x => x.Count != 0));
			PT.End();

			PT.Start("get screeninfos");
			push_info["screens"] = new JList(ScreenInfo.GetScreenInfos().Select(x => x.ToJSON()));
			PT.End();

			PT.Start("total ram");
			push_info["total_ram"] = MachineInfo.TotalRAMBytes;
			push_info["machine_model"] = OSXUtils.HardwareInfo.GetSysctlString("hw.model");
			PT.End();

			PT.Start("IPAddresses.GetAll()");
			push_info["local_ips"] = new JList(IPAddresses.GetAll().Where(x => !System.Net.IPAddress.IsLoopback(x)).Select(x => x.ToString()));
			PT.End();

			PT.Start("machine id info");
			push_info["machine_id"] = MachineId.GetMachineId().ToString();
			push_info["machine_name"] = Utils.MachineName;
			push_info["all_nic_ids"] = new JList(MachineId.GetAllInterfaceIds());
			push_info["user_name"] = Utils.UserName;
			var pw = Unix.getpwuid(Unix.getuid());
			// user_full_name is set only when the passwd lookup finds an entry.
			if (pw != null)
				push_info["user_full_name"] = pw.pw_gecos;
			PT.End();

			PT.End();
			return push_info;
		}

		private static void ev_push_version_bits_changed(Bit bit) {
			// When the bit reads true, this schedules a send of the current map; it relies on
			// InitInstance setting Instance before subscribing.
			if (_pushversion_bit.GetBool(true))
				Instance.UpdateDeviceMap();
		}
	}
}
