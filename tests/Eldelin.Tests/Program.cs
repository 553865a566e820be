using System;

namespace Eldelin.Tests {
	/// <summary>
	/// Runs a scenario in a process of its own: dotnet Eldelin.Tests.dll NAME [ARGS].
	/// </summary>
	public static class Program {
		public static void Main(string[] args) {
			if (args.Length > 0 && args[0] == "crash")
				HostTests.Crash();
			if (args.Length > 0 && args[0] == "send")
				IPC.SendMessage(args[1], args[2]);
		}
	}
}
