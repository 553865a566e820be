/*
 * Routes unhandled exceptions, from the AppDomain event and from optional hooks, into one handler
 * that reports an ExceptionInfo and then exits the process. Init must be called once with a
 * non-null handler; a second call throws InvalidOperationException.
 */
using System;
using System.Threading;
using Base.IO;
using Base;
using Eldelin;

namespace Zalsabex.Exceptions
{
    public static class UnhandledExceptionManager
    {
        private static IUnhandledExceptionManagerHooks _hooks;

        public static IUnhandledExceptionManagerHooks Hooks
        {
            get
            {
                return _hooks;
            }
        }

        private static event UnhandledExceptionEventDelegate _handler;
        
        public static void Init(IUnhandledExceptionManagerHooks hooks, UnhandledExceptionEventDelegate handler)
        {
            if (handler == null)
                throw new ArgumentNullException("handler");
            if (_handler != null)
                throw new InvalidOperationException("already initialized");
            
            _hooks = hooks;
            _handler = handler;
            
            ExceptionUtils.GetParentAssembly();
            
            if (_hooks != null)
            {
                _hooks.AddHandlerHook(x => GenericExceptionHandler(x));
            }
            
            // Removing the handler before adding it keeps exactly one subscription.
            AppDomain.CurrentDomain.UnhandledException -= UnhandledExceptionHandler;
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
        }
        
        private static void GenericExceptionHandler(Exception objException)
        {
            // The counter starts at 5. The fifth entry takes it to 0 and exits with code 7 without
            // calling the handler.
            if (Interlocked.Decrement(ref _selfdestructcounter) <= 0)
            {
                // we've crapped out 5 times - try a last ditch hard-exit
                Utils.Exit(7);
            }

            // A handler that throws is only logged; the process still exits with code 6 below.
            try {
                _handler(new ExceptionInfo(objException));
            } catch (Exception e) {
                Log.WriteError("** BAD **: Exception inside UnhandledException handler:\n" + e);
            }

            Utils.Exit(6);
        }
        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            GenericExceptionHandler((Exception)args.ExceptionObject);
        }
        
        private static int _selfdestructcounter = 5;
    }
}
