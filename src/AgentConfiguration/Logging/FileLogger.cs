/*
 * A plain-text log sink. Each line goes straight to the file through one append-mode writer, and
 * the error, warning and exception methods only add a prefix. LogFunction hands back a FunctionLog
 * that writes its enter line at once and its exit line when disposed.
 */
using System;
using System.IO;

namespace Citrix.Agent.Tools.AgentConfiguration.Logging
{
    /// <summary>
    /// Appends each line to the log file as it comes, creating the file's folder when it is missing.
    /// </summary>
    public sealed class FileLogger : ILogger, IDisposable
    {
        private readonly StreamWriter _writer;

        public FileLogger(string fileName)
        {
            // Resolving the full path first gives a bare file name the current folder, which
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            _writer = new StreamWriter(fileName, append: true) { AutoFlush = true };
        }

        public void WriteLine(string message) => _writer.WriteLine(message);

        public void WriteLine() => _writer.WriteLine();

        public void LogError(string message) => WriteLine("ERROR: " + message);

        public void LogWarning(string message) => WriteLine("WARNING: " + message);

        public void LogException(Exception exception) => WriteLine("EXCEPTION: " + exception);

        public IDisposable LogFunction(string className, string functionName)
        {
            return new FunctionLog<object>(this, className, functionName, hasReturnValue: false);
        }

        public FunctionLog<T> LogFunction<T>(string className, string functionName)
        {
            return new FunctionLog<T>(this, className, functionName, hasReturnValue: true);
        }

        public void Dispose() => _writer.Dispose();
    }
}
