// Stand-in for the Broo.Runtime script runtime, which can't be had here: it holds only the
// script exception that ExceptionUtils looks up by name.
using System;

namespace Broo
{
    /// <summary>
    /// An exception raised by a script, carrying the script's own stack trace.
    /// </summary>
    public class BrooScriptException : Exception
    {
        private readonly string _brooScriptStackTrace;

        public BrooScriptException(string message, string brooScriptStackTrace)
            : base(message)
        {
            _brooScriptStackTrace = brooScriptStackTrace;
        }

        public string GetBrooScriptStackTrace()
        {
            return _brooScriptStackTrace;
        }
    }
}
