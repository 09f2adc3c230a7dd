using System;

namespace Citrix.Agent.Tools.AgentConfiguration.Logging
{
    public interface ILogger
    {
        void WriteLine(string message);
        void WriteLine();
        void LogError(string message);
        void LogWarning(string message);
        void LogException(Exception exception);

        /// <summary>
        /// Writes an enter line now and an exit line when the result is disposed.
        /// </summary>
        IDisposable LogFunction(string className, string functionName);

        /// <summary>
        /// As LogFunction, and the exit line shows the ReturnValue set on the result.
        /// </summary>
        FunctionLog<T> LogFunction<T>(string className, string functionName);
    }
}
