using System;

namespace Zalsabex.Exceptions
{
    /// <summary>
    /// Lets a host hand its own unhandled exceptions to the manager.
    /// </summary>
    public interface IUnhandledExceptionManagerHooks
    {
        void AddHandlerHook(Action<Exception> handler);
    }

    public delegate void UnhandledExceptionEventDelegate(ExceptionInfo info);
}
