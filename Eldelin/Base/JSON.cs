/*
 * Turns JSON text into plain JDictionary, JList and primitive values through JsonDocument, and
 * writes any object back with System.Text.Json; both collection types serialize themselves to one
 * line through JsonEncode.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Base {
	public class JDictionary : Dictionary<string, object> {
		public string ToOneLine() {
			return JSON.JsonEncode(this);
		}
	}

	public class JList : List<object> {
		public JList() {
		}

		public JList(IEnumerable<object> items) : base(items) {
		}

		public string ToOneLine() {
			return JSON.JsonEncode(this);
		}
	}

	/// <summary>
	/// JSON text to and from JDictionary, JList, numbers, strings, bools and null.
	/// </summary>
	public static class JSON {
		private static readonly JsonSerializerOptions _options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

		public static string JsonEncode(object o) {
			return JsonSerializer.Serialize(o, _options);
		}

		public static object JsonDecode(string text) {
			// The document is disposed only after the whole tree has been copied out of it.
			using (var doc = JsonDocument.Parse(text))
				return _Convert(doc.RootElement);
		}

		private static object _Convert(JsonElement e) {
			switch (e.ValueKind) {
			case JsonValueKind.Object:
				var d = new JDictionary();
				foreach (var p in e.EnumerateObject())
					d[p.Name] = _Convert(p.Value);
				return d;
			case JsonValueKind.Array:
				return new JList(e.EnumerateArray().Select(_Convert));
			case JsonValueKind.String:
				return e.GetString();
			case JsonValueKind.Number:
				// Whole numbers that fit a long come back as long, others as double: 3 gives 3L,
				// while 3.5 and 3.0 give doubles.
				return e.TryGetInt64(out var l) ? (object)l : e.GetDouble();
			case JsonValueKind.True:
				return true;
			case JsonValueKind.False:
				return false;
			default:
				return null;
			}
		}
	}
}
