/*
 * Keeps a process-wide table of named switches, each created empty on first lookup so every reader
 * and setter of a name shares one Bit; setting a new value raises Changed, and MyInfo is a
 * separate key/value table.
 */
using System;
using System.Collections.Concurrent;

namespace Base {
	/// <summary>
	/// A named debug switch, set from the command line or by the push broker.
	/// </summary>
	public class Bit {
		public string Value { get; private set; }
		public event Action<Bit> Changed;

		public void Set(string value) {
			// Setting the value it already holds raises no Changed event.
			if (Value == value)
				return;
			Value = value;
			Changed?.Invoke(this);
		}

		public bool GetBool(bool def) {
			// A null or non-boolean value gives def.
			return bool.TryParse(Value, out var b) ? b : def;
		}
	}

	public static class Bits {
		private static readonly ConcurrentDictionary<string, Bit> _bits = new ConcurrentDictionary<string, Bit>();
		public static readonly ConcurrentDictionary<string, string> MyInfo = new ConcurrentDictionary<string, string>();

		public static Bit Get(string name) {
			return _bits.GetOrAdd(name, _ => new Bit());
		}

		public static void SetMyInfo(string key, string value) {
			MyInfo[key] = value;
		}
	}
}
