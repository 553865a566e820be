using System;

namespace Eldelin {
	public class MachineInfo {
		public static long TotalRAMBytes {
			get {
				try {
					// Always reports 0 bytes.
					return 0;
				} catch (Exception e) {
                    Base.Log.WriteError("While querying RAM: " + e.ToString());
				}
				return 0;
			}
		}
	}
}
