/*
 * Parses a GUID in any format Guid.TryParse accepts.
 */
using System;

namespace Base {
	public static class UID {
		public static bool TryDecodeGUID(string text, out Guid guid) {
			return Guid.TryParse(text, out guid);
		}
	}
}
