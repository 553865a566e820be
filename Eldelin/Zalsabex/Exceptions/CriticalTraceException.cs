/*
 * Exception type that only passes its message to the base class.
 */
using System;

namespace Zalsabex.Exceptions {
	public class CriticalTraceException : Exception {
		public CriticalTraceException( string message ) : base( message ) {
		}

	}
}
