/*
 * Serialises a GPU description into a JDictionary holding only the fields that are set, with
 * adapter RAM sent as text, so 512 becomes "512 MB".
 */
using System.Collections.Generic;

namespace Eldelin {
	public class GpuInfo {
		public string	Description;
		public string	VideoMode;
		public string	DriverVersion;
		public long?	AdapterRam;

		public Base.JDictionary ToJSON() {
			var rv = new Base.JDictionary();
			if (Description != null)
				rv["description"] = Description;
			if (VideoMode != null)
				rv["video_mode"] = VideoMode;
			if (DriverVersion != null)
				rv["driver_version"] = DriverVersion;
			if (AdapterRam != null)
				rv["adapter_ram"] = AdapterRam.Value + " MB";
			return rv;
		}

		public static List<GpuInfo> GetGpuInfos() {
			var rv = new List<GpuInfo>();
			return rv;
		}
	}
}
