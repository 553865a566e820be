/*
 * Calls libc directly for the current user id and for the passwd entry of a user, copying only the
 * gecos text out of the native record.
 */
using System;
using System.Runtime.InteropServices;

namespace Base {
	/// <summary>
	/// libc calls.
	/// </summary>
	public static class Unix {
		public class Passwd {
			public string pw_gecos;
		}

		/// <summary>
		/// The fields follow the C struct passwd in order; only pw_gecos is read, but the fields
		/// before it fix its offset.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct NativePasswd {
			public IntPtr pw_name;
			public IntPtr pw_passwd;
			public uint pw_uid;
			public uint pw_gid;
			public IntPtr pw_gecos;
			public IntPtr pw_dir;
			public IntPtr pw_shell;
		}

		[DllImport("libc")]
		public static extern uint getuid();

		[DllImport("libc", EntryPoint = "getpwuid")]
		private static extern IntPtr _getpwuid(uint uid);

		/// <summary>
		/// Null when the user has no passwd entry.
		/// </summary>
		public static Passwd getpwuid(uint uid) {
			var p = _getpwuid(uid);
			if (p == IntPtr.Zero)
				return null;
			var pw = Marshal.PtrToStructure<NativePasswd>(p);
			return new Passwd { pw_gecos = Marshal.PtrToStringUTF8(pw.pw_gecos) };
		}
	}
}
