/*
 * Implements the hook interface with a method that ignores any handler passed to it.
 */
using System;

namespace Zalsabex.Exceptions
{
    public class UnhandledExceptionManagerHooks : IUnhandledExceptionManagerHooks
    {
        public void AddHandlerHook(Action<Exception> handler) { }
    }
}
