/*
 * Reads the CPU brand string, core and thread counts and 64-bit capability from sysctl into at
 * most one CpuInfo, and serialises each entry to a JDictionary holding only the fields that are
 * set. A failed query is logged and gives an empty list, so AvailableNumberOfCores then reports 0.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Base;

namespace Eldelin {
	public class CpuInfo {
		public string	Description;
		public long?	MaxClockSpeed;
		public long?	NumberOfCores;
		public long?	NumberOfLogicalProcessors;
		public bool?	Is64Bit;

		public JDictionary ToJSON() {
			var rv = new JDictionary();
			if (Description != null)
				rv["description"] = Description;
			if (MaxClockSpeed != null)
				rv["max_clock_speed"] = MaxClockSpeed.Value + "MHz";
			if (NumberOfLogicalProcessors != null)
				rv["number_of_logical_processors"] = NumberOfLogicalProcessors.Value;
			if (NumberOfCores != null)
				rv["number_of_cores"] = NumberOfCores.Value;
			if (Is64Bit != null)
				rv["is_64_bit"] = Is64Bit.Value;
			return rv;
		}

		public static long AvailableNumberOfCores {
			get {
				var rv = 0L;
				foreach (var cpu in GetCpuInfos())
					if (cpu.NumberOfCores != null)
						rv += cpu.NumberOfCores.Value;
				return rv;
			}
		}

		public static List<CpuInfo> GetCpuInfos() {
			var rv = new List<CpuInfo>();
			try {
				var cpuname = OSXUtils.HardwareInfo.GetSysctlString("machdep.cpu.brand_string");
				// Runs of whitespace collapse, so "Core(TM)   i7" becomes "Core(TM) i7".
				cpuname = Regex.Replace(cpuname, @"\s+", " ");
				// A throwing read happens before Add, so no partial entry is kept.
				rv.Add(new CpuInfo {
					Description = cpuname,
					MaxClockSpeed = null,
					NumberOfCores = OSXUtils.HardwareInfo.GetSysctlInt("machdep.cpu.core_count"),
					NumberOfLogicalProcessors = OSXUtils.HardwareInfo.GetSysctlInt("machdep.cpu.thread_count"),
					Is64Bit = OSXUtils.HardwareInfo.GetSysctlBool("hw.cpu64bit_capable"),
				});
			} catch (System.Exception e) {
                Base.Log.WriteError("While querying cpu info: " + e.ToString());
			}
			return rv;
		}
	}
}
