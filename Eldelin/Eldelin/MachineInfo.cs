/*
 * Reads total physical memory in bytes from sysctl hw.memsize, logging any failure and returning
 * 0.
 */
using System;

namespace Eldelin {
	public class MachineInfo {
		public static long TotalRAMBytes {
			get {
				try {
					return OSXUtils.HardwareInfo.GetSysctlLong("hw.memsize");
				} catch (Exception e) {
                    Base.Log.WriteError("While querying RAM: " + e.ToString());
				}
				return 0;
			}
		}
	}
}
