using System;

namespace Citrix.Agent.Tools.AgentConfiguration.Logging
{
    /// <summary>
    /// Logs the entry to a function when created and its exit, with ReturnValue where the function
    /// returns one, when disposed.
    /// </summary>
    public sealed class FunctionLog<T> : IDisposable
    {
        private readonly ILogger _logger;
        private readonly string _functionName;
        private readonly bool _hasReturnValue;

        public FunctionLog(ILogger logger, string className, string functionName, bool hasReturnValue)
        {
            _logger = logger;
            _functionName = className + "." + functionName;
            _hasReturnValue = hasReturnValue;
            _logger.WriteLine("Enter " + _functionName);
        }

        public T ReturnValue { get; set; }

        public void Dispose()
        {
            _logger.WriteLine(_hasReturnValue ? $"Exit {_functionName}, returned {ReturnValue}" : "Exit " + _functionName);
        }
    }
}
