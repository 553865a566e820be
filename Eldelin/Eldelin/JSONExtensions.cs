using Base;

namespace Eldelin.JSONExtensions {
	public static class JDictionaryExtensions {
		/// <summary>
		/// The value under key as text, or null when absent.
		/// </summary>
		public static string GetString(this JDictionary j, string key) {
			return j.TryGetValue(key, out var v) ? v?.ToString() : null;
		}
	}
}
