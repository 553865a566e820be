using System;

namespace Eldelin.Tests {
	/// <summary>
	/// Runs a scenario that ends its own process: dotnet Eldelin.Tests.dll NAME.
	/// </summary>
	public static class Program {
		public static void Main(string[] args) {
			if (args.Length > 0 && args[0] == "crash")
				HostTests.Crash();
		}
	}
}
