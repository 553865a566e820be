using System;
using System.IO;

namespace Eldelin {
	public static class ITunes {
		/// <summary>
		/// The library XML in the user's Music/iTunes folder; null when there is no such folder.
		/// </summary>
		public static string GetITunesXmlPath() {
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic, Environment.SpecialFolderOption.DoNotVerify), "iTunes");
			return Directory.Exists(dir) ? Path.Combine(dir, "iTunes Music Library.xml") : null;
		}
	}
}
