namespace Eldelin.Tests {
	public class HostTests {
		public static void Crash() {
		}
	}
}
