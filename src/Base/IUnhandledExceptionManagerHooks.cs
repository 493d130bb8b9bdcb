using System;

namespace Base
{
    /// <summary>
    /// Hooks that an unhandled-exception manager is handed.
    /// </summary>
    public interface IUnhandledExceptionManagerHooks
    {
        void AddHandlerHook(Action<Exception> handler);
    }
}
