using System.Collections.Generic;
using System.Diagnostics;

namespace Base {
	/// <summary>
	/// Nested timings per thread; End logs the time since the matching Start.
	/// </summary>
	public static class PT {
		[System.ThreadStatic]
		private static Stack<(string name, Stopwatch sw)> _stack;

		public static void Start(string name) {
			(_stack ??= new Stack<(string, Stopwatch)>()).Push((name, Stopwatch.StartNew()));
		}

		public static void End() {
			var (name, sw) = _stack.Pop();
			Log.WriteTrace($"[pt] {name}: {sw.ElapsedMilliseconds} ms");
		}
	}
}
