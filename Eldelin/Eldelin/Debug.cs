using System.IO;
using Base;

namespace Eldelin {
	/// <summary>
	/// What this program is and how it logs.
	/// </summary>
	public static class Debug {
		private static Version _version;

		public static bool IsLogToConsole {
			get { return EldelinCommandLine.Get("logtoconsole") != null; }
		}

		public static bool IsColorConsole {
			get { return EldelinCommandLine.Get("colorconsole") != null; }
		}

		public static void WriteInfo(string msg) {
			Log.WriteInfo(msg);
		}

		public static string Source {
			get { return Utils.AppName; }
		}

		/// <summary>
		/// From the VERSION file beside the program, else a version with MachineValue 0.
		/// </summary>
		public static Version Version {
			get {
				if (_version == null) {
					var path = Utils.PathForResource("VERSION", true);
					_version = path != null ? Version.Deserialize(File.ReadAllText(path)) : new Version();
				}
				return _version;
			}
		}

		public static string SerialNumber {
			get { return MachineId.GetMachineId().ToString(); }
		}

		public static string UserId { get; set; }
	}

	public class Version {
		public long MachineValue;
		public string DisplayVersion;

		public JDictionary ToJSON() {
			return new JDictionary { { "machine_value", MachineValue }, { "display_version", DisplayVersion } };
		}

		public static Version Deserialize(string text) {
			var j = (JDictionary)JSON.JsonDecode(text);
			return new Version { MachineValue = (long)j["machine_value"], DisplayVersion = (string)j["display_version"] };
		}

		public override string ToString() {
			return DisplayVersion ?? MachineValue.ToString();
		}

		public static implicit operator string(Version v) {
			return v?.ToString();
		}
	}

	/// <summary>
	/// -NAME is a flag, -NAME=VALUE a value.
	/// </summary>
	public static class EldelinCommandLine {
		public static string[] Args = System.Environment.GetCommandLineArgs()[1..];

		/// <summary>
		/// The value, "" for a flag, null when absent.
		/// </summary>
		public static string Get(string name) {
			foreach (var arg in Args) {
				if (arg == "-" + name)
					return "";
				if (arg.StartsWith("-" + name + "="))
					return arg.Substring(name.Length + 2);
			}
			return null;
		}
	}

	public static class DebugBits {
		/// <summary>
		/// Applies each -bit.NAME=VALUE argument.
		/// </summary>
		public static void Init() {
			foreach (var arg in EldelinCommandLine.Args) {
				var eq = arg.IndexOf('=');
				if (arg.StartsWith("-bit.") && eq > 0)
					Bits.Get(arg.Substring(5, eq - 5)).Set(arg.Substring(eq + 1));
			}
		}
	}
}
