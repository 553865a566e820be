// Stand-in for OSXUtils, the macOS host helpers: sysctl values answered from this machine
// (/proc/cpuinfo, /proc/meminfo, the DMI product name, lscpu, uname), and a main thread that runs
// posted work in order.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace OSXUtils {
	public static class HardwareInfo {
		public static string GetSysctlString(string name) {
			switch (name) {
			case "machdep.cpu.brand_string":
				return _Field(File.ReadAllText("/proc/cpuinfo"), "model name") ?? _Field(_Lscpu(), "Model name");
			case "hw.model":
				foreach (var path in new[] { "/sys/class/dmi/id/product_name", "/proc/device-tree/model" })
					if (File.Exists(path))
						return File.ReadAllText(path).Trim('\0', '\n', ' ');
				return RuntimeInformation.OSArchitecture.ToString();
			}
			throw new ArgumentException("unknown sysctl " + name);
		}

		public static int GetSysctlInt(string name) {
			var threads = File.ReadLines("/proc/cpuinfo").Count(l => l.StartsWith("processor"));
			switch (name) {
			case "machdep.cpu.thread_count":
				return threads;
			case "machdep.cpu.core_count":
				return threads / int.Parse(_Field(_Lscpu(), "Thread(s) per core") ?? "1");
			}
			throw new ArgumentException("unknown sysctl " + name);
		}

		public static bool GetSysctlBool(string name) {
			if (name == "hw.cpu64bit_capable")
				return Environment.Is64BitOperatingSystem;
			throw new ArgumentException("unknown sysctl " + name);
		}

		public static long GetSysctlLong(string name) {
			if (name == "hw.memsize")
				return long.Parse(_Field(File.ReadAllText("/proc/meminfo"), "MemTotal").Split(' ')[0]) * 1024;
			throw new ArgumentException("unknown sysctl " + name);
		}

		/// <summary>
		/// The value of the first "key: value" line with that key, or null.
		/// </summary>
		private static string _Field(string text, string key) {
			foreach (var line in text.Split('\n')) {
				var colon = line.IndexOf(':');
				if (colon > 0 && line.Substring(0, colon).Trim() == key)
					return line.Substring(colon + 1).Trim();
			}
			return null;
		}

		private static string _Lscpu() {
			using (var p = Process.Start(new ProcessStartInfo("lscpu") { RedirectStandardOutput = true, Environment = { ["LC_ALL"] = "C" } })) {
				var text = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return text;
			}
		}
	}

	public static class ApplicationHelper {
		private static readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

		static ApplicationHelper() {
			new Thread(() => {
				foreach (var a in _queue.GetConsumingEnumerable())
					a();
			}) { IsBackground = true, Name = "main" }.Start();
		}

		public static void PostToMainThread(Action a) {
			_queue.Add(a);
		}
	}
}
