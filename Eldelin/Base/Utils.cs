using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Eldelin;

namespace Base {
	/// <summary>
	/// Application identity, paths and process helpers.
	/// </summary>
	public static class Utils {
		private static string _dirname = AppDomain.CurrentDomain.FriendlyName;
		private static FileStream _lockfile;

		public static string AppName { get; private set; } = AppDomain.CurrentDomain.FriendlyName;

		public static void SetApplicationName(string name, string dirname) {
			AppName = name;
			_dirname = dirname;
		}

		/// <summary>
		/// "_" plus the -app= value, or "" without one.
		/// </summary>
		public static string AppNameModifier {
			get {
				var app = EldelinCommandLine.Get("app");
				return string.IsNullOrEmpty(app) ? "" : "_" + app;
			}
		}

		public static void Exit(int code) {
			Environment.Exit(code);
		}

		/// <summary>
		/// False when the file cannot be created; owner is true when this process now holds an
		/// exclusive lock on it, kept for the life of the process.
		/// </summary>
		public static bool GetLockFile(string path, out bool owner) {
			owner = false;
			try {
				_lockfile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
				owner = true;
			} catch (UnauthorizedAccessException) {
				return false;
			} catch (DirectoryNotFoundException) {
				return false;
			} catch (IOException) {
				// Another process holds the lock.
			}
			return true;
		}

		public static string ApplicationStartupPath {
			get { return Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory); }
		}

		public static string PathForResource(string name, bool mustExist) {
			var path = Path.Combine(ApplicationStartupPath, name);
			if (mustExist && !File.Exists(path) && !Directory.Exists(path))
				return null;
			return path;
		}

		public static string GetLocalApplicationDataDirectory() {
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), _dirname + AppNameModifier);
		}

		public static int RunProcess(string cmd, string args, out string stdout) {
			return RunProcess(cmd, args, out stdout, out _);
		}

		/// <summary>
		/// Runs cmd to its end and returns its exit code; a missing program throws.
		/// </summary>
		public static int RunProcess(string cmd, string args, out string stdout, out string stderr) {
			var psi = new ProcessStartInfo(cmd, args ?? "") {
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			using (var p = Process.Start(psi)) {
				var err = p.StandardError.ReadToEndAsync();
				stdout = p.StandardOutput.ReadToEnd();
				stderr = err.Result;
				p.WaitForExit();
				return p.ExitCode;
			}
		}

		public static IEnumerable<string> IterateFilesRecursively(string dir) {
			return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories);
		}

		/// <summary>
		/// KEY=VALUE lines of the appliance image description; none when it is absent.
		/// </summary>
		public static IEnumerable<KeyValuePair<string, string>> GetImageInfoFields() {
			const string path = "/zalsabex/sys/image_info";
			if (!File.Exists(path))
				yield break;
			foreach (var line in File.ReadAllLines(path)) {
				var eq = line.IndexOf('=');
				if (eq > 0)
					yield return new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
			}
		}

		public static string Platform {
			get { return OperatingSystem.IsMacOS() ? "mac" : OperatingSystem.IsWindows() ? "windows" : "linux"; }
		}

		public static string OSVersion {
			get { return RuntimeInformation.OSDescription; }
		}

		/// <summary>
		/// True when the program runs from a development build tree.
		/// </summary>
		public static bool IsDevEnvironment {
			get { return ApplicationStartupPath.Replace('\\', '/').Contains("/bin/debug", StringComparison.OrdinalIgnoreCase); }
		}

		public static string MachineName {
			get { return Environment.MachineName; }
		}

		public static string UserName {
			get { return Environment.UserName; }
		}
	}
}
