using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Base {
	public static class RealTime {
		public static DateTime UtcNow {
			get { return DateTime.UtcNow; }
		}
	}

	public static class EmptyArray<T> {
		public static readonly T[] Instance = new T[0];
	}

	/// <summary>
	/// Reachability of the network; nothing raises its change yet.
	/// </summary>
	public class NetworkReachability {
	}

	public static class ListExtensions {
		/// <summary>
		/// Consecutive lists of n items, the last one shorter.
		/// </summary>
		public static IEnumerable<List<T>> Partition<T>(this List<T> list, int n) {
			for (var i = 0; i < list.Count; i += n)
				yield return list.GetRange(i, Math.Min(n, list.Count - i));
		}

		public static void AddAll<T>(this List<T> list, IEnumerable<T> items) {
			list.AddRange(items);
		}
	}

	/// <summary>
	/// Big-endian longs, so keys made of them sort in numeric order; strings are a long length
	/// and UTF-8.
	/// </summary>
	public static class BinaryHelper {
		public static void WriteByte(byte b, Stream s) {
			s.WriteByte(b);
		}

		public static void WriteLong(long v, Stream s) {
			Span<byte> buf = stackalloc byte[8];
			System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(buf, v);
			s.Write(buf);
		}

		public static void WriteString(string v, Stream s) {
			var bytes = Encoding.UTF8.GetBytes(v);
			WriteLong(bytes.Length, s);
			s.Write(bytes, 0, bytes.Length);
		}

		public static long ReadLong(byte[] buf, ref int offset) {
			var v = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(buf.AsSpan(offset));
			offset += 8;
			return v;
		}

		public static string ReadString(byte[] buf, ref int offset) {
			var len = (int)ReadLong(buf, ref offset);
			var v = Encoding.UTF8.GetString(buf, offset, len);
			offset += len;
			return v;
		}
	}

	/// <summary>
	/// An event whose handlers each run on the CallingThread that added them.
	/// </summary>
	public struct CallingThreadEvent<T> where T : Delegate {
		private List<(T handler, CallingThread thread)> _handlers;

		public void Add(T handler) {
			var list = new List<(T, CallingThread)>(_handlers ?? new List<(T, CallingThread)>()) { (handler, CallingThread.Current) };
			_handlers = list;
		}

		public void Remove(T handler) {
			var list = new List<(T handler, CallingThread thread)>(_handlers ?? new List<(T, CallingThread)>());
			list.RemoveAll(h => h.handler == handler);
			_handlers = list;
		}

		public void Invoke(Action<T> call) {
			foreach (var (handler, thread) in _handlers ?? new List<(T, CallingThread)>())
				thread.Post(() => call(handler));
		}
	}
}
