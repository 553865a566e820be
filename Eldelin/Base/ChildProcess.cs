/*
 * Wraps a System.Diagnostics.Process built from the settings in StartInfo; Start copies them into
 * a new ProcessStartInfo and, when EnableProcessReaper is set, hands the child to the static
 * ProcessReaper, a step skipped while that is null.
 */
using System;
using System.Diagnostics;

namespace Base {
	/// <summary>
	/// A child program; one started with EnableProcessReaper is handed to ProcessReaper, which
	/// ends it with its parent.
	/// </summary>
	public class ChildProcess : IDisposable {
		public interface IProcessReaper {
			void Add(ChildProcess child);
		}

		public class ChildStartInfo {
			public string FileName;
			public string Arguments;
			public bool UseShellExecute;
			public bool CreateNoWindow;
			public bool EnableProcessReaper;
		}

		public static IProcessReaper ProcessReaper;

		private readonly Process _process = new Process();

		public ChildStartInfo StartInfo { get; } = new ChildStartInfo();

		public void Start() {
			// A null Arguments becomes an empty argument string.
			_process.StartInfo = new ProcessStartInfo(StartInfo.FileName, StartInfo.Arguments ?? "") {
				UseShellExecute = StartInfo.UseShellExecute,
				CreateNoWindow = StartInfo.CreateNoWindow,
			};
			_process.Start();
			// The child is registered only after it has started.
			if (StartInfo.EnableProcessReaper)
				ProcessReaper?.Add(this);
		}

		public void WaitForExit() {
			_process.WaitForExit();
		}

		public void Kill() {
			_process.Kill();
		}

		public void Dispose() {
			_process.Dispose();
		}
	}
}
