/*
 * Reads identifying facts about this machine: its unicast IP addresses, a machine id and the
 * distinct hardware addresses of its network interfaces; LongPathDirectory passes directory
 * creation straight to Directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Base {
	public static class IPAddresses {
		public static IEnumerable<IPAddress> GetAll() {
			return NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address);
		}
	}

	public static class MachineId {
		/// <summary>
		/// /etc/machine-id where there is one, else a hash of the machine name.
		/// </summary>
		public static Guid GetMachineId() {
			const string path = "/etc/machine-id";
			// After trimming, the file must hold 32 hex digits with no dashes (format "N");
			// anything else falls back to the hash.
			if (File.Exists(path) && Guid.TryParseExact(File.ReadAllText(path).Trim(), "N", out var id))
				return id;
			return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
		}

		public static IEnumerable<string> GetAllInterfaceIds() {
			// Empty and all-zero addresses are dropped.
			return NetworkInterface.GetAllNetworkInterfaces().Select(n => n.GetPhysicalAddress().ToString()).Where(a => a.Length != 0 && a.Any(c => c != '0')).Distinct();
		}
	}
}

namespace Base.IO {
	public static class LongPathDirectory {
		public static void CreateDirectory(string path) {
			Directory.CreateDirectory(path);
		}
	}
}
